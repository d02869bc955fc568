/*
 * Provides the shared machinery for an abstract expression and variable engine backend. Derived
 * adapters supply expression evaluation, scripting and variable creation; this base resolves
 * dotted, indexed variable paths through a VariableStore's nested catalogs, expands %...% text,
 * converts results to strings, builds property descriptors and serializes whole scopes. The
 * constructor points a dynamic root object at the store's root catalog and seeds reserved
 * expression variables and per-scope reference entries. Resetting the store and invoking or
 * revoking a local scope re-point that same object, so they must run whenever the active catalog
 * changes. Path reads and writes start from the catalog found by GetVariableCatalog or the given
 * scope, then descend section by section, with ExtractIndexes turning "(1,2)" suffixes into
 * integer arrays.
 */
using AutoMate.ExtendedFunctions;
using AutoMate.Utilities.v11;
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMate.Interpreter.API;
using AutoMate.VariableEngine.RuntimeObjects;
using System.IO;

namespace AutoMate.VariableEngine
{
    /// <summary>
    /// Derived classes implement the abstract evaluation and creation members, while everything
    /// below works only through HostVariableStore and the catalogs it hands out per scope.
    /// </summary>
    public abstract class VariableStoreAdapter
    {
        #region Privates
        /// <summary>
        /// Created inside the constructor's try block, so a failure here is wrapped in
        /// VariableEngineInternalException.
        /// </summary>
        protected AutoMateDebugSettings DebuggingSettings;
        protected const UInt32 BaseMethodMaxIndex = 10;

        // Define Internal Properties Names as Constants
        protected const string LHSName = "Expr__LHS";
        /// <summary>
        /// Together with LHSName, this and RHS2Name are registered on the root dynamic object by
        /// ApplyCatalogToLocalScope each time a catalog becomes the local scope. SetLHS, SetRHS and
        /// SetRHS2 then write them by name into LocalScopeCatalog.
        /// </summary>
        protected const string RHSName = "Expr__RHS";
        protected const string RHS2Name = "Expr__RHS2";
        /// <summary>
        /// Unlike the three names above, this one is never registered as a reserved variable here;
        /// it is written by SetFuncRslt and read by GetFunctionResultVariableObj, both against the
        /// Task scope catalog.
        /// </summary>
        protected const string FuncRsltName = "Expr__FuncRslt";

        /// <summary>
        /// Built once in the constructor from the operations, metrics and runtime-property
        /// interfaces; its creation sits outside the try block, so its exceptions reach the caller
        /// unwrapped.
        /// </summary>
        protected ExtendedFunctions.ExtendedFunctions ExtendedFunctionsIntf;
        /// <summary>
        /// Being readonly, this object is never replaced; ResetHostVariableStore,
        /// ApplyCatalogToLocalScope and RevokeNewLocalVariableScope instead re-target it with
        /// SetHostVariableCatalog.
        /// </summary>
        protected readonly AutoMateVariableDynamicObject RootVariableDynamicObj;
        /// <summary>
        /// Read by GetLastErrorInfo through a null-conditional access, so it may be null without
        /// breaking that lookup.
        /// </summary>
        public StepErrorData theStepErrorData;
        #endregion Privates

        /// <summary>
        /// The VariableStore using this VariableStoreAdapter
        /// </summary>
        protected VariableStore HostVariableStore;
        public string EventLogSourceName = "Automate Variable Engine";

        /// <summary>
        /// Will store an exception that was thrown while an expression
        /// was being evaluated, so it can be re-thrown on demand at the
        /// right time
        /// </summary>
        public Exception LastStoredException;

        #region Abstract members
        /// <summary>
        /// No member of this base class calls Initialize or Shutdown; they bracket the adapter's
        /// lifetime only as far as derived classes and callers use them.
        /// </summary>
        public abstract void Initialize(bool isCultureAware, int lcid);
        public abstract void Shutdown();
        public abstract void CreateArray(string Name, int[] ArrayBounds, VariableCatalogEntryParameters Parameters);
        public abstract void CreateArray(string Name, Array ExistingArray, VariableCatalogEntryParameters Parameters);
        public abstract void CreateVariable(string Name, object InitialValue, VariableCatalogEntryParameters Parameters);
        public abstract void CreateDataset(string Name, System.Data.DataSet theDataset, DatasetVariableCatalogEntryParameters Parameters, bool MakeLocalCopy = true);
        /// <summary>
        /// The two-argument CreateStructure overload further down forwards here with null field
        /// names and null bounds, so implementations must accept both.
        /// </summary>
        public abstract void CreateStructure(string Name, string[] FieldNames, int[] ArrayBounds, VariableCatalogEntryParameters Parameters, bool ReplaceIfExisting = false);
        public abstract void CreateCOMObjectVariable(string Name, object InitialValue, VariableCatalogEntryParameters Parameters);
        public abstract void CreateAssemblyReferenceVariable(string Name, object InitialValue, VariableCatalogEntryParameters Parameters);
        public abstract void CreateSessionVariable(string Name, object InitialValue, VariableCatalogEntryParameters Parameters);
        public abstract bool VariableExists(string VariableName, AutoMateVariableScopeType Scope = AutoMateVariableScopeType.Undefined);
        public abstract bool CheckExpressionSyntax(string Expression, out string ExtendedErrorText);
        /// <summary>
        /// EvaluateUpdateExpression reaches this after HTML-decoding its input; direct callers get
        /// no decoding.
        /// </summary>
        public abstract void ExecuteExpression(string Expression);
        /// <summary>
        /// EvaluateComplexExpression calls this once for each %...% segment and splices the
        /// returned string into its output.
        /// </summary>
        public abstract string EvaluateExpressionStringResult(string Expression);
        /// <summary>
        /// SetFunctionResultUsingVariable uses this to turn a variable name or expression into the
        /// object stored as the function result.
        /// </summary>
        public abstract object EvaluateExpressionObjectResult(string Expression);
        public abstract string EvaluateExpression(string Expression);
        /// <summary>
        /// The two public wrappers further down HTML-decode the expression and pass CleanResult as
        /// true or false; ErrorText and ErrorNumber are by ref so the implementation can report
        /// failures through them.
        /// </summary>
        protected abstract string EvaluateExpressionForEvaluateObject(string Expression, ref string ErrorText, ref int ErrorNumber, bool CleanResult);
        public abstract void IncludeExternalScript(string ScriptFile);
        public abstract void RegisterVBAReference(string ReferenceString);
        public abstract void RegisterScriptMethod(string Script);
        public abstract void ExecuteScript(string Script);
        #endregion Abstract members

        /// <summary>
        /// ExecuteAMLFunction forwards to this callback; while it is unset, that call does nothing.
        /// </summary>
        public IVariableStoreAdapterDebugCallback VariableStoreAdapterDebugCallback { get; set; }

