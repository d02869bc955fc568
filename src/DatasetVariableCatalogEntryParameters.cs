/*
 * Carries the dataset settings that are serialized with a dataset variable's entry: cache flag,
 * execution time, rows affected, query text and data source. It fixes the variable type to Dataset
 * with automatic text type.
 */
using System;
using System.Runtime.Serialization;

namespace AutoMate.VariableEngine
{
    [DataContract, Serializable]
    public class DatasetVariableCatalogEntryParameters : VariableCatalogEntryParameters
    {
        #region Public Internal Properties
        [DataMember]
        public bool Cached = false;
        [DataMember]
        public DateTime ExecutionDate = DateTime.Now;
        [DataMember]
        public Int32 RowsAffected = 0;
        [DataMember]
        public String SQLQuery = String.Empty;
        [DataMember]
        public String Datasource = String.Empty;
        #endregion

        #region Public Constructor
        public DatasetVariableCatalogEntryParameters()
        {
            TextType = AutoMateVariableExplicitTextType.Auto;
            VariableType = AutoMateVariableType.Dataset;
        }

        /// <summary>
        /// Copies another dataset entry's settings under a new name. The base constructor assigns
        /// the same BaseObject reference, so both entries point at one value object.
        /// </summary>
        public DatasetVariableCatalogEntryParameters(String datasetName, DatasetVariableCatalogEntryParameters source) : base(source)
        {
            Name = datasetName;
            Cached = source.Cached;
            ExecutionDate = source.ExecutionDate;
            RowsAffected = source.RowsAffected;
            SQLQuery = source.SQLQuery;
            Datasource = source.Datasource;
            TextType = AutoMateVariableExplicitTextType.Auto;
            VariableType = AutoMateVariableType.Dataset;
        }
        #endregion
    }
}
