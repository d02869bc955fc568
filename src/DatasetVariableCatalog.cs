/*
 * Hosts a DataSet as a variable catalog. The columns of its first table act as variables, read and
 * written at a 1-based current row, next to a fixed set of reserved properties drawn from the
 * table or from the entry parameters. The constructor stores the parameters before Initialize
 * runs. Initialize then points the catalog at the dataset, rewinds the row to 1 and builds the
 * reserved-name list; deserialization runs Initialize again. GetVariableValueObject tries the
 * reserved names first and falls back to a column lookup. SetVariableValueObject picks the target
 * row from an optional single 1-based index or from the current row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using AutoMate.Resources.VariableEngine;

namespace AutoMate.VariableEngine
    {
    /// <summary>
    /// Only Properties and the dataset are data members; the current row, the reserved-name list
    /// and LastDatasetPropertyId are rebuilt by OnDeserializedMethod.
    /// </summary>
    [DataContract]
    [KnownType(typeof(VariableCatalog))]
    [KnownType(typeof(DatasetVariableCatalogEntryParameters))]
    public class DatasetVariableCatalog : VariableCatalog
        {
        //
        // The parameters are marked for Data Member serialization to maintain their state if an automation routine is serializing the workspace.
        //

        [DataMember]
        protected DatasetVariableCatalogEntryParameters Properties { get; set; }

        [DataMember]
        private DataSet _theDataset;

        /// <summary>
        /// The row cursor is 1-based. ChangeHostingDataset sets it to 1 even when the table is
        /// empty, so GetVariableValueObject reports -1 for CurrentRow in that case rather than this
        /// stored value.
        /// </summary>
        private int _currentRow;

        protected string[] DatasetPropertyNames { get; set; }
        protected uint LastDatasetPropertyId { get; set; }

        public DataSet HostedDataset
            {
            get { return _theDataset; }
            }
        /// <summary>
        /// Only the first table of the dataset is ever used. It is null when the dataset is null or
        /// has no tables, and every member below checks for that before touching rows or columns.
        /// </summary>
        private DataTable _theTable
            {
            get { return _theDataset?.Tables.Count > 0 ? _theDataset?.Tables[0] : null; }
            }
        public int CurrentRow
            {
            get { return _currentRow; }
            }
        public bool Cached
            {
            get { return Properties.Cached; }
            }
        /// <summary>
        /// With no table this is zero, so SetCurrentRow rejects every row number.
        /// </summary>
        public int TotalRows
            {
            get { return _theTable?.Rows.Count ?? 0; }
            }
        public int TotalColumns
            {
            get { return _theTable?.Columns.Count ?? 0; }
            }
        public DateTime ExecutionDate
            {
            get { return Properties.ExecutionDate; }
            }
        public int RowsAffected
            {
            get{ return Properties.RowsAffected; }
            }
        public string SQLQuery
            {
            get { return Properties.SQLQuery; }
            }
        public string Datasource
            {
            get { return Properties.Datasource; }
            }

        /// <summary>
        /// Builds a new list from ColumnName on each read, whereas the ColumnNames reserved
        /// variable in GetVariableValueObject joins column captions instead.
        /// </summary>
        public List<string> ColumnNames
            {
            get
                {
                return _theTable!=null ? _theTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList() : new List<string>();
                }
            }

        public DatasetVariableCatalog(string name, DataSet datasetToHost, DatasetVariableCatalogEntryParameters theProperties, VariableCatalog parentCatalog) :
            base(name)
            {
            Properties = new DatasetVariableCatalogEntryParameters(name, theProperties);
            Initialize(datasetToHost);
            }

        /// <summary>
        /// Properties must already be set before this runs, because the reserved properties read
        /// from it.
        /// </summary>
        protected void Initialize(DataSet DatasetToHost)
            {
            ChangeHostingDataset(DatasetToHost);
            // These names shadow columns of the same name. Except for LastDatasetProperty, which
            // falls through to the column lookup, GetVariableValueObject returns the property
            // instead of the column. SetVariableValueObject refuses a write to any name in this
            // list, case-insensitively.
            DatasetPropertyNames = new string[] {"CurrentRow",
                                                 "Cached",
                                                 "TotalRows",
                                                 "TotalColumns",
                                                 "ExecutionDate",
                                                 "RowsAffected",
                                                 "SQLQuery",
                                                 "Datasource",
                                                 "ColumnNames",
                                                 "LastDatasetProperty"};

            // With the ten names above, this is 10.
            LastDatasetPropertyId = (uint)DatasetPropertyNames.Length;
            }

        /// <summary>
        /// Swapping datasets always rewinds to row 1, whether or not the new table has rows; a null
        /// dataset is accepted and leaves the catalog without a table.
        /// </summary>
        public void ChangeHostingDataset(DataSet datasetToHost)
            {
            _currentRow  = 1;
            _theDataset = datasetToHost;
            }

        public void SetCurrentRow(int rowNum)
            {
            // Accepts 1 through TotalRows. With 5 rows, 5 is kept while 0 and 6 throw; with no
            // table or no rows, every value throws.
            if (rowNum > 0 && rowNum <= TotalRows)
                {
                _currentRow = rowNum;
                }
            else
                {
                throw new VariableEngineIndexOutOfRangeException(Properties.Name, rowNum);
                }
            }

        public override bool VariableExists(string name)
            {
            return _theTable != null && _theTable.Columns.Contains(name);
            }

        public override void SetVariableValueObject(string name, int[] indexes, object newValue)
            {
            // Converts to a 0-based row. No indexes with current row 1 targets Rows[0], and
            // indexes {3} targets Rows[2]. Two or more indexes throw a parameter-count exception.
            int rowIndex = _currentRow - 1;
            if(indexes!=null && indexes.Length >= 1)
                {
                if (indexes.Length == 1)
                    {
                    rowIndex = indexes[0] - 1;
                    }
                else
                    {
                    throw new VariableEngineBadParameterCountException(name, "Bad index");
                    }
                }

            // Without a table, every write throws, CurrentRow included.
            if(_theTable == null)
                throw new VariableEngineIndexOutOfRangeException(name, rowIndex);

            // Writing CurrentRow moves the cursor through SetCurrentRow after Convert.ToInt32. It
            // is tested before the row range, so an out-of-range index does not block it.
            if (string.Equals("CurrentRow", name, StringComparison.CurrentCultureIgnoreCase))
                {
                SetCurrentRow(Convert.ToInt32(newValue));
                }
            else if (rowIndex >= 0 && rowIndex < _theTable.Rows.Count)
                {
                // The read-only and reserved-name checks run only once the row is in range, so an
                // out-of-range row reports out of range first.
                if (Properties.ReadOnly)
                    throw new VariableEngineVariableIsReadOnlyException(name);

                //
                // Check to see if this variable is one of the reserved properties.
                //
                int rdpIndex = Array.FindIndex(DatasetPropertyNames, t => string.Equals(t, name, StringComparison.CurrentCultureIgnoreCase));
                if (rdpIndex >= 0)
                    {
                    throw new VariableEngineVariableIsReadOnlyException(name);
                    }
                else
                    {
                    // An unknown name gives -1 here and ends as VarDoesNotExist.
                    int columnIndex = _theTable.Columns.IndexOf(name);

                    if (columnIndex < 0)
                        throw new VariableEngineVarDoesNotExistException(name);

                    DataRow theRow = _theTable.Rows[rowIndex];
                    // The value is stored directly in the hosted DataRow, so HostedDataset
                    // reflects it.
                    theRow[columnIndex] = newValue;
                    }
                }
            else
                throw new VariableEngineIndexOutOfRangeException(name, rowIndex);
            }

        /// <summary>
        /// A reserved property that comes back null, such as a null SQLQuery, leaves returnValue
        /// null and ends as VarDoesNotExist. A column holding DBNull is returned as DBNull.Value,
        /// because that is not null.
        /// </summary>
        public override object GetVariableValueObject(string name, int[] rowIndex = null)
            {
            object returnValue = null;

            if (string.Equals("CurrentRow", name, StringComparison.CurrentCultureIgnoreCase))
                {
                // With no table, this branch leaves null and the method throws VarDoesNotExist.
                // With an empty table it reports -1 instead of the stored 1.
                if (_theTable!=null)
                    returnValue = _theTable.Rows.Count == 0 ? -1 : CurrentRow;
                }
            else if (string.Equals("Cached", name, StringComparison.CurrentCultureIgnoreCase))
                {
                returnValue = Cached;
                }
            else if (string.Equals("TotalRows", name, StringComparison.CurrentCultureIgnoreCase))
                {
                returnValue = TotalRows;
                }
            else if (string.Equals("TotalColumns", name, StringComparison.CurrentCultureIgnoreCase))
                {
                returnValue = TotalColumns;
                }
            else if (string.Equals("ExecutionDate", name, StringComparison.CurrentCultureIgnoreCase))
                {
                returnValue = ExecutionDate;
                }
            else if (string.Equals("RowsAffected", name, StringComparison.CurrentCultureIgnoreCase))
                {
                returnValue = RowsAffected;
                }
            else if (string.Equals("SQLQuery", name, StringComparison.CurrentCultureIgnoreCase))
                {
                returnValue = SQLQuery;
                }
            else if (string.Equals("Datasource", name, StringComparison.CurrentCultureIgnoreCase))
                {
                returnValue = Datasource;
                }
            else if (string.Equals("ColumnNames", name, StringComparison.CurrentCultureIgnoreCase))
                {
                // Joins captions with commas and trims the last one: columns Id and Name give
                // "Id,Name". No table gives an empty string, which is non-null and so is returned.
                string commaSeparatedColumns = string.Empty;
                if (_theTable != null)
                    foreach (DataColumn dCol in _theTable.Columns)
                        commaSeparatedColumns += dCol.Caption + ",";

                returnValue = commaSeparatedColumns.TrimEnd(',');
                }
            else
                {
                if (_theTable != null)
                    {
                    int colIndex = _theTable.Columns.IndexOf(name);
                    if (colIndex >= 0)
                        {
                        // An empty table yields an empty string for any existing column, whatever
                        // index was passed.
                        if (_theTable.Rows.Count == 0)
                            {
                            returnValue = string.Empty;
                            }
                        else if (rowIndex != null && rowIndex.Length == 1 && rowIndex[0] >= 1 && rowIndex[0] <= _theTable.Rows.Count)
                            {
                            // An explicit index must be a single 1-based row. With 3 rows, {2}
                            // reads Rows[1]. {4} falls to the throw with 4, and an empty array
                            // throws with 0, because the current-row branch is used only when no
                            // index array is passed.
                            DataRow theRow = _theTable.Rows[rowIndex[0] - 1];
                            returnValue = theRow[colIndex];
                            }
                        else if (rowIndex == null && _currentRow >= 1 && _currentRow <= _theTable.Rows.Count)
                            {
                            DataRow theRow = _theTable.Rows[_currentRow - 1];
                            returnValue = theRow[colIndex];
                            }
                        else
                            throw new VariableEngineIndexOutOfRangeException(Properties.Name, rowIndex?.Length > 0 ? rowIndex[0] : 0);
                        }
                    }
                }

            // Unknown names, names checked without a table, and null reserved values all reach
            // this point.
            if (returnValue == null)
                throw new VariableEngineVarDoesNotExistException(name);

            return returnValue;
            }

        /// <summary>
        /// Writes the row count, then each column's name and .NET type, indented by level. The
        /// no-table line carries no indent.
        /// </summary>
        public string GraphStructure( string currentString, int level, VariableCatalogEntry referencingVariable )
            {
            string indentString = GetGraphStructureIndentString( level );

            StringBuilder stringBuilder = new StringBuilder( currentString );

            if (_theTable != null)
                {
                stringBuilder.AppendLine( $"{indentString}(Table has {_theTable.Rows.Count} rows)" );

                foreach (DataColumn dColumn in _theTable.Columns)
                    {
                    stringBuilder.AppendLine( $"{indentString}Column Name: {dColumn.ColumnName}, Type: {dColumn.DataType}" );
                    }
                }
            else
                {
                stringBuilder.AppendLine( "NO TABLE REFERENCE" );
                }

            return stringBuilder.ToString();
            }

        /// <summary>
        /// Re-runs Initialize on the deserialized dataset, rebuilding the reserved names. The
        /// current row is not a data member, so it restarts at 1.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
            {
            Initialize(_theDataset);
            }
        }
    }
