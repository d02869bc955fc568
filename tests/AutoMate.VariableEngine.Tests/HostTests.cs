/*
 * Covers engine features that a host drives. Action sessions are stored and found by action name
 * plus session name. A function reference sends evaluation back to the host through
 * OnExecuteAMLFunction, whose result is set with SetFunctionResultValue. The file also tests
 * built-in extended functions, percent-delimited templates, and the static helpers that check
 * names and reshape arrays.
 */
using System.Collections.Generic;
using AutoMate.VariableEngine;
using AutoMate.VariableEngine.ActionSessions;
using Xunit;

namespace AutoMate.VariableEngine.Tests
{
    public class HostTests : EngineTestBase
    {
        /// <summary>
        /// Minimal subclass so the test can build sessions with a chosen name through
        /// ActionSession's name constructor.
        /// </summary>
        private class NamedSession : ActionSession
        {
            public NamedSession(string name) : base(name) { }
        }

        [Fact]
        public void ActionSessionsAreAddedFoundAndRemoved()
        {
            var session = new NamedSession("s1");
            var other = NewEngine();
            Engine.AddActionSession("act", 1, session);
            // Both sessions are filed under action "act" and are told apart by their session
            // names.
            Engine.AddActionSession("act", 2, new NamedSession("s2"));

            Assert.True(Engine.DoesActionSessionExist("act", "s1"));
            Assert.Same(session, Engine.RetrieveActionSession("act", "s1"));
            // Removal by name reports true on success; the next line removes by instance, using
            // the object returned by RetrieveActionSession.
            Assert.True(Engine.RemoveActionSession("act", "s1"));
            Engine.RemoveActionSession("act", Engine.RetrieveActionSession("act", "s2"));
            Assert.False(Engine.DoesActionSessionExist("act", "s2"));
            // An unknown action name returns false rather than throwing.
            Assert.False(Engine.RemoveActionSession("never", "s1"));
            // An empty action name or a null session name fails with these messages; ThrowsAny is
            // used because only the message is checked.
            Assert.Equal("Missing ActionName", Assert.ThrowsAny<System.Exception>(() => Engine.DoesActionSessionExist("", "s1")).Message);
            Assert.Equal("Missing SessionName", Assert.ThrowsAny<System.Exception>(() => Engine.RetrieveActionSession("act", null)).Message);
            other.Shutdown();
        }

        [Fact]
        public void AFunctionReferenceCallsTheHostWithItsArguments()
        {
            Engine.CreateVariable("n", "7", null);
            // Registers F so that calls to F(...) inside expressions are handed to the host.
            Engine.AddFunctionReference("F", AutoMateVariableVisibility.Public);
            // The handler receives the function name and the evaluated arguments, and its result
            // becomes the value of the call: F(n, "q") with n = "7" gives "F:7,q".
            Engine.OnExecuteAMLFunction += (name, args) => Engine.SetFunctionResultValue(name + ":" + string.Join(",", args));

            Assert.Equal("F:7,q", Engine.EvaluateExpression("F(n, \"q\")"));
            // The function result can also be taken from a variable's current value.
            Engine.SetFunctionResultUsingVariable("n");
            Assert.Equal("7", Engine.GetFunctionResultVariableObj());
        }

        [Fact]
        public void ExtendedFunctionsAreInvokedByName()
        {
            Engine.CreateVariable("who", "World", null);

            // Extended functions can be called directly with object arguments, or by name inside
            // expressions.
            Assert.Equal("ab", Engine.InvokeExtendedFunction("Concatenate", new object[] { "a", "b" }));
            Assert.Equal("World!", Engine.EvaluateExpression("Concatenate(who, \"!\")"));
            Assert.Equal(System.Environment.MachineName, Engine.EvaluateExpression("GetMachineName()"));
            // An unknown name, too few arguments, or arguments passed to a function that takes
            // none all raise syntax errors.
            Assert.Throws<VariableEngineSyntaxErrorException>(() => Engine.InvokeExtendedFunction("Nope"));
            Assert.Throws<VariableEngineSyntaxErrorException>(() => Engine.InvokeExtendedFunction("Concatenate", new object[] { "a" }));
            Assert.Throws<VariableEngineSyntaxErrorException>(() => Engine.InvokeExtendedFunction("GetMachineName", new object[] { "a" }));
            // A plain object cannot serve as a Concatenate operand, which gives an
            // operand-mismatch error.
            Assert.Throws<VariableEngineOperatorOperandMismatchException>(() => Engine.InvokeExtendedFunction("Concatenate", new object[] { new object(), "b" }));
            Assert.Throws<VariableEngineVarDoesNotExistException>(() => Engine.EvaluateExpression("Concatenate(nobody, \"!\")"));
        }

        [Fact]
        public void TemplatesReplaceEachPercentPart()
        {
            Engine.CreateVariable("who", "World", null);
            Engine.CreateDataset("ds", new[] { "Name" }, new[,] { { "a", "b" } });

            // %% yields a literal percent, and each %…% part is evaluated as an expression, so
            // ds(2).Name resolves to row two, "b".
            Assert.Equal("Hi World, 100% b", Engine.EvaluateAutoMateExpression("Hi %who%, 100%% %ds(2).Name%"));
            Assert.Equal("%", Engine.EvaluateAutoMateExpression("%%"));
            Assert.Equal("World", Engine.EvaluateAutoMateExpression("%who%"));
            // A percent with no closing partner is a syntax error.
            Assert.Throws<VariableEngineSyntaxErrorException>(() => Engine.EvaluateAutoMateExpression("Hi %who"));
            Assert.Throws<VariableEngineVarDoesNotExistException>(() => Engine.EvaluateAutoMateExpression("Hi %nobody%"));
        }

        [Fact]
        public void StaticHelpersCheckNamesAndShapeValues()
        {
            // A 1×2 array is copied; GetValue(0, 1) returning "b" shows that the shape is kept.
            var copy = VariableEngine.CopyGeneralArray(new[,] { { "a", "b" } });

            Assert.True(VariableEngine.IsValidVariableName("name_1"));
            Assert.False(VariableEngine.IsValidVariableName("_name"));
            Assert.True(VariableEngine.IsVariableNameKeyword("left"));
            // With true the result is wrapped in quotes, the embedded quote is doubled and the
            // trailing CR LF is dropped: a"b⏎ becomes "a""b".
            Assert.Equal("\"a\"\"b\"", VariableEngine.EscapeString("a\"b\r\n", true));
            Assert.Equal("b", copy.GetValue(0, 1));
            // The trailing zero ends the list: (2, 3, 0) becomes {2, 3}.
            Assert.Equal(new[] { 2, 3 }, VariableEngine.ArrayDimsToIntArray(2, 3, 0));
            // With true, each value in the text is increased by one: "1,3" becomes {2, 4}.
            Assert.Equal(new[] { 2, 4 }, VariableEngine.ArrayDimsToIntArray("1,3", true));
            Assert.Equal("_Task", VariableEngine.AutoMateScopeTypeAsString(AutoMateVariableScopeType.Task));
            // With false, Local scope maps to an empty prefix.
            Assert.Equal("", VariableEngine.AutoMateScopeTypeAsString(AutoMateVariableScopeType.Local, false));
        }
    }
}