        /// <summary>
        /// Order matters here: HostVariableStore must be assigned before ApplyCatalogToLocalScope
        /// runs, because its scope-reference step calls HostVariableStore.VariableCatalogByScope,
        /// and the root dynamic object must exist before reserved variables are added to it.
        /// </summary>
        public VariableStoreAdapter(VariableStore hostVariableStore, IAutoMateOperations theAutoMateOperations, IRunningTaskMetrics theRunningTaskMetrics, IAutoMateRuntimeProperties theRuntimeProperties,
            StepErrorData theStepErrorData)
        {
            // Constructed before the try block, so an exception from ExtendedFunctions is not
            // wrapped in VariableEngineInternalException.
            ExtendedFunctionsIntf = new ExtendedFunctions.ExtendedFunctions(theAutoMateOperations, theRunningTaskMetrics, theRuntimeProperties);

            // Assigned before the try block; ApplyScopeReferencesToCatalog, called from inside it,
            // depends on this field.
            this.HostVariableStore = hostVariableStore;
            this.theStepErrorData = theStepErrorData;

            try
            {
                DebuggingSettings = new AutoMateDebugSettings();
                //Create Automate Variable
                RootVariableDynamicObj = new AutoMateVariableDynamicObject(this, hostVariableStore.RootVariableCatalog);

                ApplyCatalogToLocalScope(hostVariableStore.RootVariableCatalog);
            }
            catch (Exception e)
            {
                // Any failure while building the debug settings, the dynamic object or the initial
                // scope references surfaces as one exception type, with the original kept as the
                // inner exception.
                throw new VariableEngineInternalException("VariableStoreAdapter creation/initialization failed", e);
            }
        }
        
        /// <summary>
        /// Resets the VariableStore associated with this VariableStoreAdapter to a new instance.
        /// </summary>
        public void ResetHostVariableStore()
        {
            // The old store, if any, is shut down first; the replacement is a fresh VariableStore
            // built with no arguments, so every existing variable in every scope is dropped.
            HostVariableStore?.Shutdown();
            HostVariableStore = new VariableStore();

            //Update the RootVariableDynamicObj so references to the new catalogs are correct. 
            RootVariableDynamicObj.SetHostVariableCatalog(HostVariableStore.RootVariableCatalog);

            //Reset the local scope catalog and reserved variable references
            ApplyCatalogToLocalScope(HostVariableStore.RootVariableCatalog);
        }

        /// <summary>
        /// Called after creating a new HostVariableCatalog,
        /// sets some default objects needed for expressions to work.
        /// </summary>
        /// <param name="newCatalog"></param>
        private void ApplyCatalogToLocalScope(VariableCatalog newCatalog)
        {
            // Re-targeting happens before the reserved variables are added, so those additions are
            // made while the root object points at newCatalog.
            RootVariableDynamicObj.SetHostVariableCatalog(newCatalog);
            
            //Add in reserved variables
            RootVariableDynamicObj.AddReservedVariable(LHSName, null);
            // Each reserved variable starts as null and only gets a value once SetLHS, SetRHS or
            // SetRHS2 writes into the local scope catalog.
            RootVariableDynamicObj.AddReservedVariable(RHSName, null);
            RootVariableDynamicObj.AddReservedVariable(RHS2Name, null);

            // This runs for every catalog applied as the local scope, so each new local scope gets
            // its own set of scope reference entries.
            ApplyScopeReferencesToCatalog(newCatalog);
        }

        /// <summary>
        /// Adds all the scoped variable references to VariableCatalog catalogToAddReferencesTo
        /// </summary>
        /// <param name="catalogToAddReferencesTo"></param>
        private void ApplyScopeReferencesToCatalog(VariableCatalog catalogToAddReferencesTo)
        {
            //Get a struct reference to all the scope variables, so AutoMate.GlobalScope.myVar = 1 will work. 
            foreach (AutoMateVariableScopeType s in Enum.GetValues(typeof(AutoMateVariableScopeType)))
            {
                // Undefined is used elsewhere in this class as the "no scope given, search for it"
                // value, so it gets no reference entry; every other enum value gets one structure
                // entry whose base object is that scope's catalog.
                if (s != AutoMateVariableScopeType.Undefined)
                {
                    VariableCatalogEntryParameters parameters = new VariableCatalogEntryParameters();
                    parameters.VariableType = AutoMateVariableType.Structure;
                    // Marking the entry as a catalog reference stops RecurseVariableProperties
                    // from descending into it and stops InjectCatalogEntryIntoScope from copying
                    // it into another scope.
                    parameters.IsReferenceToCatalog = true;
                    // Internal entries are left out of GetVariablePropertiesInScope unless
                    // includeInternal is true, and are also refused by
                    // InjectCatalogEntryIntoScope.
                    parameters.IsForInternalUse = true;
                    catalogToAddReferencesTo.AddVariableOfType(VariableEngine.AutoMateScopeTypeAsString(s, true), HostVariableStore.VariableCatalogByScope(s), parameters, AutoMateVariableType.Structure, true);
                }
            }
        }



        #region Reserved Variable Setters
        protected void SetLHS(object value)
        {
            // The value is stored with null indexes, as a scalar, in whichever catalog is
            // currently LocalScopeCatalog, so it follows the active local scope.
            HostVariableStore.LocalScopeCatalog.SetVariableValueObject(LHSName, null, value);
        }

        protected void SetRHS(object value)
        {
            HostVariableStore.LocalScopeCatalog.SetVariableValueObject(RHSName, null, value);
        }

        protected void SetRHS2(object value)
        {
            HostVariableStore.LocalScopeCatalog.SetVariableValueObject(RHS2Name, null, value);
        }

        protected void SetFuncRslt(object value)
        {
            // Stored in the Task scope rather than the local one, so GetFunctionResultVariableObj
            // can read it no matter which local scope is active when it is called.
            HostVariableStore.VariableCatalogByScope(AutoMateVariableScopeType.Task).SetVariableValueObject(FuncRsltName, null, value);
        }
        #endregion Reserved Variable Setters


        #region Methods/Functions

        /// <summary>
        /// HTML decodes the given expression and executes it.
        /// </summary>
        /// <param name="expression"></param>
        public void EvaluateUpdateExpression(string expression)
        {
            // Only want to HTML decode when its an actual setting of a value. So doing it here only for EvaluateUpdateExpression calls. Catastrophic results otherwise.
            expression = System.Net.WebUtility.HtmlDecode(expression);
            // Example: the text "a = b &amp; c" reaches ExecuteExpression as "a = b & c".
            ExecuteExpression(expression);
        }


        /// <summary>
        /// Decodes, then delegates with CleanResult true; the Unclean variant below differs only by
        /// passing false.
        /// </summary>
        public string EvaluateExpressionForEvaluateObject(string Expression, ref string ErrorText, ref int ErrorNumber)
        {
            Expression = System.Net.WebUtility.HtmlDecode(Expression);
            return EvaluateExpressionForEvaluateObject(Expression, ref ErrorText, ref ErrorNumber, true);
        }
        
