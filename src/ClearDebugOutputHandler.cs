/*
 * Handler signature taking the sender and ClearDebugOutputArgs event data.
 */
namespace AutoMate.VariableEngine
{
    public delegate void ClearDebugOutputHandler(object sender, ClearDebugOutputArgs args);
}
