/*
 * Supplies the name rules and per-application GUIDs used by the variable engine, the dynamic
 * object through which scripts read, write and create variables, and snapshots that describe
 * catalog entries. WinWrapKeywords answers whether a name is reserved, and WinWrapSecrets maps the
 * running process name to a GUID. AutoMateVariableDynamicObject resolves each member name by
 * searching the host catalog and then each scoping catalog outward unless LockScope is set,
 * converts values on read and write, and sends reserved Add calls to the host catalog and any
 * other method name to a script function. VariableProperties holds the serializable flags of an
 * entry, and the VariablePropertiesOfType subclasses copy them, add details taken from the entry's
 * base object, and set AreValid only when that extraction succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Dynamic;
using System.Globalization;

namespace AutoMate.VariableEngine
{
    /// <summary>
    /// Built-in function and statement names defined by WinWrap Basic,
    /// plus names reserved by AutoMate, that cannot be used as variable names.
    /// </summary>
    class WinWrapKeywords
    {
        /// <summary>
        /// Lookup is an ordinal, case-sensitive HashSet match against the uppercase names below, so
        /// callers must pass the name uppercased: "ABS" matches while "abs" does not.
        /// </summary>
        public static bool IsKeyword(string VariableName)
        {
            return (WinWrapKeyWords.Contains(VariableName) || AutomateKeyWords.Contains(VariableName));
        }
        /// <summary>
        /// Static field initializers run in textual order when the class is first used, so both
        /// sets exist before IsKeyword can read them, and nothing here modifies them afterwards.
        /// </summary>
        static HashSet<string> WinWrapKeyWords = GetWinWrapKeywords();
        static HashSet<string> AutomateKeyWords = GetAutomateKeywords();
        /// <summary>
        /// Builds the set of reserved script function and statement names, every one in uppercase
        /// because IsKeyword compares case-sensitively. Adding a name that is already present
        /// leaves a single entry, since HashSet.Add just returns false.
        /// </summary>
        static HashSet<string> GetWinWrapKeywords()
        {
            HashSet<string> retval = new HashSet<string>();
            retval.Add("ABS");
            retval.Add("ARRAY");
            retval.Add("ASC");
            retval.Add("ASCB");
            retval.Add("ASCW");
            retval.Add("ATN");
            retval.Add("CALLBYNAME");
            retval.Add("CALLERSLINE");
            retval.Add("CALLERSSYMBOL");
            retval.Add("CBOOL");
            retval.Add("CBYTE");
            retval.Add("CCHAR");
            retval.Add("CCUR");
            retval.Add("CDATE");
            retval.Add("CDBL");
            retval.Add("CDEC");
            retval.Add("CDYNAMIC");
            retval.Add("CHOOSE");
            retval.Add("CHR");
            retval.Add("CHRB");
            retval.Add("CHRW");
            retval.Add("CHUGE_");
            retval.Add("CINT");
            retval.Add("CLIPBOARD");
            retval.Add("CLNG");
            retval.Add("COBJ");
            retval.Add("COMMAND");
            retval.Add("COS");
            retval.Add("CREATEOBJECT");
            retval.Add("CSBYTE");
            retval.Add("CSHORT");
            retval.Add("CSNG");
            retval.Add("CSTR");
            retval.Add("CTYPE");
            retval.Add("CUHUGE_");
            retval.Add("CUINT");
            retval.Add("CULNG");
            retval.Add("CURDIR");
            retval.Add("CUSHORT");
            retval.Add("CVAR");
            retval.Add("CVDATE");
            retval.Add("CVERR");
            retval.Add("DATE");
            retval.Add("DATEADD");
            retval.Add("DATEDIFF");
            retval.Add("DATEPART");
            retval.Add("DATESERIAL");
            retval.Add("DATEVALUE");
            retval.Add("DAY");
            retval.Add("DDEINITIATE");
            retval.Add("DDEREQUEST");
            retval.Add("DECODE64");
            retval.Add("DECODE64B");
            retval.Add("DECRYPT64");
            retval.Add("DECRYPT64B");
            retval.Add("DIR");
            retval.Add("DIRECTCAST");
            retval.Add("ENCODE64");
            retval.Add("ENCODE64B");
            retval.Add("ENCRYPT64");
            retval.Add("ENCRYPT64B");
            retval.Add("ENVIRON");
            retval.Add("EOF");
            retval.Add("ERR");
            retval.Add("ERROR");
            retval.Add("ERRORTOSTRING");
            retval.Add("EVAL");
            retval.Add("EXP");
            retval.Add("FILEATTR");
            retval.Add("FILEDATETIME");
            retval.Add("FILELEN");
            retval.Add("FIX");
            retval.Add("FORMAT");
            retval.Add("FREEFILE");
            retval.Add("GETALLSETTINGS");
            retval.Add("GETATTR");
            retval.Add("GETFILEPATH");
            retval.Add("GETLOCALE");
            retval.Add("GETMODULEINSTANCE");
            retval.Add("GETOBJECT");
            retval.Add("GETSETTING");
            retval.Add("GETTYPE");
            retval.Add("HEX");
            retval.Add("HOUR");
            retval.Add("IF");
            retval.Add("IIF");
            retval.Add("INPUT");
            retval.Add("INPUTBOX");
            retval.Add("INPUTSTRING");
            retval.Add("INSTR");
            retval.Add("INSTRB");
            retval.Add("INSTRREV");
            retval.Add("INT");
            retval.Add("ISARRAY");
            retval.Add("ISDATE");
            retval.Add("ISDBNULL");
            retval.Add("ISEMPTY");
            retval.Add("ISERROR");
            retval.Add("ISMISSING");
            retval.Add("ISNOTHING");
            retval.Add("ISNULL");
            retval.Add("ISNUMERIC");
            retval.Add("ISOBJECT");
            retval.Add("ISREFERENCE");
            retval.Add("JOIN");
            retval.Add("KEYNAME");
            retval.Add("LBOUND");
            retval.Add("LCASE");
            retval.Add("LEFT");
            retval.Add("LEFTB");
            retval.Add("LEN");
            retval.Add("LENB");
            retval.Add("LINEINPUT");
            retval.Add("LINE");
            retval.Add("LOC");
            retval.Add("LOF");
            retval.Add("LOG");
            retval.Add("LSET");
            retval.Add("LTRIM");
            retval.Add("MACROCHECK");
            retval.Add("MACROCHECKTHIS");
            retval.Add("MACRODIR");
            retval.Add("MID");
            retval.Add("MIDB");
            retval.Add("MINUTE");
            retval.Add("MODULELOAD");
            retval.Add("MODULELOADTHIS");
            retval.Add("MONTH");
            retval.Add("MONTHNAME");
            retval.Add("MSGBOX");
            retval.Add("NOW");
            retval.Add("OCT");
            retval.Add("QBCOLOR");
            retval.Add("REPLACE");
            retval.Add("RGB");
            retval.Add("RIGHT");
            retval.Add("RIGHTB");
            retval.Add("RND");
            retval.Add("ROUND");
            retval.Add("RSET");
            retval.Add("RTRIM");
            retval.Add("SECOND");
            retval.Add("SEEK");
            retval.Add("SGN");
            retval.Add("SHELL");
            retval.Add("SHOWPOPUPMENU");
            retval.Add("SIN");
            retval.Add("SPACE");
            retval.Add("SPLIT");
            retval.Add("SQR");
            retval.Add("STR");
            retval.Add("STRCOMP");
            retval.Add("STRCONV");
            retval.Add("STRDUP");
            retval.Add("STRREVERSE");
            retval.Add("SYSTEMTYPENAME");
            retval.Add("TAN");
            retval.Add("TIME");
            retval.Add("TIMER");
            retval.Add("TIMESERIAL");
            retval.Add("TIMEVALUE");
            retval.Add("TRIM");
            retval.Add("TRYCAST");
            retval.Add("TYPENAME");
            retval.Add("UBOUND");
            retval.Add("UCASE");
            retval.Add("VAL");
            retval.Add("VARTYPE");
            retval.Add("VBTYPENAME");
            retval.Add("WEEKDAY");
            retval.Add("WEEKDAYNAME");
            retval.Add("WIN16");
            retval.Add("WIN32");
            retval.Add("WIN64");
            retval.Add("YEAR");
            // From AMR.WinWrap.KeyWord namespace
            retval.Add("PROMPT");
            retval.Add("WHILE");
            retval.Add("WAIT");
            retval.Add("LIKE");
            retval.Add("INSTR");
            // From AMR.MessageWatcher.cs
            retval.Add("DAYSINYEAR");
            // From AMR.VariableSupport.cs
            retval.Add("DECLARE");
            retval.Add("SET");
            retval.Add("CALL");

            return retval;
        }
        /// <summary>
        /// Holds names reserved by the host rather than by the script language, kept as a separate
        /// set so that IsKeyword checks both.
        /// </summary>
        static HashSet<string> GetAutomateKeywords()
        {
            HashSet<string> retval = new HashSet<string>();
            retval.Add("NAME");
            return retval;
        }


    }   //CLASS-DEF WinWrapKeywords (INTERNAL)



    /// <summary>
    /// This class provides the canonical way to obtain secret GUIDs for each variable engine client application.
    /// </summary>
    class WinWrapSecrets
    {   // Used by VEC to get secret for LocalStore for initial connection
        /// <summary>
        /// Keys on the current AppDomain's friendly name, which for a process started from an
        /// executable is normally its file name, so the same call returns different GUIDs in
        /// different host processes.
        /// </summary>
        public static Guid GetWinWrapSecret()
        {
            return GetWinWrapSecret(AppDomain.CurrentDomain.FriendlyName);
        }
        /// <summary>
        /// Maps an application name to its GUID: names that match no case label keep the initial
        /// value, and every name in one case group shares the same GUID. ApplicationName must not
        /// be null, because Replace is called on it directly.
        /// </summary>
        public static Guid GetWinWrapSecret(string ApplicationName)
        {
            Guid Secret = new Guid("{00000000-0000-0000-0000-000000000000}");// Give client applications a secret to keep them from conflicting with other Guids
            // Stripping ".vshost" makes a debugger hosting process match the same label as the
            // real executable, so "Foo.vshost.exe" is treated as "Foo.exe".
            ApplicationName = ApplicationName.Replace(".vshost", string.Empty);
            // Matching is done on the uppercased name, so "app.exe" and "App.EXE" reach the same
            // label; for that reason every label is written in uppercase.
            switch (ApplicationName.ToUpper())
            {
                // note uppercase versions have to compile
                case "AMTASK.EXE":
                case "AMTASKCM.EXE":
				case "BPATASK.EXE":
                case "BPATASKCM.EXE":
                case "AMEM.EXE":	// Tests
				case "BPAEM.EXE":   // Tests
                    Secret = new Guid("{00000000-0000-0000-0000-000000000001}");
                    break;
                case "AMRECORDER.EXE":
                case "AMWFD.EXE":
                case "AMTB.EXE":
                    Secret = new Guid("{00000000-0000-0000-0000-000000000002}");
                    break;
                case "BPAS_EXEC.EXE":
                    Secret = new Guid("{00000000-0000-0000-0000-000000000003}");
                    break;
                case "JAMSHOST.EXE":
                    Secret = new Guid("{00000000-0000-0000-0000-000000000004}");
                    break;
            }   //CASE-BLK ApplicationName
            return Secret;
        }
    }   //CLASS-DEF WinWrapSecrets (INTERNAL)

    /// <summary>
    /// AutoMateVariableDynamicObject exposes the variables of a host variable catalog, and of its scoping catalogs unless the scope is locked,
    /// to scripts as dynamic members, and handles the reserved Add methods that create new variables in the host catalog.
    /// </summary>
    public class AutoMateVariableDynamicObject : VariableDynamicObject
    {
       
        // ReSharper disable once InconsistentNaming
        bool LockScope { get; }
        /// <summary>
        /// Leaves LockScope false, so lookups fall through to the scoping catalogs;
        /// theHostVariableCatalog may be omitted and is passed straight to the base class.
        /// Registering the reserved method names here gives every instance the same set before any
        /// call is dispatched.
        /// </summary>
        public AutoMateVariableDynamicObject(VariableStoreAdapter theStoreAdapter, VariableCatalog theHostVariableCatalog = null) // Must remain public to support code in AMR.WinWrap
       : base(theStoreAdapter, theHostVariableCatalog)
        {
            PopulateReservedMethodNames();
        }
        /// <summary>
        /// Chains to the other constructor first, so the reserved names are registered before
        /// LockScope is set. A locked instance resolves names only in its own host catalog;
        /// GetVariableValue creates such instances for structures whose name starts with an
        /// underscore.
        /// </summary>
        public AutoMateVariableDynamicObject(VariableStoreAdapter theStoreAdapter, VariableCatalog theHostVariableCatalog, bool lockScope) : this(theStoreAdapter, theHostVariableCatalog)
        {
            LockScope = lockScope;
        }
        /// <summary>
        /// Clearing first keeps the list to exactly these seven names, even if the base class had
        /// already filled it.
        /// </summary>
        void PopulateReservedMethodNames()
        {   //object.AddVariable, .AddArray, .AddDataset, .AddStructure,.AddCOMObjectVariable,. AddAssemblyReferenceVariable, AddSessionVariable are specially handled by PerformMethod depending upon parameters
            m_ReservedMethodNames.Clear();
            m_ReservedMethodNames.Add("AddVariable");
            m_ReservedMethodNames.Add("AddArray");
            m_ReservedMethodNames.Add("AddDataset");
            m_ReservedMethodNames.Add("AddStructure");
            m_ReservedMethodNames.Add("AddCOMObjectVariable");
            m_ReservedMethodNames.Add("AddAssemblyReferenceVariable");
            m_ReservedMethodNames.Add("AddSessionVariable");
        }

        /// <summary>
        /// Gathers names by walking from the host catalog along each ScopingCatalog link until it
        /// reaches null, then appends the reserved method and variable names. The walk does not
        /// consult LockScope, and a name defined in several scopes appears once per scope because
        /// the list is not de-duplicated.
        /// </summary>
        protected override IEnumerable<string> GetVariableNamesFromAllScopes()
        {
            List<string> theNameList = new List<string>();
            for (VariableCatalog catalog = HostVariableCatalog; catalog != null; catalog = catalog.ScopingCatalog)
            {
                theNameList.AddRange( catalog.NamesOfAllVariables());
            }
            theNameList.AddRange(m_ReservedMethodNames);
            theNameList.AddRange(m_ReservedVariableNames);
            return theNameList;
        }

        /// <summary>
        /// Resolves a name innermost-first: the host catalog is tried, then each scoping catalog in
        /// turn, stopping at the first hit, at the end of the chain, or at once when LockScope is
        /// set. scopedCatalog is left at the catalog where the search stopped, which is the last
        /// one tried when nothing is found, and the return is then null.
        /// </summary>
        protected override VariableCatalogEntry GetVariableEntryFromStore(string variableName, out VariableCatalog scopedCatalog)
        {
            scopedCatalog = HostVariableCatalog;
            VariableCatalogEntry variableCatalogEntry = scopedCatalog.GetVariableEntry(variableName);

            while (variableCatalogEntry == null && scopedCatalog.ScopingCatalog != null && !LockScope)
            {
                scopedCatalog = scopedCatalog.ScopingCatalog;
                variableCatalogEntry = scopedCatalog.GetVariableEntry(variableName);
            }

            return variableCatalogEntry;
        }

        /// <summary>
        /// Writes go to whichever scope already holds the name, so assignment never creates a
        /// variable; an unknown name or a read-only entry raises an exception before anything is
        /// stored.
        /// </summary>
        protected override void SetVariableValue(string variableName, object value)
        {
            //1. find the variable; throw an exception if not found in host or any parent catalogs if LockScope is true
            VariableCatalogEntry theEntry = GetVariableEntryFromStore(variableName, out VariableCatalog scopedCatalog);
            if (theEntry == null)
                throw new VariableEngineVarDoesNotExistException(variableName, false);//SetVariableValue must be allowed to set Error.Number for correct behavior of err.clear method

            //2. If this variable is readonly throw an exception saying this variable is readonly
            if (theEntry.Properties.ReadOnly)
                throw new VariableEngineVariableIsReadOnlyException(variableName);

            // Check for conversions.
            if (theEntry.Properties.BaseObjectTypeName == typeof(double).FullName && value != null && value.GetType() != typeof(string)) // No need to use IsNumeric per documentation for Convert.ToDouble, as exceptions are thrown if value is of invalid type.
            {
                // When the stored value is a double and a non-string value arrives, it is
                // round-tripped through ToString and parsed with the current culture, so an int 5
                // is stored as 5.0. If that parse fails the value falls through and is stored
                // unconverted, and strings always skip this path and are stored as given.
                if (System.Double.TryParse(value.ToString(), out double DblValue)) // Supports ScriptingOn and CrossPlatform
                {
                    theEntry.Properties.SetValue(DblValue, ignoreReadOnly: false);
                    return;
                }
            }
            //3. Value seems valid or no exception was thrown; set the store's variable entry's value to the value being passed
            theEntry.Properties.SetValue(value, ignoreReadOnly: false);
        }       

        /// <summary>
        /// Resolves the entry through the scope search and then delegates to the overload that does
        /// the indexing and conversion; args holds any indexes written after the variable name.
        /// </summary>
        protected override object GetVariableValue(String variableName, object[] args)
        {      
            //1. find the variable; throw an exception if not found
            VariableCatalogEntry theEntry = GetVariableEntryFromStore(variableName, out VariableCatalog scopedCatalog);
            if (theEntry == null)
                throw new VariableEngineVarDoesNotExistException(variableName, false);

            return GetVariableValue(variableName, theEntry, scopedCatalog, args);
        }

        /// <summary>
        /// Turns a resolved entry into the value a script sees: a dataset becomes a fresh dataset
        /// dynamic object, array elements are fetched by index, a structure is wrapped so its
        /// fields become members, and an untyped scalar that reads as a number becomes a double.
        /// args must not be null, since its Length is read first.
        /// </summary>
        protected override object GetVariableValue(String variableName, VariableCatalogEntry variableEntry, VariableCatalog scopedCatalog, object[] args)
        {
            if (args.Length > VariableEngine.ArrayMaxDimLength)//If more than 3 dimensions passed, throw exception since vArrays and vCatalog do not support more than 3 dims
                throw new VariableEngineInvalidArgumentException();// Dims of value does not match actual variable catalog sub catalogs

            //1. If this variable refers to a dataset, then return the dataset dynamic object
            if (variableEntry.Properties.VariableType == AutoMateVariableType.Dataset)
            {   // Always return new object to track persistent current row
                // With no index the dataset object is built from the catalog alone; a single index
                // is converted with Convert.ToInt32 and handed to the constructor as well, so
                // ds(2) and ds(2.0) give the same argument.
                if (args.Length == 0)
                    return new AutoMateDatasetDynamicObject(this.StoreAdapter, (DatasetVariableCatalog)variableEntry.Properties.BaseObject);
                else if (args.Length == 1)
                    return new AutoMateDatasetDynamicObject(this.StoreAdapter, (DatasetVariableCatalog)variableEntry.Properties.BaseObject, Convert.ToInt32(args[0]));
                else
                    throw new VariableEngineInvalidArgumentException();// dataset objects only support sigle dimension access
            }

            //2. We are grabbing a varaible or array element from the value of the found variable
            object aValue;
            if (args.Length == 0)//No indexes were passed in, so just return the every value of the sub variable
            {
                // With no indexes the whole base object is returned, which for an array variable
                // is the array itself.
                aValue = variableEntry.Properties.BaseObject;
            }
            else
            {//passed in args must be passed in as ints; specifically it wont work for doubles                         
                // Indexing requires the base object to be a CLR array, so a scalar or null
                // variable accessed with indexes is reported as a bad-type error rather than an
                // index error.
                if (variableEntry.Properties.BaseObject == null || !variableEntry.Properties.BaseObject.GetType().IsArray)
                    throw new VariableEngineBadTypeException(variableName, "Not an array");//throw a bad type exception, non-normal usage of variable
                try
                {
                    // Each index goes through Convert.ToInt32, which rounds half to even: 1.5
                    // becomes 2 and 2.5 also becomes 2. A non-numeric string fails here and is
                    // reported by the catch below as an invalid argument.
                    int[] indexes = new int[args.Length];
                    for (int i = 0; i < indexes.Length; i++)
                        indexes[i] = Convert.ToInt32(args[i]);
                    Array theArray = (Array)variableEntry.Properties.BaseObject;
                    // Array.GetValue needs exactly one index per dimension; a count mismatch
                    // throws ArgumentException, which the catch turns into an invalid-argument
                    // error, while an index outside the bounds becomes an index-out-of-range error
                    // that names the variable.
                    aValue = theArray.GetValue(indexes);
                }
                catch (Exception ex)
                {// Only IndexOutxOfRange exceptions should be raised, and Typecasting issues with args should be raised as InvalidArgumentException, or if the variable isn't an array, as BadTypeException
                    if (ex is IndexOutOfRangeException)
                        throw new VariableEngineIndexOutOfRangeException(variableName);
                    else
                        throw new VariableEngineInvalidArgumentException();
                }
            }
            //3. aValue has been set to found variable value or found array value, we will either be returning that value or wrapping it depending on if it has catalog data
            if (variableEntry.Properties.VariableType == AutoMateVariableType.Structure)//This value must be a catalog
            {
                // Only a single structure is wrapped; when a structure array is read without
                // indexes the array itself is returned unwrapped, and a null value is returned as
                // null. The child object gets LockScope true when the variable's name starts with
                // an underscore, so its members do not resolve against outer catalogs.
                if (aValue != null && !aValue.GetType().IsArray)
                    return new AutoMateVariableDynamicObject(this.StoreAdapter, (VariableCatalog)aValue, lockScope: variableEntry.Properties.Name.StartsWith("_"));
            }            
            //4. Upcast any unwrapped values that represent numbers
            else if (variableEntry.Properties.VariableType == AutoMateVariableType.Variable
                && variableEntry.Properties.TextType == AutoMateVariableExplicitTextType.Auto)
            {

                // The conversion applies only to plain variables whose text type is automatic;
                // explicit text types and other variable kinds keep their stored value. Any
                // exception inside, including ToString on a null value, lands in the empty catch
                // and the original value is returned.
                try
                {
                    // The current culture's decimal separator decides which of '.' and ',' counts
                    // as a decimal point in the checks below.
                    var currentCultureDecimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;

                    var stringValue = aValue.ToString();
                    // NumberStyles.Any accepts thousands separators, currency symbols, exponents
                    // and surrounding spaces, so the checks that follow exist to turn down
                    // conversions that would change what the text means.
                    var isValueNumeric = Double.TryParse(stringValue, NumberStyles.Any, CultureInfo.CurrentCulture, out var doubleValue);

                    if (!isValueNumeric)
                    {   //Not Numeric -> No Conversion
                        return aValue;
                    }

                    // Text holding both '.' and ',' stays text, since one of them would be read as
                    // a group separator: "100.000,000" is not converted under any culture.
                    if (stringValue.Contains('.') && stringValue.Contains(","))
                    {   // like 100.000,000
                        return aValue;
                    }

                    // Convert.ToChar throws when the culture's separator is not exactly one
                    // character long, and the catch below then leaves the value as it was.
                    char separatorCharacter = Convert.ToChar(currentCultureDecimalSeparator);
                    // A lone separator that is not the culture's decimal point keeps the value as
                    // text: where ',' is the decimal point, "1.5" is returned unchanged instead of
                    // being parsed into 15 with '.' taken as a group separator.
                    if ((stringValue.Contains(',') && !separatorCharacter.Equals(','))
                        || (stringValue.Contains('.') && !separatorCharacter.Equals('.')))
                    {   // like 100.000 in Locales where separator should be ','

                        return aValue;
                    }

                    // Only text that contains the decimal point, or any zero other than a lone
                    // "0", goes on to the leading-zero test; "42" and "0" skip it and are
                    // converted directly.
                    if (stringValue.Contains(separatorCharacter)
                        || stringValue.Contains('0') && !stringValue.Equals("0"))
                    {   //Could be a string containing some numbers, or a decimal, or a scientific value, or has leading zeros, but not just a zero.

                        // With '.' as the separator the pattern is \A0\d*?((\.\d*)?|0)?\z, which
                        // matches text that begins with 0, continues with digits and has at most
                        // one decimal part. "0123", "0.5" and "00.25" match and stay text, while
                        // "100", "1.50" and "10" do not, because they begin with another digit.
                        var regexPattern = $@"\A0\d*?((\{separatorCharacter.ToString()}\d*)?|0)?\z";

                        var match = Regex.IsMatch(stringValue, regexPattern, RegexOptions.Compiled);

                        if (match)
                        {   //Leading Zero or decimal that might have leading zeros of any length, but only one zero: 000123.45, 0.123, 0.000123
                            //Keep the value as a string to preserve the leading zeros
                            return aValue;
                        }
                    }

                    // Reached when no rule kept the text: under a '.' culture "42" becomes 42.0,
                    // "1.5" becomes 1.5, and "100" becomes 100.0 because it does not begin with a
                    // zero.
                    return doubleValue;
                }
                catch
                {
                    //On any error, just leave the conversion as it was
                }
            }

            return aValue;
        }
       
        /// <summary>
        /// Reads the fields shared by every Add call from fixed positions: 0 name, 1 value, 2
        /// description, 3 text type, 4 variable type, 5 read-only, 6 is-parameter, 7
        /// public-to-subtasks, 8 shared. The array must hold exactly minimumParamCount elements,
        /// which is why AddArray passes 12 for its three trailing sizes; any other length throws a
        /// bad-parameter-count error, and an element of the wrong type throws InvalidCastException
        /// from its cast.
        /// </summary>
        protected void AssignCommonVariableProperties(Object[] args, out string variableName, out object variableValue, out VariableCatalogEntryParameters variableParameters, int minimumParamCount = 9)
        {
            if (minimumParamCount >= 8 && args.Rank == 1 && args.Length == minimumParamCount)
            {
                // The name is assigned inside the initializer, so the out parameter and the Name
                // property receive the same string.
                variableValue = args[1];
                variableParameters = new VariableCatalogEntryParameters()
                {
                    Name = (variableName = (string)args[0]),
                    Description = (string)args[2],
                    TextType = (AutoMateVariableExplicitTextType)args[3],
                    VariableType = (AutoMateVariableType)args[4],
                    ReadOnly = (bool)args[5],
                    IsParameter = (bool)args[6],
                    PublicToSubtasks = (bool)args[7],
                    IsSharedVariable = (bool)args[8]
                };
            }
            else
                throw new VariableEngineBadParameterCountException();
        }

        /// <summary>
        /// Executes the script function with the given name through the store adapter
        /// and returns the value left in Expr__FuncRslt.
        /// </summary>
        protected object PerformAMLFunction(string MethodName, object[] args)
        {
            // A method call that is not reserved is looked up as a variable through the same scope
            // search, so a function can be reached only if its name resolves from this catalog
            // under the current LockScope. The arguments are copied into a list for the adapter,
            // the function runs first, and only then is its result read back from the
            // Expr__FuncRslt variable, so that order must stay as it is. A name that resolves
            // nowhere throws NotImplementedException.
            VariableCatalog fromCatalog;
            VariableCatalogEntry vToCall = GetVariableEntryFromStore(MethodName, out fromCatalog);
            if (vToCall != null)
            {
                var vArgList = new List<object>(args);
                StoreAdapter.ExecuteAMLFunction(vToCall.Properties.Name, vArgList);
                var vResult = GetVariableEntryFromStore("Expr__FuncRslt", out fromCatalog);
                return vResult.Properties.BaseObject;
            }
            else
                throw new NotImplementedException();
        }


        /// <summary>
        /// Dispatches on the method name: the seven Add names below create variables in the host
        /// catalog only, never in an outer scope, and return null, while every other name runs as a
        /// script function and returns its result. Only AddVariable is matched ignoring case; the
        /// other Add names must match exactly, or they fall through to the function path.
        /// </summary>
        protected override object PerformMethod(string MethodName, object[] args)
        {
            object returnValue = null;
            if (String.Equals(MethodName, "AddVariable", StringComparison.InvariantCultureIgnoreCase))
            {
                AssignCommonVariableProperties(args, out string variableName, out object variableValue, out VariableCatalogEntryParameters variableParameters, 9);
                HostVariableCatalog.AddVariable(variableName, variableValue, variableParameters);
            }
            else if (String.Equals(MethodName, "AddArray"))
            {
                // AddArray takes the nine common arguments followed by three dimension sizes at
                // positions 9 to 11, each unboxed directly to int, so a boxed double in those
                // positions throws InvalidCastException.
                if (args.Length == 12)
                {
                    AssignCommonVariableProperties(args, out string variableName, out object variableValue, out VariableCatalogEntryParameters variableParameters, 12);
                    int dim1 = (int)args[9];
                    int dim2 = (int)args[10];
                    int dim3 = (int)args[11];
                    // A size is kept only while it is positive and the one before it was kept: (5,
                    // 0, 7) gives [5], (5, 3, 0) gives [5, 3] and (5, 3, 2) gives [5, 3, 2]. The
                    // first size is always kept, even when it is zero.
                    List<int> dims = new List<int>();
                    dims.Add(dim1);
                    if (dim2 > 0)
                    {
                        dims.Add(dim2);
                        if (dim3 > 0)
                            dims.Add(dim3);
                    }
                    HostVariableCatalog.AddArray(variableName, arrayBounds: dims.ToArray(), parameters: variableParameters);
                }
                else
                    throw new VariableEngineBadParameterCountException();
            }
            else if (String.Equals(MethodName, "AddCOMObjectVariable"))
            {
                // AddCOMObjectVariable, AddAssemblyReferenceVariable and AddSessionVariable take
                // the same nine-argument layout as AddVariable and differ only in the host catalog
                // method that stores the value.
                AssignCommonVariableProperties(args, out string variableName, out object variableValue, out VariableCatalogEntryParameters variableParameters, 9);
                HostVariableCatalog.AddCOMObjectVariable(variableName, variableValue, variableParameters);
            }
            else if (String.Equals(MethodName, "AddAssemblyReferenceVariable"))
            {
                AssignCommonVariableProperties(args, out string variableName, out object variableValue, out VariableCatalogEntryParameters variableParameters, 9);
                HostVariableCatalog.AddAssemblyReferenceVariable(variableName, variableValue, variableParameters);
            }
            else if (String.Equals(MethodName, "AddSessionVariable"))
            {
                AssignCommonVariableProperties(args, out string variableName, out object variableValue, out VariableCatalogEntryParameters variableParameters, 9);
                HostVariableCatalog.AddSessionVariable(variableName, variableValue, variableParameters);
            }
            else if (String.Equals(MethodName, "AddStructure"))
            {
                // AddStructure has its own eleven-argument layout: name, description,
                // comma-separated field names, three dimension sizes, then the read-only,
                // is-parameter, public-to-subtasks, shared and dim-if-missing-fields flags.
                if (args.Length == 11)
                {
                    String Name;
                    String Description;
                    String CSVFieldNames;
                    int dim1 = 0, dim2 = 0, dim3 = 0;
                    bool ReadOnly;
                    bool IsParameter;
                    bool PublicToSubtasks;
                    bool IsShared;
                    bool DimIfMissingFields;
                    // Any failure while unboxing, whether from a wrong element type or from a null
                    // where an int or bool is expected, is reported as a bad-type error rather
                    // than as the original exception.
                    try
                    {
                        Name = (string)args[0];
                        Description = (string)args[1];
                        CSVFieldNames = (string)args[2];
                        dim1 = (int)args[3];
                        dim2 = (int)args[4];
                        dim3 = (int)args[5];
                        ReadOnly = (bool)args[6];
                        IsParameter = (bool)args[7];
                        PublicToSubtasks = (bool)args[8];
                        IsShared = (bool)args[9];
                        DimIfMissingFields = (bool)args[10];
                    }
                    catch
                    {
                        throw new VariableEngineBadTypeException();
                    }
                    // The parameters object carries only the flags and the description; the name,
                    // field names, dimensions and the dim-if-missing flag reach AddStructure as
                    // separate arguments.
                    VariableCatalogEntryParameters parameters = new VariableCatalogEntryParameters();
                    parameters.IsSharedVariable = IsShared;
                    parameters.Description = Description;
                    parameters.ReadOnly = ReadOnly;
                    parameters.IsParameter = IsParameter;
                    parameters.PublicToSubtasks = PublicToSubtasks;
                    int[] dims = null;
                    String[] fieldNames = null;
                    if (CSVFieldNames != null) // passing a null field name list signifies create a subcatalog without the full columns for a dataset, see UI.CreateVariable etc
                    {
                        if (CSVFieldNames == String.Empty) // tells me that zero is a discreet meaningful value
                        {
                            fieldNames = new String[0];
                        }
                        else fieldNames = CSVFieldNames.Split(',');
                        // Split keeps each name exactly as written, so "A, B" yields "A" and " B"
                        // with a leading space. Dimensions follow the same positive-chain rule as
                        // AddArray but only when dim1 is positive, so a first size of zero, or a
                        // null field list, leaves dims null.
                        if (dim1 > 0)
                        {
                            List<int> di = new List<int>();
                            di.Add(dim1);
                            if (dim2 > 0)
                            {
                                di.Add(dim2);
                                if (dim3 > 0)
                                    di.Add(dim3);
                            }
                            dims = di.ToArray();
                        }
                    }
                    HostVariableCatalog.AddStructure(Name, fieldNames, dims, parameters, DimIfMissingFields);
                }
                else
                    throw new VariableEngineBadParameterCountException();
            }
            else if (String.Equals(MethodName, "AddDataset"))
            {
                // AddDataset takes thirteen arguments: name, DataSet value, description, then the
                // read-only, is-parameter, public-to-subtasks, shared, cached and internal-use
                // flags, then the execution date as text, rows affected, SQL query and data
                // source.
                if (args.Length == 13)
                {
                    String Name;
                    bool IsShared;
                    String Description;
                    object datasetObj;
                    bool ReadOnly;
                    bool IsParameter;
                    bool IsForInternalUse;
                    bool PublicToSubtasks;
                    bool Cached = false;
                    DateTime executionDate = DateTime.Now;
                    int rowsAffected = 0;
                    string sqlQuery = String.Empty;
                    string datasource = String.Empty;
                    try
                    {
                        Name = (string)args[0];
                        datasetObj = args[1];
                        Description = (string)args[2];
                        ReadOnly = (bool)args[3];
                        IsParameter = (bool)args[4];
                        PublicToSubtasks = (bool)args[5];
                        IsShared = (bool)args[6];
                        Cached = (bool)args[7];
                        IsForInternalUse = (bool)args[8];
                        // The date arrives as text and is parsed strictly; a malformed date raises
                        // an internal exception inside this try, which the catch below replaces
                        // with a bad-type error, so callers see the same error they get for a
                        // wrong argument type.
                        executionDate = DateTimeStringFromWinWrap((string)args[9]);
                        rowsAffected = (int)args[10];
                        sqlQuery = (string)args[11];
                        datasource = (string)args[12];
                    }
                    catch
                    {
                        throw new VariableEngineBadTypeException();
                    }
                    // The runtime type must be exactly System.Data.DataSet; an instance of a class
                    // derived from DataSet fails this comparison and is rejected as a bad type.
                    if (datasetObj.GetType() == typeof(System.Data.DataSet))
                    {
                        // Dataset parameters extend the common flags with the internal-use flag
                        // and the query metadata (data source, SQL text, rows affected, execution
                        // date, cached), none of which the other Add paths accept.
                        DatasetVariableCatalogEntryParameters parameters = new DatasetVariableCatalogEntryParameters();
                        parameters.IsSharedVariable = IsShared;
                        parameters.Description = Description;
                        parameters.ReadOnly = ReadOnly;
                        parameters.IsParameter = IsParameter;
                        parameters.IsForInternalUse = IsForInternalUse;
                        parameters.PublicToSubtasks = PublicToSubtasks;
                        parameters.Datasource = datasource;
                        parameters.SQLQuery = sqlQuery;
                        parameters.RowsAffected = rowsAffected;
                        parameters.ExecutionDate = executionDate;
                        parameters.Cached = Cached;

                        HostVariableCatalog.AddDatasetVariable(Name, (System.Data.DataSet)datasetObj, parameters);
                    }
                    else throw new VariableEngineBadTypeException();
                }
                else
                    throw new VariableEngineBadParameterCountException();
            }
            else returnValue = PerformAMLFunction(MethodName, args);

            return returnValue;
        }

        /// <summary>
        /// Accepts only the exact layout MM/dd/yyyy HH:mm:ss, with two digits for month, day, hour,
        /// minute and second and a 24-hour clock, parsed with the invariant culture so the
        /// machine's locale has no effect. A null string or any other layout is wrapped in
        /// VariableEngineInternalException with the original error kept as the inner exception.
        /// </summary>
        private DateTime DateTimeStringFromWinWrap(string DateTimeString)
        {
            DateTime retval;
            try
            {
                retval = DateTime.ParseExact(DateTimeString, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new VariableEngineInternalException("Incorrect date format for WinWrap - must be MM/dd/yyyy HH:mm:ss", e);
            }
            return retval;
        }
        /// <summary>
        /// Succeeds only when VariableCatalog is requested, returning the host catalog itself so
        /// that code holding the dynamic wrapper can reach the underlying catalog; any other type,
        /// and any failure, ends as InvalidCastException, and provider is not read.
        /// </summary>
        public object ToType(Type conversionType, IFormatProvider provider)
        {
            try
            {
                if (conversionType == typeof(VariableCatalog))
                    return HostVariableCatalog;
                else
                    throw new InvalidCastException();
            }
            catch (Exception) { throw new InvalidCastException(); }
        }
    }   //CLASS-DEF AutoMateVariableDynamicObject (PUBLIC)

    /// <summary>
    /// Describes the properties of a variable held in a variable catalog.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class VariableProperties
    {
        /// <summary>
        /// Only members marked DataMember take part in data-contract serialization, so every field
        /// in this class is serialized while the computed IsInjectableToOtherScopes is not.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public String Name;
        [System.Runtime.Serialization.DataMember]
        public String Description;
        /// <summary>
        /// True for the six kinds listed and false for Nothing and any other VariableType value; it
        /// is recomputed on every read, so it follows any later change to VariableType.
        /// </summary>
        public bool IsInjectableToOtherScopes
        {
            get
            {
                return (VariableType == AutoMateVariableType.Variable 
                    || VariableType == AutoMateVariableType.Array 
                    || VariableType == AutoMateVariableType.AssemblyObject 
                    || VariableType == AutoMateVariableType.COMObject 
                    || VariableType == AutoMateVariableType.Dataset
                    || VariableType == AutoMateVariableType.Structure 
                    );
            }
        }
        /// <summary>
        /// These initial values apply to a newly constructed instance: automatic text type, no
        /// variable type, local scope, writable, not a parameter, visible to subtasks, and neither
        /// shared, internal nor a catalog reference.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public AutoMateVariableExplicitTextType TextType = AutoMateVariableExplicitTextType.Auto;
        [System.Runtime.Serialization.DataMember]
        public AutoMateVariableType VariableType = AutoMateVariableType.Nothing;
        [System.Runtime.Serialization.DataMember]
        public AutoMateVariableScopeType Scope = AutoMateVariableScopeType.Local;
        [System.Runtime.Serialization.DataMember]
        public bool ReadOnly = false;
        [System.Runtime.Serialization.DataMember]
        public bool IsParameter = false;
        [System.Runtime.Serialization.DataMember]
        public bool PublicToSubtasks = true;
        [System.Runtime.Serialization.DataMember]
        public bool IsReferenceToCatalog = false;
        [System.Runtime.Serialization.DataMember]
        public bool IsSharedVariable = false;
        [System.Runtime.Serialization.DataMember]
        public bool IsForInternalUse = false;
        [System.Runtime.Serialization.DataMember]
        public bool IsFunctionParameter = false;

        /// <summary>
        /// Leaves the field initial values in place. Data-contract deserialization runs neither
        /// constructors nor field initializers, so a member missing from the data comes back as its
        /// type default, for example PublicToSubtasks false rather than true.
        /// </summary>
        public VariableProperties()
        { }
        /// <summary>
        /// This copies the properties defined in this class from a Source object.
        /// </summary>
        public VariableProperties(VariableProperties Source)
        {
            // Copies all twelve serialized fields, so an object built from Source starts with the
            // same name, kind and flags as its source.
            Name = Source.Name;
            Description = Source.Description;
            TextType = Source.TextType;
            VariableType = Source.VariableType;
            ReadOnly = Source.ReadOnly;
            IsParameter = Source.IsParameter;
            IsFunctionParameter = Source.IsFunctionParameter;
            PublicToSubtasks = Source.PublicToSubtasks;
            IsReferenceToCatalog = Source.IsReferenceToCatalog;
            IsSharedVariable = Source.IsSharedVariable;
            IsForInternalUse = Source.IsForInternalUse;
            Scope = Source.Scope;
        }
    }   //CLASS-DEF VariableProperties (PUBLIC)

    public class VariablePropertiesOfType : VariableProperties
    {
        /// <summary>
        /// Starts false in the base constructor, and each subclass sets it true only after it has
        /// extracted its type-specific details, so a false value means those extra members were not
        /// filled in.
        /// </summary>
        public bool AreValid { get; protected set; }
        protected VariablePropertiesOfType(VariableProperties Source) : base(Source)
        {
            AreValid = false;
        }
        /// <summary>
        /// Returns an empty string here; among the classes in this file only the Variable subclass
        /// overrides it.
        /// </summary>
        public virtual string ValueAsString() { return string.Empty; }
    }   //CLASS-DEF VariablePropertiesOfType (PUBLIC)

    public class VariablePropertiesOfTypeVariable : VariablePropertiesOfType
    {
        public object Value { get; private set; } 
        /// <summary>
        /// Value keeps the base object only when it is a value type or a string; arrays, catalogs
        /// and other reference objects leave it null. AreValid is set true in every case, including
        /// a null base object.
        /// </summary>
        public VariablePropertiesOfTypeVariable(VariableCatalogEntryParameters Source) : base(Source)
        {
            Value = null;
            if (Source.BaseObject != null)
            {
                Type baseObjectType = Source.BaseObject.GetType();
                if (baseObjectType.IsValueType || baseObjectType.FullName == typeof(string).FullName)
                    Value = Source.BaseObject; //convert back native types and just text to their native types; add cases for other non-object types and double/single/char types that could be translated better.
            }
            AreValid = true;
        }
        public override string ValueAsString()
        {
            // A null Value becomes an empty string, so a variable whose base object is a reference
            // type reports "" rather than throwing.
            return Value == null ? string.Empty : Value.ToString();
        }
    }   //CLASS-DEF VariablePropertiesOfTypeVariable (PUBLIC)

    public class VariablePropertiesOfTypeArray : VariablePropertiesOfType
    {
        public int[] Dims { get; private set; }
        public bool IsStructures { get; private set; }
        public bool IsObjects { get;  private set; }
        public bool IsStrings { get; private set; }
        public bool IsDoubles { get; private set; }
        /// <summary>
        /// Dims receives one length per dimension, so a 3-by-4 array gives [3, 4]. The element kind
        /// is read from the runtime type's simple name, for example "String[]" or "String[,]". An
        /// element type outside the four prefixes leaves every flag false while AreValid is still
        /// true, and a base object that is not an array leaves Dims null and AreValid false.
        /// </summary>
        public VariablePropertiesOfTypeArray(VariableCatalogEntryParameters Source) : base(Source)
        {
            IsStructures = false;
            IsObjects = false;
            IsStrings = false;
            IsDoubles = false;
            if (Source.BaseObject != null && Source.BaseObject.GetType().IsArray)
            {
                Array theArray = (Array)Source.BaseObject;
                Dims = new int[theArray.Rank];
                for (int i = 0; i < theArray.Rank; i++)
                {
                    Dims[i] = theArray.GetLength(i);
                }

                string arrayTypeName = theArray.GetType().Name;
                if (arrayTypeName.StartsWith("VariableCatalog["))
                {
                    IsStructures = true; 
                }
                else if (arrayTypeName.StartsWith("String["))
                {
                    IsStrings = true;
                }
                else if (arrayTypeName.StartsWith("Object["))
                {
                    IsObjects = true; 
                }
                else if (arrayTypeName.StartsWith("Double["))
                {
                    IsDoubles = true; 
                }
                AreValid = true;
            }
        }
    }   //CLASS-DEF VariablePropertiesOfTypeArray (PUBLIC)

    public class VariablePropertiesOfTypeDataset : VariablePropertiesOfType
    {  
        public Int32 CurrentRow { get; private set; }
        public Boolean Cached { get; private set; }
        public Int32 TotalRows { get; private set; }
        public Int32 TotalColumns { get; private set; }
        public DateTime ExecutionDate{ get; private set; }
        public Int32 RowsAffected { get; private set; }
        public String SQLQuery { get; private set; }
        public String Datasource { get; private set; }
        public List<String> ColumnNames { get; private set; }
        /// <summary>
        /// Details are read only for dataset variables. For any other type, for a base object that
        /// is not a DatasetVariableCatalog (the cast throws into the empty catch), or for a null
        /// base object, the members keep their defaults and AreValid stays false; ColumnNames takes
        /// the list the catalog returns.
        /// </summary>
        public VariablePropertiesOfTypeDataset(VariableCatalogEntryParameters Source) : base(Source)
        {
            if (Source.VariableType == AutoMateVariableType.Dataset)
            {
                try
                {
                    DatasetVariableCatalog theCatalog = (DatasetVariableCatalog)Source.BaseObject;
                    if (theCatalog != null)
                    {
                        CurrentRow = theCatalog.CurrentRow;
                        Cached = theCatalog.Cached;
                        TotalRows = theCatalog.TotalRows;
                        TotalColumns = theCatalog.TotalColumns;
                        ExecutionDate = theCatalog.ExecutionDate;
                        RowsAffected = theCatalog.RowsAffected;
                        SQLQuery = theCatalog.SQLQuery;
                        Datasource = theCatalog.Datasource;
                        ColumnNames = theCatalog.ColumnNames;
                        AreValid = true;
                    }
                }
                catch
                {
                    //handled when validity is not set to true
                }
            }
        }
    }   //CLASS-DEF VariablePropertiesOfTypeDataset (PUBLIC)

    /// <summary>
    /// Lists the field names of a structure variable.
    /// </summary>
    public class VariablePropertiesOfTypeStructure : VariablePropertiesOfType
    {
        public List<String> FieldNames { get; private set; }
        /// <summary>
        /// FieldNames is always a list, empty when the entry is not a structure or the cast fails,
        /// so it can be enumerated without a null check, and AreValid tells an empty valid
        /// structure apart from a failed one. Names are added in the order that
        /// CatalogEntriesOfAllVariables returns the entries.
        /// </summary>
        public VariablePropertiesOfTypeStructure(VariableCatalogEntryParameters Source) : base(Source)
        {
            FieldNames = new List<String>();
            if (Source.VariableType == AutoMateVariableType.Structure)
            {
                try
                {
                    VariableCatalog theCatalog = (VariableCatalog)Source.BaseObject;
                    if (theCatalog != null)
                    {
                        var theEntries = theCatalog.CatalogEntriesOfAllVariables();
                        foreach (var theEntry in theEntries)
                        {
                            FieldNames.Add(theEntry.Properties.Name);
                        }
                        AreValid = true;
                    }
                }
                catch
                {
                    //handled when validity is not set to true
                }
            }
        }

    }   //CLASS-DEF VariablePropertiesOfTypeStructure (PUBLIC)

}   //NMSPC-DEF CLASS-DEFS VariablePropertiesOfType??? et al
