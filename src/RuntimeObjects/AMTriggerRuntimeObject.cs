/*
 * Trigger runtime object that combines the shared trigger/condition property set with seven
 * trigger-specific strings. As in its base, values are set only inside this assembly.
 * RuntimeObjects holds one instance of it under AMTrigger.
 */
namespace AutoMate.VariableEngine.RuntimeObjects
{
    public class AMTriggerRuntimeObject : AMTriggerAndAMConditionRuntimeObjectCommonProperties
    {
        public string EventComputer { get; internal set; }
        public string TaskName { get; internal set; }
        public string Trigger { get; internal set; }
        public string TriggerTag { get; internal set; }
        public string TriggeredDateTime { get; internal set; }
        public string TriggeredOn { get; internal set; }
        public string Path { get; internal set; }
    }
}
