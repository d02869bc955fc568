/*
 * Turns C# dynamic member access into calls on a variable store. Member reads and writes become
 * GetVariableValue and SetVariableValue, and invocations become either PerformMethod or a value
 * read with arguments, with subclasses supplying each hook. Each failure on these routes is stored
 * in StoreAdapter.LastStoredException and rethrown. HostVariableCatalog may be given at
 * construction or later through SetHostVariableCatalog, and AddReservedVariable reads it, so it
 * has to be set before that call.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace AutoMate.VariableEngine
{
    public abstract class VariableDynamicObject : DynamicObject
    {
        #region Protected Properties
        protected VariableCatalog HostVariableCatalog
        {
            get;
            set;
        }
        #endregion

        #region Protected Properties
        protected VariableStoreAdapter StoreAdapter
        {
            get;
            set;
        }
        #endregion

        #region Public Constructors
        public VariableDynamicObject(VariableStoreAdapter theStoreAdapter, VariableCatalog theHostVariableCatalog = null)
        {
            StoreAdapter = theStoreAdapter;
            HostVariableCatalog = theHostVariableCatalog;
        }
        #endregion

        #region Internal Methods
        internal void SetHostVariableCatalog(VariableCatalog theHostVariableCatalog)
        {
            HostVariableCatalog = theHostVariableCatalog;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Throws a NullReferenceException when no host catalog has been set.
        /// </summary>
        public void AddReservedVariable(String name, Object initialValue)
        {
            //the use of explicit new VariableCatalogEntryParameters here to add the IsForInternalUse flag is to ensure that
            //we can still add a reserved/internal variable next to a SAME-NAMED script variable (because we do it there!)
            //(otherwiese we get a "variable already exists" exception, although they should really be separate index keys...!
            HostVariableCatalog.AddTypelessVariable(name, initialValue, new VariableCatalogEntryParameters{IsForInternalUse = true});
        }
        #endregion


        #region Protected Methods
        protected abstract void SetVariableValue(String VariableName, Object Value);
        protected abstract Object PerformMethod(String MethodName, Object[] args);
        protected abstract Object GetVariableValue(String VariableName, Object[] args);
        /// <summary>
        /// Called by TryInvokeMember once the entry and its scoped catalog are already resolved, so
        /// the lookup is not repeated.
        /// </summary>
        protected abstract Object GetVariableValue(String variableName, VariableCatalogEntry variableEntry,
            VariableCatalog scopedCatalog, Object[] args);
        protected abstract IEnumerable<String> GetVariableNamesFromAllScopes();
        protected abstract VariableCatalogEntry GetVariableEntryFromStore(string VariableName, out VariableCatalog ScopedCatalog);
        #endregion

        #region Protected Variables
        /// <summary>
        /// Names sent straight to PerformMethod by TryInvokeMember without a store lookup. The list
        /// starts empty, and nothing in this class adds to it.
        /// </summary>
        protected List<String> m_ReservedMethodNames = new List<string>();
        protected List<String> m_ReservedVariableNames = new List<string>();
        #endregion

        #region DynamicObject Overrides
        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return GetVariableNamesFromAllScopes();
        }

        /// <summary>
        /// Only an object whose runtime type is exactly AutoMateVariableDynamicObject resolves
        /// reserved methods, missing variables and function references here. Any other subclass,
        /// such as the dataset object, treats an invocation as a value read with the call's
        /// arguments. The method returns true or throws, so the binder's fallback is never used.
        /// </summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            try
            {
                if (GetType() == typeof(AutoMateVariableDynamicObject))
                {
                    if (m_ReservedMethodNames.Contains(binder.Name))
                        result = PerformMethod(binder.Name, args);
                    else
                    //something like: LastError= DataGrid1.GridGetCurrentCellText(1, 1);
                    {
                        // A call like Name(1, 1) on a plain variable reads its value with those
                        // arguments, while a FunctionReference entry runs as a method. An unknown
                        // name raises the does-not-exist error.
                        var retrievedVariableEntry = GetVariableEntryFromStore(binder.Name, out var retrievedScopedVariableCatalog);
                        if (retrievedVariableEntry == null)
                        {
                            throw new VariableEngineVarDoesNotExistException(binder.Name, false);
                        }
                        else if (retrievedVariableEntry.Properties.VariableType == AutoMateVariableType.FunctionReference)
                        {
                            result = PerformMethod(binder.Name, args);
                        }
                        else
                        {
                            result = GetVariableValue(binder.Name, retrievedVariableEntry, retrievedScopedVariableCatalog, args);
                        }
                    }
                }
                else
                {
                    result = GetVariableValue(binder.Name, args);
                }

                return true;
            }
            catch (System.Exception e)
            {
                // The bare throw keeps the original stack trace after the exception has been
                // stored on the adapter.
                StoreAdapter.LastStoredException = e;
                throw;
            }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            try
            {
                // A property read is a value read with an empty argument list.
                result = GetVariableValue(binder.Name, new object[] { });
                return true;
            }
            catch (System.Exception e)
            {
                StoreAdapter.LastStoredException = e;
                throw;
            }
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            try
            {
                SetVariableValue(binder.Name, value);
                return true;
            }
            catch (System.Exception e)
            {
                StoreAdapter.LastStoredException = e;
                throw;
            }
        }
        #endregion
    }
}
