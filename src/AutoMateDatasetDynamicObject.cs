/*
 * Exposes the tables of a dataset catalog as dynamic members. Reads and writes of a member name go
 * to the DatasetVariableCatalog, optionally pinned to one row, while the list of member names
 * comes from the inherited host catalog. Its runtime type is not exactly
 * AutoMateVariableDynamicObject, so the base TryInvokeMember sends every invocation on it to the
 * two-argument GetVariableValue, and no reserved method or function reference is resolved here.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace AutoMate.VariableEngine
{
    public class AutoMateDatasetDynamicObject : AutoMateVariableDynamicObject
    {
        #region Private Variables
        /// <summary>
        /// -1 means no row is pinned. Any value of zero or more is wrapped as a one-element index
        /// array on each get and set, e.g. rowIndex 3 passes new[] {3}.
        /// </summary>
        private readonly Int32 m_SpecificRowIndex = -1;
        DatasetVariableCatalog m_DatasetVariableCatalog;
        #endregion

        #region Public Constructors
        public AutoMateDatasetDynamicObject(VariableStoreAdapter theStoreAdapter, DatasetVariableCatalog theDatasetCatalog)
            : base(theStoreAdapter)
        {
            Initialize(theStoreAdapter, theDatasetCatalog);
        }

        public AutoMateDatasetDynamicObject(VariableStoreAdapter theStoreAdapter, DatasetVariableCatalog theDatasetCatalog, Int32 rowIndex)
            : base(theStoreAdapter)
        {
            Initialize(theStoreAdapter, theDatasetCatalog);
            m_SpecificRowIndex = rowIndex;
        }
        #endregion

        #region Private Methods
        private void Initialize(VariableStoreAdapter theStoreAdapter, DatasetVariableCatalog theDatasetCatalog)
        {
            StoreAdapter = theStoreAdapter;
            m_DatasetVariableCatalog = theDatasetCatalog;
        }
        #endregion

        #region Protected Methods
        protected override IEnumerable<String> GetVariableNamesFromAllScopes()
        {
            return HostVariableCatalog.NamesOfAllVariables();
        }

        /// <summary>
        /// Always yields no entry and no scoped catalog; values are reached through the dataset
        /// catalog instead.
        /// </summary>
        protected override VariableCatalogEntry GetVariableEntryFromStore(String variableName, out VariableCatalog scopedCatalog)
        {
            scopedCatalog = null;
            return null;
        }

        protected override void SetVariableValue(String name, Object value)
        {
            m_DatasetVariableCatalog.SetVariableValueObject(name, (m_SpecificRowIndex > -1) ? new Int32[] { m_SpecificRowIndex } : null, value);
        }

        protected override Object GetVariableValue(String name, Object[] args)
        {
            return m_DatasetVariableCatalog.GetVariableValueObject(name, (m_SpecificRowIndex > -1) ? new Int32[] { m_SpecificRowIndex } : null);
        }
        #endregion


        public DataSet GetHostedDataset()
        {
            return m_DatasetVariableCatalog.HostedDataset;
        }
    }
}
