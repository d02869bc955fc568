/*
 * Handler signature taking the sender and AssemblyObjectCreatedArgs event data.
 */
namespace AutoMate.VariableEngine
{
    public delegate void AssemblyObjectCreatedHandler(object sender, AssemblyObjectCreatedArgs args);
}
