/*
 * Connects with the first three arguments, prints every database name, then outputs a script for
 * each stored procedure in database args[3] that the search for args[4] returns, with args[5] as
 * an optional folder.
 */
#:project ../src/SQLScriptGen2/SQLScriptGen2.csproj
using System;

namespace SQLScriptGen2
{
    public class Example
    {
        public static void Main(string[] args)
        {
            SMOUtility utility = new SMOUtility();
            // Subscribing before Connect lets connection failures reach the console.
            utility.OnInfo += Console.WriteLine;
            utility.Connect(args[0], args[1], args[2]);
            foreach (string name in utility.GetDatabaseNames())
                Console.WriteLine(name);
            foreach (string sp in utility.SearchStoredProcedures(args[3], args[4], false))
                Console.Write(utility.GenerateStoredProcedureScript(args[3], sp,
                    args.Length > 5 ? args[5] : null));
        }
    }
}
