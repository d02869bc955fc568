#define DEBUG

using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Linq.Expressions;

using WinWrap.Basic;
using AutoMate.ExtendedFunctions;
using AutoMate.Interpreter.API;
using AutoMate.Utilities.v11;
using AutoMate.Resources.VariableEngine;

namespace AutoMate.VariableEngine
{
    /// <summary>
    /// Backs the variable store with a WinWrap Basic engine. Plain paths and calls are resolved
    /// directly against the variable catalogs, and other expressions are compiled into a temporary
    /// module and run.
    /// </summary>
    public class WinWrapVariableStoreAdapter : VariableStoreAdapter
    {
        #region Regex constants

        // regex components
        private const string NamePattern = "[a-zA-Z_]+\\w*";
        private const string DecimalPattern = "\\d+(\\.?\\d+)?";
        private const string AnythingInQuotesPattern = "\"([^\"]|\\\\\")*\"";

        /// <summary>
        /// One argument: a name, a number, or a quoted string. InvokeExtendedFunctionExpression and
        /// PerformMethod count and split arguments with Regex.Matches on this pattern. For example,
        /// `a, 12, "x,y"` gives three matches, because the quoted comma stays inside its string.
        /// </summary>
        static readonly string ParameterPattern = String.Format("({0}|{1}|{2})", NamePattern, DecimalPattern, AnythingInQuotesPattern);
        // Decimals and Strings are both a type of Variable

        // full regex for a function
        static readonly string FunctionPattern = $"^{NamePattern}\\(({ParameterPattern}?|({ParameterPattern}{{1}}(,\\s*{ParameterPattern})*))\\)$";

        // full regex for an object
        static readonly string ObjectPattern = $"^({NamePattern}\\.{{1}})*(({NamePattern}){{1}})\\(({ParameterPattern}?|({ParameterPattern}{{1}}(,\\s*{ParameterPattern})*))\\)(\\.{{1}}{NamePattern})*$";

        /// <summary>
        /// Matches a whole expression that is a single call, such as "Left(s, 3)" or "Now()".
        /// </summary>
        static readonly Regex RegexFunctionIdentifier = new Regex(FunctionPattern, RegexOptions.Compiled);
        /// <summary>
        /// Matches a call within a dotted path, such as "a.b(1).c". It also matches plain calls, so
        /// the function test must run first.
        /// </summary>
        static readonly Regex RegexObjectIdentifier = new Regex(ObjectPattern, RegexOptions.Compiled);
        /// <summary>
        /// Matches a dotted path without parentheses, such as "a.b.c".
        /// </summary>
        static readonly Regex RegexVariablePathIdentifier = new Regex($"^({NamePattern}\\.{{1}})*{NamePattern}$", RegexOptions.Compiled);
        #endregion
        // The name of the nextFunctionSubScript
        private const string NextFunctionSubScriptPrefix = "x__InternalSub";
        // A count of the subScriptIndex
        private int _nextFunctionSubScriptIndex;
        // The text of the next function subScript
        private string _nextFunctionSubScriptText = String.Empty;

        /// <summary>
        /// Option Explicit makes undeclared names compile errors. The body goes inside "Sub Main",
        /// which RegisterScriptMethod renames. The catch for dataset errors in ExecuteScript strips
        /// this exact prefix, so changing this text changes those messages.
        /// </summary>
        private const string WrapScript = "Option Explicit\r\nSub Main\r\n{0}\r\nEnd Sub";

        // WinWrap Basic Engine instance
        BasicNoUIObj m_WinWrapEngine;
        private BasicNoUIObj WinWrapEngine { get => m_WinWrapEngine; set => m_WinWrapEngine = value; }

        private static List<string> _extendedFunctions;

        // Constructors ===============================================================================
        public WinWrapVariableStoreAdapter
            (VariableStore hostVariableStore
            , IAutoMateOperations theAutoMateOperations
            , IRunningTaskMetrics theRunningTaskMetrics
            , IAutoMateRuntimeProperties theRuntimeProperties
            , StepErrorData theStepErrorData)
            : base(hostVariableStore, theAutoMateOperations, theRunningTaskMetrics, theRuntimeProperties, theStepErrorData)
        { }

        // Adapter =======================================================================
        public override void Initialize(bool isCultureAware, int lcid)
        {

            InitializeWinWrapEngine(isCultureAware, lcid);    // creates WinWrap adapter
        }

        public override void Shutdown()
        {
            // Shuts down and cleans up the variable catalogs
            HostVariableStore.Shutdown();
            // Shuts down and destroys WinWrap adapter
            UninitializeWinWrapEngine();
        }

