/*
 * Copies the data of an older password-protected Jet (.mdb) database into a fresh database that is
 * written out from a resource embedded in the assembly. The constructor aims one shared
 * connection-string builder at the old file, using a password read from another embedded resource.
 * UpgradeDatabase then runs three steps in a fixed order. ExtractData loads seven old tables into
 * in-memory DataTables. MakeNewDatabase writes FSDB.mdb beside the old file. FillData points the
 * builder at that new file and inserts groups, people and their records, linking child rows to new
 * IDs by matching name strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CustomSetup
{
    public class DatabaseUpgraderOct2023
    {
        /// <summary>
        /// Path of the old database, taken from the constructor and used as the first DataSource.
        /// </summary>
        private string _oldDb;
        /// <summary>
        /// Path of the new file, set only through NewDatabase once MakeNewDatabase has written it.
        /// </summary>
        private string _newDb;

        /// <summary>
        /// Null until MakeNewDatabase runs; FillData uses it as the DataSource for every insert.
        /// </summary>
        public string NewDatabase { get => _newDb; private set => _newDb = value; }
        /// <summary>
        /// These snapshots of the old tables are filled by ExtractData and only read afterwards by
        /// the Fill methods; a table whose query failed stays empty.
        /// </summary>
        DataTable OldPubTable = new DataTable();
        DataTable OldRecTable = new DataTable();
        DataTable OldPendingPub = new DataTable();
        DataTable OldPendingRec = new DataTable();
        DataTable OldSentCards = new DataTable();
        DataTable OldSentPub = new DataTable();
        DataTable OldSentCardDate = new DataTable();
        /// <summary>
        /// One builder serves both databases: FillData swaps only DataSource, so the password added
        /// in the constructor is also used to open the new file.
        /// </summary>
        OleDbConnectionStringBuilder ConstringBuilder = new OleDbConnectionStringBuilder("Provider=Microsoft.Jet.OLEDB.4.0; User ID = Admin; ");

        /// <summary>
        /// Sets the old file as DataSource and reads the password here, so a missing resource fails
        /// at construction rather than during the upgrade.
        /// </summary>
        public DatabaseUpgraderOct2023(string old)
        {
            _oldDb = old;
            ConstringBuilder.DataSource = _oldDb;
            string pass = GetPassword();
            ConstringBuilder.Add("Jet OLEDB:Database Password", pass);
        }

        /// <summary>
        /// The order is required: FillData reads the tables ExtractData filled and opens the file
        /// MakeNewDatabase created.
        /// </summary>
        public void UpgradeDatabase()
        {
            ExtractData();
            MakeNewDatabase();
            FillData();
        }

        /// <summary>
        /// Logs and swallows any fill error, so a table absent from the old database leaves its
        /// DataTable empty and the upgrade carries on with the other tables.
        /// </summary>
        private void Fill(ref OleDbDataAdapter adapter, ref DataTable table)
        {
            try
            {
                adapter.Fill(table);
            }
            catch (Exception ex)
            {
                Installer.Log(ex.Message, Installer.AppPath);
            }
        }
        /// <summary>
        /// Reuses one open connection and one command for all seven queries, making a new adapter
        /// after each CommandText change; a failure to open the old file is not caught here and
        /// propagates out of UpgradeDatabase.
        /// </summary>
        private bool ExtractData()
        {
            using (OleDbConnection con = new OleDbConnection(ConstringBuilder.ConnectionString))
            {
                con.Open();
                OleDbCommand cmd = con.CreateCommand();
                cmd.CommandText = "SELECT * FROM Pub";
                OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
                Fill(ref adapter, ref OldPubTable);


                cmd.CommandText = "SELECT * FROM Rec";
                adapter = new OleDbDataAdapter(cmd);
                Fill(ref adapter, ref OldRecTable);

                cmd.CommandText = "SELECT * FROM SentPub";
                adapter = new OleDbDataAdapter(cmd);
                Fill(ref adapter, ref OldSentPub);

                cmd.CommandText = "SELECT * FROM SentCards";
                adapter = new OleDbDataAdapter(cmd);
                Fill(ref adapter, ref OldSentCards);

                cmd.CommandText = "SELECT * FROM SentCardDate";
                adapter = new OleDbDataAdapter(cmd);
                Fill(ref adapter, ref OldSentCardDate);

                cmd.CommandText = "SELECT * FROM PendingPub";
                adapter = new OleDbDataAdapter(cmd);
                Fill(ref adapter, ref OldPendingPub);

                cmd.CommandText = "SELECT * FROM PendingRec";
                adapter = new OleDbDataAdapter(cmd);
                Fill(ref adapter, ref OldPendingRec);
                return true;
            }
        }

        /// <summary>
        /// Puts the new file in the old file's folder under the fixed name FSDB.mdb; File.Create
        /// overwrites an existing file of that name.
        /// </summary>
        private void MakeNewDatabase()
        {
            string directory = new FileInfo(ConstringBuilder.DataSource).Directory.FullName;
            var asm = Assembly.GetExecutingAssembly();
            Stream resourceStream = asm.GetManifestResourceStream(@"csap.DATA.FSDB.mdb");
            
            using (var fileStream = File.Create(directory + @"\FSDB.mdb"))
            {
                // Copies one byte per pass; the Position check ends the loop before ReadByte would
                // return -1, which Convert.ToByte would reject.
                while (resourceStream.Position < resourceStream.Length)
                {
                    byte bt = Convert.ToByte(resourceStream.ReadByte());
                    fileStream.WriteByte(bt);
                }
                fileStream.Flush();
            }
            resourceStream.Close();
            // Set only after the copy is flushed and closed, so FillData opens a complete file.
            NewDatabase = directory + @"\FSDB.mdb";
        }

        /// <summary>
        /// Same copy as MakeNewDatabase, but to a caller-chosen path and with the resource name
        /// built from the assembly's simple name, e.g. an assembly named csap gives
        /// "csap.DATA.FSDB.mdb".
        /// </summary>
        public static void MakeDatabase(string databaseFileName)
        {
            Assembly asm = Assembly.GetAssembly(typeof(DatabaseUpgraderOct2023));
            string resourceName = $"{asm.GetName().Name}.DATA.FSDB.mdb";
            Stream resourceStream = asm.GetManifestResourceStream(resourceName);
            using (var fileStream = File.Create(databaseFileName))
            {
                while (resourceStream.Position < resourceStream.Length)
                {
                    byte bt = Convert.ToByte(resourceStream.ReadByte());
                    fileStream.WriteByte(bt);
                }
                fileStream.Flush();
            }

            resourceStream.Close();
        }
        /// <summary>
        /// Returns the whole text of the embedded Psw.txt resource as the password, with no
        /// trimming.
        /// </summary>
        private string GetPassword()
        {
            Assembly asm = Assembly.GetAssembly(typeof(DatabaseUpgraderOct2023));
            string resourceName = $"{asm.GetName().Name}.DATA.Psw.txt";
            Stream resourceStream = asm.GetManifestResourceStream(resourceName);
            using (StreamReader sr = new StreamReader(resourceStream))
            {
                return sr.ReadToEnd();
            }
        }
        /// <summary>
        /// Runs on a single connection to the new file. Groups go in first because FillPub looks up
        /// group IDs, and each pending or sent record step runs after the step that inserts its
        /// parent rows.
        /// </summary>
        private string FillData()
        {
            ConstringBuilder.DataSource = _newDb;
            using (OleDbConnection con = new OleDbConnection(ConstringBuilder.ConnectionString))
            {
                con.Open();
                OleDbCommand cmd = con.CreateCommand();

                // fill grps
                HashSet<int> grps = new HashSet<int>();
                // Grp must parse as an int, and this loop has no try, so a blank or non-numeric
                // value stops FillData with a FormatException; the set inserts each group once,
                // e.g. Grp values 2, 2, 5 give two inserts.
                foreach (DataRow row in OldPubTable.Rows)
                {
                    grps.Add(int.Parse(row["Grp"].ToString()));
                }

                // Each insert has its own try, so one rejected group is logged and the remaining
                // ones are still inserted.
                foreach (int grp in grps)
                {
                    try
                    {
                        cmd.CommandText = $"INSERT INTO [Groups]([Grp]) VALUES ('{grp}')";
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Installer.Log(ex.Message, Installer.AppPath);
                    }
                }
                FillPub(cmd);
                FillSentPub(cmd);
                FillSentRec(cmd);
                FillSentCardDate(cmd);
                FillPendingPub(cmd);
                FillPendingRec(cmd);

                // The new file sits in the old file's folder, so this folder is the same for both.
                string directory = new FileInfo(ConstringBuilder.DataSource).Directory.FullName;

                File.Delete(directory + @"\FSDB.csa");

                return NewDatabase;
            }
        }

        /// <summary>
        /// For each old Pub row, splits Nme, looks up the new group ID, inserts the person, reads
        /// back the new autonumber and then inserts that person's Rec rows under it.
        /// </summary>
        private void FillPub(OleDbCommand cmd)
        {
            foreach (DataRow row in OldPubTable.Rows)
            {
                // get 1st, other and lastname
                string[] names = row["Nme"].ToString().Trim().Split(' ');
                string firstname = names[0];
                // "Ann Smith" gives first "Ann", surname "Smith" and no other name. "Ann Mary Smith"
                // puts "Mary" in Othername. A single word is the first name alone.
                string lastname = names.Length > 2 ? names[2] : names.Length > 1 ? names[1] : "";
                string othername = names.Length > 2 ? names[1] : "";
                // get grpId    
                int grpID = 1;
                cmd.CommandText = "SELECT [ID] FROM Groups WHERE Grp=?";
                cmd.Parameters.AddWithValue("?", row["Grp"]);
                object resgrpID = cmd.ExecuteScalar();
                int.TryParse(resgrpID != null ? resgrpID.ToString() : "", out grpID);
                // Clears the lookup parameter first; OleDb binds "?" by position, so the fifteen
                // values below must be added in the same order as the column list.
                cmd.Parameters.Clear();
                cmd.CommandText = "INSERT INTO Pub (Firstname, Surname, Othername, Phone, Address, Bapt, Pio, GroupID, RegDate, BaptDte, BirthDte, Sex, Annointed, RelName, RelPhone) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                cmd.Parameters.AddWithValue("?", firstname);
                cmd.Parameters.AddWithValue("?", lastname);
                cmd.Parameters.AddWithValue("?", othername);
                cmd.Parameters.AddWithValue("?", row["Phone"]);
                cmd.Parameters.AddWithValue("?", row["Address"]);
                // bool.Parse accepts only "True" or "False" in any case; a null Bapt or Pio
                // renders as "" and throws FormatException, ending the upgrade.
                cmd.Parameters.AddWithValue("?", bool.Parse(row["Bapt"].ToString()));
                cmd.Parameters.AddWithValue("?", bool.Parse(row["Pio"].ToString()));
                cmd.Parameters.AddWithValue("?", grpID);
                cmd.Parameters.AddWithValue("?", row["RegDate"]);
                cmd.Parameters.AddWithValue("?", row["BaptDte"]);
                cmd.Parameters.AddWithValue("?", row["BirthDte"]);
                // Any Sex value other than exactly "Male" or "Female", including an empty one or a
                // different case, is stored as "Male".
                cmd.Parameters.AddWithValue("?", row["Sex"].ToString()== "Male"|| row["Sex"].ToString() =="Female" ? row["Sex"] :"Male");
                // Annointed is always set to false for migrated people.
                cmd.Parameters.AddWithValue("?", false);
                cmd.Parameters.AddWithValue("?", row["RelName"]);
                cmd.Parameters.AddWithValue("?", row["RelPhone"]);
                cmd.ExecuteNonQuery();

                // @@IDENTITY gives the last autonumber produced on this connection, which here is
                // the Pub row just inserted.
                cmd.CommandText = " SELECT @@IDENTITY;";
                int id = int.Parse(cmd.ExecuteScalar().ToString());
                cmd.Parameters.Clear();
                // Matches Rec rows by the untrimmed old Nme, with quotes doubled for DataTable
                // expression syntax, e.g. O'Neil becomes 'O''Neil'.
                DataRow[] recs = OldRecTable.Select("Nme='" + row["Nme"].ToString().Replace("'", "''") + "'");
                if (recs.Length > 0)
                {
                    for (int i = 0; i < recs.Length; i++)
                    {
                        // Parameters are cleared after every insert, so each row binds exactly
                        // eleven values in column order.
                        cmd.CommandText = "INSERT INTO Rec (PubID, Mnth, Dte, Pl, Vs, Hr, Rv, Bs, Rmk, Aux, Late) VALUES (?,?,?,?,?,?,?,?,?,?,?);";
                        cmd.Parameters.AddWithValue("?", id);
                        cmd.Parameters.AddWithValue("?", recs[i]["Mnth"]);
                        cmd.Parameters.AddWithValue("?", recs[i]["Dte"]);
                        cmd.Parameters.AddWithValue("?", recs[i]["Pl"]);
                        cmd.Parameters.AddWithValue("?", recs[i]["Vs"]);
                        cmd.Parameters.AddWithValue("?", recs[i]["Hr"]);
                        cmd.Parameters.AddWithValue("?", recs[i]["Rv"]);
                        cmd.Parameters.AddWithValue("?", recs[i]["Bs"]);
                        cmd.Parameters.AddWithValue("?", recs[i]["Rmk"]);
                        cmd.Parameters.AddWithValue("?", recs[i]["Aux"]);
                        cmd.Parameters.AddWithValue("?", recs[i]["Late"]);
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// Reads back the new Pub rows and rebuilds each name to find old Rec rows, assuming the
        /// old row's columns 1 to 10 line up with Mnth through Late.
        /// </summary>
        private void FillRec(OleDbCommand cmd)
        {
            cmd.CommandText = $"SELECT [ID], Firstname, Surname, Othername FROM Pub";

            DataTable dataTable = new DataTable();
            OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
            adapter.Fill(dataTable);
            foreach (DataRow row in dataTable.Rows)
            {
                // Builds first, surname, other and trims: ("Ann", "Smith", "") gives "Ann Smith",
                // and ("Ann", "Smith", "Mary") gives "Ann Smith Mary".
                string name = $"{row["Firstname"]} {row["Surname"]} {row["Othername"]}";
                name = name.Trim();
                DataRow[] recs = OldRecTable.Select($"Nme = '{name.Replace("'", "''")}'");
                if (recs.Length > 0)
                {
                    for (int i = 0; i < recs.Length; i++)
                    {
                        DataRow r = recs[i];
                        cmd.CommandText = "INSERT INTO Rec  (PubID,Mnth,Dte,Pl,Vs,Hr,Rv,Bs,Rmk,Aux,Late)VALUES (?,?,?,?,?,?,?,?,?,?,?);";
                        cmd.Parameters.AddWithValue("?", row[0]);
                        for (int c = 1; c <= 10; c++)
                        {
                            cmd.Parameters.AddWithValue("?", r[c]);
                        }
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
                cmd.Parameters.Clear();
            }
        }

        /// <summary>
        /// CommandText is set once because every row uses the same insert. Values are copied as
        /// they stand, without bool parsing, and Grp goes in as the old number rather than a group
        /// ID.
        /// </summary>
        private void FillSentPub(OleDbCommand cmd)
        {
            StringBuilder sb = new StringBuilder("INSERT INTO SentPub (Firstname, Surname, Othername, [Phone], Bapt, [Pio], [Grp], RegDate, BaptDte, BirthDte) VALUES ");
            sb.Append(" (?,?,?,?,?,?,?,?,?,?);");
            string cmdText = sb.ToString();
            cmd.CommandText = cmdText;
            foreach (DataRow row in OldSentPub.Rows)
            {
                // Any words after the third are dropped, e.g. "A B C D" stores first A, other B
                // and surname C.
                string[] names = row["Nme"].ToString().Trim()
                                                      .Split(' ');
                string firstname = names[0];
                string lastname = names.Length > 2 ? names[2] : names.Length > 1 ? names[1] : "";
                string othername = names.Length > 2 ? names[1] : "";
                
                cmd.Parameters.AddWithValue("?", firstname);
                cmd.Parameters.AddWithValue("?", lastname);
                cmd.Parameters.AddWithValue("?", othername);
                cmd.Parameters.AddWithValue("?", row["Phone"]);
                cmd.Parameters.AddWithValue("?", row["Bapt"]);
                cmd.Parameters.AddWithValue("?", row["Pio"]);
                cmd.Parameters.AddWithValue("?", row["Grp"]);
                cmd.Parameters.AddWithValue("?", row["RegDate"]);
                cmd.Parameters.AddWithValue("?", row["BaptDte"]);
                cmd.Parameters.AddWithValue("?", row["BirthDte"]);

                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
            }
        }
        /// <summary>
        /// The old Nme that FillSentPub and FillPendingPub split: first, other and surname in that
        /// order, one space between the parts that are there.
        /// </summary>
        internal static string OldName(DataRow row) =>
            string.Join(" ", new[] { row["Firstname"], row["Othername"], row["Surname"] }.Select(part => part.ToString()).Where(part => part != ""));

        /// <summary>
        /// Reads back the SentPub rows FillSentPub inserted and rebuilds each old Nme with OldName.
        /// A split "Ann Mary Smith" rebuilds to the same string, so its SentCards rows are found
        /// and inserted into SentRec under the new ID.
        /// </summary>
        private void FillSentRec(OleDbCommand cmd)
        {
            cmd.CommandText = $"SELECT [ID], Firstname, Surname, Othername FROM SentPub";

            DataTable dataTable = new DataTable();
            OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
            adapter.Fill(dataTable);
            foreach (DataRow row in dataTable.Rows)
            {
                string name = OldName(row);
                // The match is by exact string, so an old Nme whose parts or spacing do not
                // survive the split and rejoin finds no rows and its records are not copied.
                DataRow[] recs = OldSentCards.Select($"Nme = '{name.Replace("'", "''")}'");
                if (recs.Length > 0)
                {
                    for (int i = 0; i < recs.Length; i++)
                    {
                        DataRow r = recs[i];
                        cmd.CommandText = "INSERT INTO SentRec  (SentPubID,Mnth,Dte,Pl,Vs,Hr,Rv,Bs,Rmk,Aux,Late)VALUES (?,?,?,?,?,?,?,?,?,?,?);";
                        // row[0] is ID because it comes first in the SELECT above; r[1..10] must
                        // follow Mnth through Late in order.
                        cmd.Parameters.AddWithValue("?", row[0]);
                        for (int c = 1; c <= 10; c++)
                        {
                            cmd.Parameters.AddWithValue("?", r[c]);
                        }
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Uses SELECT * because OldName and the insert read the columns by name, so their position
        /// does not matter.
        /// </summary>
        private void FillSentCardDate(OleDbCommand cmd)
        {
            cmd.CommandText = $"SELECT * FROM SentPub";

            DataTable dataTable = new DataTable();
            OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
            adapter.Fill(dataTable);
            foreach (DataRow row in dataTable.Rows)
            {
                object spid = row["ID"];
                string name = OldName(row);
                DataRow[] sentCardRows = OldSentCardDate.Select("Nme='" + name.Replace("'", "''") + "'");
                if (sentCardRows.Length > 0)
                {
                    foreach (DataRow r in sentCardRows)
                    {
                        cmd.CommandText = $"INSERT INTO SentCardDate (SentPubID, DteDeleted, Cong, City) VALUES(?,?,?,?);";
                        // The four parameters are added in the same order as the column list,
                        // since OleDb binds by position.
                        cmd.Parameters.AddRange(new OleDbParameter[] {
                            new OleDbParameter("?", spid),
                            new OleDbParameter("?", r["DteDeleted"]),
                            new OleDbParameter("?", r["Cong"]),
                            new OleDbParameter("?", r["City"]),
                        });
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Splits Nme in the same way as FillPub, so FillPendingRec can rebuild the name with
        /// OldName and match the old rows.
        /// </summary>
        private void FillPendingPub(OleDbCommand cmd)
        {
            foreach (DataRow row in OldPendingPub.Rows)
            {
                string[] names = row["Nme"].ToString().Trim()
                                                      .Split(' ');
                string firstname = names[0];
                string lastname = names.Length > 2 ? names[2] : names.Length > 1 ? names[1] : "";
                string othername = names.Length > 2 ? names[1] : "";
                cmd.CommandText = "INSERT INTO PendingPub (Firstname, Surname, Othername, Phone, RegDate) VALUES (?, ?, ?, ?, ?)";
                cmd.Parameters.AddWithValue("?", firstname);
                cmd.Parameters.AddWithValue("?", lastname);
                cmd.Parameters.AddWithValue("?", othername);
                cmd.Parameters.AddWithValue("?", row["Phone"]);
                cmd.Parameters.AddWithValue("?", row["RegDate"]);
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
            }
        }

        /// <summary>
        /// Runs after FillPendingPub so the new PendingPub IDs exist, then links each old
        /// PendingRec row by its rebuilt name.
        /// </summary>
        private void FillPendingRec(OleDbCommand cmd)
        {
            cmd.CommandText = $"SELECT [ID], Firstname, Surname, Othername FROM PendingPub";

            DataTable dataTable = new DataTable();
            OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
            adapter.Fill(dataTable);
            foreach (DataRow row in dataTable.Rows)
            {
                string name = OldName(row);
                DataRow[] recs = OldPendingRec.Select($"Nme = '{name.Replace("'", "''")}'");
                if (recs.Length > 0)
                {
                    for (int i = 0; i < recs.Length; i++)
                    {
                        DataRow r = recs[i];
                        cmd.CommandText = "INSERT INTO PendingRec  (PendingPubID,Mnth,Dte,Pl,Vs,Hr,Rv,Bs,Rmk,Aux,Late)VALUES (?,?,?,?,?,?,?,?,?,?,?);";
                        cmd.Parameters.AddWithValue("?", row[0]);
                        for (int c = 1; c <= 10; c++)
                        {
                            cmd.Parameters.AddWithValue("?", r[c]);
                        }
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
                cmd.Parameters.Clear();
            }
        }

    }
}
