using System;
using AutoMate.VariableEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoMate.VariableEngine.Tests
{
    /// <summary>Starts an engine the way a host does and shuts it down after each test.</summary>
    public abstract class EngineTestBase : IDisposable
    {
        protected readonly VariableEngine Engine;

        protected EngineTestBase()
        {
            Engine = NewEngine();
        }

        /// <summary>
        /// Callers own the returned engine and must call Shutdown on it; Dispose only shuts down
        /// the engine held in Engine.
        /// </summary>
        protected static VariableEngine NewEngine()
        {
            var engine = new VariableEngine(true, 1033);
            engine.Initialize();
            return engine;
        }

        public void Dispose()
        {
            Engine.Shutdown();
        }
    }
}