        private void InitializeWinWrapEngine(bool isCultureAware, int lcid)
        {
            // Initialize WinWrap

            WinWrapEngine = new BasicNoUIObj { Secret = WinWrapSecrets.GetWinWrapSecret() };
            WinWrapEngine.Initialize();

            // The variable engine debug trace event overwrites the variable debug trace event, so only
            //  add it if the VE is supposed to be debugging
            if (DebuggingSettings.VariableEngine.Enabled)
            {
                // Appends text to the Immediate window,
                WinWrapEngine.DebugTrace += WinWrapEngine_DebugTrace;
                WinWrapEngine.Trace(TraceConstants.TraceAll);
            }


            // Clears the contents of the Immediate window
            WinWrapEngine.DebugClear += WinWrapEngine_DebugClear;
            // Appends text to the Immediate window, optionally on its own line
            WinWrapEngine.DebugPrint += WinWrapEngine_DebugPrint;
            // The ReadMacro event handler provides us with a way to load the script text
            WinWrapEngine.ReadMacro += WinWrapEngine_ReadMacro;

            // Set the caption for the IDE
            WinWrapEngine.Caption = "AutoMate BASIC";
            // Don't display the icon in the taskbar
            WinWrapEngine.TaskbarIconMode = TaskbarIconModeConstants.tskIconNeverDisplay;

            /* Create our hidden code. We will load methods into this code as they are utilized so there's no 
                overhead at startup or after the size of this grows again       */
            WinWrapEngine.HiddenCode = "\r\n";

            /* Add a good collection of features.  Run `WinWrapEngine.Features` to see a list of available features */

            WinWrapEngine.AddExtension("$Feature WWBv9.0 True", null);          // Allow us to directly reference entities, eliminating the need to pass string to our own Evaluate()
            WinWrapEngine.AddExtension("$Feature WWB.NET False", null);         // Must turn off WWB.NET compatibility so that our own WWB.NET module may be loaded
            WinWrapEngine.AddExtension("$Feature ExtensionCache False", null); // Must turn off extension caching so we don't sabotage our extension building
            WinWrapEngine.AddExtension("$Feature CoroutineSameThread True", null);

            // Set the LCID
            if (!isCultureAware)
            {
                string initString = $"Sub Main\r\n   SetLocale({lcid.ToString()}) \r\nEnd Sub\r\n";
                // ExecuteScript loads its module through the ReadMacro handler, so this call must
                // stay after that handler is attached. Its "Sub Main" is renamed like any other
                // script.
                ExecuteScript(initString);
            }

            /* Some information about AddExtensions found here:
               http://wwbnet.com/manual/net/example-csharp-adding-object.htm

               AddExtension()
               - "#" indicates that the first parameter of the function is an assembly
               - an object would be accessed with a path like "VariableEngine.RootVariableObject..."

               AddExtensionObject()
               - the first parameter is the name used in the scripts to identify the object
               - this means you wouldn't provide the fully qualified name
               - e.g.: AddExtensionObject("VariableEngine.RootVariableObject", RootVariableObject)
               - the object can then be accessed in a path with like "VariableEngine.RootVariableObject..."
               - to simplify access paths, you can choose to pass an empty string as the first parameter
               - e.g.: AddExtensionObject("", RootVariableObject)
               - the object can then be accessed in a path with like "VariableList"
            */

            // Create Root Variable object in WinWrap

            if (WinWrapEngine.AddExtension("#", typeof(AutoMateVariableDynamicObject).Assembly))
            {
                if (!WinWrapEngine.AddExtensionObject("", RootVariableDynamicObj))
                {
                    throw new Exception("AddExtensionObject failed for root variable list");
                }
            }
            else
            {
                throw new Exception("AddExtension failed for variable list dynamic object type");
            }

            // Create Error Info object in WinWrap
            // To access error data with a path like: AMError.<member variable/property>

            if (theStepErrorData != null)
            {
                // If this assembly cannot be added, AMError is not registered and no error is
                // raised.
                if (WinWrapEngine.AddExtension("#", typeof(StepError).Assembly))
                {
                    if (!WinWrapEngine.AddExtensionObject("AMError", theStepErrorData._InternalLastStepError))
                    {
                        throw new Exception("AddExtensionObject failed for theStepErrorData");
                    }
                }
            }

            // Create Extended Functions object in WinWrap
            // To access extended functions, call them directly, similar to functions from other assemblies
            if (ExtendedFunctionsIntf != null)
            {
                WinWrapEngine.AddExtension("", ExtendedFunctionsIntf);
            }

        }

        /// <summary>
        /// Each teardown step has its own try block, so a failure in one step does not stop the
        /// rest. Handlers are detached first so no events reach this adapter while the engine shuts
        /// down.
        /// </summary>
        private void UninitializeWinWrapEngine()
        {
            // WinWrap Basic Engine instance

            if (WinWrapEngine != null)
            {
                try
                {
                    WinWrapEngine.DebugClear -= WinWrapEngine_DebugClear;
                    WinWrapEngine.DebugPrint -= WinWrapEngine_DebugPrint;
                    WinWrapEngine.ReadMacro -= WinWrapEngine_ReadMacro;
                    WinWrapEngine.DebugTrace -= WinWrapEngine_DebugTrace;
                }
                catch { }

                // Disconnect our dynamic objects
                try
                {
                    WinWrapEngine.Disconnect();
                }
                catch (Exception e)
                {
                    string s = String.Format("Error with WinWrapEngine.Disconnect()\n{0}", e.ToString());
                    StringManager.GuardedWriteToEventLog(EventLogSourceName, s, System.Diagnostics.EventLogEntryType.Error);
                }
                // Shut down the engine
                try
                {
                    WinWrapEngine.Shutdown();
                }
                catch (Exception e)
                {
                    string s = String.Format("Error with WinWrapEngine.Shutdown()\n{0}", e.ToString());
                    StringManager.GuardedWriteToEventLog(EventLogSourceName, "Error with WinWrapEngine.Shutdown()", System.Diagnostics.EventLogEntryType.Error);
                }
                try
                {
                    WinWrapEngine.Dispose();
                }
                catch (Exception e)
                {
                    string s = String.Format("Error with WinWrapEngine.Dispose()\n{0}", e.ToString());
                    StringManager.GuardedWriteToEventLog(EventLogSourceName, "Error with WinWrapEngine.Dispose()", System.Diagnostics.EventLogEntryType.Error);
                }

            }
        }

        /// <summary>
        /// The engine is called directly, bypassing the shortcuts in
        /// EvaluateExpressionObjectResult.
        /// </summary>
        public override string EvaluateExpressionStringResult(string Expression)
        {
            return CleanResultString(WinWrapEngine.Evaluate(Expression));
        }

