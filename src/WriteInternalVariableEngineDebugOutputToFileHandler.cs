/*
 * Handler signature taking the sender and WriteInternalVariableEngineDebugOutputToFileArgs event
 * data.
 */
namespace AutoMate.VariableEngine
{
    public delegate void WriteInternalVariableEngineDebugOutputToFileHandler(object sender, WriteInternalVariableEngineDebugOutputToFileArgs args);
}
