/*
 * Imports new rows from another database file of the same program into the current database over
 * OLE DB. The constructor validates the file and then loads each named table from both databases.
 * It keeps only the rows whose key columns have no match in the current table and stores them in
 * ToAdd under a table name. On the first table it copies the file to a temp path and adds tables
 * and columns to that copy, so the chosen file itself is not altered. Import later inserts all
 * stored rows in one transaction, reports progress through a BackgroundWorker and deletes the temp
 * copy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DataExchange
{
    public class Importer : IImporter
    {
        /// <summary>
        /// Connection string of the program's own database, where every insert in Import goes. It
        /// is static, so all Importer instances share it.
        /// </summary>
        static string currentConString;
        /// <summary>
        /// ValidateFile sets this to the current connection settings with the import file as data
        /// source. CompareAndModifyColumns then repoints it at the temp copy. GetTable and
        /// ModifyTable read it.
        /// </summary>
        static string importingConString;
        /// <summary>
        /// New rows per target table. Import uses each key as the table name in its INSERT, so the
        /// key must name a table in the current database.
        /// </summary>
        Dictionary<string, DataRowCollection> ToAdd;
        /// <summary>
        /// Number of new rows found in Pub. Import returns it first, or 0 after a cancel, a failure
        /// or an empty import.
        /// </summary>
        private int nameCount;
        /// <summary>
        /// Starts as the imported file's path and becomes the temp copy's path once the copy is
        /// made.
        /// </summary>
        private static string fileToImport;
        string tempFile = String.Empty;
        /// <summary>
        /// This is per instance, so the copy and the schema changes happen once, on the first table
        /// in the list.
        /// </summary>
        bool columnsCompared = false;
        private static bool tempFileMade = false;

        /// <summary>
        /// All reading and comparing happens here. An invalid file, a column count mismatch or a
        /// failed read throws from the constructor, before Import can be called.
        /// </summary>
        public Importer(string localFile, string importedFile, string currentProgramConString, params string[] tables)
        {
            currentConString = currentProgramConString;
            fileToImport = importedFile;
            ToAdd = new Dictionary<string, DataRowCollection>();
            RunExtract(importedFile, currentProgramConString, tables);
        }

       

        /// <summary>
        /// Returns true whenever it returns; failures throw instead. ValidateFile must run first
        /// because it sets importingConString, which GetTable needs for the proposed table.
        /// </summary>
        public bool RunExtract(string importedFile, string currentProgramConString, params string[] tables)
        {
            DataTable current = null;
            DataTable proposed = null;

            if (!ValidateFile(importedFile, currentProgramConString))
            {
                throw new Exception("That file is not valid");
            }

            foreach (var table in tables)
            {
                current = GetTable(table, currentConString);
                proposed = GetTable(table, importingConString);
                // The column count check and the schema change run once, against the first table
                // named. Later tables are compared by key only.
                if (!columnsCompared) { 

                CompareAndModifyColumns(current, proposed);
                    // Both tables are read again so that proposed reflects the copy after
                    // AlterTables ran on it.
                    current = GetTable(table, currentConString);
                    proposed = GetTable(table, importingConString);
                }
                // Each known table name, in any letter case, maps to its key columns and its ToAdd
                // key. An unknown name is read but ignored, and a table with no new rows gets no
                // entry. A name given twice throws from Dictionary.Add when both passes find new
                // rows.
                switch (table.ToLower())
                {
                    case "groups":
                        {
                            // Groups
                            DataTable tbl = Extract(current, proposed, "ID");
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("Groups", tbl.Rows);
                            }
                        }
                        break;
                    case "groupcaptains":
                        {
                            // GroupCaptains
                            DataTable tbl = Extract(current, proposed, "ID");
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("GroupCaptains", tbl.Rows);
                            }
                        } break;
                    case "pubprivileges":
                        {
                            // PubPrivileges
                            DataTable tbl = Extract(current, proposed, "ID");
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("PubPrivileges", tbl.Rows);
                            }
                        } break;
                    case "pub":
                        {
                            // Pub
                            DataTable tbl = Extract(current, proposed, "ID");
                            // Set even when zero, so Import can report how many Pub rows are new.
                            nameCount = tbl.Rows.Count;
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("Pub", tbl.Rows);
                            }
                        } break;
                    case "rec":
                        {
                            // Rec
                            DataTable tbl = Extract(current, proposed, "PubID", "Mnth");
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("Rec", tbl.Rows);
                            }
                        } break;
                    case "meetings":
                        {
                            // Meetings
                            DataTable tbl = Extract(current, proposed, "name");
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("Meetings", tbl.Rows);
                            }
                        } break;
                    case "attendance":
                        {
                            // MeetingAttendance
                            DataTable tbl = Extract(current, proposed, "meeting_id", "month");
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("Attendance", tbl.Rows);
                            }
                        }
                        break;
                    case "pendingpub":
                        {
                            // PendingPub
                            DataTable tbl = Extract(current, proposed, "ID");
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("PendingPub", tbl.Rows);
                            }
                        }
                        break;
                    case "pendingrec":
                        {
                            // PendingRec
                            DataTable tbl = Extract(current, proposed, "PendingPubID", "Mnth");
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("PendingRec", tbl.Rows);
                            }
                        } break;
                    case "sentpub":
                        {
                            // SentPub
                            DataTable tbl = Extract(current, proposed, "ID");
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("SentPub", tbl.Rows);
                            }
                        } break;
                    case "sentrec":
                        {
                            // SentRec
                            DataTable tbl = Extract(current, proposed, "SentPubID", "Mnth");
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("SentRec", tbl.Rows);
                            }
                        } break;
                    case "topioneer":
                        {
                            // ToPioneer
                            DataTable tbl = Extract(current, proposed, "ID","PubID", "Mnth");
                            if (tbl.Rows.Count > 0)
                            {
                                ToAdd.Add("topioneer", tbl.Rows);
                            }
                        } break;
                    default:
                        break;
                }


            }

            return true;
        }

        /// <summary>
        /// Returns { nameCount, rows inserted, status }, where status is "Finished", "Cancelled" or
        /// the failing insert's message.
        /// </summary>
        public async Task<Object[]> Import(BackgroundWorker bw)
        {
            string error = "Finished";
            int totalCount = 0;
            // This first pass only counts rows, so that later progress can be a percentage.
            foreach (var item in ToAdd.Keys)
            {
                foreach (var row in ToAdd[item])
                {
                    totalCount++;
                    bw.ReportProgress(0, "Busy composing records to import... ");
                }
            }
            float progress = 0;
            int counter = 0;
            try
            {
                // Nothing was new, so zeros and "Finished" return without opening the target
                // database. The finally block still removes the temp copy.
                if (ToAdd.Count < 1)
                {
                    nameCount = 0;
                    counter = 0;
                    error = "Finished";
                    return new Object[] { nameCount, counter, error };
                }
                using (OleDbConnection connection = new OleDbConnection(currentConString))
                {
                    connection.Open();
                    // One transaction covers all tables, so a cancel or a failed insert leaves the
                    // current database unchanged.
                    OleDbTransaction trans = connection.BeginTransaction();
                    OleDbCommand command = new OleDbCommand();
                    command.Transaction = trans;
                    command.Connection = connection;
                    foreach (var table in ToAdd.Keys)
                    {
                        foreach (DataRow row in ToAdd[table])
                        {
                            // A row with three columns gives INSERT INTO Pub VALUES(?,?,?), with
                            // the trailing comma cut before the bracket. No column names are
                            // listed, so the imported table's column order decides where each
                            // value lands in the target.
                            string importCommand = $"INSERT INTO {table} VALUES(";

                            foreach (DataColumn column in row.Table.Columns)
                            {
                                importCommand += "?,";
                            }
                            importCommand = importCommand.Substring(0, importCommand.Length - 1);
                            importCommand += ")";
                            command.CommandText = importCommand;

                            // The command is reused for every row, so the previous row's
                            // parameters are cleared first.
                            command.Parameters.Clear();

                            foreach (DataColumn col in row.Table.Columns)
                            {
                                object value = row[col.ColumnName];

                                // OLE DB parameters are positional. The "?" name is not used; the
                                // order of adding decides which placeholder each value fills.
                                command.Parameters.AddWithValue("?", value);
                            }

                            // Checked before each insert, so a cancel takes effect between rows
                            // and rolls back the rows already inserted.
                            if (bw.CancellationPending)
                            {
                                trans.Rollback();
                                nameCount = 0;
                                counter = 0;
                                error = "Cancelled";
                                return new Object[] { nameCount, counter, error };
                            }
                            try
                            {
                                command.ExecuteNonQuery();

                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message);
                                // A failed insert undoes the whole import, as a cancel does, and its
                                // message is the status.
                                trans.Rollback();
                                nameCount = 0;
                                counter = 0;
                                error = ex.Message;
                                return new Object[] { nameCount, counter, error };
                            }

                            // Counts every row inserted.
                            counter++;
                            // Integer arithmetic happens before the conversion: 3 of 8 rows gives
                            // 300 / 8 = 37. totalCount is at least 1 here, because ToAdd only
                            // holds non-empty row sets.
                            progress = (counter * 100 / totalCount);
                            bw.ReportProgress((int)progress, "Adding records in table :" + table + ". Total records added:" + counter);


                        }
                    }

                    // Nothing is kept until every row of every table has been inserted.
                    trans.Commit();
                }
            }
            finally
            {
                // The temp copy is removed on every way out: after the commit, a rollback, or when
                // nothing was new. A failure to delete it is ignored.
                if (tempFileMade)
                {
                    if (File.Exists(tempFile))
                    {
                        FileInfo info = new FileInfo(tempFile);
                        try { info.Delete(); } catch { }
                    }
                }
            }
            // This is the only await and comes after all the work, so the method runs on the
            // caller's thread until this point.
            await Task.Delay(1);

            return new Object[] { nameCount, counter, error };
        }


        /// <summary>
        /// Rejects a file whose first table has a different column count from the current one.
        /// Otherwise the file is copied under a random name with a .csa extension in the temp
        /// folder, and importingConString is pointed at the copy. AlterTables then changes only
        /// that copy.
        /// </summary>
        private void CompareAndModifyColumns(DataTable current, DataTable proposed)
        {


            if (current.Columns.Count != proposed.Columns.Count) throw new FormatException("This file contains old Database that is not compatible with this version of the Software. ");
            tempFile = Path.GetRandomFileName();
            tempFile = Path.GetFileNameWithoutExtension(tempFile);
            tempFile = Path.Combine(Path.GetTempPath(), tempFile + ".csa");
            // Overwrites any file already at that path.
            File.Copy(fileToImport, tempFile, true);
            fileToImport = tempFile;
            tempFileMade = true;



            OleDbConnectionStringBuilder strBuilder = new OleDbConnectionStringBuilder();
            strBuilder.ConnectionString = importingConString;
            strBuilder.DataSource = tempFile;
            importingConString = strBuilder.ConnectionString;
            AlterTables();
            columnsCompared = true;
        }

        /// <summary>
        /// Keeps the provider and other settings of the program's connection string and swaps in
        /// the import file as data source. A file that opens is accepted, and its connection string
        /// is saved. It never returns false: an open failure is rethrown with the file path, and
        /// the original message becomes the inner exception.
        /// </summary>
        private bool ValidateFile(string databaseFile, string conString)
        {
            OleDbConnectionStringBuilder strBuilder = new OleDbConnectionStringBuilder();
            strBuilder.ConnectionString = conString;
            strBuilder.DataSource = databaseFile;


            using (OleDbConnection connection = new OleDbConnection(strBuilder.ConnectionString))
            {
                try
                {
                    connection.Open();
                    connection.Close();
                    importingConString = strBuilder.ConnectionString;
                    return true;
                }
                catch (Exception ex)
                {
                    throw new Exception("There was an error while valiating " + databaseFile, new Exception(ex.Message));
                }



            }
        }

        private static void AlterTables()
        {
            // Each statement creates a table or adds columns in the import copy. A statement that
            // fails, for example because the table or column is already there, is skipped, and the
            // rest still run.
            string[] queries = new string[] {
                "CREATE TABLE meetings ([id] AUTOINCREMENT NOT NULL PRIMARY KEY,  [name] VARCHAR(20) NOT NULL, [day] VARCHAR(15) NOT NULL, [created_at] DATE, UNIQUE([name])); ",
                "CREATE TABLE attendance ([id] AUTOINCREMENT NOT NULL PRIMARY KEY, [meeting_id] INTEGER NOT NULL, [month] VARCHAR NOT NULL,[count] INTEGER NOT NULL, [total] INTEGER NOT NULL, [average] DOUBLE NOT NULL,   [created_at] DATE, FOREIGN KEY ([meeting_id]) REFERENCES meetings(id), UNIQUE([month]));"
                ,"ALTER TABLE SentCardDate ADD COLUMN Cong Text(100) DEFAULT '', City Text(100)",
                "ALTER TABLE Pub ADD COLUMN Privilege Text(100) DEFAULT '', Annointed BIT DEFAULT false NOT NULL "
                , " ALTER TABLE Pub ADD COLUMN Special_Pioneer INTEGER, Field_Missionary INTEGER "
                , "ALTER TABLE SentPub ADD COLUMN Sex TEXT(20),Privilege Text(100), Annointed BIT DEFAULT false NOT NULL;"
            };
            foreach (string qry in queries)
            {
                ModifyTable(qry);
            }
        }

        /// <summary>
        /// Runs one statement on the import copy over its own connection. It returns false and
        /// writes the message to the console when the statement fails. A failure to open the
        /// connection is not caught and propagates to the caller.
        /// </summary>
        private static bool ModifyTable(string qry)
        {
            using (OleDbConnection connection = new OleDbConnection(importingConString))
            {
                connection.Open();
                using (OleDbCommand command = connection.CreateCommand())
                {

                    command.CommandText = qry;

                    try
                    {
                        command.ExecuteNonQuery();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }

                }
            }
            return false;
        }


        /// <summary>
        /// Loads every row and column of the named table into a new DataTable of that name. The
        /// square brackets let the name be read as a single identifier.
        /// </summary>
        private DataTable GetTable(string name, string connection)
        {
            DataTable table = new DataTable(name);
            using (OleDbConnection con = new OleDbConnection(connection))
            {
                con.Open(); using (OleDbDataAdapter query = new OleDbDataAdapter() { SelectCommand = con.CreateCommand() })
                {
                    query.SelectCommand.CommandText = "SELECT * FROM [" + name + "]";
                    query.Fill(table); return table;
                }
            }
        }

        /// <summary>
        /// Returns the proposed table itself, with rows already in current removed, so the caller's
        /// table is changed in place.
        /// </summary>
        private DataTable Extract(DataTable current, DataTable proposed, params string[] columns)

        {

            List<DataRow> existingRows = new List<DataRow>();

            foreach (DataRow row in proposed.Rows)
            {
                string expr = string.Empty;

                foreach (string column in columns)
                {
                    // For key columns PubID and Mnth and a row holding 12 and 3, this builds
                    // "PubID='12' AND Mnth='3' AND ". A quote inside a value is doubled so it
                    // stays inside the string literal.
                    expr += $"{column}='{row[column].ToString().Replace("'", "''")}' AND ";
                }
                // Cuts the five characters of the final " AND ".
                expr = expr.Substring(0, expr.Length - 5);

                DataRow[] matches = current.Select(expr);

                // One matching current row is enough to treat the proposed row as already present.
                if (matches.Length > 0)
                {
                    existingRows.Add(row);
                }
            }

            // Removal waits until after the first loop, because removing rows from proposed.Rows
            // while enumerating them would break that enumeration.
            foreach (DataRow row in existingRows)
            {
                proposed.Rows.Remove(row);
            }
            return proposed;
        }
    }

    /// <summary>
    /// A DataTable whose constructor only sets TableName.
    /// </summary>
    class myTable : DataTable
    {
        public myTable(string TableName)
        {
            this.TableName = TableName;
        }
    }

    /// <summary>
    /// A DataColumn whose type defaults to string when none is given, and whose expression defaults
    /// to empty.
    /// </summary>
    public class myDataColumn : DataColumn
    {
        public myDataColumn(string ColumnName, Type DataType = null, string Expression = "")
        {
            this.ColumnName = ColumnName;
            this.DataType = DataType ?? typeof(string);
            this.Expression = Expression;
            this.ColumnName = ColumnName;
        }
    }
}