        public string EvaluateExpressionForEvaluateObjectUnclean(string Expression, ref string ErrorText, ref int ErrorNumber)
        {
            Expression = System.Net.WebUtility.HtmlDecode(Expression);
            return EvaluateExpressionForEvaluateObject(Expression, ref ErrorText, ref ErrorNumber, false);
        }

        /// <summary>
        /// This function returns the given text with each %expression% replaced by its result (f.e. "%5 + 5%" returns 10); "%%" yields a literal '%'
        /// </summary>
        /// <param name="astrStringToTranslate"></param>
        /// <param name="bRestoreString"></param>
        /// <param name="KeepEscapeCodes"></param>
        /// <returns></returns>
        public string EvaluateComplexExpression(string astrStringToTranslate, bool bRestoreString, bool KeepEscapeCodes)
        {
            // bFlag means "currently inside a %...% segment". Trace for "A%1+1%B%%C", assuming the
            // evaluator returns "2": "A" is copied, the first % opens, "1+1" is collected, the
            // next % closes and appends "2", "B" is copied, "%%" adds a literal %, and "C" is
            // copied, giving "A2B%C". An unclosed segment such as "x%abc" is dropped at the end,
            // giving "x".
            var debugOut = new System.Text.StringBuilder();
            string strExpression = string.Empty, strValue = string.Empty, strTemp = string.Empty, strReturnValue = string.Empty, strExpPart = string.Empty;
            char achTemp;
            int iLen;
            bool bFlag = false;

            debugOut.AppendFormat("expression: {0}\n", astrStringToTranslate);

            // A null or empty input skips the loop and returns string.Empty.
            if (!String.IsNullOrEmpty(astrStringToTranslate))
            {
                iLen = astrStringToTranslate.Length;
                for (int i = 0; i < iLen; i++)
                {
                    achTemp = astrStringToTranslate[i];
                    switch (achTemp)
                    {
                        case '%':
                            // Guards the look-ahead at i + 1; a % in the final position takes the
                            // else branch, which opens or closes a segment just like a single %
                            // elsewhere, so "ab%5%" evaluates "5".
                            if (iLen > (i + 1))
                            {
                                // A doubled %% becomes a literal % in whichever buffer is active,
                                // so inside a segment it becomes part of the expression text
                                // passed to the evaluator.
                                if ('%' == astrStringToTranslate[i + 1])
                                {
                                    if (bFlag)
                                        strExpPart += '%';
                                    else
                                        strReturnValue += '%';
                                    // Skips the second % of the pair so it is not read again as an
                                    // opening or closing marker.
                                    i++;
                                }
                                else
                                {
                                    if (bFlag)
                                    {
                                        bFlag = false;
                                        // Each segment is evaluated as soon as its closing % is
                                        // seen, so evaluations run left to right in text order,
                                        // and any side effects happen in that order.
                                        strTemp = EvaluateExpressionStringResult(strExpPart);
                                        strReturnValue += strTemp;

                                        strExpPart = string.Empty;
                                    } //if  bFlag
                                    else
                                    {
                                        bFlag = true;
                                        // Clearing the buffer on open discards nothing meaningful,
                                        // since it was already cleared after the previous close,
                                        // but it guarantees the segment starts empty.
                                        strExpPart = string.Empty;
                                    }// else bFlag
                                }// else
                            } //if iLen>(i+1)
                            else
                            {
                                if (bFlag)
                                {
                                    bFlag = false;
                                    strTemp = EvaluateExpressionStringResult(strExpPart);
                                    strReturnValue += strTemp;
                                    strExpPart = string.Empty;
                                } //if  bFlag
                                else
                                {
                                    bFlag = true;
                                    strExpPart = string.Empty;
                                } //else   bFlag
                            }// else for array
                            break;
                        default:
                            if (bFlag)
                            {
                                // Characters between markers go to the expression buffer instead
                                // of the output.
                                strExpPart += achTemp.ToString();
                            }
                            else
                            {
                                strReturnValue += achTemp.ToString();
                            }
                            break;
                    } //switch
                } //for
            } //if
            debugOut.AppendFormat("result: {0}\n", strReturnValue);
            return strReturnValue;
        } //EvaluateComplexExpression

        /// <summary>
        /// The caller's parameters object is changed: its Name is overwritten with name. The target
        /// scope comes from parameters.Scope.
        /// </summary>
        public void AddVariable(string name, object initialValue, VariableCatalogEntryParameters parameters)
        {
            parameters.Name = name;

            // Array values are refused with a plain Exception, so arrays are only created through
            // the abstract CreateArray overloads.
            if (initialValue != null && initialValue.GetType().IsArray)
                throw new Exception("Use CreateArray(string Name, Int32[] ArrayBounds, VariableCatalogEntryParameters Parameters) instead");

            HostVariableStore.VariableCatalogByScope(parameters.Scope).AddVariableOfType(name, initialValue, parameters, AutoMateVariableType.Variable, true);
        }

        /// <summary>
        /// Remove the variable specified by the variable name with the given scope and all elements it contains.
        /// </summary>
        /// <param name="variableName"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        public bool RemoveVariable(string variableName, AutoMateVariableScopeType scope)
        {
            return HostVariableStore.VariableCatalogByScope(scope).RemoveVariable(variableName);
        }
        
        /// <summary>
        /// Builds the scope-qualified prefix of a dotted path and returns the last section
        /// separately. Example: for "Rec.Inner.Val", the result is the scope string followed by
        /// ".Rec.Inner." and variableName is "Val". A name without dots gives just the scope string
        /// plus "." Index suffixes are kept as they are.
        /// </summary>
        protected string GetVariablePath(string expression, AutoMateVariableScopeType variableScope, out string variableName)
        {
            string pathToVariable = VariableEngine.AutoMateScopeTypeAsString(variableScope, true) + ".";
            string[] sections = expression.Split(new char[] { '.' });

            for (int i = 0; i < sections.Length-1;i++)
            {
                pathToVariable += sections[i] + ".";
            }

            variableName = sections[sections.Length - 1];
            return pathToVariable;
        }

        /// <summary>
        /// Looks for variable with specified name in current local scope, Task scope, all scoped catalogs,
        /// return which catalog the variable is contained in.
        /// Returns null if it doesn't exist in any scoped catalog.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        protected VariableCatalog GetVariableCatalog(string name)
        {
            // The first match wins in this order: root catalog, then local scope, then each
            // catalog reached by following ScopingCatalog links from the root. A root-level name
            // therefore hides a local variable of the same name.
            if (HostVariableStore.RootVariableCatalog.VariableExists(name))
            {
                //Root scope variable. 
                return HostVariableStore.RootVariableCatalog;
            }
            else if (HostVariableStore.LocalScopeCatalog.VariableExists(name))
            {
                //It's in the local scope
                return HostVariableStore.LocalScopeCatalog;
            }
            else
            {   //Check all other scopes.
                VariableCatalog scope = HostVariableStore.RootVariableCatalog;
                // The walk ends when a catalog has no ScopingCatalog; if no catalog on the chain
                // holds the name, null is returned.
                while (scope.ScopingCatalog != null)
                {
                    scope = scope.ScopingCatalog;
                    if (scope.VariableExists(name))
                        return scope;
                }
            }

            return null;
        }

