/*
 * Test helpers that build and read database files through the Jet OLE DB provider. Create and Run
 * execute statements on a file, each with optional positional parameters. Query reads a result
 * into a DataTable, and TempFolder gives each caller a folder of its own.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;

namespace BackEnd.Tests
{
    /// <summary>Databases for the tests, made and read through OLE DB as the parts do.</summary>
    static class Db
    {
        public static string ConString(string path) => "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path;

        public static string TempFolder()
        {
            // GetRandomFileName gives a fresh name on each call, so two callers never get the same
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A new, empty database file with the given statements run in it.</summary>
        public static string Create(string path, params string[] statements)
        {
            // Creates the file, or cuts an existing one to zero length, before the statements run.
            File.WriteAllBytes(path, new byte[0]);
            Run(path, statements);
            return path;
        }

        public static void Run(string path, params object[] statementsAndRows)
        {
            using (var con = new OleDbConnection(ConString(path)))
            {
                con.Open();
                var cmd = con.CreateCommand();
                foreach (object item in statementsAndRows)
                {
                    // An item is either a bare SQL string or an array whose element 0 is the SQL
                    // and whose later elements are its parameters. Any other kind of item fails
                    // the cast.
                    string sql = item as string ?? (string)((object[])item)[0];
                    cmd.CommandText = sql;
                    // One command serves every item, so parameters left by the previous item must
                    // be cleared.
                    cmd.Parameters.Clear();
                    // OLE DB binds parameters by position, so "?" only fills a slot. Element 1
                    // goes to the first "?" in the SQL.
                    if (item is object[] row)
                        for (int i = 1; i < row.Length; i++) cmd.Parameters.AddWithValue("?", row[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static DataTable Query(string path, string sql)
        {
            var table = new DataTable();
            // Fill opens the closed connection itself and closes it again.
            using (var con = new OleDbConnection(ConString(path)))
                new OleDbDataAdapter(new OleDbCommand(sql, con)).Fill(table);
            return table;
        }
    }
}
