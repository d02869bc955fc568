using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Linq;
using System.Globalization;
using AutoMate.Interpreter.API;
using AutoMate.VariableEngine.ActionSessions;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace AutoMate.VariableEngine
{
    /// <summary>
    /// Nearly every instance member dereferences the adapter built in Initialize, so those members
    /// fail with a NullReferenceException if they are called before Initialize has run.
    /// </summary>
    public class VariableEngine
    {
        /// <summary>
        /// Comparisons use the current culture and ignore case, so "Total" and "TOTAL" compare as
        /// the same variable name.
        /// </summary>
        public static readonly StringComparer VariableNameComparer = StringComparer.CurrentCultureIgnoreCase;
        public static readonly Type DefaultAutoMateTextType = typeof(String);
        public static readonly Type DefaultAutoMateNumberType = typeof(double);
        public const StringComparison VariableNameComparison = StringComparison.CurrentCultureIgnoreCase;
        /// <summary>
        /// Three dimensions is also the highest rank that CopyGeneralArray creates, that
        /// ArrayDimsToIntArray parses and that RedimAutoMateArray copies values for.
        /// </summary>
        public const uint ArrayMaxDimLength = 3;

        /// <summary>
        /// When true, CreateDataset, CreateOrReplaceDataset and GetDatasetVariableValue strip a
        /// leading "_Local." from dataset names. GetDatasetVariableValue then also reads such names
        /// from Local scope.
        /// </summary>
        public static readonly bool ALLOW_DATASET_SCOPING = true;
        /// <summary>
        /// This field is static and writable, so changing it alters the one-argument
        /// EvaluateExpression for every engine instance in the process, not just one.
        /// </summary>
        public static bool AllowSingleQuoteExpressions = true;

        /// <summary>
        /// Created by InstantiateVariableStoreAdapter during Initialize. Almost every public
        /// operation of the engine is forwarded to this object.
        /// </summary>
        private WinWrapVariableStoreAdapter m_VariableStoreAdapter;
        /// <summary>
        /// Holds the host callback interfaces captured by the constructor. They are read only when
        /// Initialize builds the adapter, so swapping them later has no effect on an existing
        /// adapter.
        /// </summary>
        private CallbackInterfaceGroup m_Interfaces;
        /// <summary>
        /// Handed to the adapter at Initialize. It stays null when the two-argument constructor is
        /// used.
        /// </summary>
        private StepErrorData StepErrorInformation;
        
        public static bool IsVariableNameKeyword(String variableName)
        {
            // The name is upper-cased with the current culture before the keyword lookup. A null
            // name throws here before the lookup runs.
            return WinWrapKeywords.IsKeyword(variableName.ToUpper());
        }

        public static bool IsValidVariableName(String VariableName)
        {
            return AutoMate.Utilities.v11.StringManager.IsValidVariableName(VariableName, false);
        }

        public static String EscapeString(String strValue, Boolean surroundWithQuotes, int maxSize = 1024)
        {
            // Only CR LF pairs are removed. A lone \r or \n stays in the text, so "a\nb" keeps its
            // line feed.
            strValue = strValue.Replace("\r\n", String.Empty);

            if (maxSize > 0)
            {
                // When quoting, two characters are reserved for the surrounding quotes: with
                // maxSize 5, "abcdef" is cut to "abc" and becomes "\"abc\"", five characters. The
                // cut happens before embedded quotes are doubled, so text that contains quotes can
                // end up longer than maxSize. A maxSize of zero or less skips truncation entirely.
                if (surroundWithQuotes && strValue.Length > maxSize - 2) strValue = strValue.Substring(0, Math.Max(0, maxSize - 2));
                else if (!surroundWithQuotes && strValue.Length > maxSize) strValue = strValue.Substring(0, maxSize);
            }
            // Embedded double quotes are doubled inside the quoted literal, so say"hi" becomes
            // "say""hi""" with the outer quotes added.
            if (surroundWithQuotes) strValue = "\"" + strValue.Replace("\"", "\"\"") + "\"";

            return strValue;
        }

        /// <summary>
        /// Creates a shallow clone of an array.
        /// </summary>
        /// <param name="ArrayToCopy">The array to clone.</param>
        /// <returns>A shallow clone of the passed array.</returns>
        public static Array CopyGeneralArray(Array ArrayToCopy)
        {
            // The result has the same rank and lengths as the source, but it always starts at
            // index zero, whatever lower bounds the source had.
            Type arrayType = ArrayToCopy.GetType();
            // Removing the "[]," or "[,]," part from the assembly-qualified name leaves the
            // element type's name. For example, "System.Int32[,], mscorlib, ..." becomes
            // "System.Int32, mscorlib, ...".
            string elementType = System.Text.RegularExpressions.Regex.Replace(arrayType.AssemblyQualifiedName, @"\[,*\],", ",");
            // Type.GetType returns null when the name cannot be resolved. Array.CreateInstance
            // then throws ArgumentNullException.
            arrayType = Type.GetType(elementType);

            Array newArray = null;

            // Only ranks one to three are built; any higher rank throws before anything is copied.
            if (ArrayToCopy.Rank == 1) newArray = Array.CreateInstance(arrayType, ArrayToCopy.GetLength(0));
            else if (ArrayToCopy.Rank == 2) newArray = Array.CreateInstance(arrayType, ArrayToCopy.GetLength(0), ArrayToCopy.GetLength(1));
            else if (ArrayToCopy.Rank == 3) newArray = Array.CreateInstance(arrayType, ArrayToCopy.GetLength(0), ArrayToCopy.GetLength(1), ArrayToCopy.GetLength(2));
            else throw new Exception("Too many dimensions");

            // Array.Copy walks both arrays in row-major order. Reference elements are shared with
            // the source, and value elements are copied.
            Array.Copy(ArrayToCopy, newArray, newArray.LongLength);
            return newArray;
        }

        /// <summary>
        /// Returns the scope prefix used in variable names, e.g. "_Local".
        /// </summary>
        /// <param name="scope">The scope to convert.</param>
        /// <param name="includeLocal">When false, the local scope yields an empty string.</param>
        /// <returns>The scope prefix.</returns>
        public static String AutoMateScopeTypeAsString(AutoMateVariableScopeType scope, bool includeLocal = true)
        {
            // For example, Task gives "_Task" and Local gives "_Local", but Local with
            // includeLocal false gives an empty string.
            if (scope != AutoMateVariableScopeType.Local || includeLocal) return "_" + scope.ToString();
            else return String.Empty;
        }

        /// <summary>
        /// Converts up to three dimension sizes into an array of bounds.
        /// </summary>
        public static int[] ArrayDimsToIntArray(int x, int y, int z)
        {
            // x must be positive. A y of zero or less yields a one-dimensional result and z is
            // then ignored: (5,0,7) gives {5}, (5,2,0) gives {5,2}, and (5,2,3) gives {5,2,3}.
            if (x <= 0) throw new Exception("Invalid X value");

            if (y <= 0) return new int[] { x };
            else if (z <= 0) return new int[] { x, y };
            else return new int[] { x, y, z };
        }

        /// <summary>
        /// Converts a comma separated dimension string into an array of bounds.
        /// </summary>
        /// <param name="DimString">Comma separated dimension sizes.</param>
        /// <param name="IncludeUpperBound">When true, each size is increased by one.</param>
        /// <returns>The bounds.</returns>
        public static int[] ArrayDimsToIntArray(String DimString, bool IncludeUpperBound = false)
        {
            // For example, "3,4" gives {3,4}, or {4,5} when IncludeUpperBound is true, because the
            // increment runs after parsing. A part that is not an integer makes Convert.ToInt32
            // throw a FormatException.
            String[] parts = DimString.Split(new char[] { ',' });
            int[] bounds = new int[parts.Length];

            if (parts.Length == 0) throw new Exception("Invalid X value");

            if (parts.Length >= 1) bounds[0] = Convert.ToInt32(parts[0]);
            if (parts.Length >= 2) bounds[1] = Convert.ToInt32(parts[1]);
            // Only the first three parts are parsed. Any further entries in bounds stay zero, or
            // become one after the IncludeUpperBound increment.
            if (parts.Length >= 3) bounds[2] = Convert.ToInt32(parts[2]);

            if (IncludeUpperBound)
            {
                for (int i = 0; i < bounds.Length; i++) bounds[i]++;
            }

            return bounds;
        }

        /// <summary>
        /// Defaults only; both constructors overwrite this and LCID, and Initialize passes the
        /// values on to the adapter.
        /// </summary>
        private bool IsCultureAware = true;
        private int LCID = CultureInfo.CurrentCulture.LCID;
        /// <summary>
        /// Backing list for TaskFunctionNames. Its getter returns this live list, while its setter
        /// replaces it with a copy of the list passed in.
        /// </summary>
        private List<String> m_TaskFunctionNames = new List<String>();
        /// <summary>
        /// Copied to the adapter once, in InstantiateVariableStoreAdapter, so it has to be set
        /// before Initialize to take effect.
        /// </summary>
        public String EventLogSourceName = "Automate Variable Engine";

        public List<String> TaskFunctionNames
        {
            get
            {
                return m_TaskFunctionNames;
            }
            set
            {
                // The incoming list is copied, so later changes to the caller's list are not seen.
                // A null value makes the List constructor throw ArgumentNullException.
                m_TaskFunctionNames = new List<string>(value);
            }
        }

        /// <summary>
        /// Leaves the host interfaces in the group unset and StepErrorInformation null. The adapter
        /// built later in Initialize receives those empty values.
        /// </summary>
        public VariableEngine(Boolean isCultureAware, int lcid)
        {
            IsCultureAware = isCultureAware;
            LCID = lcid;
            m_Interfaces = new CallbackInterfaceGroup();
        }

        /// <summary>
        /// Only captures its arguments; no adapter or session manager exists until Initialize is
        /// called.
        /// </summary>
        public VariableEngine(IAutoMateOperations theAutoMateOperations, IRunningTaskMetrics theRunningTaskMetrics,
          IAutoMateRuntimeProperties theRuntimeProperties, StepErrorData theStepErrorData, Boolean isCultureAware, int lcid)
        {
            IsCultureAware = isCultureAware;
            LCID = lcid;
            m_Interfaces = new CallbackInterfaceGroup()
            {
                AutoMateOperations = theAutoMateOperations,
                RunningTaskMetrics = theRunningTaskMetrics,
                RuntimeProperties = theRuntimeProperties
            };
            StepErrorInformation = theStepErrorData;
        }

        public void Initialize()
        {
            // Calling Initialize a second time replaces the adapter and registers another session
            // manager. The earlier manager stays in the static list, because Shutdown removes only
            // the current one.
            InstantiateVariableStoreAdapter(m_Interfaces);

            m_SessionManager = new ActionSessionManager();
            // Both branches put the new manager at index 0. As a result, RetrieveActionSession and
            // DoesActionSessionExist search the most recently initialized engine's sessions first.
            if (m_SessionManagers.Count == 0)
                m_SessionManagers.Add(m_SessionManager);
            else
                m_SessionManagers.Insert(0, m_SessionManager);
        }

        private void InstantiateVariableStoreAdapter(CallbackInterfaceGroup interfaces)
        {
            // Every Initialize starts from a new, empty VariableStore, so no variables carry over
            // from a previous adapter.
            m_VariableStoreAdapter = new WinWrapVariableStoreAdapter(new VariableStore(),
              interfaces.AutoMateOperations, interfaces.RunningTaskMetrics, interfaces.RuntimeProperties, StepErrorInformation);
            // The callback is attached before the adapter's own Initialize runs. It routes debug
            // output and AML function calls from the adapter back into this engine's events.
            m_VariableStoreAdapter.VariableStoreAdapterDebugCallback = new VariableStoreAdapterDebugCallback(this);
            m_VariableStoreAdapter.Initialize(IsCultureAware, LCID);
            // Set after the adapter is initialized. Later changes to the engine's
            // EventLogSourceName field are not copied across.
            m_VariableStoreAdapter.EventLogSourceName = EventLogSourceName;
        }

        public void Shutdown()
        {
            // Shutdown requires a prior Initialize, since the adapter is dereferenced
            // unconditionally.
            m_VariableStoreAdapter.Shutdown();

            // Detaching the callback stops the shut-down adapter from raising events on this
            // engine. The null check only skips a redundant assignment.
            if (m_VariableStoreAdapter.VariableStoreAdapterDebugCallback != null) m_VariableStoreAdapter.VariableStoreAdapterDebugCallback = null;

            // clean up action session manager
            m_SessionManagers.Remove(m_SessionManager);
        }

        public event OnExecuteAMLFunctionHandler OnExecuteAMLFunction;
        /// <summary>
        /// Reached from the adapter through VariableStoreAdapterDebugCallback. With no subscriber,
        /// the NotImplementedException propagates back into the adapter's call.
        /// </summary>
        private void ExecuteAMLFunction(String FunctionName, List<object> Arguments)
        {
            if (OnExecuteAMLFunction != null) OnExecuteAMLFunction(FunctionName, Arguments);
            else throw new NotImplementedException();
        }

        #region Graph Variable Structure

        public String GraphVariableStructureScope(AutoMateVariableScopeType Scope)
        {
            return m_VariableStoreAdapter.GraphVariableStructure(Scope);
        }

        #endregion

        #region Save and Load Variable Scopes

        /// <summary>
        /// The Xml and Json variants differ only in the format flag they pass. The stream variants
        /// pass no format, leaving that choice to the adapter.
        /// </summary>
        public String SaveVariableScopeToXmlString(AutoMateVariableScopeType Scope)
        {
            return m_VariableStoreAdapter.SerializeVariableScopeToString(Scope, VariableScopeSaveFormat.Xml);
        }

        public String SaveVariableScopeToJsonString(AutoMateVariableScopeType Scope)
        {
            return m_VariableStoreAdapter.SerializeVariableScopeToString(Scope, VariableScopeSaveFormat.Json);
        }

        public void SaveVariableScopeToStream(AutoMateVariableScopeType Scope, Stream theStream)
        {
            m_VariableStoreAdapter.SerializeVariableScopeToStream(Scope, theStream);
        }

        public void LoadVariableScopeFromStream(Stream theStream, AutoMateVariableScopeType Scope)
        {
            m_VariableStoreAdapter.DeserializeVariableScopeFromStream(theStream, Scope);
        }

        public void LoadVariableScopeFromString(String VariableString, AutoMateVariableScopeType Scope)
        {
            m_VariableStoreAdapter.DeserializeVariableScopeFromString(VariableString, Scope);
        }

        /// <summary>
        /// Shared variables are serialized by their own adapter calls, separately from the
        /// per-scope save and load methods above.
        /// </summary>
        public String SaveSharedVariablesToXmlString()
        {
            return m_VariableStoreAdapter.SerializeSharedVariablesToString(VariableScopeSaveFormat.Xml);
        }

        public String SaveSharedVariablesToJsonString()
        {
            return m_VariableStoreAdapter.SerializeSharedVariablesToString(VariableScopeSaveFormat.Json);
        }

        public void SaveSharedVariablesToStream(Stream theStream)
        {
            m_VariableStoreAdapter.SerializeSharedVariablesToStream(theStream);
        }

        public void LoadSharedVariablesFromStream(Stream theStream)
        {
            m_VariableStoreAdapter.DeserializeSharedVariablesFromStream(theStream);
        }

        public void LoadSharedVariablesFromString(String VariableString)
        {
            m_VariableStoreAdapter.DeserializeSharedVariablesFromString(VariableString);
        }

        #endregion

        #region Action Session Variable Management

        public void AddActionSession(String ActionName, uint StepNumber, ActionSession anActionSession)
        {
            // New sessions always go to this engine's own manager, never to the managers of other
            // engines in the static list.
            m_SessionManager.AddActionSession(ActionName, StepNumber, anActionSession);
        }

        public bool DoesActionSessionExist(String ActionName, String SessionName)
        {
            bool sessionFound = false;

            // The loop stops at the first manager that reports a hit. It checks the managers of
            // all initialized engines, newest first.
            for (int i = 0; i < m_SessionManagers.Count && !sessionFound; i++)
            {
                sessionFound = m_SessionManagers[i].DoesActionSessionExist(ActionName, SessionName);
            }

            return sessionFound;
        }

        public bool RemoveActionSession(String ActionName, String SessionName)
        {
            // Removal touches only this engine's manager. A session found through
            // RetrieveActionSession in another engine's manager is not removed here.
            return m_SessionManager.RemoveActionSession(ActionName, SessionName);
        }

        public ActionSession RetrieveActionSession(String ActionName, String SessionName)
        {
            ActionSession session = null;

            // The first non-null session wins, so if two engines hold the same action and session
            // name, the newest engine's session is returned.
            for (int i = 0; i < m_SessionManagers.Count && session == null; i++)
            {
                session = m_SessionManagers[i].RetrieveActionSession(ActionName, SessionName);
            }

            return session;
        }

        public void RemoveActionSession(String ActionName, ActionSession anActionSession)
        {
            m_SessionManager.RemoveActionSession(ActionName, anActionSession);
        }

        #endregion

        #region Variable Management Events

        /// <summary>
        /// This list is static and shared by every VariableEngine instance. Initialize inserts at
        /// index 0, and Shutdown removes the instance's own entry.
        /// </summary>
        internal static List<ActionSessionManager> m_SessionManagers = new List<ActionSessionManager>(); 
        private ActionSessionManager m_SessionManager;

        //Generate the dataset from the two dimensional array
        private DataSet GenerateDatasetFromArrays(String[] columnNames, String[,] columnValues)
        {
            // Builds a dataset with a single table that has no name.
            DataSet dataset = new DataSet();
            DataTable table = new DataTable();
            dataset.Tables.Add(table);

            foreach (var columnName in columnNames)
            {
                // Columns added by name alone are typed as string.
                table.Columns.Add(columnName);
            }

            // columnValues is indexed [column, row]: dimension 0 counts columns and dimension 1
            // counts rows. For example, new string[2,3] with names {"A","B"} produces three rows
            // of two values each. More value columns than names throws on the row indexer. Fewer
            // value columns leaves the trailing columns at DBNull.
            for (int rowIndex = 0; rowIndex < columnValues.GetLength(1); rowIndex++)
            {
                // Rows.Add with no values appends an empty row and returns it, ready to be filled
                // by column index.
                var row = table.Rows.Add();               

                for (int columnIndex = 0; columnIndex < columnValues.GetLength(0); columnIndex++)
                {
                    row[columnIndex] = columnValues[columnIndex, rowIndex];
                }
            }

            return dataset;
        }

        /// <summary>
        /// Of the creation events, only the local and task create methods raise them. The shared
        /// and constant create methods call the adapter directly and raise none.
        /// </summary>
        public event ClearDebugOutputHandler OnClearDebugOutput;
        public event WriteToDebugOutputHandler OnWriteToDebugOutput;
        public event VariableCreatedHandler OnVariableCreated;
        public event ArrayCreatedHandler OnArrayCreated;
        public event DatasetCreatedHandler OnDatasetCreated;
        public event StructureCreatedHandler OnStructureCreated;
        public event AssemblyObjectCreatedHandler OnAssemblyObjectCreated;
        public event COMObjectCreatedHandler OnCOMObjectCreated;
        public event SessionCreatedHandler OnSessionCreated;

        public event WriteInternalVariableEngineDebugOutputToFileHandler OnWriteInternalVariableEngineDebugOutputToFile;

        #region Routines that Raise the Event Handlers
        private void RaiseOnClearDebugOutput()
        {
            // Each Raise method fires its event only when there are subscribers, so raising with
            // no handlers is a no-op.
            if (OnClearDebugOutput != null)
            {
                OnClearDebugOutput(this, new ClearDebugOutputArgs());
            }
        }

        private void RaiseWriteInternalVariableEngineDebugOutputToFile(String TextToOutput)
        {
            if (OnWriteInternalVariableEngineDebugOutputToFile != null)
            {
                OnWriteInternalVariableEngineDebugOutputToFile(this, new WriteInternalVariableEngineDebugOutputToFileArgs()
                {
                    Text = TextToOutput
                });
            }
        }

        private void RaiseWriteToDebugOutput(String TextToOutput)
        {
            if (OnWriteToDebugOutput != null)
            {
                OnWriteToDebugOutput(this, new WriteToDebugOutputArgs()
                {
                    Text = TextToOutput
                });
            }
        }

        private void RaiseOnVariableCreated(VariableCatalogEntryParameters theParameters)
        {
            if (OnVariableCreated != null) OnVariableCreated(this, new VariableCreatedArgs(theParameters));
        }

        private void RaiseOnDatasetCreated(VariableCatalogEntryParameters theParameters, String[] ColumnNames)
        {
            if (OnDatasetCreated != null) OnDatasetCreated(this, new DatasetCreatedArgs(theParameters, ColumnNames));
        }

        private void RaiseOnStructureCreated(VariableCatalogEntryParameters theParameters, String[] FieldNames)
        {
            if (OnStructureCreated != null) OnStructureCreated(this, new StructureCreatedArgs(theParameters, FieldNames));
        }

        private void RaiseOnAssemblyObjectCreated(VariableCatalogEntryParameters theParameters)
        {
            if (OnAssemblyObjectCreated != null) OnAssemblyObjectCreated(this, new AssemblyObjectCreatedArgs(theParameters));
        }

        private void RaiseOnCOMObjectCreated(VariableCatalogEntryParameters theParameters)
        {
            if (OnCOMObjectCreated != null) OnCOMObjectCreated(this, new COMObjectCreatedArgs(theParameters));
        }

        private void RaiseOnArrayCreated(VariableCatalogEntryParameters theParameters, int[] Bounds)
        {
            if (OnArrayCreated != null) OnArrayCreated(this, new ArrayCreatedArgs(theParameters, Bounds));
        }

        /// <summary>
        /// A resized array is announced through the same OnArrayCreated event. Its arguments are
        /// built from the stored VariableProperties rather than from catalog parameters.
        /// </summary>
        private void RaiseOnArrayRedim(VariableProperties theProperties, int[] Bounds)
        {
            if (OnArrayCreated != null) OnArrayCreated(this, new ArrayCreatedArgs(theProperties, Bounds));
        }

        private void RaiseOnSessionCreated(VariableCatalogEntryParameters theParameters)
        {
            if (OnSessionCreated != null) OnSessionCreated(this, new SessionCreatedArgs(theParameters));
        }
        #endregion
        #endregion

        #region Local Variable Management

        /// <summary>
        /// CreateVariable
        /// </summary>
        /// <param name="name"></param>
        public void CreateVariable(String name)
        {
            // Goes through AddVariable with a null initial value and a fresh parameters object, so
            // OnVariableCreated is still raised.
            AddVariable(name, null, new VariableCatalogEntryParameters());
        }

        /// <summary>
        /// CreateVariable
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parameters"></param>
        public void CreateVariable(String name, VariableCatalogEntryParameters parameters)
        {
            AddVariable(name, null, parameters);
        }


        /// <summary>
        /// The AddVariable method adds a variable to the variable catalog
        /// like CreateVariable, with one important differenece.
        /// The incoming initialValue object passed to the VariableEngine
        /// is NOT COPIED. It is kept as is, in the variable space
        /// This is different from the CreateVariable method, which creates a copy
        /// of the object passed to it.
        /// </summary>
        /// <param name="name">Name/path of the variable to add to the catalog</param>
        /// <param name="initialValue">initial value to set on the variable</param>
        /// <param name="parameters"></param>
        public void AddVariable(String name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            // The event is raised only after the adapter call returns. If the adapter throws, no
            // event is raised.
            m_VariableStoreAdapter.AddVariable(name, initialValue, parameters);
            RaiseOnVariableCreated(parameters);
        }

        /// <summary>
        /// CreateVariable
        /// </summary>
        /// <param name="name"></param>
        /// <param name="initialValue"></param>
        /// <param name="parameters"></param>
        public void CreateVariable(String name, Object initialValue, VariableCatalogEntryParameters parameters = null)
        {
            // A null parameters object is replaced with a new one, and the same object is handed
            // to the event. Unlike the structure and object creators, this overload does not set
            // parameters.Name.
            if (parameters == null) parameters = new VariableCatalogEntryParameters();

            m_VariableStoreAdapter.CreateVariable(name, initialValue, parameters);
            RaiseOnVariableCreated(parameters);
        }

        /// <summary>
        /// CreateOrReplaceDataset
        /// Replace the contents of the dataset, if it exist and the types match, retaining existing meta data
        /// </summary>
        /// <param name="name"></param>
        /// <param name="columnNames"></param>
        /// <param name="columnValues"></param>
        public void CreateOrReplaceDataset(String name, String[] columnNames, String[,] columnValues)
        {
            // Builds the dataset from the column arrays, then applies the replace-or-create logic
            // with default parameters.
            CreateOrReplaceDataset(name, GenerateDatasetFromArrays(columnNames, columnValues), new DatasetVariableCatalogEntryParameters());
        }

        /// <summary>
        /// CreateOrReplaceDataset
        /// Replace the contents of the dataset, if it exist and the types match, retaining existing meta data
        /// </summary>
        /// <param name="name"></param>
        /// <param name="theDataset"></param>
        /// <param name="parameters"></param>
        public void CreateOrReplaceDataset(String name, System.Data.DataSet theDataset, DatasetVariableCatalogEntryParameters parameters = null)
        {
            // parameters is the caller's object, and it may be changed below (Name, and possibly
            // Scope).
            if (parameters == null) parameters = new DatasetVariableCatalogEntryParameters();

            // check for scoping characters, and remove them if they're there
            String varName = name;

            if (ALLOW_DATASET_SCOPING)
            {
                // For example, "_Local.Orders" becomes "Orders". StartsWith here is
                // case-sensitive, so "_local.Orders" keeps its prefix. Stripping the prefix does
                // not change parameters.Scope.
                String localScope = AutoMateScopeTypeAsString(AutoMateVariableScopeType.Local) + ".";

                if (name.StartsWith(localScope)) varName = name.Substring(localScope.Length, name.Length - localScope.Length);
            }

            // An existing variable in the requested scope is updated with a copy of the DataSet,
            // so the caller can keep changing its own DataSet without touching the stored value.
            // The update branches raise no creation event.
            if (VariableExists(varName, parameters.Scope))
            {
                parameters.Name = varName; 
                m_VariableStoreAdapter.UpdateDatasetVariable(varName, theDataset.Copy(), parameters);
            }
            else if (parameters.Scope == AutoMateVariableScopeType.Local && VariableExists(varName, AutoMateVariableScopeType.Task))
            {
                // A Local request that finds no local dataset, but does find a Task-scope one,
                // updates the Task variable instead. It also switches parameters.Scope to Task.
                parameters.Name = varName;
                parameters.Scope = AutoMateVariableScopeType.Task;
                m_VariableStoreAdapter.UpdateDatasetVariable(varName, theDataset.Copy(), parameters);
            } 
            else
            {
                // Only this create branch stores the caller's DataSet object itself rather than a
                // copy, and only this branch raises OnDatasetCreated.
                m_VariableStoreAdapter.CreateDataset(varName, theDataset, parameters, true);
                // get column names
                List<String> columnNames = new List<string>();
                // Column names come from the first table only. A DataSet with no tables reports an
                // empty list.
                if (theDataset.Tables.Count > 0)
                {
                    foreach (DataColumn column in theDataset.Tables[0].Columns) columnNames.Add(column.ColumnName);
                }
                // The event receives a new parameters object built from the stripped name and the
                // caller's parameters.
                RaiseOnDatasetCreated(new DatasetVariableCatalogEntryParameters(varName, parameters), columnNames.ToArray());
            }             
        }

        /// <summary>
        /// CreateDataset
        /// </summary>
        /// <param name="name"></param>
        /// <param name="columnNames"></param>
        /// <param name="columnValues"></param>
        public void CreateDataset(String name, String[] columnNames, String[,] columnValues)
        {
            CreateDataset(name, GenerateDatasetFromArrays(columnNames, columnValues), new DatasetVariableCatalogEntryParameters());
        }

        public void CreateEmptyDataset(String name)
        {
            // The dataset created here has zero columns and zero rows.
            CreateDataset(name, GenerateDatasetFromArrays(new string[0], new string[0,0]), new DatasetVariableCatalogEntryParameters());
        }

        /// <summary>
        /// CreateDataset
        /// </summary>
        /// <param name="name"></param>
        /// <param name="theDataset"></param>
        /// <param name="parameters"></param>
        public void CreateDataset(String name, System.Data.DataSet theDataset, DatasetVariableCatalogEntryParameters parameters = null)
        {
            // The caller's parameters object is modified below (Name, and possibly Scope and
            // IsSharedVariable).
            if (parameters == null) parameters = new DatasetVariableCatalogEntryParameters();

            // check for scoping characters, and remove them if they're there
            bool forceLocalIsShared = false;

            String varName = name;
            
            if (VariableEngine.ALLOW_DATASET_SCOPING)
            {
                String localScope = AutoMateScopeTypeAsString(AutoMateVariableScopeType.Local) + ".";

                if (name.StartsWith(localScope))
                {
                    // A name given with the "_Local." prefix is treated as explicitly local, so
                    // the empty-shared-dataset replacement below is skipped for it.
                    forceLocalIsShared = true;
                    varName = name.Substring(localScope.Length, name.Length - localScope.Length); 
                }
            }

            // if the named variable is an empty task related dataset then tag replacement as shared
            parameters.Name = varName;
            // For example, after CreateEmptySharedDataset("Orders"), calling
            // CreateDataset("Orders", ds) removes the zero-column Task entry and recreates Orders
            // in Task scope, marked shared, holding ds.
            if (!forceLocalIsShared && RemoveExistingEmptySharedDataset(varName))
            {
                parameters.Scope = AutoMateVariableScopeType.Task;
                parameters.IsSharedVariable = true; // in case the user deleted the Dataset row that indicated it was shared
            }

            // The caller's DataSet object is passed on as is; it is not copied here, unlike in the
            // update paths of CreateOrReplaceDataset.
            m_VariableStoreAdapter.CreateDataset(varName, theDataset, parameters, true);

            // get column names
            List<String> columnNames = new List<string>();
            if (theDataset.Tables.Count > 0)
            {
                foreach (DataColumn column in theDataset.Tables[0].Columns) columnNames.Add(column.ColumnName);
            }
            RaiseOnDatasetCreated(new DatasetVariableCatalogEntryParameters(varName, parameters), columnNames.ToArray());
        }

        // only applies to existing shared Datasets that do not have any rows and are thus "empty".
        // if true, the deleted task variable value can then be replaced locally as a local Dataset
        private bool RemoveExistingEmptySharedDataset(String name)
        {
            // Only Task scope is inspected. A variable that is missing or is not a dataset leaves
            // the cast below null, and the method returns false.
            var property = m_VariableStoreAdapter.GetVariablePropertiesOfType(name, AutoMateVariableScopeType.Task, false);

            // The dataset counts as empty when it is marked shared and has zero columns. The
            // result is whatever RemoveVariable returns, so a failed removal means the caller does
            // not rescope to Task.
            var sharedDataset = property as VariablePropertiesOfTypeDataset;
            // classification as 'shared' is no guarantee the variable is really shared e.g. it could be a manually created entry
            if (sharedDataset != null && sharedDataset.IsSharedVariable && sharedDataset.TotalColumns == 0)
            {
                // removes the existing shared variable. note, other callbacks may need to be triggered afterwards
                return m_VariableStoreAdapter.RemoveVariable(name, AutoMateVariableScopeType.Task);
            }
            return false;
        }

        public void CreateStructure(String name, String[] fieldNames, int[] arrayBounds, VariableCatalogEntryParameters parameters, bool replaceExisting = false)
        {
            // parameters must not be null and is modified: its Name is set to the given name
            // before the adapter call.
            parameters.Name = name;
            m_VariableStoreAdapter.CreateStructure(name, fieldNames, arrayBounds, parameters, replaceExisting);
            // The adapter receives fieldNames unchanged, even when it is null. Only the event
            // argument swaps null for an empty array.
            if (fieldNames == null) fieldNames = new String[0];
            RaiseOnStructureCreated(parameters, fieldNames);
        }

        /// <summary>
        /// Creates new structure variables 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parameters"></param>
        /// <param name="replaceExisting"></param>
        public void CreateStructure(String name, VariableCatalogEntryParameters parameters, bool replaceExisting = false)
        {
            // This overload takes no field names, so the event reports an empty field list.
            parameters.Name = name;
            m_VariableStoreAdapter.CreateStructure(name, parameters, replaceExisting);
            RaiseOnStructureCreated(parameters, new String[0]);
        }

        public void CreateCOMObjectVariable(String name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            // Like the assembly and session creators below: set Name on the caller's parameters,
            // create through the adapter, then raise the matching event.
            parameters.Name = name;
            m_VariableStoreAdapter.CreateCOMObjectVariable(name, initialValue, parameters);
            RaiseOnCOMObjectCreated(parameters);
        }

        public void CreateAssemblyReferenceVariable(String name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            parameters.Name = name;
            m_VariableStoreAdapter.CreateAssemblyReferenceVariable(name, initialValue, parameters);
            RaiseOnAssemblyObjectCreated(parameters);
        }

        public void CreateSessionVariable(String name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            parameters.Name = name;
            m_VariableStoreAdapter.CreateSessionVariable(name, initialValue, parameters);
            RaiseOnSessionCreated(parameters);
        }

        // only applies to existing shared array that have a size of 0, or null. if true, the
        // deleted task variable value can then be replaced
        private bool RemoveExistingEmptySharedArray(String name)
        {
            // The null check lets this run before Initialize without throwing; it simply reports
            // false.
            if (m_VariableStoreAdapter != null)
            {
                var property = m_VariableStoreAdapter.GetVariablePropertiesOfType(name, AutoMateVariableScopeType.Task, false);

                var varPropertyOfTypeArray = property as VariablePropertiesOfTypeArray;
                // The array counts as empty when it is marked shared and its Dims is null, or Dims
                // is one-dimensional with a zero first entry. Because && binds tighter than ||,
                // the test reads as Dims null OR (rank one AND first entry zero).
                if (varPropertyOfTypeArray != null)
                {
                    // classification as 'shared' is no guarantee the variable is really shared e.g. it could be a manually created entry
                    if (varPropertyOfTypeArray.IsSharedVariable && (varPropertyOfTypeArray.Dims == null || varPropertyOfTypeArray.Dims.Rank == 1 && varPropertyOfTypeArray.Dims[0] == 0))
                    {
                        // removes the existing shared variable. note, other callbacks may need to be triggered afterwards
                        return m_VariableStoreAdapter.RemoveVariable(name, AutoMateVariableScopeType.Task);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// CreateArray
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parameters"></param>
        /// <param name="arrayBounds"></param>
        public void CreateArray(String name, int[] arrayBounds, VariableCatalogEntryParameters parameters = null)
        {
            // A null parameters object is replaced with a new one. The caller's object, when
            // given, is modified (Name, VariableType, and possibly Scope and IsSharedVariable).
            if (parameters == null) parameters = new VariableCatalogEntryParameters();

            parameters.Name = name;
            // A Structure type is kept so that arrays of structures stay structures. Any other
            // type is forced to Array.
            if (parameters.VariableType != AutoMateVariableType.Structure) parameters.VariableType = AutoMateVariableType.Array;

            // if the named variable is an empty task related array then tag replacement as shared
            if (RemoveExistingEmptySharedArray(name))
            {
                // After an empty shared Task array is removed, the new array takes its place in
                // Task scope and is marked shared again.
                parameters.Scope = AutoMateVariableScopeType.Task;
                parameters.IsSharedVariable = true; // in case the user deleted the array row that indicated it was shared
            }

            // The event carries the caller's bounds array unchanged.
            m_VariableStoreAdapter.CreateArray(name, arrayBounds, parameters);
            RaiseOnArrayCreated(parameters, arrayBounds);
        }

        /// <summary>
        /// Creates a new variable, given an array.
        /// </summary>
        /// <param name="name">new catalog entry name</param>
        /// <param name="initialArray">new catalog entry array</param>
        /// <param name="parameters"></param>
        public void CreateArray(String name, System.Array initialArray, VariableCatalogEntryParameters parameters = null)
        {
            // Unlike the bounds overload, this one sets neither parameters.Name nor
            // parameters.VariableType.
            if (parameters == null) parameters = new VariableCatalogEntryParameters();

            // if the named variable is an empty task related array then tag replacement as shared
            if (RemoveExistingEmptySharedArray(name))
            {
                parameters.Scope = AutoMateVariableScopeType.Task;
                parameters.IsSharedVariable = true; // in case the user deleted the array row that indicated it was shared
            }

            m_VariableStoreAdapter.CreateArray(name, initialArray, parameters);
            // The event reports each dimension's length: a 2x3 array gives {2,3}.
            int[] dims = new int[initialArray.Rank];
            for (int i = 0 ; i < initialArray.Rank ; i++)
                dims[i] = initialArray.GetLength(i);
            RaiseOnArrayCreated(parameters, dims);
        }

        public void RedimAutoMateArray(String arrayName, int newSize)
        {
            // The lookup starts in Local scope and falls back to Task scope only when no array is
            // found there.
            AutoMateVariableScopeType theScope = AutoMateVariableScopeType.Local;
            List<int> dimensions = new List<int>();

            try
            {
                // A value that exists but is not an array also yields null here, which sends the
                // lookup on to Task scope.
                Array theArray = m_VariableStoreAdapter.GetVariableValueObject(arrayName, theScope) as Array;

                // not found in local scope? try 'shared' task scope
                if (theArray == null)
                {
                    theScope = AutoMateVariableScopeType.Task;
                    theArray = m_VariableStoreAdapter.GetVariableValueObject(arrayName, theScope) as Array;
                }

                // fetch any dimensions except the last one, which is the re-dimed one
                for (int i = 0; i < theArray.Rank; i++) dimensions.Add(theArray.GetLength(i));

                // Only the last dimension is resized; the others keep their old lengths. For
                // example, a 3x4 array resized to 6 gets dimensions {3,6}.
                dimensions[dimensions.Count - 1] = newSize;

                // create a new array with the new dimensions
                // then copy any values that are now out of bounds
                Array newArray = Array.CreateInstance(theArray.GetType().GetElementType() ?? typeof(object), dimensions.ToArray());

                // The new array is zero-based and uses the old element type, falling back to
                // object. Ranks above three have no case below, so the new array is stored holding
                // only default values.
                switch (theArray.Rank)
                {
                    case 1:
                        // For a one-dimensional array, the first min(old length, newSize) elements
                        // are copied: resizing {a,b,c} to 2 keeps {a,b}, and resizing it to 5
                        // gives {a,b,c,null,null} for reference elements.
                        Array.Copy(theArray, newArray, Math.Min(theArray.Length, newSize));
                        break;
                    case 2:
                        // The first dimension is unchanged, so every i is valid in both arrays.
                        // Only j below the old second length is read: a 3x4 array resized to 2
                        // keeps columns 0 and 1.
                        for (int i = 0; i < dimensions[0]; i++)
                        {
                            int oldUb = theArray.GetLength(1);
                            for (int j = 0; j < dimensions[1]; j++)
                            {
                                if (oldUb > j) newArray.SetValue(theArray.GetValue(i, j), i, j);
                            }
                        }
                        break;
                    case 3:
                        // The same rule applies to rank three: the first two dimensions are
                        // unchanged, and m is copied only while it is below the old third length.
                        for (int k = 0; k < dimensions[0]; k++)
                        {
                            for (int l = 0; l < dimensions[1]; l++)
                            {
                                int oldUb = theArray.GetLength(2);
                                for (int m = 0; m < dimensions[2]; m++)
                                {
                                    if (oldUb > m) newArray.SetValue(theArray.GetValue(k, l, m), k, l, m);
                                }
                            }
                        }
                        break;
                }

                // The new array is written back into the scope it was found in, Local or Task.
                m_VariableStoreAdapter.SetVariableValueObject(arrayName, newArray, theScope);
            }
            catch
            {
                // Every failure is rethrown as VariableEngineInvalidArgumentException, and the
                // original exception is discarded. This covers an array found in neither scope (a
                // NullReferenceException on theArray), a negative newSize, and a failed store.
                throw new VariableEngineInvalidArgumentException();
            }

            // raise event to inform about re-dimmed array variable
            var props = m_VariableStoreAdapter.GetVariablePropertiesOfType(arrayName, theScope, false) ?? 
                        m_VariableStoreAdapter.GetVariablePropertiesOfType(arrayName, AutoMateVariableScopeType.Task, false);
            // This runs outside the try block, so a failure while reading the properties is not
            // wrapped. The event fires only when properties are found in the resolved scope or in
            // Task scope.
            if (props != null) RaiseOnArrayRedim(props, dimensions.ToArray());
        }

        /// <summary>
        /// Gets the array lower bound from a named variable.
        /// </summary>
        /// <param name="arrayName"></param>
        /// <param name="dimension"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        public int GetArrayLowerBound(String arrayName, int dimension, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            // Returns 0 for a missing variable or a non-array value. A dimension outside the
            // array's rank makes GetLowerBound throw IndexOutOfRangeException.
            if (!m_VariableStoreAdapter.VariableExists(arrayName, scope)) return 0;

            object storedValue = m_VariableStoreAdapter.GetVariableValueObject(arrayName, scope);

            Array theArray = storedValue as Array;

            return (theArray != null) ? theArray.GetLowerBound(dimension) : 0;
        }

        /// <summary>
        /// Gets the array upper bound from a named variable.
        /// </summary>
        /// <param name="arrayName"></param>
        /// <param name="dimension"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        public int GetArrayUpperBound(String arrayName, int dimension, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            // A result of 0 is ambiguous: it is returned for a missing variable or a non-array
            // value, and it is also the real upper bound of a one-element dimension.
            if (!m_VariableStoreAdapter.VariableExists(arrayName, scope)) return 0;

            object storedValue = m_VariableStoreAdapter.GetVariableValueObject(arrayName, scope);

            Array theArray = storedValue as Array;

            return (theArray != null) ? theArray.GetUpperBound(dimension) : 0;
        }

        /// <summary>
        /// Gets the array rank from a named variable.
        /// </summary>
        /// <param name="arrayName"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        public int GetArrayDimensions(String arrayName, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            // Returns 0 when the variable is missing or not an array. A real array always has rank
            // one or more, so 0 reliably means no array.
            if (!m_VariableStoreAdapter.VariableExists(arrayName, scope)) return 0;

            object storedValue = m_VariableStoreAdapter.GetVariableValueObject(arrayName, scope);

            Array theArray = storedValue as Array;

            return (theArray != null) ? theArray.Rank : 0;
        }

        #endregion
        #region Shared Variable Management

        public void CreateSharedVariable(String name, object initialValue, AutoMateVariableExplicitTextType ofTextType)
        {
            // The shared creators force Task scope and the shared flag, then call the adapter
            // directly. They raise no events and skip the empty-shared replacement checks used by
            // the local creators.
            VariableCatalogEntryParameters parameters = new VariableCatalogEntryParameters()
            { 
                TextType = ofTextType,
                Scope = AutoMateVariableScopeType.Task,
                IsSharedVariable = true
            };
            m_VariableStoreAdapter.CreateVariable(name, initialValue, parameters);
        }

        public void CreateSharedVariable(String name, Object initialValue, VariableCatalogEntryParameters parameters = null)
        {
            if (parameters == null) parameters = new VariableCatalogEntryParameters();

            // The caller's parameters object is overwritten, so its Scope and IsSharedVariable
            // stay changed after the call returns.
            parameters.Scope = AutoMateVariableScopeType.Task;
            parameters.IsSharedVariable = true;

            m_VariableStoreAdapter.CreateVariable(name, initialValue, parameters);
        }

        public void CreateSharedDataset(String name, String[] columnNames, String[,] columnValues, DatasetVariableCatalogEntryParameters parameters)
        {
            // parameters must not be null here, because it is dereferenced before any default
            // could be applied.
            parameters.Scope = AutoMateVariableScopeType.Task;
            parameters.IsSharedVariable = true;
            m_VariableStoreAdapter.CreateDataset(name, GenerateDatasetFromArrays(columnNames, columnValues), parameters, true);
        }

        public void CreateEmptySharedDataset(String name)
        {
            // Creates a zero-column shared dataset. A later CreateDataset of the same name without
            // the "_Local." prefix will remove it and store the new data as shared.
            CreateSharedDataset(name, GenerateDatasetFromArrays(new string[0], new string[0, 0]), new DatasetVariableCatalogEntryParameters());
        }

        public void CreateSharedDataset(String name, System.Data.DataSet theDataset, DatasetVariableCatalogEntryParameters parameters = null)
        {
            if (parameters == null) parameters = new DatasetVariableCatalogEntryParameters();

            parameters.Scope = AutoMateVariableScopeType.Task;
            parameters.IsSharedVariable = true;
            m_VariableStoreAdapter.CreateDataset(name, theDataset, parameters, true);
        }

        public void CreateSharedStructure(String name, String[] fieldNames, int[] arrayBounds, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Task;
            parameters.IsSharedVariable = true;
            // replaceExisting is always false for shared structures.
            m_VariableStoreAdapter.CreateStructure(name, fieldNames, arrayBounds, parameters, false);
        }

        public void CreateSharedCOMObjectVariable(String name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Task;
            parameters.IsSharedVariable = true;
            m_VariableStoreAdapter.CreateCOMObjectVariable(name, initialValue, parameters);
        }

        public void CreateSharedAssemblyReferenceVariable(String name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Task;
            parameters.IsSharedVariable = true;
            m_VariableStoreAdapter.CreateAssemblyReferenceVariable(name, initialValue, parameters);
        }

        public void CreateEmptySharedArray(String name)
        {
            // new int[1] holds {0}: one dimension with a zero bound.
            this.CreateSharedArray(name, new int[1], new VariableCatalogEntryParameters());
        }

        public void CreateSharedArray(String name, int[] arrayBounds, VariableCatalogEntryParameters parameters = null)
        {
            if (parameters == null) parameters = new VariableCatalogEntryParameters();

            parameters.Scope = AutoMateVariableScopeType.Task;
            parameters.IsSharedVariable = true;
            m_VariableStoreAdapter.CreateArray(name, arrayBounds, parameters);
        }

        public void CreateSharedArray(String name, System.Array initialArray, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Task;
            parameters.IsSharedVariable = true;
            m_VariableStoreAdapter.CreateArray(name, initialArray, parameters);
        }

        #endregion
        #region Task Variable Management

        public void CreateTaskVariable(String name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            // The task creators set Task scope on the caller's object and then go through the
            // local create methods. That way they raise the same events and run the same
            // empty-shared replacement checks.
            parameters.Scope = AutoMateVariableScopeType.Task;
            CreateVariable(name, initialValue, parameters);
        }

        public void CreateTaskDataset(String name, String[] columnNames, String[,] columnValues, DatasetVariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Task;
            // The DataSet goes through CreateDataset, so an existing empty shared Task dataset of
            // the same name is replaced and the result is marked shared.
            CreateDataset(name, GenerateDatasetFromArrays(columnNames, columnValues), parameters);
        }

        public void CreateTaskDataset(String name, System.Data.DataSet theDataset, DatasetVariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Task;
            CreateDataset(name, theDataset, parameters);
        }

        public void CreateTaskStructure(String name, String[] fieldNames, int[] arrayBounds, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Task;

            CreateStructure(name, fieldNames, arrayBounds, parameters);
        }

        public void CreateTaskCOMObjectVariable(String name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Task;

            CreateCOMObjectVariable(name, initialValue, parameters);
        }

        public void CreateTaskAssemblyReferenceVariable(String name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Task;

            CreateAssemblyReferenceVariable(name, initialValue, parameters);
        }

        public void CreateTaskArray(String name, int[] arrayBounds, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Task;

            CreateArray(name, arrayBounds, parameters);
        }

        public void CreateTaskArray(String name, System.Array initialArray, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Task;

            CreateArray(name, initialArray, parameters);
        }

        #endregion
        #region Constant Variable Management

        public void CreateConstantVariable(String name, object initialValue, VariableCatalogEntryParameters parameters = null)
        {
            if (parameters == null) parameters = new VariableCatalogEntryParameters();

            // Constants are forced into Constant scope and marked ReadOnly on the caller's object.
            // Like the shared creators, they go straight to the adapter and raise no events.
            parameters.Scope = AutoMateVariableScopeType.Constant;
            parameters.ReadOnly = true;

            m_VariableStoreAdapter.CreateVariable(name, initialValue, parameters);
        }

        public void CreateConstantDataset(String name, System.Data.DataSet theDataset, DatasetVariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Constant;
            parameters.ReadOnly = true;

            m_VariableStoreAdapter.CreateDataset(name, theDataset, parameters, true);
        }

        public void CreateConstantStructure(String name, String[] fieldNames, int[] arrayBounds, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Constant;
            parameters.ReadOnly = true;

            m_VariableStoreAdapter.CreateStructure(name, fieldNames, arrayBounds, parameters, false);
        }

        public void CreateConstantCOMObjectVariable(String name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Constant;
            parameters.ReadOnly = true;
            m_VariableStoreAdapter.CreateCOMObjectVariable(name, initialValue, parameters);
        }

        public void CreateConstantAssemblyReferenceVariable(String name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Constant;
            parameters.ReadOnly = true;
            m_VariableStoreAdapter.CreateAssemblyReferenceVariable(name, initialValue, parameters);
        }

        public void CreateConstantArray(String name, int[] arrayBounds, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Constant;
            parameters.ReadOnly = true;

            m_VariableStoreAdapter.CreateArray(name, arrayBounds, parameters);
        }

        public void CreateConstantArray(String name, System.Array initialArray, VariableCatalogEntryParameters parameters)
        {
            parameters.Scope = AutoMateVariableScopeType.Constant;
            parameters.ReadOnly = true;

            m_VariableStoreAdapter.CreateArray(name, initialArray, parameters);
        }

        #endregion
        #region General VariableEngine Interaction

        public void ExecuteScript(String Script)
        {
            // The script, include, method and reference calls in this group pass straight through
            // to the adapter unchanged.
            m_VariableStoreAdapter.ExecuteScript(Script);
        }

        public void IncludeExternalScript(String ScriptFile)
        {
            m_VariableStoreAdapter.IncludeExternalScript(ScriptFile);
        }

        public void RegisterScriptMethod(String Script)
        {
            m_VariableStoreAdapter.RegisterScriptMethod(Script);
        }

        public void RegisterVBAReference(String ReferenceString)
        {
            m_VariableStoreAdapter.RegisterVBAReference(ReferenceString);
        }

        //%expr% 
        //%% 

        internal static readonly Regex _ExpExtractor = new Regex("%(?<expr>[^%]*)%", RegexOptions.Compiled);

        public String EvaluateAutoMateExpression(String value)
        {
            // Null, blank, or text without a '%' is returned unchanged; a null value stays null.
            if (String.IsNullOrWhiteSpace(value) || !value.Contains("%"))
                return value;

            // A value of exactly "%%" is an escaped percent sign and becomes "%".
            if ("%%" == value)
                return "%";

            // The regex counts %...% pairs that have no '%' inside. "%%" counts as a pair with an
            // empty expression.
            MatchCollection matches = _ExpExtractor.Matches(value);

            // special case: string passed is an expression, return the result of evaluating it
            if (matches.Count == 1 && value.StartsWith("%") && value.EndsWith("%"))
            {
                // Trim('%') strips every leading and trailing '%', so "%x + 1%" yields "x + 1".
                // "%a%b%" also has just one match and passes both checks, so "a%b" is evaluated as
                // a single expression.
                string expression = value.Trim('%');

                // A value like "% %" has only whitespace between the signs and is rejected as a
                // syntax error.
                if (String.IsNullOrWhiteSpace(expression)) throw new VariableEngineSyntaxErrorException("Invalid expression", null);

                return EvaluateExpression(expression);
            }

            // The general case walks the text once with two buffers. Literal text goes into
            // strBuilder, and the text between an opening and a closing '%' goes into exprBuilder.
            var strBuilder = new StringBuilder();
            var inExpression = false;

            var exprBuilder = new StringBuilder();
            var length = value.Length;
            for (int i = 0; i < length; i++)
            {
                var c = value[i];

                // special character handling
                if (c == '%')
                {
                    // escaped '%%'
                    if (length > i + 1 && value[i + 1] == '%')
                    {
                        // A doubled "%%" is always a literal percent sign. Inside an expression it
                        // becomes part of the expression, so "%a%%b%" evaluates "a%b". Outside an
                        // expression it is output as "%".
                        if (inExpression) exprBuilder.Append("%");
                        else strBuilder.Append("%");

                        i++; // move further
                    }
                    else
                    {
                        // closing '%'                  
                        if (inExpression)
                        {
                            // A single '%' while inside an expression closes it. The gathered
                            // expression is evaluated and its string result is appended in its
                            // place.
                            inExpression = false;

                            var expression = exprBuilder.ToString();
                            if (String.IsNullOrWhiteSpace(expression)) throw new VariableEngineSyntaxErrorException("Invalid expression", null);

                            // For example, "Total: %n% (100%%)" with n evaluating to 7 becomes
                            // "Total: 7 (100%)".
                            strBuilder.Append(EvaluateExpression(expression));
                            exprBuilder.Clear();
                        }
                        // opening '%'
                        else inExpression = true;
                    }
                }
                else
                {
                    if (inExpression) exprBuilder.Append(c);
                    else strBuilder.Append(c);
                }
            }

            // An opening '%' with no closing one, as in "50% done", is reported as a syntax error.
            if (inExpression) throw new VariableEngineSyntaxErrorException("Invalid expression", null);

            return strBuilder.ToString();
        }

        public bool EvaluateBooleanExpression(String expression)
        {
            bool result;
            // bool.TryParse ignores case, so "TRUE" and "false" are answered without calling the
            // adapter.
            if (bool.TryParse(expression, out result))
                return result;

            decimal decimalResult;
            // Numbers are parsed with the current culture: "0" and "0.00" give false, while "-3"
            // or "2.5" give true.
            if (decimal.TryParse(expression, out decimalResult))
                return decimalResult != 0;

            // Anything else is evaluated first. The result is false only when it is "False" in any
            // case or exactly "0". Any other result, such as "0.0", "" or null, counts as true,
            // and so does blank or null input, because EvaluateExpression returns that input
            // unchanged.
            string evaluatedExpression = EvaluateExpression(expression);
            // U2019: backwards compatibility (bPlusBooleanEvaluation)
            return !(String.Equals("False", evaluatedExpression, StringComparison.OrdinalIgnoreCase) || 
                        "0" == evaluatedExpression);
        }

        /// <summary>
        /// EvaluateUpdateExpression
        /// </summary>
        /// <param name="expression"></param>
        public void EvaluateUpdateExpression(String expression)
        {
            m_VariableStoreAdapter.EvaluateUpdateExpression(expression);
        }

        /// <summary>
        /// ExecuteExpression
        /// </summary>
        /// <param name="expression"></param>
        public void ExecuteExpression(String expression)
        {
            m_VariableStoreAdapter.ExecuteExpression(expression);
        }

        /// <summary>
        /// EvaluateExpression
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        public String EvaluateExpression(String expression)
        {
            // The static AllowSingleQuoteExpressions flag decides whether single-quoted strings
            // are converted, so its setting applies to every engine in the process.
            return EvaluateExpression(expression, VariableEngine.AllowSingleQuoteExpressions);
        }

        /// <summary>
        /// EvaluateExpression
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="allowSingleQuoteExpressions"></param>
        /// <returns></returns>
        public String EvaluateExpression(String expression, bool allowSingleQuoteExpressions)
        {
            // Null or blank expressions are returned as given and never reach the adapter.
            if (String.IsNullOrWhiteSpace(expression))
                return expression;

            // The conversion runs only when it is allowed and an apostrophe is present; other
            // expressions reach the adapter untouched.
            if (allowSingleQuoteExpressions && expression.Contains("'"))
                expression = ConvertSingleQuoteExpression(expression);

            return m_VariableStoreAdapter.EvaluateExpression(expression);
        }

        private string ConvertSingleQuoteExpression(string expression)
        {
            // Rewrites single-quoted strings as double-quoted ones in one pass. It tracks whether
            // it is inside a single-quoted string, a double-quoted string, or a subscript.
            StringBuilder builder = new StringBuilder();
            bool singleQuoteStarted = false;
            bool doubleQuoteStarted = false;
            bool inBrackets = false;

            for (int i = 0; i < expression.Length; i++)
            {
                char currentChar = expression[i];

                // A '[' counts as a subscript opener only when it directly follows '.', so in
                // ds.['Name'] the apostrophes are kept. A ']' always ends subscript mode.
                if (currentChar == '[')
                {
                    // it is a subscript
                    if (i > 0 && expression[i - 1] == '.')
                        inBrackets = true;
                    builder.Append(currentChar);
                }
                else if (currentChar == ']')
                {
                    inBrackets = false;
                    builder.Append(currentChar);
                }
                else if (currentChar == '\'' && !doubleQuoteStarted)
                {
                    // Outside a subscript, each apostrophe toggles single-quoted mode and is
                    // replaced by a double quote, so 'abc' becomes "abc".
                    if (!inBrackets)
                    {
                        singleQuoteStarted = !singleQuoteStarted;
                        builder.Append("\"");
                    }
                    else
                    {
                        builder.Append(currentChar);
                    }
                }
                else if (currentChar == '"')
                {
                    // Inside a single-quoted string, a double quote is appended here and again
                    // after this block, which doubles it: 'say "hi"' becomes "say ""hi""".
                    if (singleQuoteStarted)
                    {
                        builder.Append(currentChar);
                    }
                    else
                    {
                        // Outside a single-quoted string, the double quote toggles double-quoted
                        // mode. That way apostrophes inside "it's" are left alone by the
                        // apostrophe branch above.
                        doubleQuoteStarted = !doubleQuoteStarted;
                    }
                    builder.Append(currentChar);
                }
                else
                {
                    builder.Append(currentChar);
                }
            }
            return builder.ToString();
        }

        private string ConvertSingleQuoteExpressionOld(string expression)
        {
            // This converter works with a pending-end flag: an apostrophe inside a string is held
            // until the next character shows whether it closes the string or is half of a doubled
            // apostrophe.
            StringBuilder builder = new StringBuilder();
            bool singleQuoteStarted = false;
            bool singleQuoteEndStarted = false;

            for (int i = 0; i < expression.Length; i++)
            {
                char currentChar = expression[i];

                if (currentChar == '\'')
                {
                    if (!singleQuoteStarted)
                    {
                        // Two apostrophes before a string opens become an empty literal, written
                        // as two double quotes.
                        if ((i + 1 < expression.Length) && expression[i + 1] == '\'')
                        {
                            builder.Append("\"\"");
                            i++;
                            continue;
                        }

                        builder.Append("\"");
                        singleQuoteStarted = true;
                    }
                    else
                    {
                        // The first apostrophe inside a string only marks a possible end; nothing
                        // is written yet.
                        if (!singleQuoteEndStarted)
                        {
                            singleQuoteEndStarted = true;
                        }
                        else
                        {
                            // A second apostrophe right after the pending one is an escaped
                            // apostrophe: 'it''s' becomes "it's".
                            builder.Append("'");
                            singleQuoteEndStarted = false;
                        }
                    }
                }
                else
                {
                    // In case the experssion incloudes both single and double quote letters
                    if (singleQuoteEndStarted)
                    {
                        // Any other character after a pending apostrophe confirms the end of the
                        // string, so the closing double quote is written before that character.
                        builder.Append("\"");
                        singleQuoteEndStarted = false;
                    }

                    if (singleQuoteStarted && currentChar == '"')
                    {
                        // Double quotes inside a single-quoted string are doubled, as in the newer
                        // converter.
                        builder.Append("\"\"");
                    }
                    else
                    {
                        builder.Append(currentChar);
                    }
                }
            }

            // Add the last double quote
            if (singleQuoteEndStarted) builder.Append("\"");

            // A pending end at the very end of the text has already received its closing double
            // quote just above, so 'abc' ends as "abc".
            return builder.ToString();
        }

        public Object EvaluateExpressionObjectResult(String Expression)
        {
            return m_VariableStoreAdapter.EvaluateExpressionObjectResult(Expression);
        }

        public String EvaluateExpressionForEvaluateObject(String Expression, ref String ErrorText, ref int ErrorNumber)
        {
            // Adapter error details come back through the ref parameters, next to the returned
            // string.
            return m_VariableStoreAdapter.EvaluateExpressionForEvaluateObject(Expression, ref ErrorText, ref ErrorNumber);
        }

        public bool CheckExpressionSyntax(String Expression, out String ExtendedErrorText)
        {
            return m_VariableStoreAdapter.CheckExpressionSyntax(Expression, out ExtendedErrorText);
        }

        /// <summary>
        /// GetVariableValueObject
        /// </summary>
        /// <param name="name"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        public object GetVariableValueObject(String name, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            return m_VariableStoreAdapter.GetVariableValueObject(name, scope);
        }

        /// <summary>
        /// GetVariableValueString
        /// </summary>
        /// <param name="name"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        public String GetVariableValueString(String name, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            // The raw stored value is turned into text with the adapter's converter, the same one
            // that ConvertResultObjectToString uses.
            object value = m_VariableStoreAdapter.GetVariableValueObject(name, scope);

            return m_VariableStoreAdapter.ConvertResultObjectToString(value);
        }

        /// <summary>
        /// Invokes an extended function by name (i.e. by the name registered for the function in the 'internal additions' file).
        /// </summary>
        /// <param name="methodName">function name</param>
        /// <param name="args">list of arguments to pass</param>
        /// <returns>return value.</returns>
        public object InvokeExtendedFunction(String methodName, Object[] args = null)
        {
            return m_VariableStoreAdapter.InvokeExtendedFunction(methodName, args);
        }

        /// <summary>
        /// Converts result object of scripts into string
        /// </summary>
        /// <param name="resultObject"></param>
        /// <returns>string result of script</returns>
        public String ConvertResultObjectToString(object resultObject)
        {
            return m_VariableStoreAdapter.ConvertResultObjectToString(resultObject);
        }

        /// <summary>
        /// GetVariableValueAsString
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public String GetVariableValueAsString(String name)
        {
            // The name is evaluated as an expression, not looked up directly, so any expression is
            // accepted and single-quote conversion applies.
            return EvaluateExpression(name);
        }

        /// <summary>
        /// GetDatasetVariableValue
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public System.Data.DataSet GetDatasetVariableValue(String name)
        {
            // Datasets "cannot" be local
            if (VariableEngine.ALLOW_DATASET_SCOPING)
            {
                // A "_Local." prefix is stripped and the name is read from Local scope. Every
                // other name is looked up with Undefined scope.
                String localScope = AutoMateScopeTypeAsString(AutoMateVariableScopeType.Local) + ".";

                if (name.StartsWith(localScope))
                {
                    String varName = name.Substring(localScope.Length, name.Length - localScope.Length);
                    return m_VariableStoreAdapter.GetDatasetVariableValue(varName, AutoMateVariableScopeType.Local);
                }
            }

            return m_VariableStoreAdapter.GetDatasetVariableValue(name, AutoMateVariableScopeType.Undefined);
        }

        /// <summary>
        /// GetFunctionResultVariableObj
        /// </summary>
        /// <returns></returns>
        public object GetFunctionResultVariableObj()
        {
            return m_VariableStoreAdapter.GetFunctionResultVariableObj();
        }

        /// <summary>
        /// SetVariableValue
        /// </summary>
        /// <param name="variablePath"></param>
        /// <param name="value"></param>
        public void SetVariableValue(String variablePath, object value)
        {
            // A null, empty or whitespace path is rejected before anything is stored.
            if (String.IsNullOrWhiteSpace(variablePath))
                throw new VariableEngineBadVarNameException(variablePath);

            // if string automate subst % variables
            if ((value as String)?.StartsWith("%") == true && (value as String)?.EndsWith("%") == true)
            {
                // Only string values that both start and end with '%' are substituted. "%x%"
                // stores x's evaluated text, while "100%" is stored as typed. A lone "%" passes
                // both checks and then fails as an unterminated expression.
                value = EvaluateAutoMateExpression(value as String);
            }

            m_VariableStoreAdapter.SetVariableValueObject(variablePath, value, AutoMateVariableScopeType.Undefined);
        }

        /// <summary>
        /// UpdateVariableValue
        /// </summary>
        /// <param name="variablePath"></param>
        /// <param name="value"></param>
        /// <param name="scope"></param>
        public void UpdateVariableValue(String variablePath, Object value, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            if (String.IsNullOrWhiteSpace(variablePath))
                throw new VariableEngineBadVarNameException(variablePath);

            // Unlike SetVariableValue, no %...% substitution is done, and the caller's scope is
            // passed through.
            m_VariableStoreAdapter.SetVariableValueObject(variablePath, value, scope);
        }

        /// <summary>
        /// SetFunctionResultValue
        /// </summary>
        /// <param name="Value"></param>
        public void SetFunctionResultValue(String Value)
        {
            m_VariableStoreAdapter.SetFunctionResultValue(Value);
        }

        /// <summary>
        /// SetFunctionResultUsingVariable
        /// </summary>
        /// <param name="VariableName"></param>
        public void SetFunctionResultUsingVariable(String VariableName)
        {
            m_VariableStoreAdapter.SetFunctionResultUsingVariable(VariableName);
        }

        /// <summary>
        /// VariableExists
        /// </summary>
        /// <param name="name"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        public Boolean VariableExists(String name, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            return m_VariableStoreAdapter.VariableExists(name, scope);
        }

        public List<VariableCatalogEntry> GetVariablesInScope(AutoMateVariableScopeType Scope)
        {
            return m_VariableStoreAdapter.GetVariablesInScope(Scope);
        }

        public VariableProperties GetVariablePropertiesForVariableName(String variableName, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Local)
        {
            // The default scope here is Local, whereas the other lookups in this class default to
            // Undefined.
            return m_VariableStoreAdapter.GetVariablePropertiesOfType(variableName, scope, false);
        }

        public List<VariablePropertiesOfType> GetVariablePropertiesInScope(AutoMateVariableScopeType scope)
        {
            return m_VariableStoreAdapter.GetVariablePropertiesInScope(scope, false);
        }

        public SortedList<String, VariablePropertiesOfType> RecurseVariablePropertiesInScope(AutoMateVariableScopeType scope)
        {
            return m_VariableStoreAdapter.RecurseVariablePropertiesInScope(scope);
        }
        /// <summary>
        /// Clears the entire Variable Store (mostly to remove remote component interfaces)
        /// </summary>
        public void Clear()
        {
            // Resets the whole host store through the adapter, not just one scope.
            m_VariableStoreAdapter.ResetHostVariableStore();
        }

        /// <summary>
        /// Adds a reference to a VBA function into the variable store
        /// </summary>
        /// <param name="FunctionName">Name to give the function</param>
        /// <param name="Visibility">Visibility to give the function</param>
        public void AddFunctionReference(String FunctionName, AutoMateVariableVisibility Visibility)
        {
            m_VariableStoreAdapter.AddFunctionReference(FunctionName, Visibility);
        }

        /// <summary>
        /// Injects a catalog entry at a specific scope
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="Scope"></param>
        /// <param name="Replace"></param>
        public void InjectCatalogEntryIntoScope(VariableCatalogEntry entry, AutoMateVariableScopeType Scope, bool Replace)
        {
            m_VariableStoreAdapter.InjectCatalogEntryIntoScope(entry, Scope, Replace);
        }

        /// <summary>
        /// Calls the method to invoke a new local variable scope
        /// </summary>
        /// <param name="VariableCatalogName">Name of the variable catalog to use for the layer</param>
        public void InvokeNewLocalVariableScope(String VariableCatalogName)
        {
            // Each call should be paired with RevokeNewLocalVariableScope, so that the local scope
            // layer it adds is later removed.
            m_VariableStoreAdapter.InvokeNewLocalVariableScope(VariableCatalogName);
        }

        /// <summary>
        /// Removes the Local Variable scope
        /// </summary>
        public void RevokeNewLocalVariableScope()
        {
            m_VariableStoreAdapter.RevokeNewLocalVariableScope();
        }

        /// <summary>
        /// Locks the runtime objects (does not allow new objects to be instantiated)
        /// </summary>
        public void LockRuntimeObjects()
        {
            // Pairs with UnlockRuntimeObjects, which allows objects to be instantiated again.
            m_VariableStoreAdapter.LockRuntimeObjects();
        }

        /// <summary>
        /// Allows subsequent objects to be instantiated
        /// </summary>
        public void UnlockRuntimeObjects()
        {
            m_VariableStoreAdapter.UnlockRuntimeObjects();
        }
        #endregion
        #region Internal Classes and Types

        /// <summary>
        /// Bridges adapter callbacks to the engine's private raise methods. It holds the engine
        /// until Shutdown detaches it from the adapter.
        /// </summary>
        internal class VariableStoreAdapterDebugCallback : IVariableStoreAdapterDebugCallback
        {
            private VariableEngine _VariableEngineInstance = null;

            public VariableStoreAdapterDebugCallback(VariableEngine Host)
            {
                // The host must not be null; every callback member forwards to it without a check.
                _VariableEngineInstance = Host;
            }

            #region IVariableStoreAdapterDebugCallback Members

            public void ClearDebugOutput()
            {
                _VariableEngineInstance.RaiseOnClearDebugOutput();
            }

            public void ExecuteAMLFunction(String FunctionName, List<object> Arguments)
            {
                _VariableEngineInstance.ExecuteAMLFunction(FunctionName, Arguments);
            }

            public void WriteInternalDebugOutputToFileHandler(string Text)
            {
                _VariableEngineInstance.RaiseWriteInternalVariableEngineDebugOutputToFile(Text);
            }

            public void WriteToDebugOutput(String Message)
            {
                _VariableEngineInstance.RaiseWriteToDebugOutput(Message);
            }

            #endregion
        }

        /// <summary>
        /// Signature used by OnExecuteAMLFunction, which ExecuteAMLFunction calls when the adapter
        /// asks for an AML function to run.
        /// </summary>
        public delegate void OnExecuteAMLFunctionHandler(String FunctionName, List<object> Arguments);
        #endregion
    }
}