        /// <summary>
        /// Get the current value of a variable as an Object.
        /// </summary>
        /// <param name="variablePath">The name of the variable to retrieve the value for. Should be in the format VarNameA(indexA, indexB).VarNameB.VarNameC(IndexC)</param>
        /// <param name="scope">The scope to search for the variable in.</param>
        /// <returns></returns>
        public object GetVariableValueObject(string variablePath, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            //Break the "path" in to sections - each level of variable heirarchy is seperated by '.'
            string[] sections = variablePath.Split(new char[] { '.' });

            // The pattern removes everything from the first "(" to the end, so "Arr(1,2)" becomes
            // "Arr". The path is split on '.' before this, so "Rec(0).X" first yields "Rec(0)" and
            // then "Rec".
            string curVariableName = System.Text.RegularExpressions.Regex.Replace(sections[0], @"\(+.*", string.Empty);
            //If the scope isn't specified, get the variable catalog the variable is contained in. Otherwise, just use the passed catalog.
            VariableCatalog currentHostCatalog = (scope == AutoMateVariableScopeType.Undefined) ? GetVariableCatalog(curVariableName) : HostVariableStore.VariableCatalogByScope(scope);

            // A null catalog means the name was found nowhere, or the given scope produced no
            // catalog; the exception carries the whole path, not just the first section.
            if (currentHostCatalog == null)
                throw new VariableEngineVarDoesNotExistException(variablePath, false);

            int[] indexes;
            


            //Only will exist if there was heirarchy. Otherwise the variable is in current scope.
            if (sections.Length > 1)
            {

                //Diving our heirarchial variable path, find the catalog the variable is contained in.
                for (int i = 0; i < sections.Length - 1; i++)
                {
                    curVariableName = System.Text.RegularExpressions.Regex.Replace(sections[i], @"\(+.*", string.Empty);
                    // Every intermediate section must name an entry in the current catalog,
                    // otherwise the lookup fails with the full path in the exception.
                    VariableCatalogEntry curVarEntry = currentHostCatalog.GetVariableEntry(curVariableName);
                    if(curVarEntry == null)
                        throw new VariableEngineVarDoesNotExistException(variablePath, false);
                    //Handle structures, datasets, the root catalog, and arrays of catalogs.
                    if (!curVarEntry.Properties.BaseObjectTypeName.Contains("["))
                    {
                        currentHostCatalog = (VariableCatalog)curVarEntry.Properties.BaseObject;
                        DatasetVariableCatalog curDataset = currentHostCatalog as DatasetVariableCatalog;
                        //Process indices on datasets
                        if (curDataset != null)
                        {
                            // Reading through a dataset section moves its current row as a side
                            // effect. Example: "DS(3).Col" calls SetCurrentRow(3) and then reads
                            // Col from the dataset catalog. No index, or more than one index,
                            // leaves the row unchanged.
                            int[] curIndexes = this.ExtractIndexes(sections[i]);
                            if (curIndexes != null && curIndexes.Length == 1)
                                curDataset.SetCurrentRow(curIndexes[0]);
                        }
                    }
                    else
                    {
                        // Arrays of catalogs must be indexed, so "Items.Name" throws while
                        // "Items(2).Name" reads element [2]; the number of indexes must match the
                        // array's rank, or Array.GetValue throws.
                        int[] curIndexes = this.ExtractIndexes(sections[i]);
                        if (curIndexes == null)
                            throw new VariableEngineIndexOutOfRangeException(variablePath);

                        Array curArray = (Array)curVarEntry.Properties.BaseObject;
                        currentHostCatalog = (VariableCatalog)curArray.GetValue(curIndexes);
                    }
                }
            }

            // Null when the final section has no "(...)" suffix, which makes the last lookup a
            // scalar read.
            indexes = this.ExtractIndexes(sections[sections.Length-1]);
            curVariableName = System.Text.RegularExpressions.Regex.Replace(sections[sections.Length - 1], @"\(+.*", string.Empty);

            //Legacy support for [1] style array access.
            if (curVariableName.StartsWith("[") && curVariableName.EndsWith("]"))
                curVariableName = curVariableName.TrimStart(new[] { '[' }).TrimEnd(new[] { ']' });

            // The name here has had any "(...)" removed, and a legacy "[1]" form has been reduced
            // to "1", before the catalog read.
            return currentHostCatalog.GetVariableValueObject(curVariableName, indexes);
        }

        /// <summary>
        /// Two gates apply in turn. The entry must be injectable or a function reference, and then
        /// it must be public to subtasks and not internal, a function parameter or a catalog
        /// reference. Only then is it injected, with replace passed through unchanged.
        /// </summary>
        public void InjectCatalogEntryIntoScope(VariableCatalogEntry entry, AutoMateVariableScopeType scope, bool replace)
        {
            //Check the visibility settings
            if (entry.Properties.IsInjectableToOtherScopes || entry.Properties.VariableType == AutoMateVariableType.FunctionReference)
            {
                if (entry.Properties.PublicToSubtasks && !entry.Properties.IsForInternalUse && !entry.Properties.IsFunctionParameter && !entry.Properties.IsReferenceToCatalog)
                {
                    HostVariableStore.VariableCatalogByScope(scope).InjectToTheList(entry, replace);
                }
            }
            
        }

        /// <summary>
        /// Keys are dotted paths such as "Rec" and "Rec.Field", kept in key order. SortedList.Add
        /// throws ArgumentException if the same path is produced twice.
        /// </summary>
        public SortedList<string, VariablePropertiesOfType> RecurseVariablePropertiesInScope(AutoMateVariableScopeType scope)
        {
            SortedList<string, VariablePropertiesOfType> results = new SortedList<string, VariablePropertiesOfType>();
            RecurseVariableProperties(HostVariableStore.VariableCatalogByScope(scope), String.Empty, results);
            return results;
        }

        private void RecurseVariableProperties(VariableCatalog currentCatalog, string currentString, SortedList<string, VariablePropertiesOfType> variableList)
        {
            foreach(var item in currentCatalog.CatalogEntriesOfAllVariables())
            {
                string curString = currentString + item.Properties.Name;
                // CreateVariablePropertiesOfType returns null for types it does not map, such as
                // Typeless or Session, and those nulls are stored as values under their path.
                variableList.Add(curString, CreateVariablePropertiesOfType(item));
                // Recursion only follows structures whose base object is itself a VariableCatalog.
                // Arrays of catalogs fail the type test and scope reference entries are excluded,
                // so neither is walked.
                if(item.Properties.VariableType == AutoMateVariableType.Structure && item.Properties.BaseObject is VariableCatalog && !item.Properties.IsReferenceToCatalog)
                    RecurseVariableProperties((VariableCatalog)item.Properties.BaseObject, curString + ".", variableList);
            }
        }

