/*
 * Handler signature taking the sender and WriteToDebugOutputArgs event data.
 */
namespace AutoMate.VariableEngine
{
    public delegate void WriteToDebugOutputHandler(object sender, WriteToDebugOutputArgs args);
}
