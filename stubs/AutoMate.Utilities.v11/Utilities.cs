// Stand-in for AutoMate's utilities (AutoMate.Utilities.v11), which are not published:
// the product edition, variable name rules, the event log writer and the debug settings the engine reads.
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace AutoMate.Utilities.v11
{
    public static class InfoManager
    {
        /// <summary>True when the host is the Enterprise (BPA) edition.</summary>
        public static bool IsBPA { get; set; }
    }

    public static class StringManager
    {
        public static bool IsValidVariableName(string name, bool allowInitialUnderscores)
        {
            string first = allowInitialUnderscores ? "[A-Za-z_]" : "[A-Za-z]";
            return name != null && Regex.IsMatch(name, "^" + first + "[A-Za-z0-9_]*$");
        }

        public static void GuardedWriteToEventLog(string source, string message, EventLogEntryType entryType)
        {
            try
            {
                Console.Error.WriteLine($"{source} [{entryType}]: {message}");
            }
            catch
            {
            }
        }
    }

    public class VariableEngineDebugSettings
    {
        public bool Enabled;
        public bool OutputToDebugFile;
        public bool OutputToDebugConsole;
    }

    public class AutoMateDebugSettings
    {
        /// <summary>The settings every new AutoMateDebugSettings reads; the host turns them on before it creates the engine.</summary>
        public static readonly VariableEngineDebugSettings HostVariableEngineSettings = new VariableEngineDebugSettings();

        public VariableEngineDebugSettings VariableEngine
        {
            get { return HostVariableEngineSettings; }
        }
    }
}
