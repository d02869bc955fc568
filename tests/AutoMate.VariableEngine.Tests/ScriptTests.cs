/*
 * Runs expressions and scripts through the engine, using n = 7 and who = "World" created in the
 * constructor. Checks evaluated results and how script errors map to engine exceptions. Covers
 * scripts that assign variables, create new ones, or call registered and included procedures,
 * along with reference registration, read-only rules, the step error object, debug tracing and
 * culture setup. Tests that change process-wide state, such as the current culture or the debug
 * settings, restore it in finally blocks so later tests see the defaults.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using AutoMate.Interpreter.API;
using AutoMate.Utilities.v11;
using AutoMate.VariableEngine;
using Xunit;

namespace AutoMate.VariableEngine.Tests
{
    public class ScriptTests : EngineTestBase
    {
        /// <summary>
        /// A host object whose Fail method throws a COMException; it is registered as a variable so
        /// that a script call can reach it.
        /// </summary>
        public class FailingAutomation
        {
            public void Fail() => throw new COMException("Automation error", -2146818197);
        }

        /// <summary>
        /// Runs after the base constructor for every test, so each fresh engine starts with n and
        /// who defined.
        /// </summary>
        public ScriptTests()
        {
            // n is created as a number, so arithmetic on it is numeric rather than string
            // concatenation.
            Engine.CreateVariable("n", 7);
            Engine.CreateVariable("who", "World", null);
        }

        [Fact]
        public void GeneralExpressionsAreEvaluatedByTheScriptEngine()
        {
            string errorText = null;
            int errorNumber = 0;

            Assert.Equal("8", Engine.EvaluateExpression("n + 1"));
            Assert.Equal("World!", Engine.EvaluateExpression("who & \"!\""));
            // Single quotes also delimit strings: who & '!' gives "World!".
            Assert.Equal("World!", Engine.EvaluateExpression("who & '!'"));
            Assert.Equal("True", Engine.EvaluateExpression("n > 3 And Not n = 8"));
            // The object result stays numeric, a double 14.0, rather than text.
            Assert.Equal(14.0, Engine.EvaluateExpressionObjectResult("n * 2"));
            Assert.Equal("Total: 14, World?", Engine.EvaluateAutoMateExpression("Total: %n * 2%, %who & \"?\"%"));
            Assert.True(Engine.EvaluateBooleanExpression("n > 3"));
            // Errors are reported through the ref parameters; on success the text result "9" is
            // returned.
            Assert.Equal("9", Engine.EvaluateExpressionForEvaluateObject("n + 2", ref errorText, ref errorNumber));
            Assert.Equal("Worldx!", Engine.EvaluateExpression("Concatenate(who, \"x\") & \"!\""));
            // Syntax is checked without running the statement.
            Assert.True(Engine.CheckExpressionSyntax("x = 1 + 2", out _));
            Assert.False(Engine.CheckExpressionSyntax("x = (", out _));
        }

        [Fact]
        public void ExpressionErrorsAreMappedToEngineExceptions()
        {
            Assert.Throws<VariableEngineSyntaxErrorException>(() => Engine.ExecuteExpression("x = ("));
            Assert.Throws<VariableEngineSyntaxErrorException>(() => Engine.EvaluateExpression("n +"));
            // The message quotes the missing variable's name.
            Assert.Contains("'nobody'", Assert.Throws<VariableEngineVarDoesNotExistException>(() => Engine.EvaluateExpression("nobody + 1")).Message);
            // Adding a non-numeric string to a number is an operand mismatch.
            Assert.Throws<VariableEngineOperatorOperandMismatchException>(() => Engine.EvaluateExpression("n + \"abc\""));
            Engine.CreateAssemblyReferenceVariable("automation", new FailingAutomation(), new VariableCatalogEntryParameters());
            // The COM exception from the host object passes out unchanged instead of being mapped
            // to an engine exception.
            Assert.Throws<COMException>(() => Engine.ExecuteScript("Sub Main\r\n  automation.Fail\r\nEnd Sub"));
        }

        [Fact]
        public void ScriptsAssignVariablesAndWriteToTheDebugOutput()
        {
            var output = new List<string>();
            // Debug.Print and Debug.Clear raise these events, recorded here in the order they
            // fire.
            Engine.OnWriteToDebugOutput += (s, a) => output.Add(a.Text);
            Engine.OnClearDebugOutput += (s, a) => output.Add("(cleared)");
            Engine.CreateArray("arr", new[] { 3 });
            Engine.CreateStructure("s", new[] { "f" }, null, new VariableCatalogEntryParameters());
            Engine.CreateDataset("ds", new[] { "Name" }, new[,] { { "a", "b" } });

            // Traced: n becomes 21, arr(1) becomes "x", s.f becomes "xy", ds(2).Name becomes "B",
            // then one print and one clear.
            Engine.ExecuteScript("Sub Main\r\n  n = n * 3\r\n  arr(1) = \"x\"\r\n  s.f = arr(1) & \"y\"\r\n  ds(2).Name = \"B\"\r\n  Debug.Print \"Hello \" & who\r\n  Debug.Clear\r\nEnd Sub");
            // The &quot; entities are read as quote marks, so who becomes "Bob".
            Engine.EvaluateUpdateExpression("who = &quot;Bob&quot;");

            Assert.Equal(new[] { "Hello World", "(cleared)" }, output);
            Assert.Equal("21|x|xy|B|Bob", string.Join("|", Engine.EvaluateExpression("n"), Engine.EvaluateExpression("arr(1)"), Engine.EvaluateExpression("s.f"), Engine.EvaluateExpression("ds(2).Name"), Engine.EvaluateExpression("who")));
        }

        [Fact]
        public void ScriptsCreateVariablesThroughTheVariableObject()
        {
            // An empty DataSet is exposed as "table" so the script can pass it to AddDataset.
            Engine.CreateAssemblyReferenceVariable("table", new DataSet(), new VariableCatalogEntryParameters());
            CultureInfo before = CultureInfo.CurrentCulture;
            // A non-default culture is active while the script runs; the final assert shows the
            // date text is still read month first.
            CultureInfo.CurrentCulture = new CultureInfo("ar-SA");

            try
            {
                // Arguments are positional. The asserts below show na has two dimensions, ns(1)
                // exists with field b, and nd has no rows.
                Engine.ExecuteScript("Sub Main\r\n" +
                    "AddVariable \"nv\", \"hello\", \"\", 0, 1, False, False, True, False\r\n" +
                    "AddArray \"na\", \"\", \"\", 0, 2, False, False, True, False, 3, 2, 0\r\n" +
                    "AddStructure \"ns\", \"\", \"a,b\", 2, 0, 0, False, False, True, False, False\r\n" +
                    "AddDataset \"nd\", table, \"\", False, False, True, False, False, False, \"01/02/2024 10:00:00\", 0, \"\", \"\"\r\n" +
                    "na(2, 1) = 4\r\n" +
                    "ns(1).b = \"B\"\r\n" +
                    "End Sub");
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }

            Assert.Equal("hello", Engine.EvaluateExpression("nv"));
            Assert.Equal(2, Engine.GetArrayDimensions("na"));
            // na(2, 1) holds 4, so adding 1 gives "5".
            Assert.Equal("5", Engine.EvaluateExpression("na(2, 1) + 1"));
            Assert.Equal("B", Engine.EvaluateExpression("ns(1).b"));
            Assert.Equal("0", Engine.EvaluateExpression("nd.TotalRows"));
            Assert.Equal(new System.DateTime(2024, 1, 2, 10, 0, 0), Engine.EvaluateExpressionObjectResult("nd.ExecutionDate"));
        }

        [Fact]
        public void RegisteredAndIncludedProceduresAreCalledFromLaterScripts()
        {
            var output = new List<string>();
            Engine.OnWriteToDebugOutput += (s, a) => output.Add(a.Text);
            string module = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".bas");
            // A temporary module defining Greet, included below and deleted after the script runs.
            File.WriteAllText(module, "Sub Greet(ByVal name As String)\r\n  Debug.Print \"Hi \" & name\r\nEnd Sub\r\n");

            // Twice becomes callable from later scripts and from expressions.
            Engine.RegisterScriptMethod("Function Twice(x)\r\n  Twice = x * 2\r\nEnd Function");
            Engine.IncludeExternalScript(module);
            Engine.ExecuteScript("Sub Main\r\nGreet who\r\nCall Greet(Twice(n))\r\nEnd Sub");
            File.Delete(module);

            Assert.Equal("15", Engine.EvaluateExpression("Twice(n) + 1"));
            // Greet who prints "Hi World", and Twice(7) = 14 prints "Hi 14".
            Assert.Equal(new[] { "Hi World", "Hi 14" }, output);
            // The file is gone by now, so including it again fails with the extension exception.
            Assert.Throws<VariableEngineScriptExtensionCannotBeAddedException>(() => Engine.IncludeExternalScript(module));
        }

        [Fact]
        public void ReferencesAreAddedWhenTheirAssemblyLoads()
        {
            Engine.RegisterVBAReference("'#Reference System.Xml");
            // Spaces around the directive are accepted.
            Engine.RegisterVBAReference(" '#Reference System.Data ");

            // A reference to an assembly that cannot be loaded is refused.
            Assert.Throws<VariableEngineScriptExtensionCannotBeAddedException>(() => Engine.RegisterVBAReference("'#Reference No.Such.Assembly"));
        }

        [Fact]
        public void ReadOnlyVariablesCannotBeAssignedInScripts()
        {
            Engine.CreateConstantVariable("c", "1");
            Engine.LockRuntimeObjects();

            Assert.Contains("'c'", Assert.Throws<VariableEngineVariableIsReadOnlyException>(() => Engine.ExecuteExpression("c = 2")).Message);
            // While locked, runtime object fields are read-only inside expressions too.
            Assert.Throws<VariableEngineVariableIsReadOnlyException>(() => Engine.ExecuteExpression("AMTask.Name = \"t\""));
        }

        [Fact]
        public void TheStepErrorIsReadButNotWritten()
        {
            // The step error is passed in at construction as number 42 and text "boom"; the other
            // arguments are null.
            var engine = new VariableEngine(null, null, null, new StepErrorData(new StepError(42, "boom")), true, 1033);
            engine.Initialize();

            Assert.Equal("42", engine.EvaluateExpression("AMError.Number"));
            Assert.Equal("boom", engine.EvaluateAutoMateExpression("%AMError.Text%"));
            // AMError.Number can be used in arithmetic: 42 + 1 gives "43".
            Assert.Equal("43", engine.EvaluateExpression("AMError.Number + 1"));
            Assert.Contains("AMError.Number", Assert.Throws<VariableEngineVariableIsReadOnlyException>(() => engine.ExecuteExpression("AMError.Number = 5")).Message);
            // An unknown member of AMError is reported as nonexistent rather than read-only.
            Assert.Throws<VariableEngineVarDoesNotExistException>(() => engine.ExecuteExpression("AMError.Nope = 5"));
            engine.Shutdown();
        }

        [Fact]
        public void TracedStatementsReachTheDebugFileOutput()
        {
            var traced = new List<string>();
            // These are static, process-wide settings, so the finally block resets both.
            AutoMateDebugSettings.HostVariableEngineSettings.Enabled = true;
            AutoMateDebugSettings.HostVariableEngineSettings.OutputToDebugFile = true;
            try
            {
                var engine = NewEngine();
                // Subscribed before the script runs so every traced statement is captured.
                engine.OnWriteInternalVariableEngineDebugOutputToFile += (s, a) => traced.Add(a.Text);
                engine.ExecuteScript("Sub Main\r\nDebug.Print 1\r\nEnd Sub");
                engine.Shutdown();
            }
            finally
            {
                AutoMateDebugSettings.HostVariableEngineSettings.Enabled = false;
                AutoMateDebugSettings.HostVariableEngineSettings.OutputToDebugFile = false;
            }

            // Only the Debug.Print statement is traced; the Sub Main and End Sub lines are not.
            Assert.Equal(new[] { "Debug.Print 1" }, traced);
        }

        [Fact]
        public void AnEngineThatIsNotCultureAwareSetsTheLocale()
        {
            CultureInfo before = CultureInfo.CurrentCulture;
            try
            {
                // An engine that is not culture-aware sets the current culture from LCID 1031
                // during Initialize, and that culture remains after Shutdown; the finally block
                // puts the previous culture back.
                var engine = new VariableEngine(false, 1031);
                engine.Initialize();
                engine.Shutdown();

                Assert.Equal(1031, CultureInfo.CurrentCulture.LCID);
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }
        }
    }
}
