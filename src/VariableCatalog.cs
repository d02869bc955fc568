/*
 * Keeps named variable entries in a case-insensitive dictionary guarded by a single lock object.
 * Each add method validates the name, reserves the next sequential id and stores a
 * VariableCatalogEntry whose parameters hold the value in BaseObject. Structures are nested
 * VariableCatalog objects or arrays of them, and dataset variables are DatasetVariableCatalog
 * objects. Reads and writes therefore go through the virtual GetVariableValueObject and
 * SetVariableValueObject, which the dataset subclass overrides. Serialization copies entries into
 * SerializationVariableList before writing and moves them into a rebuilt dictionary afterwards.
 * GraphStructure renders the catalog, recursively, as indented text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using AutoMate.Resources.VariableEngine;
using AutoMate.Utilities.v11;

namespace AutoMate.VariableEngine
    {
    /// <summary>
    /// Only Name and SerializationVariableList are data members. The lock, dictionary, name filter,
    /// scope and id counter are not written; OnDeserializedMethod recreates the first three, and
    /// the counter comes back at zero.
    /// </summary>
    [DataContract]
    [KnownType(typeof(VariableCatalogEntry))]
    [KnownType(typeof(VariableProperties))]
    [KnownType(typeof(DatasetVariableCatalog))]
    public class VariableCatalog
        {
        /// <summary>
        /// Every dictionary access takes this lock. C# locks are reentrant, so nested calls on one
        /// thread, such as AddTypelessVariable into ValidateNameAndReserveIndex into
        /// VariableExists, do not deadlock.
        /// </summary>
        private object _objectForLocking;

        [DataMember]
        public string Name { get; private set; }
        /// <summary>
        /// Set only when the three-argument constructor is called with asScope true; the two
        /// shorter constructors leave it null.
        /// </summary>
        public  VariableCatalog ScopingCatalog { get; set; }
        /// <summary>
        /// Holds the last id handed out. ValidateNameAndReserveIndex pre-increments it, so the
        /// first id in a fresh catalog is 1. InjectToTheList and Clear also move it.
        /// </summary>
        private uint _nextVariableIndex;

        /// <summary>
        /// Optional filter for OnSerializingMethod. When empty, every non-reference entry is
        /// serialized.
        /// </summary>
        private List<string> _variablesNamesToSerialize;
        /// <summary>
        /// Keys compare with current-culture ignore-case, so "Total" and "total" name the same
        /// variable.
        /// </summary>
        private Dictionary<string, VariableCatalogEntry> _variables;
        public int Count
            {
            get
                {
                return _variables.Count;
                }
            }

        /// <summary>
        /// This 16-byte Guid may be used by the designer to create 
        /// a per-catalog lock on a variable catalog during the building 
        /// or starting of an automation routine.
        /// </summary>
        public Guid ID = Guid.NewGuid();

        /// <summary>
        /// Filled only by OnSerializingMethod and emptied by OnDeserializedMethod.
        /// </summary>
        [DataMember]
        internal List<VariableCatalogEntry> SerializationVariableList = new List<VariableCatalogEntry>();

        //
        // In order to support serialization in the CompiledInterpreter (ExecuteExternal), a Variable Catalog
        // needs to be decorated with the [DataMember] attribute.  However, the _variables dictionary of
        // CatalogEntries cannot be serialized as a dictionary because some of the properties within
        // the class to not support serialization (pass by refs for example).  Serializing a list of catalogEntries
        // doesn't seem like a problem, but we'll just create a serializable list of catalog entries that
        // are not datasets or other non-serializable objects. The list would return references to this list
        // in the VariableCatalog which will be re-built when serialized.
        //

        public VariableCatalog(string catalogName, VariableCatalog theParentCatalog, bool asScope = true)
            {
            Initialize(catalogName, theParentCatalog, asScope);
            }
        /// <summary>
        /// asScope is false here, so no parent catalog is recorded.
        /// </summary>
        public VariableCatalog(string catalogName) : this(catalogName, null, false) { }
        public VariableCatalog() : this(string.Empty, null, false) { }

        //
        // Called right after deserialization to re-build non-serializable objects
        // in the object.
        //
        private void Initialize()
            {
            // Replaces the dictionary and lock outright, which discards any entries held. It must
            // run before any member that locks or reads _variables, which is why both the
            // constructor path and deserialization call it.
            _objectForLocking = new object();
            _variables = new Dictionary<string, VariableCatalogEntry>(StringComparer.CurrentCultureIgnoreCase);
            _variablesNamesToSerialize = new List<string>();
            }

        private void Initialize(string CatalogName, VariableCatalog theParentCatalog, bool AsScope)
            {
            Initialize();
            Name = CatalogName;
            // The parent is kept only when the catalog acts as a scope.
            if (AsScope)
                ScopingCatalog = theParentCatalog;
            }

        internal void SetMembersToReadOnly(bool readOnly)
            {
            lock(_objectForLocking)
                {
                // Flips ReadOnly on the parameters of entries present now; variables added later
                // keep their own setting.
                foreach (VariableCatalogEntry variableEntry in _variables.Values)
                    variableEntry.Properties.ReadOnly = readOnly;
                }
            }

        internal void InjectToTheList(VariableCatalogEntry theVariableEntry, bool replace)
            {
            lock (_objectForLocking)
                {
                // Without replace, an existing name makes Dictionary.Add throw ArgumentException.
                // The name is not validated, and the entry keeps its own CatalogEntryId while the
                // counter just advances by one.
                if (replace && _variables.ContainsKey(theVariableEntry.Properties.Name))
                    _variables.Remove(theVariableEntry.Properties.Name);

                _variables.Add(theVariableEntry.Properties.Name, theVariableEntry);
                _nextVariableIndex++;
                }
            }

        public virtual bool VariableExists(string name)
            {
            lock(_objectForLocking)
                {
                // Blank or whitespace names return false before the lookup, which also keeps a
                // null key away from ContainsKey.
                return !String.IsNullOrWhiteSpace(name) && _variables.ContainsKey(name);
                }
            }

        public bool RemoveVariable(string name)
            {
            lock (_objectForLocking)
                {
                // True only when an entry was present and removed; a missing name returns false.
                return _variables.ContainsKey(name) && _variables.Remove(name);
                }
            }

        //
        // Clear all variables from this catalog.  While the variable
        // dictionary is being cleared, the catalog is locked.
        //
        public void Clear(bool retainReferences = true)
            {
            // With retainReferences, entries flagged IsReferenceToCatalog stay, and the counter
            // resets to the highest retained id. For example, if retained ids are 2 and 7, the
            // next new variable gets 8. If nothing is retained, the counter is 0 and the next id
            // is 1.
            uint highestRetainableIndex = 0;

            lock(_objectForLocking)
                {
                // Iterates a snapshot, so removing from the dictionary inside the loop does not
                // break enumeration.
                foreach (KeyValuePair<string, VariableCatalogEntry> variableEntry in _variables.ToList())
                    {
                    if (!retainReferences || !variableEntry.Value.Properties.IsReferenceToCatalog)
                        _variables.Remove(variableEntry.Key);
                    else if (variableEntry.Value.CatalogEntryId > highestRetainableIndex)
                        highestRetainableIndex = variableEntry.Value.CatalogEntryId;
                    }

                _nextVariableIndex = highestRetainableIndex;
                }
            }

        /// <summary>
        /// Clear runs before this method takes the lock and locks on its own. After that clear,
        /// retained reference entries stay, so an incoming entry with the same name makes Add
        /// throw. Otherwise, each incoming entry keeps its source id.
        /// </summary>
        public void ApplyVariableCatalog(VariableCatalog theCatalog, bool keepExistingVariables)
            {
            if (!keepExistingVariables)
                Clear();

            lock(_objectForLocking)
                {
                foreach (VariableCatalogEntry variableEntry in theCatalog._variables.Values.ToList())
                    {
                    uint newIndex = variableEntry.CatalogEntryId;
                    //
                    // If this flag is set, the existing variables remain unchanged, and the variable
                    // name of the variable to be added is disambiguated before being added.
                    //
                    if (keepExistingVariables)
                        {
                        // A name already present is removed, so the incoming entry replaces it and
                        // keeps its source id. A new name goes through validation, which throws on
                        // bad or keyword names, and receives the next local id.
                        if (_variables.ContainsKey(variableEntry.Properties.Name))
                            _variables.Remove(variableEntry.Properties.Name);
                        else
                            newIndex = ValidateNameAndReserveIndex(variableEntry.Properties.Name);
                        }

                    // The new entry is built from the source entry's parameters object, and the
                    // entry constructor writes the name back into it.
                    _variables.Add(variableEntry.Properties.Name, new VariableCatalogEntry(newIndex, variableEntry.Properties.Name, variableEntry.Properties));
                    }
                }
            }

        public IEnumerable<string> NamesOfAllVariables()
            {
            lock(_objectForLocking)
                {
                // Returns a snapshot, so callers can enumerate it after the lock is released.
                return _variables.Keys.ToList();
                }
            }

        /// <summary>
        /// Returns the name of all variables registered in this catalog as a 'Shared' variable.
        /// </summary>
        public List<string> GetSharedVariableNames()
            {
            // Names come from Properties.Name, in dictionary enumeration order.
            List<string> returnValue = new List<string>();

            lock (_objectForLocking)
                {
                foreach (VariableCatalogEntry variableEntry in _variables.Values)
                    {
                    // 
                    // Determine if this member should be included in a Shared of Private catalog.
                    //
                    if (variableEntry.Properties.IsSharedVariable)
                        returnValue.Add(variableEntry.Properties.Name);
                    }
                }

            return returnValue;
            }

        public List<VariableCatalogEntry> CatalogEntriesOfAllVariables()
            {
            List<VariableCatalogEntry> variableEntryList;

            lock(_objectForLocking)
                {
                // The list is copied under the lock, but the entries in it are the same objects
                // the catalog holds.
                variableEntryList = new List<VariableCatalogEntry>(_variables.Values);
                }

            return variableEntryList;
            }

        /// <summary>
        /// Checks run in this order: syntax, reserved keyword, then duplicate. VariableExists is
        /// virtual, so on a DatasetVariableCatalog the duplicate test looks at column names.
        /// </summary>
        private void ValidateVariableName(string variableName, bool allowInitialUnderscores)
            {
            if (!StringManager.IsValidVariableName(variableName, allowInitialUnderscores))
                throw new VariableEngineBadVarNameException(variableName);

            if (VariableEngine.IsVariableNameKeyword(variableName))
                throw new VariableEngineBadVarNameException(variableName, true);

            if (VariableExists(variableName))
                throw new VariableEngineVarAlreadyExistsException(variableName);
            }

        //
        // Returns a valid index for the new variable, and reserves the name.
        //
        private uint ValidateNameAndReserveIndex(string name)
            {
            // Leading underscores are not allowed on this path.
            return ValidateNameAndReserveIndex(name, false);
            }

        //
        // Returns a valid index for the new variable, and reserves the name.
        //
        private uint ValidateNameAndReserveIndex(string name, bool allowLeadingUnderscoreInName, bool isValidateVariableName = true)
            {
            // Validation and the increment happen under one lock, so each call returns the
            // previous counter plus one: a counter of 4 yields 5. With isValidateVariableName
            // false, no checks run, and a duplicate name fails later at Dictionary.Add.
            uint returnValue;
            lock(_objectForLocking)
                {
                if (isValidateVariableName) ValidateVariableName(name, allowLeadingUnderscoreInName);

                _nextVariableIndex++;
                returnValue = _nextVariableIndex;
                }

            return returnValue;
            }

        /// <summary>
        /// Overwrites VariableType and the initial value on the caller's parameters object before
        /// the entry is built from it.
        /// </summary>
        public void AddTypelessVariable(string name, object initialValue, VariableCatalogEntryParameters parameters)
            {
            lock(_objectForLocking)
                {
                uint newVariableIndex = ValidateNameAndReserveIndex(name);

                parameters.VariableType = AutoMateVariableType.Typeless;
                parameters.SetInitialValue(initialValue);

                _variables.Add(name, new VariableCatalogEntry(newVariableIndex, name, parameters));
                }
            }

        public void AddVariableOfType(string name, object initialValue, VariableCatalogEntryParameters parameters, AutoMateVariableType amVarType, bool isValidateVariableName = true)
            {
            //
            // We don't replace if it's a parameter.  We might actually want to reset it if
            // the editor was changed or some other similar situation.
            //
            if (!parameters.IsParameter || (parameters.IsParameter && !this.VariableExists(name)))
                {
                // Reached for any non-parameter and for a parameter whose name is new; an existing
                // parameter is left as is, with no exception. For a non-parameter that already
                // exists, validation throws; with validation off, Dictionary.Add throws instead.
                parameters.VariableType = amVarType;

                if (parameters.VariableType == AutoMateVariableType.Array)
                    {
                    Array initialValueAsArray = (Array)initialValue;
                    // The initial value must be an Array for the cast to succeed, and ranks above
                    // ArrayMaxDimLength throw with a reported range of 1 to 3.
                    if (initialValueAsArray.Rank > VariableEngine.ArrayMaxDimLength)
                        throw new VariableEngineValueOutOfRangeException(initialValueAsArray.Rank, 1, 3);
                    }

                // The initial value and type are written to parameters before the name is
                // validated, so a rejected name still leaves them changed.
                parameters.SetInitialValue(initialValue);
                lock (_objectForLocking)
                    {
                    uint newVariableIndex = ValidateNameAndReserveIndex(name, parameters.IsForInternalUse, isValidateVariableName);

                    _variables.Add(name, new VariableCatalogEntry(newVariableIndex, name, parameters));
                    }
                }
            }

        /// <summary>
        /// Infers the type. Null and strings become Variable. A .NET array, or an
        /// AutoMateArrayDynamicObject converted to a real Array, becomes Array. Any other object,
        /// such as a boxed int, stays Variable.
        /// </summary>
        public void AddVariable(string name, object initialValue, VariableCatalogEntryParameters parameters, bool isValidateVariableName = true)
            {
            parameters.Name = name;

            AutoMateVariableType amVarType = AutoMateVariableType.Variable;
            if (initialValue != null && initialValue is string == false)
                {
                if (initialValue.GetType().IsArray)
                    {
                    amVarType = AutoMateVariableType.Array;
                    }
                else if (initialValue.GetType() == typeof(AutoMateArrayDynamicObject))
                    {
                    amVarType = AutoMateVariableType.Array;
                    //
                    // Convert the AutoMateArrayDynamicObject to a true array.
                    //
                    AutoMateArrayDynamicObject amADO = (AutoMateArrayDynamicObject)initialValue;
                    initialValue = amADO.ToType(typeof(Array), null);
                    }

                // An array value whose parameters already say Structure keeps the Structure type,
                // so an array of structure catalogs is not downgraded to Array.
                if( amVarType == AutoMateVariableType.Array
                    &&  parameters.VariableType == AutoMateVariableType.Structure )
                    {
                    amVarType = AutoMateVariableType.Structure;
                    }
                }

            AddVariableOfType(name, initialValue, parameters, amVarType, isValidateVariableName);
            }

        /// <summary>
        /// The three wrappers below fix the type and always validate the name, allowing leading
        /// underscores only when IsForInternalUse is set.
        /// </summary>
        public void AddCOMObjectVariable(string name, object initialValue, VariableCatalogEntryParameters parameters)
            {
            AddVariableOfType(name,initialValue,parameters,AutoMateVariableType.COMObject);
            }

        public void AddAssemblyReferenceVariable(string name, object initialValue, VariableCatalogEntryParameters parameters)
            {
            AddVariableOfType(name,initialValue,parameters,AutoMateVariableType.AssemblyObject);
            }

        public void AddSessionVariable(string name, object initialValue, VariableCatalogEntryParameters parameters)
            {
            AddVariableOfType(name, initialValue, parameters, AutoMateVariableType.Session);
            }
        
        public VariableCatalogEntry GetVariableEntry(string name)
            {
            VariableCatalogEntry entry;

            lock(_objectForLocking)
                {
                 // A missing name leaves entry null, so callers get null rather than an exception.
                 _variables.TryGetValue(name, out entry);
                }
            return entry;
            }

        public bool IsFunctionVariable(string name)
            {
            lock(_objectForLocking)
                {
                VariableCatalogEntry valueContainer;
                _variables.TryGetValue(name, out valueContainer);

                // A missing name gives false.
                return valueContainer != null ? valueContainer.Properties.VariableType==AutoMateVariableType.FunctionReference : false;
                }
            }

        //
        // All variable objects should be wrapped with this function so that the [CurrentRow] and [TotalRows]
        // can be resolved.
        //
        public virtual object GetVariableValueObject(string name, int[] indexes = null)
            {
            lock (_objectForLocking)
                {
                VariableCatalogEntry valueContainer;
                // A missing name and an entry whose value is null both return null; only a
                // function reference raises the syntax error. For a dataset entry, the
                // DatasetVariableCatalog object itself is returned, not a row value.
                if(!_variables.TryGetValue(name, out valueContainer) || valueContainer.Properties.BaseObject == null)
                    {
                    if (valueContainer != null && valueContainer.Properties.VariableType == AutoMateVariableType.FunctionReference)
                        throw new VariableEngineGeneralException(R.FunctionParenthesesAreRequired,ExceptionErrorCodes.SyntaxError);

                    return null;
                    }


                if ( indexes != null && indexes.Length != 0 )
                    {
                    // Indexes go straight to Array.GetValue, so they are 0-based and their count
                    // must equal the rank. This differs from the 1-based row index
                    // DatasetVariableCatalog takes.
                    if (!valueContainer.Properties.BaseObject.GetType().IsArray)
                        throw new VariableEngineBadTypeException( this.Name, "Not an array" );

                    Array array = (Array)valueContainer.Properties.BaseObject;
                    return array.GetValue( indexes );
                    }
                else
                    {
                    return valueContainer.Properties.BaseObject;
                    }
                }
            }

        //
        // All setting of the variable objects should be wrapped with this function so that the [CurrentRow] can be resolved.
        //
        public virtual void SetVariableValueObject(string variableName, int[] indexes, object newValue)
            {
            lock (_objectForLocking)
                {
                VariableCatalogEntry valueContainer;

                // Unlike the getter, a missing name throws here.
                if (_variables.TryGetValue(variableName, out valueContainer))
                    {
                    if (indexes!=null && indexes.Length!=0)
                        valueContainer.Properties.SetValue(newValue, indexes);
                    else
                        valueContainer.Properties.SetValue(newValue);
                    }
                else
                    {
                    throw new VariableEngineVarDoesNotExistException(variableName);
                    }
                }
            }

        public void AddArray(string name, int[] arrayBounds, VariableCatalogEntryParameters parameters)
            {
            // Negative lengths throw, but zero is accepted and gives an empty dimension, whereas
            // AddStructure requires at least 1.
            foreach (int dim in arrayBounds)
                {
                if (dim < 0)
                    throw new VariableEngineValueOutOfRangeException(dim, 1, int.MaxValue);
                }

            Array theArray;
            // The element type follows TextType: Text gives string, Number gives double, and Auto
            // or any other value gives object. Bounds {3,2} produce a 3×2 array indexed 0..2 and
            // 0..1.
            switch (parameters.TextType)
                {
                case AutoMateVariableExplicitTextType.Auto:
                    theArray = Array.CreateInstance(typeof (object), arrayBounds);
                    break;
                case AutoMateVariableExplicitTextType.Text:
                    theArray = Array.CreateInstance(typeof (string), arrayBounds);
                    break;
                case AutoMateVariableExplicitTextType.Number:
                    theArray = Array.CreateInstance(typeof (double), arrayBounds);
                    break;
                default:
                    theArray = Array.CreateInstance(typeof (object), arrayBounds);
                    break;
                }
            parameters.Name = name;
            // Keeps a Structure flag; anything else becomes Array.
            parameters.VariableType = parameters.VariableType == AutoMateVariableType.Structure ? AutoMateVariableType.Structure : AutoMateVariableType.Array;
            // 
            // We don't replace if it's a parameter.  We might actually want to reset it 
            // if the editor was changed or some other similar situation.
            //
            if (!parameters.IsParameter || (parameters.IsParameter && !this.VariableExists(name)))
                {
                // Name and type were already written to parameters above, even when an existing
                // parameter causes this block to be skipped.
                parameters.SetInitialValue(theArray);
                lock (_objectForLocking)
                    {
                    uint newVariableIndex = ValidateNameAndReserveIndex(name, parameters.IsForInternalUse);

                    _variables.Add(name, new VariableCatalogEntry(newVariableIndex, name, parameters));
                    }
                }
            }

        public void AddArray(string name, Array initialValue, VariableCatalogEntryParameters parameters)
            {
            // 
            // We don't replace if it's a parameter.  We might actually want to reset it 
            // if the editor was changed or some other similar situation.
            //
            if (!parameters.IsParameter || (parameters.IsParameter && !this.VariableExists(name)))
                {
                // This overload keeps whatever VariableType the parameters carry; the name is set
                // by the entry constructor.
                parameters.SetInitialValue(initialValue);
                lock (_objectForLocking)
                    {
                    uint newVariableIndex = ValidateNameAndReserveIndex(name, parameters.IsForInternalUse);

                    _variables.Add(name, new VariableCatalogEntry(newVariableIndex, name, parameters));
                    }
                }
            }

        public void AddDatasetVariable(string name, DataSet dataset, DatasetVariableCatalogEntryParameters parameters)
            {
            lock (_objectForLocking)
                {
                // Validation, the id and the Add happen under one lock. Each dataset gets its own
                // DatasetVariableCatalog wrapper as its value, starting at row 1.
                uint newVariableIndex = ValidateNameAndReserveIndex(name);

                parameters.SetInitialValue(new DatasetVariableCatalog(name, dataset, parameters, this));
                _variables.Add(name, new VariableCatalogEntry(newVariableIndex, name, parameters));
                }
            }

        public DataSet GetDatasetVariableValue(string name)
            {
            lock (_objectForLocking)
                {
                VariableCatalogEntry valueContainer;
                if (_variables.TryGetValue(name, out valueContainer))
                    {
                    // A name that holds something other than a dataset catalog gives null, while a
                    // missing name throws.
                    DatasetVariableCatalog datasetCatalog = valueContainer.Properties.BaseObject as DatasetVariableCatalog;
                    return datasetCatalog != null ? datasetCatalog.HostedDataset : null;
                    }

                throw new VariableEngineVarDoesNotExistException(name);
                }
            }

        public void UpdateDatasetVariable(string name, DataSet dataset, DatasetVariableCatalogEntryParameters parameters)
            {
            lock ( _objectForLocking )
                {
                VariableCatalogEntry valueContainer;
                // Replaces only the value with a new wrapper, so the current row restarts at 1.
                // The entry and its id stay the same.
                if ( _variables.TryGetValue( name, out valueContainer ) )
                    valueContainer.Properties.SetValue( new DatasetVariableCatalog( name, dataset, parameters, this ) );
                else
                    throw new VariableEngineVarDoesNotExistException( name );
                }
            }

        /// <summary>
        /// Builds a fresh catalog holding one variable per field, each with its own parameters that
        /// copy only ReadOnly from properties.
        /// </summary>
        private VariableCatalog CreateStructureObject( string name, string[] fieldNames, VariableCatalogEntryParameters properties )
            {
            VariableCatalog fieldVC = new VariableCatalog( name );
            if ( fieldNames != null )
                {
                foreach ( string fieldName in fieldNames )
                    {
                    var fieldProperties = new VariableCatalogEntryParameters { ReadOnly = properties.ReadOnly };
                    Match m = Regex.Match( fieldName, @"\(([^)]*)\)" );
                    // In the array branch, every parenthesized part is stripped from the name, and
                    // the text in the first one goes to ArrayDimsToIntArray, so Scores(3) becomes
                    // an array field named Scores.
                    if ( m.Groups.Count == 2 )
                        {
                        int[] fieldArrayRanks = VariableEngine.ArrayDimsToIntArray( m.Groups[1].Value, true );
                        string fieldNameWithNoParens = Regex.Replace( fieldName, @"\(([^)]*)\)", string.Empty );
                        fieldVC.AddArray( fieldNameWithNoParens, fieldArrayRanks, fieldProperties );
                        }
                    else
                        {
                        // Plain fields start as empty strings, and their names skip validation.
                        fieldVC.AddVariable( fieldName, string.Empty, fieldProperties, false );
                        }
                    }
                }
            return fieldVC;
            }
        public void AddStructure( string name, string[] fieldNames, int[] arrayBounds, VariableCatalogEntryParameters properties, bool replaceIfExists = false )
            {
            // RemoveVariable returns false for a missing name, so replacing is harmless when
            // nothing exists yet.
            if ( replaceIfExists )
                this.RemoveVariable( name );

            var parameters = new VariableCatalogEntryParameters( properties );
            if ( arrayBounds == null )
                {
                VariableCatalog fieldVC = this.CreateStructureObject( name, fieldNames, properties );
                this.AddVariableOfType( name, fieldVC, parameters, AutoMateVariableType.Structure, true );
                }
            else
                {
                foreach ( int dim in arrayBounds )
                    {
                    if (dim <= 0)
                        throw new VariableEngineValueOutOfRangeException(dim, 1, int.MaxValue);
                    }

                // Each array element gets its own field catalog, so elements do not share fields.
                Array theArray = Array.CreateInstance( typeof( VariableCatalog ), arrayBounds );
                // Loops nest per rank, and the rank tests in the inner loop headers keep them from
                // running on smaller arrays. An element is created only at the depth that matches
                // the rank: bounds {2,3} create six catalogs at [0..1, 0..2].
                for (int rank0Index = 0; rank0Index < theArray.GetLength(0); rank0Index++)
                    {
                    if( theArray.Rank == 1 )
                        {
                        VariableCatalog fieldVC = this.CreateStructureObject( name, fieldNames, properties );
                        theArray.SetValue( fieldVC, rank0Index );
                        }

                    for (int rank1Index = 0; theArray.Rank > 1 && rank1Index < theArray.GetLength(1); rank1Index++)
                        {
                        if( theArray.Rank == 2 )
                            {
                            VariableCatalog fieldVC = this.CreateStructureObject( name, fieldNames, properties );
                            theArray.SetValue( fieldVC, rank0Index, rank1Index );
                            }

                        for (int rank2Index = 0; theArray.Rank > 2 && rank2Index < theArray.GetLength(2); rank2Index++)
                            {
                            VariableCatalog fieldVC = this.CreateStructureObject( name, fieldNames, properties );
                            theArray.SetValue( fieldVC, rank0Index, rank1Index, rank2Index );
                            }
                        }
                    }
                this.AddVariableOfType( name, theArray, parameters, AutoMateVariableType.Structure, true );
                }
            }

        protected string GetGraphStructureIndentString(int Level)
            {
            // Three dashes per level plus a space: level 2 gives "------ ".
            return new string('-', Level * 3) + " ";
            }
        public string GraphStructure(string CurrentString = "", int Level=0)
            {
            string indentString = GetGraphStructureIndentString(Level);

            StringBuilder stringBuilder = new StringBuilder(CurrentString);

            if (Count == 0)
                {
                stringBuilder.AppendLine(string.Format("{0}(empty)", indentString));
                }
            else
                {
                // Entries are listed in id order, so output follows creation order rather than
                // dictionary order.
                List<VariableCatalogEntry> EntriesInVariableOrder = _variables.Values.OrderBy(x => x.CatalogEntryId).ToList();

                foreach (VariableCatalogEntry variableEntry in EntriesInVariableOrder)
                    {
                    string sTextValue = String.Empty;
                    // Typeless entries never show data, and among the rest, only value types and
                    // strings are printed inline.
                    if (variableEntry.Properties.VariableType != AutoMateVariableType.Typeless)
                        {
                        if (variableEntry.Properties.BaseObject != null)
                            {
                            if (variableEntry.Properties.BaseObject.GetType().IsValueType ||
                                variableEntry.Properties.BaseObject.GetType().FullName == "System.String")
                                {
                                sTextValue = variableEntry.Properties.BaseObject.ToString();
                                }
                            }
                        }
                    if (!String.IsNullOrEmpty(sTextValue))
                        stringBuilder.AppendLine(String.Format("{0}CatId: {1}, Name: {2}, Type: {3}, Data: {4}", indentString, variableEntry.CatalogEntryId, variableEntry.Properties.Name, variableEntry.Properties.VariableType.ToString(), sTextValue));
                    else
                        stringBuilder.AppendLine(String.Format("{0}CatId: {1}, Name: {2}, Type: {3}", indentString, variableEntry.CatalogEntryId, variableEntry.Properties.Name, variableEntry.Properties.VariableType.ToString()));

                    if (variableEntry.Properties.BaseObject != null)
                        {
                        // Exact type checks: a DatasetVariableCatalog is matched first, and it
                        // never equals typeof(VariableCatalog).
                        if( variableEntry.Properties.BaseObject.GetType() == typeof(DatasetVariableCatalog) )
                            {
                            DatasetVariableCatalog dsVarCat = (DatasetVariableCatalog)variableEntry.Properties.BaseObject;
                            stringBuilder.AppendLine(dsVarCat.GraphStructure("", Level + 1, variableEntry));
                            }
                        else if (variableEntry.Properties.BaseObject.GetType() == typeof(VariableCatalog) )
                            {
                            VariableCatalog varCat = (VariableCatalog)variableEntry.Properties.BaseObject;
                            // A catalog that holds itself would recurse without end, so it is
                            // reported and the rest of the entry is skipped.
                            if (varCat == this)
                                {
                                stringBuilder.AppendLine(String.Format("{0}  Reference to self - skipped",indentString));
                                continue;
                                }
                            stringBuilder.AppendLine(varCat.GraphStructure("", Level + 1));
                            }
                        else if (variableEntry.Properties.BaseObject.GetType().IsArray)
                            {
                            Array theArray = (Array)variableEntry.Properties.BaseObject;

                            string sArrayRanks = string.Empty;
                            // Sizes come from GetUpperBound plus 1 per rank, so a 3×2 array gives
                            // "3,2". Every array has at least one rank, so there is always a
                            // trailing comma to strip.
                            for (int rank = 0; rank < theArray.Rank; rank++)
                                sArrayRanks += $"{(theArray.GetUpperBound( rank ) + 1)},";
                            //
                            // Strip off the last comma.
                            //
                            sArrayRanks = sArrayRanks.Substring( 0, sArrayRanks.Length - 1 );
                            stringBuilder.AppendLine( $"{indentString}(Array type is {theArray.GetType().ToString()} and size is ({sArrayRanks})) " );

                            // Elements are shown only when the first dimension has two or more
                            // items; otherwise only the size line appears.
                            if( theArray.GetUpperBound(0) > 0 )
                                {
                                string arrayTypeName = theArray.GetType().Name;
                                if (arrayTypeName.StartsWith("VariableCatalog["))
                                    {
                                    int[] indexes = new int[theArray.Rank];
                                    // Samples one structure element at index min(1, upper bound)
                                    // in each rank: a 3×2 array shows element [1,1].
                                    for (int rank = 0; rank < theArray.Rank; rank++)
                                        indexes[rank] = Math.Min(1, theArray.GetUpperBound(rank));

                                    VariableCatalog varCat = (VariableCatalog)theArray.GetValue(indexes);
                                    stringBuilder.AppendLine(varCat.GraphStructure("", Level + 1));
                                    }
                                else if (arrayTypeName.StartsWith("String["))
                                    {
                                    foreach (string elementValue in theArray)
                                        {
                                        stringBuilder.AppendLine(String.Format("{0}(Array type element is {1}", indentString, elementValue));
                                        }
                                    }
                                else if(arrayTypeName.StartsWith("Object[") || arrayTypeName.StartsWith("Double["))
                                    {
                                    // Only object and double arrays get the try block, and each
                                    // element is listed, with nulls shown as (null). Element types
                                    // other than VariableCatalog, string, object and double list
                                    // nothing.
                                    try
                                        {
                                        foreach (object elementValue in theArray)
                                            {
                                            if (elementValue != null)
                                                stringBuilder.AppendLine( String.Format( "{0}(Array type element is {1}", indentString, elementValue.ToString() ) );
                                            else
                                                stringBuilder.AppendLine( String.Format( "{0}(Array type element is {1}", indentString, "(null)" ) );
                                            }
                                        }
                                    catch(Exception)
                                        {
                                        stringBuilder.AppendLine(String.Format("{0}(Array elements cannot be referenced", indentString));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            return stringBuilder.ToString();
            }

        public void SetVariableNamesToDeserialize(List<string> variableNames)
            {
            // Copies the given list into the filter that OnSerializingMethod reads; an empty list
            // restores the default of serializing all non-reference entries.
            _variablesNamesToSerialize = new List<string>(variableNames);
            }

        //
        // By default, this method serializes all variables in the catalog.  To serialize just a list
        // of specified variables, the designer should call the SetVariableNamesToDeserialize method
        // prior to any serialization.
        //
        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
            {
            // With a filter set, only listed names that exist are written, and reference entries
            // are included. Without a filter, every entry except IsReferenceToCatalog is written.
            SerializationVariableList.Clear();

            if (_variablesNamesToSerialize.Count > 0)
                {
                lock (_objectForLocking)
                    {
                    foreach (string variableName in _variablesNamesToSerialize)
                        {
                        VariableCatalogEntry ve;
                        if (_variables.TryGetValue(variableName, out ve))
                            SerializationVariableList.Add(ve);
                        }
                    }
                }
            else
                {
                foreach (VariableCatalogEntry variableEntry in _variables.Values.ToList())
                    {
                    if (!variableEntry.Properties.IsReferenceToCatalog)
                        {
                        SerializationVariableList.Add(variableEntry);
                        }
                    }
                }
            }

        // 
        // Restores variables and re-initializes variable catalog after deserialization.
        //
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
            {
            // Entries are re-keyed by Properties.Name into the new dictionary, and a duplicate
            // name would make Add throw. ScopingCatalog stays null, and ids keep their serialized
            // values while the counter restarts at zero.
            Initialize();
            lock (_objectForLocking)
                {
                foreach (VariableCatalogEntry serializedVariableEntries in this.SerializationVariableList)
                    _variables.Add(serializedVariableEntries.Properties.Name, serializedVariableEntries);
                }

            this.SerializationVariableList.Clear();
            }
        }
    }