        /// <summary>
        /// A null or blank name is never a variable. A dotted path is resolved segment by segment
        /// from its first segment's catalog, or from the given scope's catalog when a scope is
        /// supplied.
        /// </summary>
        public override bool VariableExists(string variableName, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            if (String.IsNullOrWhiteSpace(variableName)) { return false; }

            // Create catalogName and variableEntryName so that we can follow the variable paths as we look for variables
            VariableCatalog aCatalog;

            var nameSegments = variableName.Split('.');

            // if there's more than one variable in the name, we'll need to start at the scope's root
            // to find all the parents.  ex: varable1.variable2.variable3 means we will need varable3's container
            // LocateVariableContainer's containerName might not be variable3's immediate container.
            string variableEntryName = Regex.Replace(nameSegments[0], @"\(+.*", String.Empty);


            if (nameSegments.Length > 1)
            {
                // Variable Path

                // Determine the starting catalog
                if (scope == AutoMateVariableScopeType.Undefined)
                {
                    //Determine the scope of the first variable name, which the base for this path
                    aCatalog = GetVariableCatalog(variableEntryName);
                }
                else
                {
                    // An explicit scope overrides the catalog lookup for the first segment.
                    aCatalog = HostVariableStore.VariableCatalogByScope(scope);
                }

                // Check that root variables exist
                if (aCatalog == null)
                {
                    return false;
                }

                // Step through the path to the variable's container
                for (int i = 0; i < nameSegments.Length - 1; i++)
                {

                    variableEntryName = Regex.Replace(nameSegments[i], @"\(+.*", String.Empty);


                    VariableCatalogEntry variablePathEntry = aCatalog.GetVariableEntry(variableEntryName);
                    if (variablePathEntry == null)
                    {
                        return false;
                    }

                    // A '[' in the base object's type name marks an array entry. The element at
                    // the segment's indexes is the next catalog; any other entry is itself the
                    // next catalog.
                    if (!variablePathEntry.Properties.BaseObjectTypeName.Contains("["))
                    {
                        aCatalog = (VariableCatalog)variablePathEntry.Properties.BaseObject;

                        // set the current row of ResultSets in the path
                        var rsc = aCatalog as DatasetVariableCatalog;
                        // For a dataset catalog with exactly one index, the current row is moved
                        // to that index, so later segments read that row. This happens even though
                        // the method only checks existence. With no index, or with several, the
                        // row is left as it was.
                        if (rsc != null)
                        {
                            var indexes = ExtractIndexes(nameSegments[i]);
                            if (indexes != null && indexes.Length == 1)
                            {
                                rsc.SetCurrentRow(indexes[0]);
                            }
                        }
                    }
                    else
                    {
                        var indexes = ExtractIndexes(nameSegments[i]);
                        // An array segment without index text means the path does not exist.
                        if (indexes == null) return false;
                        var aArray = (System.Array)variablePathEntry.Properties.BaseObject;
                        // An index outside the array's bounds makes GetValue throw instead of
                        // returning false.
                        aCatalog = (VariableCatalog)aArray.GetValue(indexes);
                    }
                }

                // Look for the variable in the discovered catalog
                variableEntryName = Regex.Replace(nameSegments[nameSegments.Length - 1], @"\(+.*", String.Empty);


                // Only the name of the last segment is checked; any index text on it is ignored.
                return aCatalog.VariableExists(variableEntryName);
            }

            // Simple Variable

            // Determine the starting variable catalog
            if (scope != AutoMateVariableScopeType.Undefined)
            {
                // When the ModuleScope or ProcessScope is specified search these scopes
                return HostVariableStore.VariableCatalogByScope(scope).VariableExists(variableEntryName);
            }
            else
            {
                // Otherwise, look for the variable in the root, local and enclosing scopes
                if (HostVariableStore.RootVariableCatalog.VariableExists(variableEntryName))
                {
                    return true;
                }

                if (HostVariableStore.LocalScopeCatalog.VariableExists(variableEntryName))
                {
                    return true;
                }

                // Support any scoping, not just the current function's
                aCatalog = HostVariableStore.RootVariableCatalog;
                // Walks outward through each ScopingCatalog, starting from the root catalog. The
                // first match wins, and the end of the chain gives false.
                while (aCatalog.ScopingCatalog != null)
                {
                    aCatalog = aCatalog.ScopingCatalog;
                    if (aCatalog.VariableExists(variableEntryName))
                    {
                        return true;
                    }
                }

                return false;
            }
        }


        private bool IsFunctionVariable(string variableName, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            // CC-950
            // Determine if the variable is a Variable Function

            VariableCatalog aCatalog;
            string aCatalogName = Regex.Replace(variableName, @"\(+.*", String.Empty);

            if (scope != AutoMateVariableScopeType.Undefined)
            {
                // When the ModuleScope or ProcessScope is specified search these scopes
                aCatalog = HostVariableStore.VariableCatalogByScope(scope);
            }
            else
            {
                // Otherwise, look for the variable starting with ProcessScope or the
                // declared aCatalogName
                aCatalog = GetVariableCatalog(aCatalogName);
            }

            return aCatalog == null ? false : aCatalog.IsFunctionVariable(aCatalogName);

        }