        public List<VariableCatalogEntry> GetVariablesInScope(AutoMateVariableScopeType scope)
        {
            // Returns the list produced by the scope catalog as is, with no filtering of internal
            // entries.
            return HostVariableStore.VariableCatalogByScope(scope).CatalogEntriesOfAllVariables();
        }

        public List<VariablePropertiesOfType> GetVariablePropertiesInScope(AutoMateVariableScopeType scope, bool includeInternal)
        {
            //Create the variable properties for the catalog structure
            List<VariablePropertiesOfType> variableProperties = new List<VariablePropertiesOfType>();

            List<VariableCatalogEntry> catalogEntries = HostVariableStore.VariableCatalogByScope(scope).CatalogEntriesOfAllVariables();

            foreach (var entry in catalogEntries)
            {
                // Internal entries are skipped unless includeInternal is set, and entries whose
                // type has no descriptor (a null result) are dropped, unlike
                // RecurseVariableProperties, which keeps them.
                if (!entry.Properties.IsForInternalUse || includeInternal)
                {
                    var variableProperty = CreateVariablePropertiesOfType(entry);
                    if (variableProperty != null)
                        variableProperties.Add(variableProperty);
                }
            }

            return variableProperties;
        }

        /// <summary>
        /// Gets the variable properties of the catalog entry at the given variable path.
        /// </summary>
        /// <param name="variablePath"></param>
        /// <param name="scope"></param>
        /// <param name="includeInternal"></param>
        /// <returns></returns>
        public VariablePropertiesOfType GetVariablePropertiesOfType(string variablePath, AutoMateVariableScopeType scope, bool includeInternal)
        {
            //Traverse through each subobject using the indices provided until we get the final catalog.
            //Break the "path" in to sections - each level of variable heirarchy is seperated by '.'
            string[] sections = variablePath.Split(new char[] { '.' });


            // Same first-section resolution as GetVariableValueObject, but a missing section
            // further down makes this method return null instead of throwing.
            string curVariableName = System.Text.RegularExpressions.Regex.Replace(sections[0], @"\(+.*", string.Empty);
            //If the catalog isn't specified, get the variable catalog the variable is contained in. Otherwise, just use the passed catalog.
            VariableCatalog currentCatalog = (scope == AutoMateVariableScopeType.Undefined) ? GetVariableCatalog(curVariableName) : HostVariableStore.VariableCatalogByScope(scope);

            if (currentCatalog == null)
                throw new VariableEngineVarDoesNotExistException(variablePath, false);

            VariableCatalogEntry catEntry = null;
            // Unlike the value getter, this walks every section including the last, and any index
            // suffixes in the path do not affect which entry is chosen.
            for (int i = 0; i < sections.Length; i++)
            {
                string curSectionName = System.Text.RegularExpressions.Regex.Replace(sections[i], @"\(+.*", string.Empty);
                //Get the entry
                catEntry = currentCatalog.GetVariableEntry(curSectionName);

                // Leaves catEntry null, so the method returns null for a path that breaks partway.
                if (catEntry == null)
                {
                    //Can't find one of the sections
                    break;
                }

                //Descend into structures to continue. 
                if (catEntry.Properties.VariableType == AutoMateVariableType.Structure)
                {
                    if (!catEntry.Properties.BaseObjectTypeName.Contains("["))
                        currentCatalog = (VariableCatalog)catEntry.Properties.BaseObject;
                    else
                    {
                        // For an array of structures, the element at index 0 in every dimension
                        // stands in for the layout. For a rank-2 array, idxs is {0, 0}.
                        Array curArray = (Array)catEntry.Properties.BaseObject;
                        int[] idxs = new int[curArray.Rank];
                        for (int j = 0; j < idxs.Length; j++) idxs[j] = 0;
                        currentCatalog = (VariableCatalog)curArray.GetValue(idxs);
                    }
                }
            }
            return catEntry != null ? CreateVariablePropertiesOfType(catEntry) : null;
        }

        /// <summary>
        /// Maps an entry to its descriptor. A structure whose base type name contains '[' is
        /// described as an array. Variable, COMObject and AssemblyObject share the plain variable
        /// descriptor, Array, Dataset and Structure get their own, and every other type yields
        /// null.
        /// </summary>
        private VariablePropertiesOfType CreateVariablePropertiesOfType(VariableCatalogEntry entry)
        {
            VariablePropertiesOfType varsProps = null;

            //Array catalogs are stored as an array entity.
            if (entry.Properties.BaseObjectTypeName.Contains('[') && entry.Properties.VariableType == AutoMateVariableType.Structure)
                varsProps = new VariablePropertiesOfTypeArray(entry.Properties);
            else
            {
                //Create the appropriate VariablePropertiesOfType
                switch (entry.Properties.VariableType)
                {
                    case AutoMateVariableType.Variable:
                    case AutoMateVariableType.COMObject:
                    case AutoMateVariableType.AssemblyObject:
                        varsProps = new VariablePropertiesOfTypeVariable(entry.Properties);
                        break;
                    case AutoMateVariableType.Array:
                        varsProps = new VariablePropertiesOfTypeArray(entry.Properties);
                        break;
                    case AutoMateVariableType.Dataset:
                        varsProps = new VariablePropertiesOfTypeDataset(entry.Properties);
                        break;
                    case AutoMateVariableType.Structure:
                        varsProps = new VariablePropertiesOfTypeStructure(entry.Properties);
                        break;
                    // Typeless, Nothing, Session, FunctionReference and any unlisted value leave
                    // varsProps null, so callers must allow for a null result.
                    case AutoMateVariableType.Typeless:
                        break;
                    case AutoMateVariableType.Nothing:
                        break;
                    case AutoMateVariableType.Session:
                        break;
                    case AutoMateVariableType.FunctionReference:
                        break;
                    default:
                        break;
                }
            }


            return varsProps;
        }
        #endregion

        #region Type Conversion
        /// <summary>
        /// Null becomes an empty string, while DBNull becomes null. Strings pass through unchanged,
        /// and doubles, Guids and other types are formatted with their own conversions.
        /// </summary>
        public string ConvertResultObjectToString(object resultObject)
        {
            if (resultObject == null)
                return string.Empty;

            if (resultObject is string)
                return (string)resultObject;

            if (resultObject is double)
            {
                double theDouble = (double)resultObject;
                // double.ToString uses the current culture, so the decimal separator follows the
                // thread's culture settings.
                return theDouble.ToString();
            }

            if (resultObject is DBNull)
                return null;




            if (resultObject is Guid)
                return resultObject.ToString();


            if (resultObject is DateTime)
            {
                DateTime ourDate = (DateTime)resultObject;

                // A value on the specific year and day-of-year tested here counts as a stand-alone
                // date when its time is zero, giving the short date, and otherwise as a time-only
                // value, giving the long time without a date.
                if (ourDate.Date.Year == 1899 && ourDate.Date.DayOfYear == 364 && ourDate.TimeOfDay.Ticks == 0)
                {
                    return ourDate.ToShortDateString();
                }
                else if (ourDate.Date.Year == 1899 && ourDate.Date.DayOfYear == 364)
                {
                    //Time only variables
                    return ourDate.ToLongTimeString();
                }
                else
                {
                    // For any other date, a time of exactly midnight prints only the short date;
                    // otherwise Convert.ChangeType prints both date and time using the current
                    // culture.
                    if (ourDate.TimeOfDay == DateTime.MinValue.TimeOfDay)
                    {
                        return ourDate.ToShortDateString();
                    }
                    return (string)System.Convert.ChangeType(ourDate, typeof(string));
                }

            }



            // Remaining types go through Convert.ChangeType. A type that cannot convert raises
            // VariableEngineBadTypeException, and the original exception is not kept.
            try
            {
                // fall through for rest
                return (string)System.Convert.ChangeType(resultObject, typeof(string));
            }
            catch
            {
                throw new VariableEngineBadTypeException();
            }
        }
        #endregion

