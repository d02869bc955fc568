/*
 * Checks where variables live across the shared, task, constant, local, system and environment
 * scopes, and how they move between them. Covers a local dataset or array taking over an empty
 * shared slot of the same name, and saving a scope or the shared variables as XML, JSON or a
 * stream for loading into a fresh engine built by NewEngine. It also tests pushing and revoking
 * nested local scopes, recursive inspection and clearing, and locking of runtime objects.
 */
using System.IO;
using System.Linq;
using AutoMate.VariableEngine;
using Xunit;

namespace AutoMate.VariableEngine.Tests
{
    public class ScopeTests : EngineTestBase
    {
        [Fact]
        public void SharedTaskAndConstantVariablesLiveInTheirScopes()
        {
            Engine.CreateSharedVariable("shared", "s", AutoMateVariableExplicitTextType.Auto);
            Engine.CreateTaskVariable("task", "t", new VariableCatalogEntryParameters());
            Engine.CreateConstantVariable("constant", "c");

            // The shared variable is found in Task scope, so shared variables are kept there.
            Assert.True(Engine.VariableExists("shared", AutoMateVariableScopeType.Task));
            Assert.True(Engine.VariableExists("task", AutoMateVariableScopeType.Task));
            // Constants are read through the _Constant prefix; an unqualified assignment is
            // refused with a message naming the variable.
            Assert.Equal("c", Engine.EvaluateExpression("_Constant.constant"));
            Assert.Contains("constant", Assert.Throws<VariableEngineVariableIsReadOnlyException>(() => Engine.SetVariableValue("constant", "x")).Message);
        }

        [Fact]
        public void ALocalDatasetOrArrayReplacesAnEmptySharedOneAsSharedTaskVariable()
        {
            // Three empty shared slots: an empty dataset, an empty array, and an array created
            // from null.
            Engine.CreateEmptySharedDataset("sd");
            Engine.CreateEmptySharedArray("sa");
            Engine.CreateSharedArray("sn", (System.Array)null, new VariableCatalogEntryParameters());

            // Creating local variables with these names fills the existing shared slots instead of
            // adding locals, as the loop below checks.
            Engine.CreateDataset("sd", new[] { "c" }, new[,] { { "v" } });
            Engine.CreateArray("sa", new[] { 4 });
            Engine.CreateArray("sn", new[] { 2 });

            foreach (var name in new[] { "sd", "sa", "sn" })
            {
                var properties = Engine.GetVariablePropertiesForVariableName(name, AutoMateVariableScopeType.Task);
                Assert.True(properties.IsSharedVariable);
                Assert.False(Engine.VariableExists(name, AutoMateVariableScopeType.Local));
            }
            Assert.Equal("v", Engine.EvaluateExpression("sd.c"));
            // sa was created with 4 elements, so its upper bound is 3.
            Assert.Equal(3, Engine.GetArrayUpperBound("sa", 0));
        }

        [Fact]
        public void ASavedScopeComesBackInAnotherEngine()
        {
            Engine.CreateVariable("who", "World", null);
            Engine.CreateArray("a1", new[] { 2 });
            // Three dimensions is the largest count the engine accepts.
            Engine.CreateArray("a3", new[] { 2, 2, 2 });
            Engine.CreateStructure("s", new[] { "f" }, null, new VariableCatalogEntryParameters());
            Engine.CreateStructure("grid", new[] { "f" }, new[] { 2, 2 }, new VariableCatalogEntryParameters());
            Engine.CreateDataset("ds", new[] { "c" }, new[,] { { "x", "y" } });
            // A session variable holding a stream is saved along with the others; only the other
            // variables are read back.
            Engine.CreateSessionVariable("sess", new MemoryStream(), new VariableCatalogEntryParameters());
            Engine.SetVariableValue("a1(1)", "one");
            Engine.SetVariableValue("a3(1,0,1)", "three");
            Engine.SetVariableValue("s.f", "field");
            Engine.SetVariableValue("grid(1,1).f", "cell");

            var xml = Engine.SaveVariableScopeToXmlString(AutoMateVariableScopeType.Local);
            var json = Engine.SaveVariableScopeToJsonString(AutoMateVariableScopeType.Local);
            var stream = new MemoryStream();
            // All three saves serialize the same Local scope; the stream is rewound so the load
            // reads it from the start.
            Engine.SaveVariableScopeToStream(AutoMateVariableScopeType.Local, stream);
            stream.Position = 0;

            foreach (var load in new System.Action<VariableEngine>[] {
                e => e.LoadVariableScopeFromString(xml, AutoMateVariableScopeType.Local),
                e => e.LoadVariableScopeFromString(json, AutoMateVariableScopeType.Local),
                e => e.LoadVariableScopeFromStream(stream, AutoMateVariableScopeType.Local) })
            {
                // Each loader runs against a fresh engine, so any value found can only have come
                // from the serialized data.
                var other = NewEngine();
                load(other);
                // Covers a plain value, 1-D and 3-D array slots, a structure field, a field inside
                // a structure grid, and dataset row 2.
                Assert.Equal("World|one|three|field|cell|y", string.Join("|", new[] { "who", "a1(1)", "a3(1,0,1)", "s.f", "grid(1,1).f", "ds(2).c" }.Select(other.EvaluateExpression)));
                other.Shutdown();
            }
        }

