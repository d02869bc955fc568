/*
 * Process runtime object with eight string properties that can be read publicly but set only
 * inside this assembly. RuntimeObjects keeps separate instances under AMProcess and
 * AMCurrentProcess. Unlike the other runtime object classes, this class is internal.
 */
namespace AutoMate.VariableEngine.RuntimeObjects
{
    internal class AMProcessRuntimeObject : IRuntimeObject
    {
        public string ID { get; internal set; }
        public string Name { get; internal set; }
        public string Result { get; internal set; }
        public string AgentID { get; internal set; }
        public string AgentName { get; internal set; }
        public string CommandLine { get; internal set; }
        public string Output { get; internal set; }
        public string Path { get; internal set; }
    }
}
