/*
 * Save formats for a variable scope: Xml (the zero default), Json and Stream.
 */
namespace AutoMate.VariableEngine
{
    public enum VariableScopeSaveFormat
    {
        Xml,
        Json,
        Stream
    };
}