        [Fact]
        public void SharedVariablesAreSavedAndLoadedAlone()
        {
            Engine.CreateSharedVariable("sv", "x", AutoMateVariableExplicitTextType.Auto);
            Engine.CreateTaskVariable("notShared", "t", new VariableCatalogEntryParameters());
            var json = Engine.SaveSharedVariablesToJsonString();
            var xml = Engine.SaveSharedVariablesToXmlString();
            var stream = new MemoryStream();
            Engine.SaveSharedVariablesToStream(stream);
            stream.Position = 0;

            var fromJson = NewEngine();
            fromJson.LoadSharedVariablesFromString(json);
            var fromXml = NewEngine();
            fromXml.LoadSharedVariablesFromString(xml);
            var fromStream = NewEngine();
            fromStream.LoadSharedVariablesFromStream(stream);

            Assert.Equal("x", fromJson.EvaluateExpression("sv"));
            Assert.Equal("x", fromXml.EvaluateExpression("sv"));
            Assert.Equal("x", fromStream.EvaluateExpression("sv"));
            Assert.False(fromJson.VariableExists("notShared"));
        }

        [Fact]
        public void ANewLocalScopeHidesItsVariablesOnceRevoked()
        {
            Engine.CreateVariable("outer", "o", null);
            // Pushes a local scope named Sub1; variables created after this go into it.
            Engine.InvokeNewLocalVariableScope("Sub1");
            Engine.CreateVariable("inner", "i", null);
            // The entry is captured before the revoke so that it can be injected back afterwards.
            var entry = Engine.GetVariablesInScope(AutoMateVariableScopeType.Local).Single(e => e.Properties.Name == "inner");

            // The new scope lists only its own variable, not "outer" from the enclosing one.
            Assert.Equal(new[] { "inner" }, Engine.GetVariablePropertiesInScope(AutoMateVariableScopeType.Local).Select(p => p.Name));
            Engine.RevokeNewLocalVariableScope();
            Assert.False(Engine.VariableExists("inner"));
            // Puts the captured entry into the current Local scope, so "inner" can be read again.
            Engine.InjectCatalogEntryIntoScope(entry, AutoMateVariableScopeType.Local, false);
            Assert.Equal("i", Engine.EvaluateExpression("inner"));
        }

        [Fact]
        public void ScopesAreInspectedRecursivelyAndCleared()
        {
            Engine.CreateStructure("s", new[] { "f" }, null, new VariableCatalogEntryParameters());
            Engine.CreateStructure("rows", new[] { "f" }, new[] { 2 }, new VariableCatalogEntryParameters());
            Engine.CreateStructure("grid", new[] { "f" }, new[] { 2, 1 }, new VariableCatalogEntryParameters());

            // Structure fields appear as dotted keys such as "s.f", and an array of structures
            // appears under its own name.
            var all = Engine.RecurseVariablePropertiesInScope(AutoMateVariableScopeType.Local);
            var properties = Engine.GetVariablePropertiesForVariableName("s");

            Assert.Contains("s.f", all.Keys);
            Assert.Contains("rows", all.Keys);
            // Properties for a structure can be cast to the structure type to read its field
            // names.
            Assert.Equal(new[] { "f" }, ((VariablePropertiesOfTypeStructure)properties).FieldNames);
            Assert.Contains("Name: s, Type: Structure", Engine.GraphVariableStructureScope(AutoMateVariableScopeType.Local));
            // Clear empties the scope, so "s" no longer exists.
            Engine.Clear();
            Assert.False(Engine.VariableExists("s"));
        }

        [Fact]
        public void SystemAndEnvironmentScopesAreFilled()
        {
            // Set before NewEngine so the value is already present when the new engine fills its
            // environment scope.
            System.Environment.SetEnvironmentVariable("VE_TEST_VALUE", "from env");
            var engine = NewEngine();

            Assert.Equal("Automate 2022", engine.EvaluateExpression("_System.ProductName"));
            // The unqualified name is still resolved into the system scope.
            Assert.Equal("22.1.0.64", engine.EvaluateExpression("ProductVersion"));
            Assert.Equal("from env", engine.EvaluateExpression("_Environment.VE_TEST_VALUE"));
            engine.Shutdown();
        }

        [Fact]
        public void RuntimeObjectsAreLockedAndUnlocked()
        {
            // Runtime object fields can be written before the lock.
            Engine.SetVariableValue("AMTask.Name", "first");
            Engine.LockRuntimeObjects();

            // Under the lock the write is refused and the earlier value is kept.
            Assert.Throws<VariableEngineVariableIsReadOnlyException>(() => Engine.SetVariableValue("AMTask.Name", "second"));
            Assert.Equal("first", Engine.EvaluateExpression("AMTask.Name"));
            // After unlocking, writes to runtime objects succeed again.
            Engine.UnlockRuntimeObjects();
            Engine.SetVariableValue("AMCurrentProcess.Output", "out");
            Assert.Equal("out", Engine.EvaluateExpression("AMCurrentProcess.Output"));
            // Each of these runtime objects exists in Task scope.
            foreach (var name in new[] { "AMTrigger", "AMCondition", "AMCurrentTask", "AMWorkflow", "AMCurrentWorkflow", "AMProcess" })
                Assert.True(Engine.VariableExists(name, AutoMateVariableScopeType.Task));
        }
    }
}
