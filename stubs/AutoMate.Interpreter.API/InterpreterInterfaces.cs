// Stand-in for AutoMate's interpreter API (AutoMate.Interpreter.API), which is not published.
// The host hands these interfaces to the variable engine, which only passes them on to the extended functions.
namespace AutoMate.Interpreter.API
{
    public interface IAutoMateOperations
    {
    }

    public interface IRunningTaskMetrics
    {
    }

    public interface IAutoMateRuntimeProperties
    {
    }
}
