/*
 * Workflow runtime object with seven strings that can be set only inside this assembly.
 * RuntimeObjects keeps separate instances under AMWorkflow and AMCurrentWorkflow, so their values
 * are independent.
 */
namespace AutoMate.VariableEngine.RuntimeObjects
{
    public class AMWorkflowRuntimeObject : IRuntimeObject
    {
        public string ID { get; internal set; }
        public string InstanceID { get; internal set; }
        public string Name { get; internal set; }
        public string Result { get; internal set; }
        public string Path { get; internal set; }
        public string StartTime { get; internal set; }
        public string StartDate { get; internal set; }
    }
}
