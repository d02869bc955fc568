/*
 * Lazily builds and caches a single registry that maps fixed names to runtime object instances,
 * and lists a runtime object's public property names by reflection. The first GetRuntimeObjects
 * call creates the dictionary. Later calls return that same dictionary, so changes made through it
 * are seen by every caller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;
namespace AutoMate.VariableEngine.RuntimeObjects
{
    public static class RuntimeObjects
   {
        private static Dictionary<string, IRuntimeObject> _runtimeObjects;
        public static Dictionary<string, IRuntimeObject> GetRuntimeObjects()
        {
            if (_runtimeObjects == null)
            {
                // The dictionary uses the default ordinal comparer, so lookups must match the
                // exact case; for example, "AMTask" matches but "amtask" does not.
                _runtimeObjects = new Dictionary<string, IRuntimeObject>
                {
                    { "AMTrigger", new AMTriggerRuntimeObject() },
                     { "AMCondition", new AMConditionRuntimeObject() },
                    { "AMTask", new AMTaskRuntimeObject() },
                    { "AMCurrentTask", new AMTaskRuntimeObject() },
                    { "AMWorkflow", new AMWorkflowRuntimeObject() },
                    { "AMCurrentWorkflow", new AMWorkflowRuntimeObject() },
                    { "AMProcess", new AMProcessRuntimeObject() },
                    { "AMCurrentProcess", new AMProcessRuntimeObject() },
                };
            }
            return _runtimeObjects;
        }

        public static List<string> GetPropertyNamesForRuntimeObject(IRuntimeObject theRuntimeObject)
        {
            // GetProperties includes inherited public properties, so an AMTrigger instance also
            // yields the shared names. A null argument throws NullReferenceException.
            return theRuntimeObject.GetType().GetProperties().Select(x => x.Name).ToList();
        }
    }
}