        #region Static Variable references
        public object GetLastErrorInfo(string expression)
        {
            try
            {
                // Example: "AMError.Message" becomes the property name "Message". Replace removes
                // every occurrence of "AMError.", not only a leading one.
                string errorProperty = expression.Replace("AMError.", string.Empty);
                if (theStepErrorData?._InternalLastStepError != null)
                {
                    // The property is found by reflection on the runtime type of the stored error,
                    // so any public property name on that object can be read this way.
                    var property = theStepErrorData._InternalLastStepError.GetType().GetProperty(errorProperty);
                    if (property != null)
                        return property.GetValue(theStepErrorData._InternalLastStepError);
                }
            }
            catch
            { }

            // Reached when there is no error data, the property does not exist, or any step
            // throws, since those exceptions are swallowed; callers cannot tell these cases apart
            // from an empty value.
            return string.Empty;
        }
        #endregion
        #region X Operations
        /// <summary>
        /// Gets the dataset variable as its own true DataSet object, if the variable by given name and scope is currently in dataset form.
        /// </summary>
        /// <param name="datasetName"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        public System.Data.DataSet GetDatasetVariableValue(string datasetName, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            // datasetName is used as a single top-level name here, with no dotted-path or index
            // parsing.
            VariableCatalog catalog = (scope == AutoMateVariableScopeType.Undefined) ? GetVariableCatalog(datasetName) : HostVariableStore.VariableCatalogByScope(scope);

            if (catalog == null)
                throw new VariableEngineVarDoesNotExistException(datasetName, false);

            return catalog.GetDatasetVariableValue(datasetName);  
        }

        public void UpdateDatasetVariable(string name, System.Data.DataSet dataset, DatasetVariableCatalogEntryParameters parameters)
        {
            // The target catalog comes from parameters.Scope, not from a name search.
            HostVariableStore.VariableCatalogByScope(parameters.Scope).UpdateDatasetVariable(name, dataset, parameters);
        }
  
        /// <summary>
        /// Sets the variable value, using indicies instead of params[] object. Keeps us HRESULT compliant
        /// </summary>
        /// <param name="variablePath"></param>
        /// <param name="value"></param>
        /// <param name="scope"></param>
        public void SetVariableValueObject(string variablePath, object value, AutoMateVariableScopeType scope = AutoMateVariableScopeType.Undefined)
        {
            //Traverse through each subobject using the indices provided until we get the final catalog.
            //Break the "path" in to sections - each level of variable heirarchy is seperated by '.'
            string[] sections = variablePath.Split(new char[] { '.' });


            // Resolution follows the same rules as GetVariableValueObject: the first section picks
            // the catalog unless a scope is given, and a missing name throws with the full path.
            string curVariableName = System.Text.RegularExpressions.Regex.Replace(sections[0], @"\(+.*", string.Empty);
            //If the scope isn't specified, get the variable catalog the variable is contained in. Otherwise, just use the passed catalog.
            VariableCatalog curCatalog = (scope == AutoMateVariableScopeType.Undefined) ? GetVariableCatalog(curVariableName) : HostVariableStore.VariableCatalogByScope(scope);

            if (curCatalog == null)
                throw new VariableEngineVarDoesNotExistException(variablePath, false);


            //Only will exist if there was heirarchy. 
            if (sections.Length > 1)
            {
                //Diving our heirarchial variable path, catalog the variable is contained in.
                for (int i = 0; i < sections.Length - 1; i++)
                {
                    //Remove array indices
                    string curSectionName = System.Text.RegularExpressions.Regex.Replace(sections[i], @"\(+.*", string.Empty);
                    //Get the entry
                    VariableCatalogEntry curCatalogEntry = curCatalog.GetVariableEntry(curSectionName);

                    if (curCatalogEntry == null)
                        throw new VariableEngineVarDoesNotExistException(variablePath, false);

                    // Structure sections are cast straight to VariableCatalog; only array-typed
                    // entries, marked by '[' in the type name, go through index extraction.
                    if (!curCatalogEntry.Properties.BaseObjectTypeName.Contains("["))
                        curCatalog = (VariableCatalog)curCatalogEntry.Properties.BaseObject;
                    else
                    {
                        // An array of catalogs in the middle of a path must carry indexes,
                        // otherwise VariableEngineIndexOutOfRangeException is thrown with the full
                        // path.
                        int[] indexes = ExtractIndexes(sections[i]);
                        if (indexes == null)
                            throw new VariableEngineIndexOutOfRangeException(variablePath);

                        Array curArray = (Array)curCatalogEntry.Properties.BaseObject;
                        curCatalog = (VariableCatalog)curArray.GetValue(indexes);
                    }
                }
            }

            // Null when the last section has no "(...)", so the catalog write targets the whole
            // variable rather than an element.
            int[] curIndexes = ExtractIndexes(sections[sections.Length-1]);            
            curVariableName = System.Text.RegularExpressions.Regex.Replace(sections[sections.Length - 1], @"\(+.*", string.Empty);
            // Legacy "[name]" form: the brackets are stripped so "[1]" writes to the entry named
            // "1".
            if (curVariableName.StartsWith("[") && curVariableName.EndsWith("]"))
                curVariableName = curVariableName.TrimStart(new[] { '[' }).TrimEnd(new[] { ']' });

            // The target catalog decides how the value is applied to the entry and its indexes.
            curCatalog.SetVariableValueObject(curVariableName, curIndexes, value);
           
        }

        /// <summary>
        /// Execute the specified AML function by name with the provided argument list in this thread/task.
        /// This is a low level method used only by the Function Executor, and should not otherwise be used.
        /// </summary>
        public void ExecuteAMLFunction(string functionName, List<object> arguments)
        {
            // The null-conditional call makes this a no-op until VariableStoreAdapterDebugCallback
            // has been assigned.
            VariableStoreAdapterDebugCallback?.ExecuteAMLFunction(functionName, arguments);
        }

        #endregion X Operations

