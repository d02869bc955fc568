/*
 * Holds a catalog variable's value in BaseObject and decides, from VariableType and TextType,
 * which values it accepts and how they are converted before storing. SetInitialValue seeds a
 * default and then calls the whole-value SetValue with the read-only check bypassed. The indexed
 * SetValue writes a single element of an array value. Around each write, OnSerializingMethod
 * flattens multi-dimensional arrays and detaches objects that are not to be written,
 * OnSerializedMethod puts them back, and OnDeserializedMethod rebuilds arrays from the recorded
 * dimensions and element type name.
 */
using System.Runtime.Serialization;
using System;
using System.Text.RegularExpressions;
using AutoMate.Resources.VariableEngine;
using System.Data;
using System.Globalization;

namespace AutoMate.VariableEngine
{
    /// <summary>
    /// Declares the runtime types that may sit in the Object-typed and Array-typed members, so
    /// DataContractSerializer can write and read them.
    /// </summary>
    [KnownType(typeof(double[]))]
    [KnownType(typeof(string[]))]
    [KnownType(typeof(DataSet))]
    [KnownType(typeof(object[]))]
    [KnownType(typeof(VariableCatalog[]))]
    [DataContract(IsReference = false), Serializable]
    public class VariableCatalogEntryParameters :VariableProperties
    {
        #region Public Properties
        /// <summary>
        /// The stored value. Its setter is protected, so outside code changes it only through
        /// SetValue or SetInitialValue and their type checks.
        /// </summary>
        [DataMember]
        public Object BaseObject
        {
            get;
            protected set;
        }

        /// <summary>
        /// Flat, row-major copy of a multi-dimensional BaseObject, filled only while serializing an
        /// array of rank above one; null otherwise.
        /// </summary>
        [DataMember]
        internal Array MultiDimArrayToSerialize;
        /// <summary>
        /// Not a data member: keeps the object taken out of BaseObject during serialization so
        /// OnSerializedMethod can restore it on the live instance.
        /// </summary>
        internal Object BaseObjectHolderForSerializer;

        /// <summary>
        /// Length of each dimension of the flattened array, e.g. {2, 3} for a 2 by 3 array, used to
        /// recreate its shape on deserialization.
        /// </summary>
        [DataMember]
        internal Int32[] MultiDimArrayToSerializeDims;

        /// <summary>
        /// Element type name of an array value, made by removing a bracket group followed directly
        /// by a comma, e.g. "System.Double[,], mscorlib, ..." becomes "System.Double, mscorlib,
        /// ...". It is recorded for arrays of every rank.
        /// </summary>
        [DataMember]
        internal String SerializedArrayType;

        public String BaseObjectTypeName
        {
            get
            {
                return BaseObject != null ? BaseObject.GetType().ToString() : String.Empty;
            }
        }
        #endregion

        #region Public Constructors
        public VariableCatalogEntryParameters()
        {
        }

