// Stand-in for AutoMate's extended functions (AutoMate.ExtendedFunctions), which are not published.
// The engine finds the functions by reflection on IExtendedFunctions and calls them by name;
// these two are computed from their arguments alone.
using System;
using AutoMate.Interpreter.API;

namespace AutoMate.ExtendedFunctions
{
    public interface IExtendedFunctions
    {
        string GetMachineName();
        string Concatenate(string first, string second);
    }

    public class ExtendedFunctions : IExtendedFunctions
    {
        public ExtendedFunctions(IAutoMateOperations operations, IRunningTaskMetrics metrics, IAutoMateRuntimeProperties runtimeProperties)
        {
        }

        public string GetMachineName()
        {
            return Environment.MachineName;
        }

        public string Concatenate(string first, string second)
        {
            return first + second;
        }
    }
}
