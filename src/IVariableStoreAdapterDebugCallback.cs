/*
 * Callback contract for a debug host: clearing and writing debug output, running a named function
 * with arguments, and writing text out.
 */
using System.Collections.Generic;

namespace AutoMate.VariableEngine
{
    public interface IVariableStoreAdapterDebugCallback
    {
        void ClearDebugOutput();
        void WriteToDebugOutput(string Message);
        void ExecuteAMLFunction(string FunctionName, List<object> Arguments);
        void WriteInternalDebugOutputToFileHandler(string Text);
    }
}
