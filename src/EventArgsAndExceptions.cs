/*
 * Defines the event-argument types the variable engine hands to debug-output and variable-creation
 * handlers, plus the exception hierarchy it throws. Each creation args type builds a new
 * VariableProperties from the one it is given and may hold extra shape data such as column names,
 * dimensions or field names. Every exception derives from VariableEngineGeneralException, which
 * stores an integer Code. Subclasses pick a message template from the resource class R, fill in
 * the offending name or values with string.Format, and pass an ExceptionErrorCodes member that is
 * converted to int.
 */
using System;
using System.Linq.Expressions;
using AutoMate.Interpreter.API;

namespace AutoMate.VariableEngine
{
    /// <summary>
    /// Groups three callback interfaces as public fields. Each starts null, so any code that reads
    /// one has to cope with it not having been assigned yet.
    /// </summary>
    internal class CallbackInterfaceGroup
    {
        public IAutoMateOperations AutoMateOperations = null;
        public IRunningTaskMetrics RunningTaskMetrics = null;
        public IAutoMateRuntimeProperties RuntimeProperties = null;
    }
    
    public class WriteToDebugOutputArgs : EventArgs
    {
        public string Text { get; set; }
    }

    public class ClearDebugOutputArgs : EventArgs
    {
    }

    public class VariableCreatedBaseArgs : EventArgs
    {
        /// <summary>
        /// Readonly only stops the reference from being replaced after construction; handlers can
        /// still change the object's members.
        /// </summary>
        public readonly VariableProperties VariableProperties;

        public VariableCreatedBaseArgs(VariableProperties theProperties)
        {
            // Builds a new VariableProperties instance from the argument instead of keeping the
            // caller's reference.
            VariableProperties = new VariableProperties(theProperties);
        }
    }
    public class VariableCreatedArgs : VariableCreatedBaseArgs
    {
        public VariableCreatedArgs(VariableProperties theProperties) : base(theProperties)
        {
        }
    }
    public class DatasetCreatedArgs : VariableCreatedBaseArgs
    {
        /// <summary>
        /// Stored exactly as passed, so the caller and every handler share one array, and null is
        /// accepted. Readonly protects the field, not the array's elements.
        /// </summary>
        public readonly string[] ColumnNames;

        public DatasetCreatedArgs(VariableProperties theProperties, string[] theColumnNames) : base(theProperties)
        {
            ColumnNames = theColumnNames;
        }
    }
    public class ArrayCreatedArgs : VariableCreatedBaseArgs
    {
        /// <summary>
        /// Same sharing rule as ColumnNames: the caller's array is kept, and writing to an element
        /// is visible to everyone who holds these args.
        /// </summary>
        public readonly int[] Dims;

        public ArrayCreatedArgs(VariableProperties theProperties, int[] theDims) : base(theProperties)
        {
            Dims = theDims;
        }
    }
    public class StructureCreatedArgs : VariableCreatedBaseArgs
    {
        /// <summary>
        /// Kept by reference like the other shape arrays; null is not rejected.
        /// </summary>
        public readonly string[] FieldNames;

        public StructureCreatedArgs(VariableProperties theProperties, string[] theFieldNames) : base(theProperties)
        {
            FieldNames = theFieldNames;
        }
    }
    public class AssemblyObjectCreatedArgs : VariableCreatedBaseArgs
    {
        public AssemblyObjectCreatedArgs(VariableProperties theProperties) : base(theProperties)
        {
        }
    }
    public class COMObjectCreatedArgs : VariableCreatedBaseArgs
    {
        public COMObjectCreatedArgs(VariableProperties theProperties) : base(theProperties)
        {
        }
    }
    public class SessionCreatedArgs : VariableCreatedBaseArgs
    {
        public SessionCreatedArgs(VariableProperties theProperties) : base(theProperties)
        {
        }
    }

    /// <summary>
    /// Inherits Text from WriteToDebugOutputArgs. The distinct type lets a subscriber tell this
    /// output apart from ordinary debug text by checking the args type.
    /// </summary>
    public class WriteInternalVariableEngineDebugOutputToFileArgs : WriteToDebugOutputArgs { }

    /// <summary>
    /// This class represents errors encountered by the Variable Engine.
    /// </summary>
    public class VariableEngineGeneralException : Exception
    {
        /// <summary>
        /// This property returns the error code for the exception. 
        /// </summary>
        public int Code { get; protected set; }
        /// <summary>
        /// Takes a raw numeric code with an empty message and no inner exception, and reaches the
        /// int overload below.
        /// </summary>
        public VariableEngineGeneralException(int Code) : this(string.Empty, Code, null) { }
        /// <summary>
        /// Routes through the enum-plus-inner overload with a null inner exception, so the enum is
        /// converted to int in one place.
        /// </summary>
        public VariableEngineGeneralException(string Message, ExceptionErrorCodes Code) : this(Message, Code, null) { }
        /// <summary>
        /// Stores the code unchanged. Only this overload and the one below set Code, and the
        /// protected setter lets subclasses change it later.
        /// </summary>
        public VariableEngineGeneralException(string Message, int Code, Exception Inner) : base(Message, Inner) { this.Code = Code; }
        /// <summary>
        /// Casts the enum to its integer value. For example, SyntaxError becomes whatever number
        /// that member is declared with.
        /// </summary>
        public VariableEngineGeneralException(string Message, ExceptionErrorCodes Code, Exception Inner) : base(Message, Inner) { this.Code = (int)Code; }
    }

