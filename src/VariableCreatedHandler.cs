/*
 * Handler signature taking the sender and VariableCreatedArgs event data.
 */
namespace AutoMate.VariableEngine
{
    public delegate void VariableCreatedHandler(object sender, VariableCreatedArgs args);
}
