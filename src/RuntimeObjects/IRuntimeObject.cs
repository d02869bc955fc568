namespace AutoMate.VariableEngine.RuntimeObjects
{
    /// <summary>
    /// Marks a runtime object (AMTask, AMTrigger, ...); its public properties become the fields of a task-scope structure.
    /// </summary>
    public interface IRuntimeObject
    {
    }
}
