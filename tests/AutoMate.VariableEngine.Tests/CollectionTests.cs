/*
 * Exercises arrays, structures and datasets on the shared Engine. Each test creates these
 * variables, writes to them through indexed or dotted names, and reads them back through
 * expression evaluation and the engine's direct getters. The creation event handlers are
 * subscribed before the first create call, so the recorded lists hold every create and redim in
 * call order. Each failure case asserts the exact exception type the engine raises for a bad
 * dimension count, index, field name or row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using AutoMate.VariableEngine;
using Xunit;

namespace AutoMate.VariableEngine.Tests
{
    public class CollectionTests : EngineTestBase
    {
        [Fact]
        public void ArraysAreCreatedIndexedAndRedimmed()
        {
            var createdDims = new List<int[]>();
            // Subscribed before any array exists so the first CreateArray is recorded too; each
            // raise appends that array's dimension list.
            Engine.OnArrayCreated += (s, a) => createdDims.Add(a.Dims);

            Engine.CreateArray("arr", new[] { 3 });
            Engine.SetVariableValue("arr(1)", "x");
            // The dimensions come from the shape of the given 2×4 object array rather than from an
            // explicit size list.
            Engine.CreateArray("grid", new object[2, 4]);
            // Redim raises OnArrayCreated again: arr goes from 3 to 5 elements, so its bounds
            // become 0..4, and the value stored at arr(1) is still read back below.
            Engine.RedimAutoMateArray("arr", 5);
            // For a two-dimensional array only the last dimension is resized: {2,4} becomes {2,6}.
            Engine.RedimAutoMateArray("grid", 6);

            Assert.Equal("x", Engine.EvaluateExpression("arr(1)"));
            // Four entries in call order: two creates followed by two redims.
            Assert.Equal(new[] { new[] { 3 }, new[] { 2, 4 }, new[] { 5 }, new[] { 2, 6 } }, createdDims);
            Assert.Equal(4, Engine.GetArrayUpperBound("arr", 0));
            Assert.Equal(0, Engine.GetArrayLowerBound("arr", 0));
            Assert.Equal(2, Engine.GetArrayDimensions("grid"));
            Assert.Equal("x", Engine.GetVariableValueString("arr(1)"));

            // The index comes from the variable i = 39999, the last slot of 40000, so the name is
            // resolved before indexing and high slots are reachable.
            Engine.CreateArray("big", new[] { 40000 });
            Engine.CreateVariable("i", 39999);
            Engine.SetVariableValue("big(i)", "far");
            Assert.Equal("far", Engine.GetVariableValueObject("big(i)"));
        }

        [Fact]
        public void ArraysRefuseAFourthDimensionAndIndexesOutOfRange()
        {
            Engine.CreateArray("arr", new[] { 3 });

            // Four dimensions are rejected both as a size list and as a four-dimensional object
            // array, while three dimensions are accepted elsewhere.
            Assert.Throws<VariableEngineValueOutOfRangeException>(() => Engine.CreateArray("a4", new[] { 1, 1, 1, 1 }));
            Assert.Throws<VariableEngineValueOutOfRangeException>(() => Engine.CreateArray("b4", new object[1, 1, 1, 1]));
            // arr holds slots 0..2, so index 5 raises the plain .NET IndexOutOfRangeException, not
            // an engine exception.
            Assert.Throws<IndexOutOfRangeException>(() => Engine.EvaluateExpression("arr(5)"));
        }

        [Fact]
        public void StructuresHoldFieldsFieldArraysAndArraysOfStructures()
        {
            string[] fields = null;
            // Each raise overwrites the captured value, so only the last successful structure's
            // field names remain.
            Engine.OnStructureCreated += (s, a) => fields = a.FieldNames;

            // "g(2)" declares a field array inside the structure; null dimensions give a single
            // structure rather than an array of them.
            Engine.CreateStructure("s", new[] { "f", "g(2)" }, null, new VariableCatalogEntryParameters());
            // Dimensions {2} make an array of structures, each element addressed as rows(n).f.
            Engine.CreateStructure("rows", new[] { "f" }, new[] { 2 }, new VariableCatalogEntryParameters());
            Engine.SetVariableValue("s.f", "F");
            Engine.SetVariableValue("s.g(2)", "G");
            Engine.SetVariableValue("rows(1).f", "R");
            Engine.CreateStructure("copy", new[] { "f" }, null, new VariableCatalogEntryParameters());
            // Assigning a one-element array that wraps s's value copies its fields, so copy.f
            // reads "F".
            Engine.SetVariableValue("copy", new object[] { Engine.GetVariableValueObject("s") });

            Assert.Equal(new[] { "f" }, fields);
            Assert.Equal("F", Engine.EvaluateExpression("s.f"));
            Assert.Equal("G", Engine.EvaluateExpression("s.g(2)"));
            Assert.Equal("R", Engine.EvaluateExpression("rows(1).f"));
            Assert.Equal("F", Engine.EvaluateExpression("copy.f"));
            // An empty field name is refused with an internal exception.
            Assert.Throws<VariableEngineInternalException>(() => Engine.CreateStructure("bad", new[] { "" }, null, new VariableCatalogEntryParameters()));
        }

        [Fact]
        public void DatasetsAnswerRowsColumnsAndTheirProperties()
        {
            var columns = new List<string[]>();
            Engine.OnDatasetCreated += (s, a) => columns.Add(a.ColumnNames);

            // Each inner array holds one column's values, so this gives two rows: row 1 is (a, 1)
            // and row 2 is (b, 2).
            Engine.CreateDataset("ds", new[] { "Name", "Age" }, new[,] { { "a", "b" }, { "1", "2" } });
            Engine.CreateEmptyDataset("none");

            // The empty dataset still raises the event, with zero column names.
            Assert.Equal(new[] { new[] { "Name", "Age" }, new string[0] }, columns);
            Assert.Equal("a", Engine.EvaluateExpression("ds.Name"));
            // Rows are numbered from 1. Indexed access also moves the current row, which is why
            // CurrentRow reads "2" and the later unindexed ds.Name gives "b".
            Assert.Equal("b", Engine.EvaluateExpression("ds(2).Name"));
            Assert.Equal("2", Engine.EvaluateExpression("ds(2).Age"));
            Assert.Equal("2", Engine.EvaluateExpression("ds.TotalRows"));
            Assert.Equal("2", Engine.EvaluateExpression("ds.CurrentRow"));
            Assert.Equal("Name,Age", Engine.EvaluateExpression("ds.ColumnNames"));
            // The scope-qualified name reaches the same dataset, and Tables[0] holds its rows.
            Assert.Equal(2, Engine.GetDatasetVariableValue("_Local.ds").Tables[0].Rows.Count);
            Assert.Equal(0, Engine.GetDatasetVariableValue("none").Tables[0].Columns.Count);
            Assert.Throws<VariableEngineIndexOutOfRangeException>(() => Engine.EvaluateExpression("ds(5).Name"));
            Assert.Throws<VariableEngineVarDoesNotExistException>(() => Engine.EvaluateExpression("ds.Nope"));
            // There are only 2 rows, so 3 is refused. Neither this nor the failed ds(5) read moves
            // the current row.
            Assert.Throws<VariableEngineIndexOutOfRangeException>(() => Engine.SetVariableValue("ds.CurrentRow", 3));
            Assert.Equal("b", Engine.EvaluateExpression("ds.Name"));
            var catalog = (DatasetVariableCatalog)Engine.GetVariableValueObject("ds");
            // Reading a field through the catalog with an empty index array is treated as out of
            // range.
            Assert.Throws<VariableEngineIndexOutOfRangeException>(() => catalog.GetVariableValueObject("Name", new int[0]));
        }

        [Fact]
        public void CreateOrReplaceDatasetReplacesTheRowsOfAnExistingDataset()
        {
            // The replacement is a plain DataSet whose single table has column "c" and one row.
            var table = new DataTable();
            table.Columns.Add("c");
            table.Rows.Add("new");
            var replacement = new DataSet();
            replacement.Tables.Add(table);

            Engine.CreateOrReplaceDataset("ds", new[] { "c" }, new[,] { { "old" } });
            // The second call finds ds already present and swaps in the DataSet's rows, so ds.c
            // reads "new" instead of "old".
            Engine.CreateOrReplaceDataset("ds", replacement);

            Assert.Equal("new", Engine.EvaluateExpression("ds.c"));
        }
    }
}