    /// <summary>
    /// This class represents a syntax error encountered by the Variable Engine.  Its purpose to to mark &quot;expected&quot; errors earlier versions had trouble catching.
    /// </summary>
    public class VariableEngineSyntaxErrorException : VariableEngineGeneralException
    {
        /// <summary>
        /// Always uses the SyntaxError code. Only the message and inner exception vary.
        /// </summary>
        public VariableEngineSyntaxErrorException(string Message, Exception Inner) : base(Message, ExceptionErrorCodes.SyntaxError, Inner) { }
    }

    public class VariableEngineInternalException : VariableEngineGeneralException
    {
        /// <summary>
        /// Goes through the int overload with a fixed numeric code instead of an
        /// ExceptionErrorCodes member, so this code has no named enum value here.
        /// </summary>
        public VariableEngineInternalException(string Message, Exception Inner) : base(Message, 61000, Inner) { }
    }

    public class VariableEngineVarDoesNotExistException : VariableEngineGeneralException
    {
        public string VariableName { get; private set; }
        /// <summary>
        /// With no name available, VariableName stays null. Handlers should check it before use.
        /// </summary>
        public VariableEngineVarDoesNotExistException() : base(string.Format(AutoMate.Resources.VariableEngine.R.VariableOrFunctionDoesNotExistNoName), ExceptionErrorCodes.VariableOrFunctionDoesNotExistNoName) { }
        /// <summary>
        /// The flag only chooses the message template: the InExpression text when true, the plain
        /// text otherwise. In both cases the error code is the same NoName member used by the
        /// parameterless constructor, so the code alone does not show whether a name was supplied.
        /// </summary>
        public VariableEngineVarDoesNotExistException(string VariableName, bool isTaskVariableInitialization = false) : base(isTaskVariableInitialization ? string.Format(AutoMate.Resources.VariableEngine.R.VariableOrFunctionDoesNotExistInExpression, VariableName) : string.Format(AutoMate.Resources.VariableEngine.R.VariableOrFunctionDoesNotExist, VariableName), ExceptionErrorCodes.VariableOrFunctionDoesNotExistNoName) { this.VariableName = VariableName; }
    }

    public class VariableEngineVarAlreadyExistsException : VariableEngineGeneralException
    {
        public string VariableName { get; private set; }
        /// <summary>
        /// The name fills the template's placeholder and is also kept in VariableName so callers
        /// can read it without parsing the message.
        /// </summary>
        public VariableEngineVarAlreadyExistsException(string VariableName) : base(string.Format(AutoMate.Resources.VariableEngine.R.VariableOrFunctionAlreadyExists, VariableName), ExceptionErrorCodes.VariableOrFunctionAlreadyExists) { this.VariableName = VariableName; }
    }

    public class VariableEngineBadVarNameException : VariableEngineGeneralException
    {
        public string VariableName { get; private set; }
        /// <summary>
        /// IsKeyword only chooses which message is used. Both branches report VariableNameInvalid,
        /// so callers that need to separate keyword clashes must inspect the message.
        /// </summary>
        public VariableEngineBadVarNameException(string VariableName, bool IsKeyword) : base(IsKeyword ? string.Format(AutoMate.Resources.VariableEngine.R.VariableNameInvalidIsKeyword, VariableName) : string.Format(AutoMate.Resources.VariableEngine.R.VariableNameInvalid, VariableName), ExceptionErrorCodes.VariableNameInvalid) { this.VariableName = VariableName; }
        public VariableEngineBadVarNameException(string VariableName) : base(string.Format(AutoMate.Resources.VariableEngine.R.VariableNameInvalid, VariableName), ExceptionErrorCodes.VariableNameInvalid) { this.VariableName = VariableName; }
    }

    public class VariableEngineBadDatasetNameException : VariableEngineGeneralException
    {
        public string VariableName { get; private set; }
        /// <summary>
        /// Unlike the non-keyword case, the keyword case reuses the variable-name keyword text
        /// rather than a dataset-specific one. Both cases use the VariableNameInvalid code.
        /// </summary>
        public VariableEngineBadDatasetNameException(string VariableName, bool IsKeyword) : base(IsKeyword ? string.Format(AutoMate.Resources.VariableEngine.R.VariableNameInvalidIsKeyword, VariableName) : string.Format(AutoMate.Resources.VariableEngine.R.DatasetNameInvalid, VariableName), ExceptionErrorCodes.VariableNameInvalid) { this.VariableName = VariableName; }
        public VariableEngineBadDatasetNameException(string VariableName) : base(string.Format(AutoMate.Resources.VariableEngine.R.DatasetNameInvalid, VariableName), ExceptionErrorCodes.VariableNameInvalid) { this.VariableName = VariableName; }
    }