        #region Utility methods
        /// <summary>
        /// Graph the current variable catalog structure
        /// </summary>
        /// <param name="scope"></param>
        /// <returns></returns>
        public string GraphVariableStructure(AutoMateVariableScopeType scope)
        {
            // The graph always starts at the top of the chosen scope's catalog with an empty
            // prefix.
            return HostVariableStore.VariableCatalogByScope(scope).GraphStructure(string.Empty, 0);
        }

        public void CreateStructure(string name, VariableCatalogEntryParameters parameters, bool replaceExisting = false)
        {
            // Passing null for both field names and array bounds requests a bare structure; how
            // that is built is up to the derived CreateStructure.
            CreateStructure(name, null, null, parameters, replaceExisting);
        }

        public void AddFunctionReference(string functionName, AutoMateVariableVisibility visibility)
        {
            VariableCatalogEntryParameters parameters = new VariableCatalogEntryParameters();
            // Only Public visibility marks the reference as public to subtasks. Because its type
            // is FunctionReference, it also passes the first gate of InjectCatalogEntryIntoScope
            // whatever IsInjectableToOtherScopes says.
            parameters.PublicToSubtasks = visibility == AutoMateVariableVisibility.Public;
            // Function references always go into the Task scope with a null initial value.
            HostVariableStore.VariableCatalogByScope(AutoMateVariableScopeType.Task).AddVariableOfType(functionName, null, parameters, AutoMateVariableType.FunctionReference, true);
        }

        /// <summary>
        ///Returns the object with the value that was stored on in the Expr__FuncRslt. 
        /// </summary>
        /// <returns></returns>
        public object GetFunctionResultVariableObj()
        {
            // Reads the Task scope entry written by SetFuncRslt, with null indexes, so it returns
            // whatever object was last stored there.
            return HostVariableStore.VariableCatalogByScope(AutoMateVariableScopeType.Task).GetVariableValueObject(FuncRsltName, null);
        }

        /// <summary>
        /// Set the function result variable (Expr__FuncRslt) to be the value contained in value.
        /// </summary>
        /// <param name="value"></param>
        public void SetFunctionResultValue(string value)
        {
            // Accepts only strings; SetFunctionResultUsingVariable below can store any object
            // type.
            SetFuncRslt(value);
        }

        public void SetFunctionResultUsingVariable(string variableName)
        {
            // The name is evaluated as an expression by the derived adapter rather than looked up
            // as a path, and the resulting object is stored unchanged as the function result.
            object valueToSet = EvaluateExpressionObjectResult(variableName);
            SetFuncRslt(valueToSet);
        }

        public void InvokeNewLocalVariableScope(string variableCatalogName)
        {
            // The store creates and activates the new catalog, and the reserved variables and
            // scope reference entries are then applied to it, as with the root catalog at
            // construction.
            VariableCatalog newLocalCatalog = HostVariableStore.InvokeNewLocalVariableScope(variableCatalogName);
            ApplyCatalogToLocalScope(newLocalCatalog);
        }

        public void RevokeNewLocalVariableScope()
        {
            // Revoking only re-targets the root dynamic object at the catalog the store returns;
            // unlike invoking, it adds no reserved variables or scope references.
            VariableCatalog localCatalog = HostVariableStore.RevokeNewLocalVariableScope();
            RootVariableDynamicObj.SetHostVariableCatalog(localCatalog);
        }

        /// <summary>
        /// Sets all properties of all runtime objects to read only.
        /// </summary>
        public void LockRuntimeObjects()
        {
            SetLockOnRuntimeObjects(true);
        }

        /// <summary>
        /// Sets all properties of all runtime objects to writeable.
        /// </summary>
        public void UnlockRuntimeObjects()
        {
            SetLockOnRuntimeObjects(false);
        }

        private void SetLockOnRuntimeObjects(bool readOnly)
        {
            // Each runtime object key is looked up in the Task scope and cast to a catalog.
            // Exceptions for a missing or wrongly typed entry are swallowed so the remaining
            // objects still get locked or unlocked, and a null value is skipped.
            foreach (var item in RuntimeObjects.RuntimeObjects.GetRuntimeObjects())
            {
                try
                {
                    VariableCatalog runtimeObject = (VariableCatalog)HostVariableStore.VariableCatalogByScope(AutoMateVariableScopeType.Task).GetVariableValueObject(item.Key, null);
                    runtimeObject?.SetMembersToReadOnly(readOnly);
                }
                catch
                { }
            }
        }


        /// <summary>
        /// Extract the valid indexes from an array type string defining each index seperated by commas, really only used internally for arrays
        /// </summary>
        /// <param name="variableName">The string to extract indicies from</param>
        /// <returns>An array of the indices contained in variableName</returns>
        protected int[] ExtractIndexes(string variableName)
        {
            //Not valid to have multiple (...) expressions.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(variableName, @"\(+.*", System.Text.RegularExpressions.RegexOptions.None);
            if (m.Groups.Count > 1)
                throw new VariableEngineIndexOutOfRangeException(variableName);

            // m.Value runs from the first "(" to the end of the string and is empty when there is
            // no "(", which yields null.
            if (m.Groups.Count == 1 && !string.IsNullOrWhiteSpace(m.Value))
            {
                // Example: "Arr(1, 2)" gives "(1, 2)", which becomes "1, 2" after trimming and is
                // split into "1" and " 2". TrimStart and TrimEnd remove every leading "(" and
                // trailing ")", so "((1))" also yields "1".
                string[] strIndexes = m.Value
                                    .TrimStart(new[] { '(' })
                                    .TrimEnd(new[] { ')' })
                                    .Split(new[] { ',' });
                int[] tmpIndexes = new int[strIndexes.Length];
                for (int i = 0; i < tmpIndexes.Length; i++)
                {
                    // Trimming lets indexes be written with spaces after the commas.
                    string index = strIndexes[i].Trim();
                    //Allow variables in array indices. Valid name characters a-Z, _, 0-9 not including as the first character.
                    if (System.Text.RegularExpressions.Regex.IsMatch(index, @"^[a-zA-Z_]+\w*$", System.Text.RegularExpressions.RegexOptions.Compiled))
                        tmpIndexes[i] = System.Convert.ToInt32(GetVariableValueObject(index));
                    else
                        tmpIndexes[i] = int.Parse(index);
                }
                return tmpIndexes;
            }
            else
                return null;
        }

        public string SerializeSharedVariablesToString(VariableScopeSaveFormat stringFormat)
        {
            // Only the Task scope names reported by GetSharedVariableNames are passed on as the
            // selection to serialize.
            VariableCatalog catalog = HostVariableStore.VariableCatalogByScope(AutoMateVariableScopeType.Task);
            return SerializeVariableScopeToString(AutoMateVariableScopeType.Task, stringFormat, catalog.GetSharedVariableNames());
        }

        public string SerializeVariableScopeToString(AutoMateVariableScopeType scope, VariableScopeSaveFormat stringFormat)
        {
            return SerializeVariableScopeToString(scope, stringFormat, null);
        }

