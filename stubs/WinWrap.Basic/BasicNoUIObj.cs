// Stand-in for WinWrap Basic (WinWrap.Basic.BasicNoUIObj), a commercial script engine that no registry serves.
// It carries the members the variable engine's WinWrapVariableStoreAdapter uses and keeps what it is given.
using System;
using System.Collections.Generic;
using WinWrap.Basic.Classic;

namespace WinWrap.Basic
{
    public enum TraceConstants
    {
        TraceOff = 0,
        TraceAll = 1,
    }

    public enum TaskbarIconModeConstants
    {
        tskIconNeverDisplay = 0,
    }

    /// <summary>The last error of a call: its number, text and the module it occurred in.</summary>
    public class Error
    {
        public int Number { get; internal set; }
        public string Text { get; internal set; }
        public string File { get; internal set; }
    }

    public class Module : IDisposable
    {
        public void Call(string name, params object[] args)
        {
        }

        public void Dispose()
        {
        }
    }

    public class BasicNoUIObj : IDisposable
    {
        private readonly Dictionary<string, object> _extensionObjects = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<object> _extensions = new List<object>();

        public Guid Secret { get; set; }
        public string Caption { get; set; }
        public TaskbarIconModeConstants TaskbarIconMode { get; set; }
        public string HiddenCode { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public Error Error { get; private set; }

        public event EventHandler<TextEventArgs> DebugTrace;
        public event EventHandler<TextEventArgs> DebugPrint;
        public event EventHandler DebugClear;
        public event EventHandler<ReadMacroEventArgs> ReadMacro;

        public void Initialize()
        {
        }

        public void Trace(TraceConstants mode)
        {
        }

        public bool AddExtension(string name, object extension)
        {
            if (extension != null) _extensions.Add(extension);
            return true;
        }

        public bool AddExtensionWithEvents(string name, object extension)
        {
            return AddExtension(name, extension);
        }

        public bool AddExtensionObject(string name, object extension)
        {
            _extensionObjects[name] = extension;
            return true;
        }

        public string Evaluate(string expression)
        {
            return string.Empty;
        }

        public bool LoadModule(string fileName)
        {
            return false;
        }

        public Module ModuleInstance(string name, bool create)
        {
            return null;
        }

        public bool SyntaxCheck()
        {
            return false;
        }

        public void UnloadModule(string name)
        {
        }

        public void Disconnect()
        {
            _extensionObjects.Clear();
            _extensions.Clear();
        }

        public void Shutdown()
        {
        }

        public void Dispose()
        {
        }
    }
}
