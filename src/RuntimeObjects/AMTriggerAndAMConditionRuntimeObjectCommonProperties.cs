/*
 * Holds the property set shared by trigger and condition runtime objects. AMTriggerRuntimeObject
 * and AMConditionRuntimeObject both derive from it, so each instance carries every property here
 * plus its own. All setters are internal, so only code in this assembly fills in values, while any
 * caller can read them. Nothing is initialised, so until a value is set the strings read null and
 * the int properties read 0.
 */
using System;
using System.Collections.Generic;

namespace AutoMate.VariableEngine.RuntimeObjects
{
    /// <summary>
    /// RuntimeObjects.GetPropertyNamesForRuntimeObject lists public properties by reflection,
    /// including inherited ones. Adding, renaming or removing a property here therefore changes the
    /// names reported for both the AMTrigger and the AMCondition entries.
    /// </summary>
    public class AMTriggerAndAMConditionRuntimeObjectCommonProperties : IRuntimeObject
    {
        public string AML { get; internal set; }
        public string Action { get; internal set; }
        public string CSVResult { get; internal set; }
        public string Community { get; internal set; }
        /// <summary>
        /// This is one of six int properties, together with NbFiles, Size, WindowHandle, X and Y.
        /// The rest are strings, so values that look numeric, such as ProcessID, ThreadID or
        /// EventID, are kept as text.
        /// </summary>
        public int Count { get; internal set; }
        public string CurrentFolder { get; internal set; }
        public string Device { get; internal set; }
        public string EncryptionAlgorithm { get; internal set; }
        public string EngineID { get; internal set; }
        public string Enterprise { get; internal set; }
        public string EventCategory { get; internal set; }
        public string EventDescription { get; internal set; }
        public string EventID { get; internal set; }
        public string EventSource { get; internal set; }
        public string EventTime { get; internal set; }
        public string EventType { get; internal set; }
        public string Exename { get; internal set; }
        public string FileName { get; internal set; }
        public string Foldername { get; internal set; }
        public string GenericType { get; internal set; }
        public string Host { get; internal set; }
        public string Keys { get; internal set; }
        public string MessageID { get; internal set; }
        public int NbFiles { get; internal set; }
        public string OldFilename { get; internal set; }
        public string OldFoldername { get; internal set; }
        public string ProcessID { get; internal set; }
        public string ProtocolType { get; internal set; }
        public string Resolution { get; internal set; }
        public string Result { get; internal set; }
        public string SNMPVersion { get; internal set; }
        public string ServiceDisplayName { get; internal set; }
        public string ServiceName { get; internal set; }
        public int Size { get; internal set; }
        public string SpecificType { get; internal set; }
        public string TaskLate { get; internal set; }
        public string ThreadID { get; internal set; }
        public string TimeStamp { get; internal set; }
        public string User { get; internal set; }
        public string Username { get; internal set; }
        public string Value { get; internal set; }
        public string VariableBindingCount { get; internal set; }
        public string VariableBindings { get; internal set; }
        public string WasLocked { get; internal set; }
        public string WasLoggedOff { get; internal set; }
        public string WindowClass { get; internal set; }
        /// <summary>
        /// Stored as a 32-bit int, so its value lies between int.MinValue and int.MaxValue and
        /// reads 0 until set.
        /// </summary>
        public int WindowHandle { get; internal set; }
        public string WindowTitle { get; internal set; }
        public int X { get; internal set; }
        public int Y { get; internal set; }


        /// <summary>
        /// A second block of string properties. Like the first block, each reads null until code in
        /// this assembly sets it, and each appears in the reflected name list.
        /// </summary>
        public string AfterURL { get; internal set; }
        public string BeforeURL { get; internal set; }
        public string FieldName { get; internal set; }
        public string FieldXML { get; internal set; }
        public string File { get; internal set; }
        public string GroupID { get; internal set; }
        public string GroupName { get; internal set; }
        public string ItemID { get; internal set; }
        public string ItemTitle { get; internal set; }
        public string List { get; internal set; }
        public string RoleDefinitionID { get; internal set; }
        public string RoleDefinitionName { get; internal set; }
        public string RoleDefinitionPermissions { get; internal set; }
        public string Site { get; internal set; }
        public string WorkflowID { get; internal set; }
        public string WorkflowInstanceID { get; internal set; }
        public string WorkflowName { get; internal set; }

        /// <summary>
        /// Table stands alone between blank lines but behaves like every other string property
        /// here.
        /// </summary>
        public string Table { get; internal set; }

        /// <summary>
        /// The last four string properties follow the same rule: they can be read publicly, are set
        /// only within this assembly, and read null by default.
        /// </summary>
        public string Type { get; internal set; }
        public string IdleDuration { get; internal set; }
        public string IdleSince { get; internal set; }
        public string Source { get; internal set; }
    }
}
