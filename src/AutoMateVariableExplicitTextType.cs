/*
 * Text typing choices. Auto is the zero value, so an unset field reads Auto.
 */
namespace AutoMate.VariableEngine
{
    public enum AutoMateVariableExplicitTextType
    {
        Auto,
        Text,
        Number,
    }
}
