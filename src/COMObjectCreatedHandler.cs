/*
 * Handler signature taking the sender and COMObjectCreatedArgs event data.
 */
namespace AutoMate.VariableEngine
{
    public delegate void COMObjectCreatedHandler(object sender, COMObjectCreatedArgs args);
}
