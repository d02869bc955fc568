/*
 * Keeps a set of linked variable catalogs, one per scope, plus a stack of local scopes. The
 * constructor builds the catalogs Environment, System, Constant, Task and Root, passing each one
 * the catalog made before it as its second argument. It then seeds the Task scope with an internal
 * variable and one shared structure per runtime object, and fills System and Environment with
 * read-only values. Callers open and close local scopes in pairs with InvokeNewLocalVariableScope
 * and RevokeNewLocalVariableScope, and LocalScopeCatalog always names the top of the stack.
 * Shutdown clears every catalog and empties the stack, so no scope calls should follow it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using AutoMate.Resources.VariableEngine;
using AutoMate.VariableEngine.RuntimeObjects;
using AutoMate.Utilities.v11;

namespace AutoMate.VariableEngine
{
    public class VariableStore
    {
        #region Fields
        /// <summary>
        /// Bottom of the local scope stack and the local scope in effect until another is pushed.
        /// </summary>
        protected internal readonly VariableCatalog RootVariableCatalog;

        private readonly VariableCatalog EnvironmentScopeCatalog;
        private readonly VariableCatalog SystemScopeCatalog;
        private readonly VariableCatalog ConstantScopeCatalog;
        private readonly VariableCatalog TaskScopeCatalog;
        /// <summary>
        /// Its top is always the same catalog as LocalScopeCatalog, because both are set together.
        /// </summary>
        private Stack<VariableCatalog> LocalScopeCatalogStack;

        #endregion

        #region Public Properties

        /// <summary>
        /// Set only by the constructor and the two scope methods below.
        /// </summary>
        public VariableCatalog LocalScopeCatalog { get; private set; }

        #endregion

        #region Constructor / ShutDown

        public VariableStore()
        {
            this.LocalScopeCatalogStack = new Stack<VariableCatalog>();

            // Environment is built first with no catalog passed in, so it ends the chain, and Root
            // is linked on top of Task.
            this.EnvironmentScopeCatalog = new VariableCatalog(VariableEngine.AutoMateScopeTypeAsString(AutoMateVariableScopeType.Environment, true), null, true);
            this.SystemScopeCatalog = new VariableCatalog(VariableEngine.AutoMateScopeTypeAsString(AutoMateVariableScopeType.System, true), EnvironmentScopeCatalog, true);
            this.ConstantScopeCatalog = new VariableCatalog(VariableEngine.AutoMateScopeTypeAsString(AutoMateVariableScopeType.Constant, true), SystemScopeCatalog, true);
            this.TaskScopeCatalog = new VariableCatalog(VariableEngine.AutoMateScopeTypeAsString(AutoMateVariableScopeType.Task, true), ConstantScopeCatalog, true);
            this.RootVariableCatalog = new VariableCatalog("Root", TaskScopeCatalog, true);

            // Pushing Root here lets RevokeNewLocalVariableScope always leave at least one entry
            // to Peek at.
            this.LocalScopeCatalogStack.Push(this.RootVariableCatalog);
            this.LocalScopeCatalog = RootVariableCatalog;

            // Flagged for internal use, unlike the user-facing variables added below.
            this.TaskScopeCatalog.AddTypelessVariable("Expr__FuncRslt", null, new VariableCatalogEntryParameters() { IsForInternalUse = true });

            //Add RuntimeObject structures to TaskScope
            foreach (var rto in RuntimeObjects.RuntimeObjects.GetRuntimeObjects())
            {
                var props = RuntimeObjects.RuntimeObjects.GetPropertyNamesForRuntimeObject(rto.Value);
                var entryParam = new VariableCatalogEntryParameters() { IsSharedVariable = true };
                // Each runtime object's key becomes a structure whose members are that object's
                // property names, flagged as shared.
                this.TaskScopeCatalog.AddStructure(rto.Key, props.ToArray(), null, entryParam, false);
            }

            PopulateSystemScope();
            PopulateEnvironmentScope();
        }

        public void Shutdown()
        {
            #region Clear Catalogs

            this.RootVariableCatalog.Clear(false);
            EnvironmentScopeCatalog.Clear(false);
            SystemScopeCatalog.Clear(false);
            ConstantScopeCatalog.Clear(false);
            TaskScopeCatalog.Clear(false);
            this.LocalScopeCatalogStack.Clear();

            #endregion
        }
        #endregion

        #region System Methods

        private void PopulateSystemScope()
        {
            var text = AutoMate.Utilities.v11.InfoManager.IsBPA ? "Automate Enterprise 2022" : "Automate 2022";
            SystemScopeCatalog.AddVariable("ProductName", text, new VariableCatalogEntryParameters() { ReadOnly = true }, true);
            SystemScopeCatalog.AddVariable("ProductVersion", "22.1.0.64", new VariableCatalogEntryParameters() { ReadOnly = true }, true);
        }

        /// <summary>
        /// Only names that pass the variable-name check and are not keywords are copied, as
        /// read-only entries. The inner catch skips a single failing entry so the rest still load,
        /// and the outer catch covers a failure while reading the variables at all.
        /// </summary>
        private void PopulateEnvironmentScope()
        {
            try
            {
                foreach (DictionaryEntry de in Environment.GetEnvironmentVariables())
                {
                    try
                    {
                        string name = de.Key.ToString();

                        if (AutoMate.Utilities.v11.StringManager.IsValidVariableName(name, false) && !VariableEngine.IsVariableNameKeyword(name))
                            EnvironmentScopeCatalog.AddVariable(name, de.Value, new VariableCatalogEntryParameters() { ReadOnly = true }, true);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// The new catalog is linked to the Task scope, not to the current local scope, so every
        /// local scope sits directly on Task whatever the nesting depth.
        /// </summary>
        public VariableCatalog InvokeNewLocalVariableScope(string variableCatalogName)
        {
            //Create new VariableCatalog for local variable scope
            var localVarCatalog = new VariableCatalog(variableCatalogName, TaskScopeCatalog, true);
            this.LocalScopeCatalogStack.Push(localVarCatalog);
            this.LocalScopeCatalog = localVarCatalog;

            return localVarCatalog;
        }

        public VariableCatalog RevokeNewLocalVariableScope()
        {
            // The root is never popped. With only Root on the stack, the call returns Root and
            // changes nothing. With Root and one local scope, the local scope is popped and Root
            // becomes current.
            if (this.LocalScopeCatalogStack.Count > 1)
                this.LocalScopeCatalogStack.Pop();

            this.LocalScopeCatalog = this.LocalScopeCatalogStack.Peek();

            return this.LocalScopeCatalog;
        }

        public VariableCatalog VariableCatalogByScope(AutoMateVariableScopeType scope)
        {
            switch (scope)
            {
                case AutoMateVariableScopeType.Environment:
                    return EnvironmentScopeCatalog;

                case AutoMateVariableScopeType.System:
                    return SystemScopeCatalog;

                case AutoMateVariableScopeType.Constant:
                    return ConstantScopeCatalog;

                case AutoMateVariableScopeType.Task:
                    return TaskScopeCatalog;

                // Local and any value not listed above both resolve to whichever local scope is
                // current.
                case AutoMateVariableScopeType.Local:
                    return LocalScopeCatalog;

                default:
                    return LocalScopeCatalog;
            }
        }
        #endregion
    }
}