        private string SerializeVariableScopeToString(AutoMateVariableScopeType scope, VariableScopeSaveFormat stringFormat, List<string> variableNames)
        {
            string result = string.Empty;
            // Any format other than Xml or Json returns string.Empty without touching the catalog.
            if (stringFormat == VariableScopeSaveFormat.Xml)
                result = SerializeToXml(scope, variableNames);
            else if (stringFormat == VariableScopeSaveFormat.Json)
                result = SerializeToJson(scope, variableNames);
            return result;
        }

        public void SerializeSharedVariablesToStream(Stream outputStream)
        {
            SerializeVariableScopeToStream(AutoMateVariableScopeType.Task, outputStream, HostVariableStore.VariableCatalogByScope(AutoMateVariableScopeType.Task).GetSharedVariableNames());
        }

        public void SerializeVariableScopeToStream(AutoMateVariableScopeType scope, Stream outputStream)
        {
            SerializeVariableScopeToStream(scope, outputStream, null);
        }

        /// <summary>
        /// Writes binary XML with DataContractSerializer; DeserializeFromStream reads the same
        /// format back. The writer is flushed but not disposed, so outputStream stays open for the
        /// caller.
        /// </summary>
        public void SerializeVariableScopeToStream(AutoMateVariableScopeType scope, Stream outputStream, List<string> variableNames)
        {
            VariableCatalog catalogToSerialize = GetPreparedCatalogForSerialization(scope, variableNames);
            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(VariableCatalog));
            System.Xml.XmlDictionaryWriter writer = System.Xml.XmlDictionaryWriter.CreateBinaryWriter((outputStream));
            serializer.WriteObject(writer, catalogToSerialize);
            writer.Flush();
        }

        private string SerializeToXml(AutoMateVariableScopeType scope, List<string> variableNames)
        {
            VariableCatalog catalogToSerialize = GetPreparedCatalogForSerialization(scope, variableNames);

            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(VariableCatalog));
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings() { Encoding = System.Text.Encoding.UTF8, Indent = true };
            // Replaces the UTF-8 encoding set just above with one that writes no byte order mark,
            // so the returned string does not begin with a BOM character.
            settings.Encoding = new System.Text.UTF8Encoding(false); // UTF-8 without a byte order mark

            using (MemoryStream memStrm = new MemoryStream())
            {
                using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(memStrm, settings))
                {
                    serializer.WriteObject(writer, catalogToSerialize);
                    writer.Flush();
                }

                // The writer's using block has closed by now, so all output is in the memory
                // stream before it is decoded as UTF-8.
                return System.Text.Encoding.UTF8.GetString(memStrm.ToArray());
            }
        }
        private string SerializeToJson(AutoMateVariableScopeType Scope, List<string> VariableNames)
        {
            VariableCatalog catalogToSerialize = GetPreparedCatalogForSerialization(Scope, VariableNames);
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(VariableCatalog));
            using (MemoryStream memStrm = new MemoryStream())
            {
                serializer.WriteObject(memStrm, catalogToSerialize);
                using (StreamReader sr = new StreamReader(memStrm))
                {
                    // WriteObject leaves the stream positioned at its end; without rewinding,
                    // ReadToEnd would return an empty string.
                    memStrm.Position = 0;
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Gets a VariableCatalog ready for serializaion, with the correct subset of variables if applicable.
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="variableNames"></param>
        /// <returns></returns>
        private VariableCatalog GetPreparedCatalogForSerialization(AutoMateVariableScopeType scope, List<string> variableNames)
        {
            VariableCatalog catalogToSerialize = HostVariableStore.VariableCatalogByScope(scope);

            // The name selection is set on the scope's own catalog instance from
            // VariableCatalogByScope, not on a copy made here; a null list sets nothing.
            if (variableNames != null)
                catalogToSerialize.SetVariableNamesToDeserialize(variableNames);

            return catalogToSerialize;
        }

        /// <summary>
        /// Deserializes a set of variables to the shared variable scope, creating variables that don't exist, and updating existing variables.
        /// </summary>
        /// <param name="variableString"></param>
        public void DeserializeSharedVariablesFromString(string variableString)
        {
            // Shared variables always go to the Task scope and keep existing variables; the
            // scope-specific variants below pass false instead.
            DeserializeFromString(variableString, AutoMateVariableScopeType.Task, true);
        }

        public void DeserializeVariableScopeFromString(string variableString, AutoMateVariableScopeType scope)
        {
            DeserializeFromString(variableString, scope, false);
        }

        public void DeserializeSharedVariablesFromStream(Stream stream)
        {
            DeserializeFromStream(stream, AutoMateVariableScopeType.Task, true);
        }

        public void DeserializeVariableScopeFromStream(Stream stream, AutoMateVariableScopeType scope)
        {
            DeserializeFromStream(stream, scope, false);
        }

        private void DeserializeFromStream(Stream stream, AutoMateVariableScopeType scope, bool keepExistingVariables)
        {
            // Expects the binary XML written by SerializeVariableScopeToStream, read with a
            // default XmlDictionaryReaderQuotas instance.
            System.Xml.XmlDictionaryReader reader = System.Xml.XmlDictionaryReader.CreateBinaryReader(stream, new System.Xml.XmlDictionaryReaderQuotas());
            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(VariableCatalog));
            VariableCatalog deserializedCatalog = (VariableCatalog)serializer.ReadObject(reader);
            ApplyDeserializedVariableCatalog(deserializedCatalog, scope, keepExistingVariables);
        }

        private void DeserializeFromString(string variableString, AutoMateVariableScopeType scope, bool keepExistingVariables)
        {
            // A null or empty string is ignored, leaving the target scope unchanged.
            if (!String.IsNullOrEmpty(variableString))
            {
                MemoryStream memStrm = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(variableString));
                // The format is chosen from the first character alone: "<" selects XML and
                // anything else selects JSON, so XML with leading whitespace is read as JSON.
                var serializer = variableString.StartsWith("<")
                                ? new System.Runtime.Serialization.DataContractSerializer(typeof(VariableCatalog)) as System.Runtime.Serialization.XmlObjectSerializer
                                : new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(VariableCatalog)) as System.Runtime.Serialization.XmlObjectSerializer;
                VariableCatalog deserializedCatalog = (VariableCatalog)serializer.ReadObject(memStrm);
                ApplyDeserializedVariableCatalog(deserializedCatalog, scope, keepExistingVariables);
                memStrm.Dispose();
            }
        }

        private void ApplyDeserializedVariableCatalog(VariableCatalog theCatalog, AutoMateVariableScopeType scope, bool keepExistingVariables)
        {
            // How new and existing variables are merged is left to ApplyVariableCatalog on the
            // target scope's catalog, driven by keepExistingVariables.
            HostVariableStore.VariableCatalogByScope(scope).ApplyVariableCatalog(theCatalog, keepExistingVariables);
        }

        #endregion Utility methods
    }
}
