/*
 * Task runtime object with ten string properties that can be read publicly but set only inside
 * this assembly. RuntimeObjects registers two separate instances, under AMTask and AMCurrentTask,
 * so each holds its own values. StartTime and StartDate are kept as text.
 */
namespace AutoMate.VariableEngine.RuntimeObjects
{
    public class AMTaskRuntimeObject : IRuntimeObject
    {
        public string ID { get; internal set; }
        public string TransactionID { get; internal set; }
        public string Name { get; internal set; }
        public string Result { get; internal set; }
        public string AgentID { get; internal set; }
        public string AgentName { get; internal set; }
        public string AML { get; internal set; }
        public string Path { get; internal set; }
        public string StartTime { get; internal set; }
        public string StartDate { get; internal set; }

    }
}
