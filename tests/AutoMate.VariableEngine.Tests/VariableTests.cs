/*
 * Drives the variable engine through the inherited Engine to check how variables are created, set,
 * updated and read, how local and task scopes stay apart, which names are refused, how a text type
 * coerces values, and how object-backed variables keep their objects. Event handlers are attached
 * before any creation so the tests can assert which creations fired and in what order.
 */
using System.Collections.Generic;
using AutoMate.VariableEngine;
using Xunit;

namespace AutoMate.VariableEngine.Tests
{
    public class VariableTests : EngineTestBase
    {
        [Fact]
        public void LocalVariablesAreCreatedSetAndRead()
        {
            var created = new List<string>();
            Engine.OnVariableCreated += (s, a) => created.Add(a.VariableProperties.Name);

            Engine.CreateVariable("empty");
            Engine.CreateVariable("who", "World", null);
            Engine.AddVariable("n", "7", new VariableCatalogEntryParameters());
            // Setting "empty" to "%who%" is expected to store who's value at that moment, "World",
            // so the later update of who to "Earth" leaves it unchanged.
            Engine.SetVariableValue("empty", "%who%");
            Engine.UpdateVariableValue("who", "Earth");

            Assert.Equal(new[] { "empty", "who", "n" }, created);
            Assert.Equal("World", Engine.GetVariableValueObject("empty"));
            Assert.Equal("Earth", Engine.GetVariableValueString("who"));
            Assert.Equal("7", Engine.GetVariableValueAsString("n"));
            Assert.True(Engine.VariableExists("n"));
            Assert.False(Engine.VariableExists("missing"));

            // A task-scope variable named who sits beside the local one; after updating it to
            // "Venus", the local who still reads "Earth".
            Engine.CreateTaskVariable("who", "Mars", new VariableCatalogEntryParameters());
            Engine.UpdateVariableValue("who", "Venus", AutoMateVariableScopeType.Task);
            Assert.Equal("Venus", Engine.GetVariableValueObject("who", AutoMateVariableScopeType.Task));
            Assert.Equal("Earth", Engine.GetVariableValueString("who"));
        }

        [Fact]
        public void NamesThatAreInvalidKeywordsOrTakenAreRefused()
        {
            Engine.CreateVariable("taken");

            // The rejection message for "1x" must contain the refused name.
            Assert.Contains("1x", Assert.Throws<VariableEngineBadVarNameException>(() => Engine.CreateVariable("1x")).Message);
            // "Left" is refused with a message mentioning a keyword; "Name" is also refused,
            // though its message isn't checked.
            Assert.Contains("keyword", Assert.Throws<VariableEngineBadVarNameException>(() => Engine.CreateVariable("Left")).Message);
            Assert.Throws<VariableEngineBadVarNameException>(() => Engine.CreateVariable("Name"));
            Assert.Throws<VariableEngineVarAlreadyExistsException>(() => Engine.CreateVariable("taken"));
            // The missing name appears quoted in the error message.
            Assert.Contains("'zz'", Assert.Throws<VariableEngineVarDoesNotExistException>(() => Engine.GetVariableValueObject("zz")).Message);
            Assert.Throws<VariableEngineVarDoesNotExistException>(() => Engine.SetVariableValue("zz", "1"));
        }

        [Fact]
        public void TextTypeDecidesWhatAValueBecomes()
        {
            // With the Number text type, a later "5" is stored as the double 5.0, while the Text
            // variable turns the int 5 into "5" at creation.
            Engine.CreateVariable("num", null, new VariableCatalogEntryParameters { TextType = AutoMateVariableExplicitTextType.Number });
            Engine.CreateVariable("text", 5, new VariableCatalogEntryParameters { TextType = AutoMateVariableExplicitTextType.Text });

            Engine.SetVariableValue("num", "5");

            Assert.Equal(5.0, Engine.GetVariableValueObject("num"));
            Assert.Equal("5", Engine.GetVariableValueObject("text"));
            // A non-numeric string for a Number variable throws, and the message names the
            // variable.
            Assert.Contains("num", Assert.Throws<VariableEngineBadTypeException>(() => Engine.SetVariableValue("num", "abc")).Message);
        }

        [Fact]
        public void ObjectVariablesHoldTheirObjectsAndRaiseTheirEvents()
        {
            var events = new List<string>();
            Engine.OnCOMObjectCreated += (s, a) => events.Add("com " + a.VariableProperties.Name);
            Engine.OnAssemblyObjectCreated += (s, a) => events.Add("assembly " + a.VariableProperties.Name);
            Engine.OnSessionCreated += (s, a) => events.Add("session " + a.VariableProperties.Name);
            var builder = new System.Text.StringBuilder("held");
            var session = new object();

            // A COM variable created with a null value still raises its creation event.
            Engine.CreateCOMObjectVariable("com", null, new VariableCatalogEntryParameters());
            Engine.CreateAssemblyReferenceVariable("asm", builder, new VariableCatalogEntryParameters());
            Engine.CreateSessionVariable("sess", session, new VariableCatalogEntryParameters());

            Assert.Equal(new[] { "com com", "assembly asm", "session sess" }, events);
            // Assert.Same checks reference identity, so the engine must hand back the very object
            // it was given.
            Assert.Same(builder, Engine.GetVariableValueObject("asm"));
            Assert.Same(session, Engine.GetVariableValueObject("sess"));
        }
    }
}
