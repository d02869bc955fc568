/*
 * Sets up one engine with sample variables of several kinds, then evaluates each command-line
 * argument against them in turn, printing either its value or the error message for that argument.
 */
using System;
using AutoMate.VariableEngine;

namespace AutoMate.VariableEngine.Example
{
    /// <summary>
    /// A host's use of the variable engine: creates a few variables, then prints the value of each
    /// AutoMate expression given on the command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments it only prints usage and returns exit code 1; the engine is never
            // created.
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: dotnet run --project example -- \"<expression>\" ...");
                Console.WriteLine("Each argument is text with %expression% parts, such as \"Total: %n * 2%\" or \"%people(2).Name%\".");
                return 1;
            }

            var engine = new VariableEngine(true, 1033);
            // Initialize runs before any variable is created, and Shutdown runs once after the
            // last expression.
            engine.Initialize();

            engine.CreateVariable("who", "World", null);
            engine.CreateVariable("n", 21);
            engine.CreateArray("items", new object[] { "apple", "pear", "plum" });
            engine.CreateStructure("point", new[] { "x", "y" }, null, new VariableCatalogEntryParameters());
            engine.SetVariableValue("point.x", 3);
            engine.SetVariableValue("point.y", 4);
            // The first array dimension follows the columns, so Name holds Ann, Bob and Age holds
            // "34", "27" as text, giving two rows.
            engine.CreateDataset("people", new[] { "Name", "Age" }, new[,] { { "Ann", "Bob" }, { "34", "27" } });

            // This description is fixed text and must be kept in step with the values created
            // above.
            Console.WriteLine("Variables: who = \"World\" (text), n = 21 (number), items(0..2) = apple, pear, plum (array),");
            Console.WriteLine("           point.x = 3, point.y = 4 (structure), people with columns Name, Age and 2 rows (dataset)");

            foreach (string expression in args)
            {
                // Each expression is caught on its own, so one failure doesn't stop the rest.
                try
                {
                    Console.WriteLine($"{expression} => {engine.EvaluateAutoMateExpression(expression)}");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{expression} => error: {e.Message}");
                }
            }

            engine.Shutdown();
            // Returns 0 even when some expressions failed.
            return 0;
        }
    }
}
