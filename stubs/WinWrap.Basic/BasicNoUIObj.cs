// Stand-in for WinWrap Basic (WinWrap.Basic.BasicNoUIObj), a commercial script engine that no registry serves.
// It carries the members the variable engine's WinWrapVariableStoreAdapter uses and runs a small subset of BASIC
// (see Parser.cs and Interpreter.cs) against the objects it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.VisualBasic.CompilerServices;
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

    /// <summary>An instance of a loaded module, whose procedures can be called.</summary>
    public class Module : IDisposable
    {
        private readonly BasicNoUIObj _engine;
        private readonly ParsedModule _module;

        internal Module(BasicNoUIObj engine, ParsedModule module)
        {
            _engine = engine;
            _module = module;
        }

        public object Call(string name, params object[] args)
        {
            _engine.Error = null;
            if (!_module.Procedures.TryGetValue(name, out Procedure procedure))
                throw new InvalidOperationException($"Sub or Function '{name}' is not defined.");
            return new Interpreter(_engine).CallProcedure(procedure, args);
        }

        public void Dispose()
        {
        }
    }

    public class BasicNoUIObj : IDisposable
    {
        /// <summary>Number of the error a module text that does not parse gives.</summary>
        private const int SyntaxErrorNumber = 10576;

        internal readonly Dictionary<string, object> ExtensionObjects = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<object> Extensions = new List<object>();
        private readonly List<ParsedModule> _loadedModules = new List<ParsedModule>();
        private string _parsedHiddenCode;
        private ParsedModule _hiddenModule;
        private bool _tracing;

        public Guid Secret { get; set; }
        public string Caption { get; set; }
        public TaskbarIconModeConstants TaskbarIconMode { get; set; }
        public string HiddenCode { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public Error Error { get; internal set; }

        public event EventHandler<TextEventArgs> DebugTrace;
        public event EventHandler<TextEventArgs> DebugPrint;
        public event EventHandler DebugClear;
        public event EventHandler<ReadMacroEventArgs> ReadMacro;

        public void Initialize()
        {
        }

        public void Trace(TraceConstants mode)
        {
            _tracing = mode == TraceConstants.TraceAll;
        }

        /// <summary>
        /// Adds an extension: an object whose public methods scripts call by name (name ""), an accepted "#" assembly or
        /// "$Feature" line, or a reference by name, which is added when an assembly of that name loads.
        /// </summary>
        public bool AddExtension(string name, object extension)
        {
            if (extension != null && name.Length == 0) Extensions.Add(extension);
            else if (extension == null && name != "#" && !name.StartsWith("$Feature", StringComparison.Ordinal))
            {
                try
                {
                    Assembly.Load(name.Trim());
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        public bool AddExtensionWithEvents(string name, object extension)
        {
            return AddExtension(name, extension);
        }

        /// <summary>Adds an object scripts reach by name, or whose members they reach directly (name "").</summary>
        public bool AddExtensionObject(string name, object extension)
        {
            ExtensionObjects[name] = extension;
            return true;
        }

        /// <summary>Evaluates an expression and gives its value as text: "string", number followed by a space, True/False, #date#.</summary>
        public string Evaluate(string expression)
        {
            Error = null;
            object value = new Interpreter(this).Evaluate(Parser.ParseExpression(expression));
            switch (value)
            {
                case null: return string.Empty;
                case string text: return "\"" + text + "\"";
                case bool flag: return flag ? "True" : "False";
                case DateTime date: return "#" + Conversions.ToString(date) + "#";
                default: return Conversions.ToString(value) + " ";
            }
        }

        public bool LoadModule(string fileName)
        {
            Error = null;
            if (!File.Exists(fileName))
            {
                SetError(53, $"File not found: {fileName}", fileName);
                return false;
            }
            ParsedModule module = Parse(File.ReadAllText(fileName), fileName);
            if (module != null) _loadedModules.Add(module);
            return module != null;
        }

        /// <summary>Gets the module's text through the ReadMacro event and returns an instance of it, or null where it does not parse.</summary>
        public Module ModuleInstance(string name, bool create)
        {
            Error = null;
            var args = new ReadMacroEventArgs(name);
            ReadMacro?.Invoke(this, args);
            if (args.Cancel || args.Code == null)
            {
                SetError(10519, $"Module '{name}' cannot be loaded.", name);
                return null;
            }
            ParsedModule module = HiddenModule(name) != null ? Parse(args.Code, name) : null;
            return module != null ? new Module(this, module) : null;
        }

        public bool SyntaxCheck()
        {
            Error = null;
            return Parse(Code, string.Empty) != null;
        }

        public void UnloadModule(string name)
        {
        }

        public void Disconnect()
        {
            ExtensionObjects.Clear();
            Extensions.Clear();
        }

        public void Shutdown()
        {
            _loadedModules.Clear();
        }

        public void Dispose()
        {
        }

        internal Procedure FindProcedure(string name, ParsedModule current)
        {
            var modules = new List<ParsedModule> { current, HiddenModule(string.Empty) };
            modules.AddRange(_loadedModules);
            foreach (ParsedModule module in modules)
            {
                if (module != null && module.Procedures.TryGetValue(name, out Procedure procedure)) return procedure;
            }
            return null;
        }

        internal void RaiseTrace(string text)
        {
            if (_tracing) DebugTrace?.Invoke(this, new TextEventArgs(text));
        }

        internal void RaiseDebugPrint(string text)
        {
            DebugPrint?.Invoke(this, new TextEventArgs(text));
        }

        internal void RaiseDebugClear()
        {
            DebugClear?.Invoke(this, EventArgs.Empty);
        }

        private ParsedModule HiddenModule(string file)
        {
            if (_parsedHiddenCode != HiddenCode)
            {
                _hiddenModule = Parse(HiddenCode, file);
                _parsedHiddenCode = _hiddenModule != null ? HiddenCode : null;
            }
            return _hiddenModule;
        }

        private ParsedModule Parse(string code, string file)
        {
            try
            {
                return Parser.ParseModule(code);
            }
            catch (SyntaxException e)
            {
                SetError(SyntaxErrorNumber, e.Message, file);
                return null;
            }
        }

        private void SetError(int number, string text, string file)
        {
            Error = new Error { Number = number, Text = text, File = file };
        }
    }
}