        /// <summary>
        /// Removes wrapper characters from an engine result. "{a,b}" becomes "a,b", and "True" or
        /// "false" (any case) is returned unchanged. A quoted value such as "\"abc\"" becomes
        /// "abc", "#x#" becomes "x", and any other text loses its last character. The input must
        /// not be null.
        /// </summary>
        private string CleanResultString(string UncleanAnswer)
        {
            // Check for a structure
            if (UncleanAnswer.Length >= 2
                && UncleanAnswer[0] == '{' && UncleanAnswer[UncleanAnswer.Length - 1] == '}')
            {
                return UncleanAnswer.Substring(1, UncleanAnswer.Length - 2);
            }

            // Added support for "True" and "False" boolean values
            string Answer = UncleanAnswer.ToUpper();
            if (Answer == "TRUE" || Answer == "FALSE")
            {
                // Leave boolean values alone
                return UncleanAnswer;
            }

            // if the result is a string, it will have the string prefix '''' stored at the beginning of the variable
            // Check for that and remove it,  We cannot use the .Trim command simply because the string may be an empty string
            // which should be honored as a string
            if (UncleanAnswer.Length > 0)
            {
                string theFirstChar = "";
                string theLastChar = "";

                // CC-1272: Handle strings of length one or less.
                switch (UncleanAnswer.Length)
                {
                    // A single character, even a digit such as "5", becomes an empty string.
                    case 1:
                        // Remove last character
                        return UncleanAnswer.Substring(0, UncleanAnswer.Length - 1);
                    default:
                        theFirstChar = UncleanAnswer.Substring(0, 1);
                        theLastChar = UncleanAnswer.Substring(UncleanAnswer.Length - 1, 1);
                        if ((theFirstChar == @"""") && (theLastChar == @""""))
                        {
                            // Leave quotes inside expressions
                            return UncleanAnswer.Substring(1, UncleanAnswer.Length - 2);
                        }
                        if ((theFirstChar == @"#") && (theLastChar == @"#"))
                        {
                            // Leave quotes inside expressions
                            return UncleanAnswer.Substring(1, UncleanAnswer.Length - 2);
                        }

                        // Remove last character
                        return UncleanAnswer.Substring(0, UncleanAnswer.Length - 1);
                }
            }
            else
            {
                return UncleanAnswer;
            }
        }

        // This method cleans only quotes, not braces which may be needed as is for structure results [CC-1710]
        private string CleanResultStringNoTrim(string UncleanAnswer)
        {
            // Strips one matching pair of {}, "" or ## and otherwise returns the text unchanged.
            // Unlike CleanResultString, it never drops a trailing character: "\"a\"" becomes "a",
            // and "42" stays "42".
            if (UncleanAnswer.Length > 1)
            {
                var theFirstChar = UncleanAnswer[0];
                var theLastChar = UncleanAnswer[UncleanAnswer.Length - 1];
                if ((theFirstChar == '{' && theLastChar == '}')
                    || (theFirstChar == '"' && theLastChar == '"')
                    || (theFirstChar == '#' && theLastChar == '#'))
                {
                    return UncleanAnswer.Substring(1, UncleanAnswer.Length - 2);
                }
            }
            return UncleanAnswer;
        }

        protected override string EvaluateExpressionForEvaluateObject(string Expression,
            ref string ErrorText, ref Int32 ErrorNumber, Boolean CleanResult)
        {
            string EvalResult = EvaluateExpression(Expression);
            if (CleanResult)
            {
                EvalResult = CleanResultStringNoTrim(EvalResult);
            }

            // WinWrap cleared the error when/if the evaluation worked
            if (WinWrapEngine.Error != null)
            {
                ErrorText = WinWrapEngine.Error.Text;
                ErrorNumber = WinWrapEngine.Error.Number;
            }

            return EvalResult;
        }

        // This function adds the script objects to be compiled in the next function that gets compiled
        // winwrap methods then can locate the script objects as if they were local methods
        public override void IncludeExternalScript(string ScriptFile)
        {
            if (!WinWrapEngine.LoadModule(ScriptFile))
            {
                throw new VariableEngineScriptExtensionCannotBeAddedException(ScriptFile);
            }
        }

        // CC-1250
        public override void RegisterVBAReference(string ReferenceString)
        {
            // The first twelve characters of the trimmed text are dropped, and the rest is the
            // reference. Shorter input makes Substring throw.
            string Reference = ReferenceString.Trim().Substring(12);
            // The reference is registered with events first, then without them. The exception
            // reports the text as passed in.
            if (!WinWrapEngine.AddExtensionWithEvents(Reference, null))
            {
                if (!WinWrapEngine.AddExtension(Reference, null))
                {
                    throw new VariableEngineScriptExtensionCannotBeAddedException(ReferenceString);
                }
            }
        }

        public override void RegisterScriptMethod(string Script)
        {
            // Hidden code only grows; each script is appended after a line break.
            WinWrapEngine.HiddenCode += "\r\n" + Script;
        }

        // This function loads the script into a new module under a unique sub name.
        // The module text is supplied by the ReadMacro event handler.
        private WinWrap.Basic.Module RegisterScriptMethod(string Script, bool ReplaceSubMainDeclaration, out string FunctionSubScriptName)
        {
            // The counter is incremented before use, so the first module is named x__InternalSub1.
            // Names are never reused by this adapter instance.
            _nextFunctionSubScriptIndex++;
            FunctionSubScriptName = NextFunctionSubScriptPrefix + _nextFunctionSubScriptIndex;
            // The same starred name is passed to ModuleInstance and UnloadModule, and
            // ExecuteScript compares it with the engine error's File to decide whether an error
            // belongs to this run.
            string SubRef = "*" + FunctionSubScriptName;

            // CC-1583 Replaced hidden code with this WinWrap module mechanism because hidden code wouldn't
            //  release memory on unload, and builds require unloads.  Also, because hidden code would get messy unless
            //  we kept unloading it after ExecuteScript() calls.
            // Build code with forced WWB language
            _nextFunctionSubScriptText = "'#Language \"WWB-COM\"\r\n" + Script;

            if (ReplaceSubMainDeclaration)
            {
                // Every occurrence is replaced, in any letter case. For example, "Sub MainLoop"
                // becomes "Sub x__InternalSub3Loop" when the index is 3.
                _nextFunctionSubScriptText = Regex.Replace(_nextFunctionSubScriptText, "Sub Main", $"Sub {FunctionSubScriptName}", RegexOptions.IgnoreCase);
            }


            // Loading the module raises ReadMacro, whose handler hands over
            // _nextFunctionSubScriptText, so that text must be set before this call. A null return
            // means no module was loaded; ExecuteScript checks for that case.
            return WinWrapEngine.ModuleInstance(SubRef, false);
        }

        /// <summary>
        /// This replaces the engine's Code. ExtendedErrorText is always returned empty.
        /// </summary>
        public override bool CheckExpressionSyntax(string Expression, out string ExtendedErrorText)
        {
            ExtendedErrorText = string.Empty;
            WinWrapEngine.Code = $"Sub Main\r\n{Expression}\r\nEnd Sub\r\n";
            return WinWrapEngine.SyntaxCheck();
        }

        /// <summary>
        /// Null or blank input is returned unchanged.
        /// </summary>
        public override string EvaluateExpression(string expression)
        {
            if (String.IsNullOrWhiteSpace(expression)) return expression;

            object result = EvaluateExpressionObjectResult(expression);
            return ConvertResultObjectToString(result);
        }

        /// <summary>
        /// Expressions are tried in order: a plain dotted path, a single function call, a call
        /// inside a dotted path, and finally the script engine. Blank input gives null.
        /// </summary>
        public override object EvaluateExpressionObjectResult(string expression)
        {
            if (String.IsNullOrWhiteSpace(expression)) return null;

            expression = expression.Trim();

            // A plain variable path
            if (RegexVariablePathIdentifier.IsMatch(expression))
            {
                // Paths starting with "AMError." are read from the last step error instead of the
                // variable catalogs.
                return expression.StartsWith("AMError.")
                    ? GetLastErrorInfo(expression)
                    : GetVariableValueObject(expression);
            }

            if (RegexFunctionIdentifier.IsMatch(expression))
            {
                // Cache the names of the extended functions
                if (_extendedFunctions == null)
                {
                    // Shared by all adapter instances and filled on the first function-shaped
                    // expression. Overloaded names appear more than once.
                    _extendedFunctions = new List<string>(typeof(IExtendedFunctions).GetMethods().Select(x => x.Name).ToList());
                }

                string variableName = expression.Substring(0, expression.IndexOf('('));
                // Extended function names take precedence over variables of the same name.
                if (_extendedFunctions.Any(x => x == variableName))
                {
                    return InvokeExtendedFunctionExpression(expression);
                }

                // A name that is not a variable falls through to the script engine. A variable
                // that is not a function variable is read with the whole expression, which lets
                // indexed reads such as "arr(2)" work.
                if (VariableExists(variableName))
                {
                    if (IsFunctionVariable(variableName))
                    {
                        PerformMethod(expression);
                        // A function variable is executed first, and its result is read from
                        // FuncRsltName.
                        return GetVariableValueObject(FuncRsltName);
                    }
                    return GetVariableValueObject(expression);
                }
            }
            else if (RegexObjectIdentifier.IsMatch(expression))
            {
                if (VariableExists(expression))
                {
                    return GetVariableValueObject(expression);
                }
            }

            // Let the script engine evaluate anything else
            SetLHS(null);
            ExecuteScript(String.Format(WrapScript, "Expr__LHS = (" + expression + ")"));
            return HostVariableStore.LocalScopeCatalog.GetVariableValueObject(LHSName, null);
        }

        public override void ExecuteExpression(string expression)
        {
            // Use a generic function to execute the function
            ExecuteScript(String.Format(WrapScript, expression));
        }

        /// <summary>
        /// Each call builds a fresh module under a unique sub name, calls it, and unloads it in the
        /// finally block. Errors are mapped to engine exceptions after that block, so the module is
        /// already unloaded when any mapped exception reaches the caller.
        /// </summary>
        public override void ExecuteScript(string script)
        {
            // Cleared so a mapped exception stored by an earlier call is never rethrown for this
            // one.
            LastStoredException = null;
            Exception ExecuteException = null;
            // Prepare for an unknown function name
            string SubScriptName = string.Empty;

            // CC-1583 Another complex mechanism to avoid New calls
            WinWrap.Basic.Module myFunctionSubScripts = null;

            try
            {
                // Replace the starting "Sub Main" declaration, which is sometimes misinterpreted as a function.
                myFunctionSubScripts = RegisterScriptMethod(script, true, out string functionSubScriptName);
                // Locate the script "function"
                SubScriptName = "*" + functionSubScriptName;

                // CC-1583 Another complex mechanism to avoid New calls
                if (myFunctionSubScripts != null)
                {
                    // The "method" we wrote into the module text binds when called
                    myFunctionSubScripts.Call(functionSubScriptName);
                }
                else
                {
                    // Check for unload error. There is no external Messagebox function, so we don't access this error handler.
                    if (WinWrapEngine.Error != null && WinWrapEngine.Error.Number == 10519)
                    {
                        // With no module loaded, only this error number is thrown here. Other
                        // engine errors are handled by the check after the finally block.
                        throw new Exception(WinWrapEngine.Error.Text);
                    }
                }
            }
            catch (MissingMemberException me)
            {
                // Catch and map from readonly system object to readonly variable
                if (me.Message.IndexOf("VariableEngine.RuntimeObjects", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    // Captures the word between the last '.' and a closing single quote. For
                    // example, "...RuntimeObjects.Foo'" gives "Foo".
                    GroupCollection mGroupCollection = Regex.Match(me.Message, "\\.(\\w+)'").Groups;
                    if (mGroupCollection.Count == 2)
                    {
                        throw new VariableEngineVariableIsReadOnlyException(mGroupCollection[1].Value);
                    }
                    else
                    {
                        throw new VariableEngineVariableIsReadOnlyException("");
                    }
                }
                else
                {
                    // Catch and map from readonly step error system object to readonly variable
                    if (me.Message.IndexOf("StepError", StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        GroupCollection mGroupCollection = Regex.Match(me.Message, "\\.(\\w+)'").Groups;
                        if (mGroupCollection.Count == 2)
                        {
                            string propertyName = mGroupCollection[1].Value;
                            // The property name is matched without regard to case. An existing
                            // StepError property is reported as read-only, and any other name is
                            // reported as missing.
                            if (typeof(StepError).GetProperty(propertyName, BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance) != null)
                            {
                                throw new VariableEngineVariableIsReadOnlyException("AMError." + propertyName);
                            }
                            else
                            {
                                throw new VariableEngineVarDoesNotExistException($"AMError.{propertyName}");
                            }
                        }
                        else
                        {
                            throw new VariableEngineVarDoesNotExistException("");
                        }
                    }
                }
                // Any other MissingMemberException is rethrown unchanged. The finally block still
                // unloads the module.
                throw;
            }
            catch (COMException ce)
            {
                // CR-1804 Receiving a syntax error caused by a missing parameter
                if (ce.ErrorCode == -2146818198)
                {
                    throw new VariableEngineSyntaxErrorException(@"Syntax error, possibly missing required parameter in function call", null);
                }
                // Check for Cannot populate dataset error condition
                else if (ce.ErrorCode == -2146818197)
                {
                    if (ce.Message.Contains("ActiveX Automation: no such property or method."))
                    {
                        // Recovers the assignment target from a script of the form "Option
                        // Explicit\r\nSub Main\r\nds = Expr__RHS\r\nEnd Sub", which yields "ds". A
                        // script of any other shape leaves more of its text in the message.
                        var variableName = script.Replace("Option Explicit\r\nSub Main\r\n", String.Empty).Replace(" = Expr__RHS\r\nEnd Sub", String.Empty);
                        var errorMessage = "Dataset \"" + variableName + "\" cannot be populated.";
                        throw new VariableEngineSyntaxErrorException(errorMessage, null);
                    }
                    throw;
                }

                // CC-2418: Catch type mismatch exceptions
                else if (ce.Message?.Contains("type mismatch") == true)
                {
                    // Apply our specific variable exception type
                    // CC-2408: Include private compile version for better error messages.
                    LastStoredException = new VariableEngineOperatorOperandMismatchException();
                    // Stored rather than thrown, so it is raised by the check below after the
                    // module has been unloaded.
                    ExecuteException = ce;
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Messages starting "Conversion from " become an operand mismatch. Every other
                // exception is kept and wrapped below as an internal exception.
                if (ex.Message.StartsWith("Conversion from "))
                    LastStoredException = new VariableEngineOperatorOperandMismatchException();

                ExecuteException = ex;
                // CC-1707 & CC-1709: The WinWrapEngine.Error object here is no longer reliable, so we moved the
                //  error type handling to just after generic exception handling. Variable exceptions are stored above,
                //  and this code runs after Finally below.
            }
            finally
            {
                // CC-1583 Another complex mechanism to avoid New calls
                if (myFunctionSubScripts != null)
                {
                    // Relese Module Object
                    myFunctionSubScripts.Dispose();
                    WinWrapEngine.UnloadModule(SubScriptName);
                }
            }

            // An engine error is raised only when it belongs to this module's file or an exception
            // was caught. Errors recorded for other files are ignored.
            if ((WinWrapEngine.Error != null && WinWrapEngine.Error.File == SubScriptName) || ExecuteException != null)
            {
                // CC-2408: Include private compile version for better error messages.
                if (LastStoredException != null)
                    throw LastStoredException;

                if (ExecuteException != null)
                {
                    if (WinWrapEngine.Error != null && WinWrapEngine.Error.Number == -2146818198)
                        throw new VariableEngineSyntaxErrorException(WinWrapEngine.Error.Text, null);

                    // CC-2418: Remove source code line and character information to better hide this from the customer.
                    string ErrMessage = Regex.Replace(ExecuteException.Message, @"\[.*", String.Empty).Trim();

                    throw new VariableEngineInternalException("Script execution exception: " + ErrMessage, ExecuteException);
                }

                // Map the WinWrap error number to our exception types
                switch (WinWrapEngine.Error.Number)
                {
                    case -2146818198:
                    case 10576:
                        throw new VariableEngineSyntaxErrorException(WinWrapEngine.Error.Text, null);
                    case 10538:
                        throw new VariableEngineOperatorOperandMismatchException();
                    case 10606:
                    case 10608:
                        throw new VariableEngineVarDoesNotExistException();
                    case -2146233088:
                        throw new VariableEngineInternalException(WinWrapEngine.Error.Text, null);
                    default:
                        throw new VariableEngineInternalException("Unhandled script error: " + WinWrapEngine.Error.Text, null);
                }
            }
        }

        /// <summary>
        /// Only the first method with this name is considered. A function without parameters must
        /// get no arguments, and one with parameters must get exactly as many. Parameters of type
        /// object receive the argument as is; other types are converted when the runtime type
        /// differs, so "12" passed to an int parameter becomes 12. A null argument for a typed
        /// parameter fails in the conversion loop and is reported as an operand mismatch.
        /// </summary>
        public object InvokeExtendedFunction(string methodName, object[] args = null)
        {
            // Locate method with provided name
            var method = typeof(IExtendedFunctions).GetMethods().FirstOrDefault(x => x.Name == methodName);
            if (method == null) throw new VariableEngineSyntaxErrorException($"Syntax error: the function '{methodName}' does not exist", null);

            // Obtain method parameters and assert there is adequate args and method parameter counts
            var methodParameters = method.GetParameters();
            if (methodParameters.Length == 0 && args != null && args.Length > 0)
                throw new VariableEngineSyntaxErrorException($"Syntax error: the function '{method}' does not require parameters", null);
            if (methodParameters.Length > 0 && (args == null || args.Length == 0 || (args.Length != methodParameters.Length)))
                throw new VariableEngineSyntaxErrorException($"Syntax error, possibly missing required parameter in '{method}' function call", null);

            // Transform parameters, converting if necessary
            List<object> parameters = null;
            if (methodParameters.Length > 0)
            {
                parameters = new List<object>();
                try
                {
                    for (int i = 0; i < methodParameters.Length; i++)
                    {
                        if (methodParameters[i].ParameterType == typeof(object))
                        {
                            parameters.Add(args[i]);
                            continue;
                        }

                        parameters.Add(methodParameters[i].ParameterType != args[i].GetType()
                            ? Convert.ChangeType(args[i], methodParameters[i].ParameterType)
                            : args[i]);
                    }
                }
                catch
                {
                    throw new VariableEngineOperatorOperandMismatchException();
                }
            }

            // Invoke method with transformed parameters
            object result;
            try
            {
                result = method.Invoke(ExtendedFunctionsIntf, parameters?.ToArray());
            }
            catch (Exception e)
            {
                // Method.Invoke wraps exceptions thrown by the function itself, so the inner
                // exception carries the actual cause.
                throw new VariableEngineInternalException("Function execution exception: " + e.InnerException?.Message, e.InnerException);
            }

            return result;
        }

        /// <summary>
        /// The name is already known to exist, so First cannot fail here. A function without
        /// parameters must be written exactly as "Name()".
        /// </summary>
        private object InvokeExtendedFunctionExpression(string expression)
        {
            // Obtain method name from expression (text before parenthesis)
            string methodName = expression.Substring(0, expression.IndexOf('('));

            // Locate method with provided name
            var method = typeof(IExtendedFunctions).GetMethods().First(x => x.Name == methodName);

            // Obtain method parameters and assert there is adequate args and method parameter counts
            var methodParameters = method.GetParameters();
            if (methodParameters.Length == 0 && method.Name + "()" != expression)
                throw new VariableEngineSyntaxErrorException($"Syntax error: the function '{method}' does not require parameters", null);
            if (methodParameters.Length > 0)
            {
                // Obtain method arguments from expression (text within parenthesis)
                string arguments = expression.Substring(expression.IndexOf('(') + 1).TrimEnd(')');
                if (String.IsNullOrWhiteSpace(arguments))
                    throw new VariableEngineSyntaxErrorException($"Syntax error: the function '{method}' requires parameters", null);

                // Ensure there are the required amount of arguments to invoke method
                var matches = Regex.Matches(arguments, ParameterPattern);
                // The number of argument matches must equal the parameter count. For example,
                // "Left(s, 3)" gives 2 matches.
                if (matches.Count == 0 || matches.Count != methodParameters.Length)
                    throw new VariableEngineSyntaxErrorException(
                        $"Syntax error, possibly missing required parameter in '{method}' function call", null);
            }

            // Build and transform parameters, converting if necessary
            List<object> parameters = null;
            if (methodParameters.Length > 0)
            {
                // Obtain method arguments from expression (text within parenthesis)
                string arguments = expression.Substring(expression.IndexOf('(') + 1).TrimEnd(')');
                if (String.IsNullOrWhiteSpace(arguments))
                    throw new VariableEngineSyntaxErrorException($"Syntax error: the function '{method}' requires parameters", null);

                // Ensure there are the required amount of arguments to invoke method
                var matches = Regex.Matches(arguments, ParameterPattern);
                if (matches.Count == 0 || matches.Count != methodParameters.Length)
                    throw new VariableEngineSyntaxErrorException(
                        $"Syntax error, possibly missing required parameter in '{method}' function call", null);

                // Build and transform the list of arguments provided
                try
                {
                    parameters = new List<object>();
                    for (int i = 0; i < methodParameters.Length; i++)
                    {
                        var match = matches[i].Value;
                        // Determine if the argument is a variable using regex
                        if (Regex.IsMatch(match, $"^{NamePattern}$", RegexOptions.Compiled))
                        {
                            if (!VariableExists(match)) throw new VariableEngineVarDoesNotExistException(match);

                            var value = GetVariableValueObject(match);
                            if (methodParameters[i].ParameterType == typeof(object))
                            {
                                parameters.Add(value);
                            }
                            else if (methodParameters[i].ParameterType == typeof(string))
                            {
                                // Convert the value to a string
                                parameters.Add(ConvertResultObjectToString(value));
                            }
                            else
                            {
                                parameters.Add(Convert.ChangeType(value, methodParameters[i].ParameterType));
                            }
                        }
                        else
                        {
                            // At this point, we assume the argument to be a constant or complex, just pass it along
                            if (methodParameters[i].ParameterType == typeof(string) ||
                                methodParameters[i].ParameterType == typeof(object))
                            {
                                // All leading and trailing double quotes are removed. For example,
                                // "\"abc\"" becomes "abc".
                                parameters.Add(match.TrimStart('"').TrimEnd('"'));
                                continue;
                            }

                            // String-to-number conversion uses the current culture.
                            parameters.Add(Convert.ChangeType(match.TrimStart('"').TrimEnd('"'),
                                methodParameters[i].ParameterType));
                        }
                    }
                }
                catch(VariableEngineVarDoesNotExistException)
                {
                    // Kept as is so a missing variable is not reported as an operand mismatch.
                    throw;
                }
                catch
                {
                    throw new VariableEngineOperatorOperandMismatchException();
                }
            }

            // Invoke method with transformed parameters
            object result;
            try
            {
                result = method.Invoke(ExtendedFunctionsIntf, parameters?.ToArray());
            }
            catch (Exception e)
            {
                throw new VariableEngineInternalException("Function execution exception: " + e.InnerException?.Message, e.InnerException);
            }

            return result;
        }

        /// <summary>
        /// The argument count is not checked here; that is left to ExecuteAMLFunction. A dataset
        /// variable is passed as its hosted DataSet, a constant is passed as text with its quotes
        /// trimmed, so "12" is passed as a string, and empty parentheses give an empty list.
        /// </summary>
        private void PerformMethod(string expression)
        {
            // This is a AutoMate Function

            // Extract the function's name
            string methodName = expression.Substring(0, expression.IndexOf('('));

            string arguments = expression.Substring(expression.IndexOf('(') + 1).TrimEnd(')');
            List<object> argumentsList = new List<object>();
            if (!String.IsNullOrWhiteSpace(arguments))
            {
                // Confirm that we reveived the correct number of parameters
                var matches = Regex.Matches(arguments, ParameterPattern);
                if (matches.Count == 0) throw new VariableEngineSyntaxErrorException($"Syntax error, possibly missing required parameter in {methodName} function call", null);

                for (int i = 0; i < matches.Count; i++)
                {
                    var match = matches[i].Value;
                    // Determine if the argument is a variable using regex
                    if (Regex.IsMatch(match, $"^{NamePattern}$", RegexOptions.Compiled))
                    {
                        if (!VariableExists(match))
                            throw new VariableEngineVarDoesNotExistException(match);

                        var value = GetVariableValueObject(match);
                        DatasetVariableCatalog catalog;
                        if ((catalog = value as DatasetVariableCatalog) != null)
                            argumentsList.Add(catalog.HostedDataset);
                        else
                            argumentsList.Add(value);
                    }
                    else
                    {
                        // At this point, we assume the argument to be a constant, just pass it along
                        argumentsList.Add(match.TrimStart('"').TrimEnd('"'));
                    }
                }
            }

            ExecuteAMLFunction(methodName, argumentsList);
        }

        /// <summary>
        /// The first bound is always kept, even 0. The second is kept only if it is greater than 0,
        /// and the third only if the second was kept and it is greater than 0. For example, {5,0,7}
        /// gives {5}, {5,3,0} gives {5,3}, and {0} stays {0}.
        /// </summary>
        public override void CreateArray(string name, Int32[] arrayBounds, VariableCatalogEntryParameters parameters)
        {
            if (arrayBounds.Length > VariableEngine.ArrayMaxDimLength)
            {
                throw new VariableEngineValueOutOfRangeException(arrayBounds.Length, 1, 3);
            }

            var trimNulls = new List<int>();
            if (arrayBounds.Length >= 1)
            {
                trimNulls.Add(arrayBounds[0]);

                if (arrayBounds.Length >= 2)
                {
                    if (arrayBounds[1] > 0)
                    {
                        trimNulls.Add(arrayBounds[1]);

                        if (arrayBounds.Length == 3)
                        {
                            if (arrayBounds[2] > 0)
                                trimNulls.Add(arrayBounds[2]);
                        }
                    }
                }
            }

            var targetCatalog = HostVariableStore.VariableCatalogByScope(parameters.Scope);
            targetCatalog.AddArray(name, trimNulls.ToArray(), parameters);
        }

        /// <summary>
        /// A Structure type is kept; anything else becomes Array. It is promoted to Structure when
        /// the element at all-zero indexes is a VariableCatalog. An array with an empty dimension
        /// makes that read throw.
        /// </summary>
        public override void CreateArray(string name, System.Array array, VariableCatalogEntryParameters parameters)
        {
            parameters.Name = name;

            if (parameters.VariableType != AutoMateVariableType.Structure)
                parameters.VariableType = AutoMateVariableType.Array;
            if (array != null && array.Rank > 0)
            {
                if (array.Rank > VariableEngine.ArrayMaxDimLength)
                {
                    throw new VariableEngineValueOutOfRangeException(array.Rank, 1, 3);
                }
                if (parameters.VariableType == AutoMateVariableType.Array)
                {
                    int[] arrayIndex = new int[array.Rank];
                    for (int i = 0; i < arrayIndex.Length; i++) arrayIndex[i] = 0;
                    object obj = array.GetValue(arrayIndex);
                    if (obj is VariableCatalog)
                        parameters.VariableType = AutoMateVariableType.Structure;
                }
            }
            var targetCatalog = HostVariableStore.VariableCatalogByScope(parameters.Scope);
            targetCatalog.AddArray(name, array, parameters);
        }

        public override void CreateVariable(string name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            // Arrays must go through CreateArray.
            if (initialValue != null && initialValue.GetType().IsArray)
                throw new Exception("Use CreateArray(string Name, Int32[] ArrayBounds, VariableCatalogEntryParameters Parameters) instead");

            // CC-2103: Confirm the entire variable path
            GetVariablePath(name, parameters.Scope, out var catalogName);
            parameters.Name = catalogName;

            // CC-1226 : Set replaceIfExists to true
            var targetCatalog = HostVariableStore.VariableCatalogByScope(parameters.Scope);
            // An existing variable with this name is replaced.
            targetCatalog.AddVariableOfType(catalogName, initialValue, parameters, AutoMateVariableType.Variable, true);

		}

        public override void CreateDataset(string name, DataSet theDataset, DatasetVariableCatalogEntryParameters parameters, bool makeLocalCopy = true)
        {
            parameters.Name = name;
            var newDataset = theDataset;
            // DataSet.Copy duplicates both the structure and the data, so later changes to the
            // caller's DataSet do not reach the variable. With false, the caller's own instance is
            // stored.
            if (makeLocalCopy)
            {
                newDataset = theDataset.Copy();
            }
            var targetCatalog = HostVariableStore.VariableCatalogByScope(parameters.Scope);
            targetCatalog.AddDatasetVariable(name, newDataset, parameters);

		}

        /// <summary>
        /// A null field list is accepted, but any null or empty field name is rejected. Bounds stop
        /// at the first one that is not greater than 0: {0,4} gives {} and {3,0,2} gives {3}. Too
        /// many dimensions raise a parameter count error, unlike CreateArray.
        /// </summary>
        public override void CreateStructure(string name, string[] fieldNames, Int32[] arrayBounds, VariableCatalogEntryParameters parameters,
            bool replaceIfExisting = false)
        {
            if (fieldNames != null && fieldNames.Any(string.IsNullOrEmpty))
            {
                throw new VariableEngineInternalException("Missing field names", null);
            }
            if(arrayBounds != null)
            {
                if (arrayBounds.Length > VariableEngine.ArrayMaxDimLength)
                {
                    throw new VariableEngineBadParameterCountException();
                }
                var trimNulls = new List<int>();
                if (arrayBounds.Length != 0 && arrayBounds[0] > 0)
                {
                    trimNulls.Add(arrayBounds[0]);
                    if (arrayBounds.Length > 1 && arrayBounds[1] > 0)
                    {
                        trimNulls.Add(arrayBounds[1]);
                        if (arrayBounds.Length == 3 && arrayBounds[2] > 0)
                            trimNulls.Add(arrayBounds[2]);
                    }
                }
                arrayBounds = trimNulls.ToArray();
            }

            // Collect the catalog names
            string[] catalogNames = name.Split('.');

            // using the scope, (determined by the calling object), get the catalog for the passed scope.
            VariableCatalog aCatalog = HostVariableStore.VariableCatalogByScope(parameters.Scope);

            // validate that the variable path exists in the host catalog for the scope
            if (catalogNames.Length > 1)
            {
                // This walk follows the same rules as VariableExists but throws where that method
                // returns false. Dataset rows are not moved here.
                for (int i = 0; i < catalogNames.Length - 1; i++)
                {
                    string tableEntryName = Regex.Replace(catalogNames[i], @"\(+.*", String.Empty);

                    VariableCatalogEntry variablePathEntry = aCatalog.GetVariableEntry(tableEntryName);
                    if (variablePathEntry == null)
                    {
                        throw new VariableEngineVarDoesNotExistException(name);
                    }
                    else if (!variablePathEntry.Properties.BaseObjectTypeName.Contains("["))
                    {
                        aCatalog = (VariableCatalog)variablePathEntry.Properties.BaseObject;
                    }
                    else
                    {
                        var indexes = ExtractIndexes(catalogNames[i]);
                        if (indexes == null)
                            throw new VariableEngineIndexOutOfRangeException(name);
                        System.Array aArray = (System.Array)variablePathEntry.Properties.BaseObject;
                        aCatalog = (VariableCatalog)aArray.GetValue(indexes);
                    }
                }
            }

            // Index text on the final segment is dropped before the structure is added.
            string catalogName = Regex.Replace(catalogNames[catalogNames.Length - 1], @"\(+.*", String.Empty);

            aCatalog.AddStructure(catalogName, fieldNames, arrayBounds, parameters, replaceIfExisting);


        }

        public override void CreateCOMObjectVariable(string name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            // CC-2103: Confirm the entire variable path
            string catalogName;
            GetVariablePath(name, parameters.Scope, out catalogName);
            parameters.Name = catalogName;
            HostVariableStore.VariableCatalogByScope(parameters.Scope).AddCOMObjectVariable(catalogName, initialValue, parameters);
        }

        public override void CreateAssemblyReferenceVariable(string name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            // CC-2103: Confirm the entire variable path
            string catalogName;
            GetVariablePath(name, parameters.Scope, out catalogName);
            parameters.Name = catalogName;
            HostVariableStore.VariableCatalogByScope(parameters.Scope).AddAssemblyReferenceVariable(catalogName, initialValue, parameters);
        }

        public override void CreateSessionVariable(string name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            // The name is stored as given, without resolving a path.
            parameters.Name = name;
            HostVariableStore.VariableCatalogByScope(parameters.Scope).AddSessionVariable(name, initialValue, parameters);
        }

        // ================================================================================
        private void WinWrapEngine_DebugTrace(object sender, WinWrap.Basic.Classic.TextEventArgs e)
        {
            // The "#define DEBUG" at the top of this file keeps this Debug.WriteLine call compiled
            // in even in builds where DEBUG is not otherwise defined.
            if (VariableStoreAdapterDebugCallback != null && DebuggingSettings.VariableEngine.OutputToDebugFile)
            {
                VariableStoreAdapterDebugCallback.WriteInternalDebugOutputToFileHandler(e.Text);
            }
            if (DebuggingSettings.VariableEngine.OutputToDebugConsole)
            {
                System.Diagnostics.Debug.WriteLine(e.Text);
            }
        }

        // This function provides the text of the module being loaded,
        // which was prepared by RegisterScriptMethod
        private void WinWrapEngine_ReadMacro(object sender, WinWrap.Basic.Classic.ReadMacroEventArgs e)
        {
            // Every module load receives whatever RegisterScriptMethod prepared last, so only one
            // pending module text exists at a time.
            e.Code = _nextFunctionSubScriptText;
            e.Changed = true;
            e.Cancel = false;
        }

        // This function writes text transmitted by the print command
        private void WinWrapEngine_DebugPrint(object sender, WinWrap.Basic.Classic.TextEventArgs e)
        {
            // Output is dropped when no debug callback is set.
            if (VariableStoreAdapterDebugCallback != null)
            {
                VariableStoreAdapterDebugCallback.WriteToDebugOutput(e.Text);
            }
        }

        private void WinWrapEngine_DebugClear(object sender, EventArgs e)
        {
            if (VariableStoreAdapterDebugCallback != null)
            {
                VariableStoreAdapterDebugCallback.ClearDebugOutput();
            }
        }
    }
}
