/*
 * Condition runtime object that inherits the shared trigger/condition properties and adds Agent,
 * DateTime and Name strings, which can be set only inside this assembly.
 */
using System;
namespace AutoMate.VariableEngine.RuntimeObjects
{
    public class AMConditionRuntimeObject : AMTriggerAndAMConditionRuntimeObjectCommonProperties
    {
        public string Agent { get; internal set; }
        public string DateTime { get; internal set; }
        public string Name { get; internal set; }
    }
}
