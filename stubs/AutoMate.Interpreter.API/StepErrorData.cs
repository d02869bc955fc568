// Stand-in for AutoMate's interpreter API (AutoMate.Interpreter.API), which is not published.
// The host hands the engine the error of the task's last step; scripts read it as AMError.<property>.
namespace AutoMate.Interpreter.API
{
    public class StepError
    {
        public int Number { get; }
        public string Text { get; }

        public StepError(int number, string text)
        {
            Number = number;
            Text = text;
        }
    }

    public class StepErrorData
    {
        public StepError _InternalLastStepError;

        public StepErrorData(StepError lastStepError)
        {
            _InternalLastStepError = lastStepError;
        }
    }
}
