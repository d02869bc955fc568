/*
 * Fixed numeric error codes, with Unknown as zero. Every member has an explicit value, so adding
 * or reordering members leaves the existing numbers unchanged.
 */
namespace AutoMate.VariableEngine
{
    //Values from 1000 to 99999 are reserved for AutoMate Error Codes - v9.0
    public enum ExceptionErrorCodes
    {
        Unknown = 0,
        SyntaxErrorBadParameterCount = 10019,
        SyntaxErrorTypeMismatch = 10080,
        InternalInvalidArgument = 10300,
        VariableNameInvalid = 15546,
        VariableValueOutOfRange = 16202,
        VariableIndexOutOfRange = 16203,
        SyntaxErrorWrongType = 16440,
        VariableOrFunctionDoesNotExistNoName = 18002,
        VariableOrFunctionAlreadyExists = 18007,
        VariableIsReadOnly = 18033,
        SyntaxError = 61001,

        /// <summary>
        /// At 99000, this sits well above the other codes but still inside the reserved range.
        /// </summary>
        VariableEngineScriptExtensionCannotBeAddedException = 99000,
    }
}