        public VariableCatalogEntryParameters(VariableCatalogEntryParameters source) : base(source)
        {
            BaseObject = source.BaseObject;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// For plain Variable types the default depends on TextType, and null or empty input stops
        /// there, keeping that default. Every other case goes through SetValue with read-only
        /// bypassed, so even read-only variables receive their first value.
        /// </summary>
        public void SetInitialValue(Object initialValue)
        {

            if (VariableType == AutoMateVariableType.Variable)
            {
                switch (TextType)
                {
                    // Auto keeps a string initial value as it is and otherwise starts at null, so
                    // a value such as 7 then becomes "7" through SetValue.
                    case AutoMateVariableExplicitTextType.Auto:
                        BaseObject = initialValue is string ? (string)initialValue : null;
                        break;
                    case AutoMateVariableExplicitTextType.Text:
                        BaseObject = String.Empty;
                        break;
                    // The Int32 zero survives only for null or empty input; "5" is replaced by the
                    // Double 5 from SetValue.
                    case AutoMateVariableExplicitTextType.Number:
                        BaseObject = 0;
                        break;
                    default:
                        BaseObject = null;
                        break;
                }

                if (initialValue == null || (initialValue is string && String.IsNullOrEmpty((string)initialValue)))
                    return;
            }

            SetValue(initialValue, true);
        }

        /// <summary>
        /// Writes one element of an array value. Unlike the whole-value overload it has no
        /// read-only bypass, and it requires BaseObject to already be an array and indexes to be
        /// given.
        /// </summary>
        public void SetValue(Object theNewValue, Int32[] indexes)
        {

            if (ReadOnly)
                throw new VariableEngineVariableIsReadOnlyException(Name);

            if (!(BaseObject != null && BaseObject.GetType().IsArray) || indexes == null)
                throw new VariableEngineBadTypeException("Variable \"" + Name + "\" is not an array");

            Array objArray = (Array)BaseObject;

            try
            {
                if (theNewValue == null)
                {
                    objArray.SetValue(null, indexes);
                    return;
                }

                //performs any required manipulation of the value that will affect the type of the
                //variable (e.g. converting varaible to text will convert variable to string)


                Type objValueType = theNewValue.GetType();
                if (objValueType.IsValueType || objValueType.Name == "String")
                {
                    if (TextType == AutoMateVariableExplicitTextType.Number)
                    {
                        try
                        {
                            theNewValue = Convert.ToDouble(theNewValue);
                        }
                        catch
                        {
                            throw new VariableEngineBadTypeException(Name, "Invalid Type");
                        }
                    }
                    else
                    {
                        if (objValueType.Name != "String")
                            theNewValue = Convert.ToString(theNewValue, CultureInfo.InvariantCulture);
                    }
                }

                // Array.SetValue throws InvalidCastException when the value does not fit the
                // element type, e.g. text into a Double array, and that is reported as the
                // bad-type error. Index errors pass through unchanged.
                objArray.SetValue(theNewValue, indexes);
            }
            catch (InvalidCastException)
            {
                throw new VariableEngineBadTypeException(Name, "Invalid Type");
            }
        }

        /// <summary>
        /// Replaces the whole value. Null always clears it, whatever the variable type. Any other
        /// value must pass the check for its VariableType, possibly being converted or unwrapped,
        /// before it is stored.
        /// </summary>
        public void SetValue(Object theNewValue, Boolean ignoreReadOnly = false)
        {
            if (ReadOnly && !ignoreReadOnly)
                throw new VariableEngineVariableIsReadOnlyException(Name);

            if (theNewValue == null)
            {
                BaseObject = null;
                return;
            }

            Boolean correctValueTypeAssigned = false;
            Type objType = theNewValue.GetType();
            switch (VariableType)
            {
                // A non-null value is never accepted here, so it ends in the mismatch exception
                // below, as does any VariableType without a case.
                case AutoMateVariableType.Nothing:
                    //nothing is nothing so break out;
                    break;

                // Value types and strings are normalized as in the indexed overload, but a failed
                // number conversion uses the resource mismatch message. Dynamic variable objects
                // and DBNull are kept as they are; any other reference type is rejected.
                case AutoMateVariableType.Variable:
                    if (objType.IsValueType || objType.Name == "String")
                    {
                        if (TextType == AutoMateVariableExplicitTextType.Number)
                        {
                            try
                            {
                                theNewValue = Convert.ToDouble(theNewValue);
                                correctValueTypeAssigned = true;
                            }
                            catch
                            {
                                throw new VariableEngineBadTypeException(Name, String.Format(R.VariableTypeMismatchFormatString, Name));
                            }
                        }
                        else
                        {
                            if (objType.Name != "String")
                                theNewValue = Convert.ToString(theNewValue, CultureInfo.InvariantCulture);
                            correctValueTypeAssigned = true;
                        }

                    }
                    else if (theNewValue is AutoMateVariableDynamicObject)
                    {
                        correctValueTypeAssigned = true;
                    }
                    else if (theNewValue is System.DBNull)
                    {
                        correctValueTypeAssigned = true;

                    }

                    break;

                // Any CLR array is accepted; an array dynamic object is unwrapped to its array
                // through ToType.
                case AutoMateVariableType.Array:
                    if (objType.IsArray)
                        correctValueTypeAssigned = true;
                    else
                    {
                        var arrayHolder = theNewValue as AutoMateArrayDynamicObject;
                        if (arrayHolder != null)
                        {
                            theNewValue = arrayHolder.ToType(typeof(Array), null);
                            correctValueTypeAssigned = true;
                        }
                    }

                    break;

                // A catalog is accepted only when the current value is null or already a catalog.
                // A DataSet, or the dataset hosted by a dataset dynamic object, is accepted only
                // when a catalog already exists: that catalog is rehosted on the new dataset and
                // stays the stored value. Any exception here leaves the flag false, so the
                // mismatch exception follows.
                case AutoMateVariableType.Dataset:
                    if (!objType.IsValueType)
                    {
                        try
                        {
                            if (BaseObject == null || (BaseObject is DatasetVariableCatalog))
                            {
                                if (theNewValue is DatasetVariableCatalog)
                                    correctValueTypeAssigned = true;
                                else
                                {
                                    var dataSetHolder = theNewValue as AutoMateDatasetDynamicObject;
                                    if (dataSetHolder != null)
                                        theNewValue = dataSetHolder.GetHostedDataset();

                                    if (theNewValue as DataSet != null && BaseObject != null)
                                    {
                                        DatasetVariableCatalog variableCatalog = ((DatasetVariableCatalog)BaseObject);
                                        variableCatalog.ChangeHostingDataset((DataSet)theNewValue);
                                        theNewValue = variableCatalog;
                                        correctValueTypeAssigned = true;
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    break;

                // Catalogs and catalog arrays of rank one to three are stored as given, and a
                // dynamic variable object is converted to a catalog. Any other array contributes
                // its first element, read at 0, [0,0] or [0,0,0] by rank.
                case AutoMateVariableType.Structure:
                    if (theNewValue is VariableCatalog || theNewValue is VariableCatalog[] || theNewValue is VariableCatalog[,] || theNewValue is VariableCatalog[,,])
                    {
                        correctValueTypeAssigned = true;
                    }
                    else
                    {
                        var variableDynamicObject = theNewValue as AutoMateVariableDynamicObject;

                        if (variableDynamicObject != null)
                        {
                            theNewValue = variableDynamicObject.ToType(typeof(VariableCatalog), null);
                            correctValueTypeAssigned = true;
                        }
                        else if (objType.IsArray)
                        {
                            // An empty array, a rank above three or a first element of another
                            // type makes GetValue or the cast throw. That exception is swallowed,
                            // and the value is then rejected by the mismatch check.
                            try
                            {
                                //otherwise, let's see if it is a multi-dim array and take the first item in the array, 
                                //if it is an array of variable catalog
                                Array variableCatalogArray = (Array)theNewValue;

                                VariableCatalog variableCatalog = null;

                                if (variableCatalogArray.Rank == 1)
                                    variableCatalog = (VariableCatalog)variableCatalogArray.GetValue(0);
                                else if (variableCatalogArray.Rank == 2)
                                    variableCatalog = (VariableCatalog)variableCatalogArray.GetValue(0, 0);
                                else
                                    variableCatalog = (VariableCatalog)variableCatalogArray.GetValue(0, 0, 0);

                                theNewValue = variableCatalog;
                                correctValueTypeAssigned = true;
                            }
                            catch
                            {
                            }
                        }
                    }


                    break;

                case AutoMateVariableType.COMObject:
                    if (objType.IsCOMObject)
                        correctValueTypeAssigned = true;
                    break;

                case AutoMateVariableType.AssemblyObject:
                case AutoMateVariableType.Session:
                    if (!objType.IsValueType)
                        correctValueTypeAssigned = true;
                    break;

                case AutoMateVariableType.Typeless:
                    correctValueTypeAssigned = true;
                    break;

            }

            if (!correctValueTypeAssigned)
            {
                throw new VariableEngineBadTypeException(Name, String.Format(R.VariableTypeMismatchFormatString, Name));
            }

            BaseObject = theNewValue;
        }

        //to convert a multi dim array into regular one to serialize
        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            // Runs just before the instance is written. The helper fields are reset first so
            // values from an earlier serialization are not written again.
            MultiDimArrayToSerialize = null;
            MultiDimArrayToSerializeDims = null;
            BaseObjectHolderForSerializer = null;

            // Every array records its element type name, but only arrays of rank above one are
            // flattened and hidden; rank-one arrays stay in BaseObject.
            if (BaseObject != null && BaseObject.GetType().IsArray)
            {
                Array objArray = (Array)BaseObject;
                Type arrayType = objArray.GetType();
                SerializedArrayType = Regex.Replace(arrayType.AssemblyQualifiedName, @"\[,*\],", ",");
                arrayType = Type.GetType(SerializedArrayType);

                if (objArray.Rank > 1)
                {
                    MultiDimArrayToSerializeDims = new Int32[objArray.Rank];
                    for (int i = 0; i < objArray.Rank; i++)
                        MultiDimArrayToSerializeDims[i] = objArray.GetUpperBound(i) + 1;

                    MultiDimArrayToSerialize = Array.CreateInstance(arrayType, objArray.Length);
                    Int32 indexForMultiDimArray = 0;

                    // foreach over a multi-dimensional array changes the last index fastest, so
                    // [0,0], [0,1], [0,2], [1,0] of a 2 by 3 array land at flat positions 0 to 3.
                    // OnDeserializedMethod reads them back in that order.
                    foreach (Object obj in objArray)
                    {
                        MultiDimArrayToSerialize.SetValue(obj, indexForMultiDimArray);
                        indexForMultiDimArray++;
                    }

                    // Emptying BaseObject during the write makes the serializer emit the flat copy
                    // instead of the multi-dimensional array.
                    BaseObjectHolderForSerializer = BaseObject;
                    BaseObject = null;
                }
            }
            else if(VariableType == AutoMateVariableType.AssemblyObject || VariableType == AutoMateVariableType.COMObject || VariableType == AutoMateVariableType.Session)
            {
                BaseObjectHolderForSerializer = BaseObject;
                BaseObject = null;
            }
        }

        [OnSerialized]
        internal void OnSerializedMethod(StreamingContext context)
        {
            if (BaseObjectHolderForSerializer != null)
                BaseObject = BaseObjectHolderForSerializer;
        }

        //to convert a regular array into multi dim one to deserialize
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Rebuilds a flattened array. The recorded element type and dimensions give an empty
            // array of the original shape, which nested loops fill in the same last-index-fastest
            // order; e.g. for 2 by 3, flat index 4 goes to [1,1].
            if (MultiDimArrayToSerialize != null)
            {
                Type arrayType = Type.GetType(SerializedArrayType);
                

                var restoredArray = Array.CreateInstance(arrayType, MultiDimArrayToSerializeDims);

                if (restoredArray.Rank == 2)
                {
                    int indexForSingleDimArray = 0;
                    Int32[] indexes = new Int32[2];
                    for (int i = 0; i <= restoredArray.GetUpperBound(0); i++)
                    {
                        for (int j = 0; j <= restoredArray.GetUpperBound(1); j++)
                        {
                            indexes[0] = i;
                            indexes[1] = j;

                            var resultingObject = MultiDimArrayToSerialize.GetValue(indexForSingleDimArray);
                            restoredArray.SetValue(resultingObject, indexes);
                            indexForSingleDimArray++;
                        }
                    }
                }
                else if(restoredArray.Rank == 3)
                {
                    int indexForSingleDimArray = 0;
                    Int32[] indexes = new Int32[3];
                    for (int i = 0; i <= restoredArray.GetUpperBound(0); i++)
                    {
                        for (int j = 0; j <= restoredArray.GetUpperBound(1); j++)
                        {
                            for (int k = 0; k <= restoredArray.GetUpperBound(2); k++) { 
                                indexes[0] = i;
                                indexes[1] = j;
                                indexes[2] = k;

                                var resultingObject = MultiDimArrayToSerialize.GetValue(indexForSingleDimArray);
                                restoredArray.SetValue(resultingObject, indexes);
                                indexForSingleDimArray++;
                            }
                        }
                    }
                }

                BaseObject = restoredArray;
            }
            else if (BaseObject != null && BaseObject.GetType().IsArray)
            {
                Array origArray = (Array)BaseObject;
                Type arrayType = origArray.GetType();
                String origArrayTypeName = Regex.Replace(arrayType.AssemblyQualifiedName, @"\[,*\],", ",");

                if (origArrayTypeName != SerializedArrayType)
                {
                    Type actualType = Type.GetType(SerializedArrayType);
                    Array newArray = null;
                    if (origArray.Rank == 1)
                        newArray = Array.CreateInstance(actualType, origArray.GetLength(0));
                    else if (origArray.Rank == 2)
                        newArray = Array.CreateInstance(actualType, new int[] { origArray.GetLength(0), origArray.GetLength(1) });
                    else if (origArray.Rank == 3)
                        newArray = Array.CreateInstance(actualType, new int[] { origArray.GetLength(0), origArray.GetLength(1), origArray.GetLength(2) });
                    else
                        throw new Exception("Array not supported for deserialization");


                    // Calculate the indices for each dimension
                    int[] indices = new int[newArray.Rank];
                    // Each linear position is split into indices from the last dimension back. For
                    // example, lengths {2, 3} and i = 4 give 4 % 3 = 1, then 1 % 2 = 1, so [1,1].
                    // The same indices read the old array and write the new one.
                    for (int i = 0; i < newArray.Length; i++)
                    {
                        int index = i;
                        for (int dim = newArray.Rank - 1; dim >= 0; dim--)
                        {
                            int dimSize = newArray.GetLength(dim);
                            indices[dim] = index % dimSize;
                            index /= dimSize;
                        }

                        // Get the value from the original array and set it in the new array
                        newArray.SetValue(origArray.GetValue(indices), indices);
                    }


                    BaseObject = newArray;
                }
            }
        }
        #endregion
    }
}
