/*
 * Handler signature taking the sender and StructureCreatedArgs event data.
 */
namespace AutoMate.VariableEngine
{
    public delegate void StructureCreatedHandler(object sender, StructureCreatedArgs args);
}