    public class VariableEngineOperatorOperandMismatchException : VariableEngineGeneralException
    {
        /// <summary>
        /// Has no arguments, so the message is the fixed resource text with nothing formatted in.
        /// </summary>
        public VariableEngineOperatorOperandMismatchException() : base(AutoMate.Resources.VariableEngine.R.SyntaxErrorTypeMismatch, ExceptionErrorCodes.SyntaxErrorTypeMismatch) { }
    }

    public class VariableEngineValueOutOfRangeException : VariableEngineGeneralException
    {
        /// <summary>
        /// Value, LowerRange and UpperRange are passed to the template in that order as arguments
        /// 0, 1 and 2.
        /// </summary>
        public VariableEngineValueOutOfRangeException(int Value, int LowerRange, int UpperRange) : base(string.Format(AutoMate.Resources.VariableEngine.R.VariableValueOutOfRange, Value, LowerRange, UpperRange), ExceptionErrorCodes.VariableValueOutOfRange) { }
    }

    public class VariableEngineInvalidArgumentException : VariableEngineGeneralException
    {
        /// <summary>
        /// Uses a fixed resource message and its own code. No argument details are recorded.
        /// </summary>
        public VariableEngineInvalidArgumentException() : base(AutoMate.Resources.VariableEngine.R.InternalInvalidArgument, ExceptionErrorCodes.InternalInvalidArgument) { }
    }

    public class VariableEngineBadParameterCountException : VariableEngineGeneralException
    {
        public string VariableName { get; private set; }
        /// <summary>
        /// The caller writes the full message, and no resource is consulted. Only this overload
        /// sets VariableName; the parameterless one leaves it null.
        /// </summary>
        public VariableEngineBadParameterCountException(string VariableName, string Message) : base(Message, ExceptionErrorCodes.SyntaxErrorBadParameterCount) { this.VariableName = VariableName; }
        public VariableEngineBadParameterCountException() : base(AutoMate.Resources.VariableEngine.R.SyntaxErrorBadParameterCount, ExceptionErrorCodes.SyntaxErrorBadParameterCount) { }
    }

    public class VariableEngineBadTypeException : VariableEngineGeneralException
    {
        public string VariableName { get; private set; }
        /// <summary>
        /// Only this overload records VariableName. The other two leave it null even though the
        /// code is the same.
        /// </summary>
        public VariableEngineBadTypeException(string VariableName, string Message) : base(Message, ExceptionErrorCodes.SyntaxErrorWrongType) { this.VariableName = VariableName; }
        public VariableEngineBadTypeException(string Message) : base(Message, ExceptionErrorCodes.SyntaxErrorWrongType) { }
        public VariableEngineBadTypeException() : base(AutoMate.Resources.VariableEngine.R.SyntaxErrorWrongType, ExceptionErrorCodes.SyntaxErrorWrongType) { }
    }

    public class VariableEngineVariableIsReadOnlyException : VariableEngineGeneralException
    {
        public string VariableName { get; private set; }
        public VariableEngineVariableIsReadOnlyException(string VariableName) : base(string.Format(AutoMate.Resources.VariableEngine.R.VariableIsReadOnly, VariableName), ExceptionErrorCodes.VariableIsReadOnly) { this.VariableName = VariableName; }
    }

    public class VariableEngineIndexOutOfRangeException : VariableEngineGeneralException
    {
        public string VariableName { get; private set; }
        /// <summary>
        /// Used when no index is known; the NoIndex template receives just the name.
        /// </summary>
        public VariableEngineIndexOutOfRangeException(string VariableName) : base(string.Format(AutoMate.Resources.VariableEngine.R.VariableIndexOutOfRangeNoIndex, VariableName), ExceptionErrorCodes.VariableIndexOutOfRange) { this.VariableName = VariableName; }
        /// <summary>
        /// Index is passed as argument 0 and the name as argument 1, the reverse of the other
        /// name-bearing messages here.
        /// </summary>
        public VariableEngineIndexOutOfRangeException(string VariableName, int Index) : base(string.Format(AutoMate.Resources.VariableEngine.R.VariableIndexOutOfRange, Index, VariableName), ExceptionErrorCodes.VariableIndexOutOfRange) { this.VariableName = VariableName; }
    }
    public class VariableEngineScriptExtensionCannotBeAddedException : VariableEngineGeneralException
    {
        public string ExtensionName { get; private set; }

        /// <summary>
        /// The extension name fills the template and is also exposed through ExtensionName for
        /// callers that handle the failure.
        /// </summary>
        public VariableEngineScriptExtensionCannotBeAddedException(string ExtensionName)
            : base(string.Format(AutoMate.Resources.VariableEngine.R.VariableEngineScriptExtensionCannotBeAddedException, ExtensionName), ExceptionErrorCodes.VariableEngineScriptExtensionCannotBeAddedException)
        { this.ExtensionName = ExtensionName; }
    }
}
