/*
 * Moves data from an older Access database into a new copy of a template database that is embedded
 * in the assembly. The constructor points a shared Jet connection-string builder at the old file
 * and adds a password read from another embedded resource. UpgradeDatabase reads seven old tables
 * into in-memory DataTables, writes the template next to the old file, points the builder at the
 * new file and inserts the rows. Names stored as one field are split into first, other and
 * surname. Child rows are linked to their new parent IDs by matching the old name text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Reflection;
using System.Text;

namespace CustomSetup
{
    public class DatabaseUpgrader
    {
        /// <summary>
        /// Path of the source database, as given to the constructor.
        /// </summary>
        private string _oldDb;
        /// <summary>
        /// Path of the copied template, set by MakeNewDatabase and used by FillData as the
        /// builder's new DataSource.
        /// </summary>
        private string _newDb;
        public string NewDatabase
        {
            get { return _newDb; }
            private set { _newDb = value; }
        }


        /// <summary>
        /// In-memory copies of the old tables, filled by ExtractData and read by the Fill* methods
        /// after the old connection has closed.
        /// </summary>
        DataTable OldPubTable = new DataTable();
        DataTable OldRecTable = new DataTable();
        DataTable OldPendingPub = new DataTable();
        DataTable OldPendingRec = new DataTable();
        DataTable OldSentCards = new DataTable();
        DataTable OldSentPub = new DataTable();
        DataTable OldSentCardDate = new DataTable();
        /// <summary>
        /// Shared by every connection in the class. Its DataSource starts as the old file and is
        /// switched to the new file in FillData.
        /// </summary>
        OleDbConnectionStringBuilder ConstringBuilder = new OleDbConnectionStringBuilder("Provider=Microsoft.Jet.OLEDB.4.0; User ID = Admin; ");

        public DatabaseUpgrader(string old)
        {
            _oldDb = old;
            ConstringBuilder.DataSource = _oldDb;
            String realPsw = GetPassword();
            // The password comes from the embedded resource, so the same builder can open both the
            // old file and the new one.
            ConstringBuilder.Add("Jet OLEDB:Database Password", realPsw);
        }

        /// <summary>
        /// The order matters. The old tables must be in memory before the template is written,
        /// because an old file named FSDB.mdb in the same folder would be overwritten.
        /// </summary>
        public void UpgradeDatabase()
        {
            ExtractData();

            MakeNewDatabase();
            FillData();
        }


        /// <summary>
        /// Fills one table and logs any exception with Installer.Log instead of throwing. A table
        /// that is missing from the old database is left empty or partly filled, and the upgrade
        /// goes on.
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
        /// Reuses one command, changing only its text, and builds a new adapter for each query. If
        /// the connection fails to open it throws; otherwise it returns true.
        /// </summary>
        private bool ExtractData()
        {
            using (OleDbConnection con = new OleDbConnection(ConstringBuilder.ConnectionString))
            {
                con.Open();
                OleDbCommand cmd = con.CreateCommand();
                cmd.CommandText = "SELECT * FROM Pub";
                OleDbDataAdapter OleDbAdpt = new OleDbDataAdapter(cmd);
                Fill(ref OleDbAdpt, ref OldPubTable);
                cmd.CommandText = "SELECT * FROM Rec";
                OleDbAdpt = new OleDbDataAdapter(cmd);
                Fill(ref OleDbAdpt, ref OldRecTable);
                cmd.CommandText = "SELECT * FROM SentPub";
                OleDbAdpt = new OleDbDataAdapter(cmd);
                Fill(ref OleDbAdpt, ref OldSentPub);

                cmd.CommandText = "SELECT * FROM SentCards";
                OleDbAdpt = new OleDbDataAdapter(cmd);
                Fill(ref OleDbAdpt, ref OldSentCards);

                cmd.CommandText = "SELECT * FROM SentCardDate";
                OleDbAdpt = new OleDbDataAdapter(cmd);
                Fill(ref OleDbAdpt, ref OldSentCardDate);


                cmd.CommandText = "SELECT * FROM PendingPub";
                OleDbAdpt = new OleDbDataAdapter(cmd);
                Fill(ref OleDbAdpt, ref OldPendingPub);

                cmd.CommandText = "SELECT * FROM PendingRec";
                OleDbAdpt = new OleDbDataAdapter(cmd);
                Fill(ref OleDbAdpt, ref OldPendingRec);

                return true;
            }
        }

        /// <summary>
        /// Writes the template next to the old file as FSDB.mdb and records that full path in
        /// NewDatabase.
        /// </summary>
        private void MakeNewDatabase()
        {
            // Get the resource into a stream.
            string newDb = new FileInfo(ConstringBuilder.DataSource).Directory.FullName;
            Assembly _assembly = Assembly.GetExecutingAssembly();
            // Uses a fixed resource name. GetManifestResourceStream returns null when the name is
            // not found, and the loop below would then throw.
            Stream resourceStream = _assembly.GetManifestResourceStream("csap.DATA.FSDB.mdb");
            using (FileStream fileStream = File.Create(newDb + @"\FSDB.mdb"))
            {
                // Copies one byte at a time until the stream position reaches its length.
                while (resourceStream.Position < resourceStream.Length)
                {
                    byte theByte = (byte)resourceStream.ReadByte();
                    fileStream.WriteByte(theByte);
                }
                fileStream.Flush();
            }
            resourceStream.Close();
            NewDatabase = newDb + "\\FSDB.mdb";
        }
        /// <summary>
        /// Writes the same embedded template to any path. The resource name here is prefixed with
        /// the assembly's own name, not a fixed prefix.
        /// </summary>
        public static void MakeDatabase(string databaseFileName)
        {
            // Get the resource into a stream.
            Assembly _assembly = Assembly.GetAssembly(typeof(DatabaseUpgraderOct2023));
            Stream resourceStream = _assembly.GetManifestResourceStream(_assembly.GetName().Name + ".DATA.FSDB.mdb");
            using (FileStream fileStream = File.Create(databaseFileName))
            {
                while (resourceStream.Position < resourceStream.Length)
                {
                    byte theByte = (byte)resourceStream.ReadByte();
                    fileStream.WriteByte(theByte);
                }
                fileStream.Flush();
            }
            resourceStream.Close();
        }
        /// <summary>
        /// Returns the whole text of the embedded resource unchanged, including any trailing line
        /// break, and uses it as the database password.
        /// </summary>
        private string GetPassword()
        {
            Assembly _assembly = Assembly.GetAssembly(typeof(DatabaseUpgraderOct2023));
            Stream resourceStream = _assembly.GetManifestResourceStream(_assembly.GetName().Name + ".DATA.Psw.txt");
            using (StreamReader reader = new StreamReader(resourceStream))
            {
                return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// Writes all the cached rows into the new file on a single connection. Groups must be
        /// written before FillPub, which looks up their IDs. Each *Pub table must be filled before
        /// its matching Rec or card method, which read back the new IDs.
        /// </summary>
        private string FillData()
        {
            ConstringBuilder.DataSource = _newDb;
            using (OleDbConnection con = new OleDbConnection(ConstringBuilder.ConnectionString))
            {
                con.Open();
                OleDbCommand cmd = con.CreateCommand();

                //Fill groups
                HashSet<int> grps = new HashSet<int>();
                foreach (DataRow row in OldPubTable.Rows)
                {
                    grps.Add(int.Parse(row["Grp"].ToString()));
                }
                foreach (int g in grps)
                {
                    try
                    {
                        cmd.CommandText = String.Format("INSERT INTO [Groups]([Grp]) VALUES ('{0}')", g);
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // If one group insert fails, the error is logged and the other groups are
                        // still inserted.
                        Installer.Log(ex.Message, Installer.AppPath);
                    }
                }

                // fill pub
                FillPub(cmd);

                // fill sent pub
                FillSentPub(cmd);

                //fill SentRec
                FillSentRec(cmd);

                //fill new sent card date
                FillSentCardDate(cmd);


                //fill pending pub
                FillPendingPub(cmd);

                //fill pending rec
                FillPendingRec(cmd);

                // DataSource now holds the new file, so this is the new database's folder.
                string newDir = new FileInfo(ConstringBuilder.DataSource).Directory.FullName;


                // File.Delete does not throw if the file does not exist.
                File.Delete(newDir + "\\FSDB.csa");

                return NewDatabase;
            }

        }
        /// <summary>
        /// Splits each old single-field name into parts. "John Paul Smith" gives first John, other
        /// Paul, surname Smith. "John Smith" gives John, Smith and an empty other name. A single
        /// word is the first name alone, and words after the third are dropped.
        /// </summary>
        private void FillPub(OleDbCommand cmd)
        {
            foreach (DataRow pubRow in OldPubTable.Rows)
            {
                string t = pubRow["Nme"].ToString().Trim();
                string[] fullname = t.Split(' ');
                string firstname = fullname[0];
                string lastname = fullname.Length > 2 ? fullname[2] : fullname.Length > 1 ? fullname[1] : "";
                string othername = fullname.Length > 2 ? fullname[1] : "";

                // The value is replaced by TryParse. A group that is not found gives 0, because
                // TryParse writes zero when parsing fails.
                int grpID = 1;
                cmd.CommandText = "SELECT [ID] FROM Groups WHERE Grp=?";
                cmd.Parameters.AddWithValue("?", pubRow["Grp"]);
                object result = cmd.ExecuteScalar();
                int.TryParse(result != null ? result.ToString() : "", out grpID);
                cmd.Parameters.Clear();

                cmd.CommandText = "INSERT INTO Pub (Firstname, Surname, Othername, Phone, Address, Bapt, Pio, GroupID, RegDate, BaptDte, BirthDte, Sex, Annointed, RelName, RelPhone) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                cmd.Parameters.AddWithValue("?", firstname);
                cmd.Parameters.AddWithValue("?", lastname);
                cmd.Parameters.AddWithValue("?", othername);
                cmd.Parameters.AddWithValue("?", pubRow["Phone"]);
                cmd.Parameters.AddWithValue("?", pubRow["Address"]);
                // Boolean.Parse accepts only text such as "True" or "False", so an empty or null
                // value throws here.
                cmd.Parameters.AddWithValue("?", Boolean.Parse(pubRow["Bapt"].ToString()));
                cmd.Parameters.AddWithValue("?", Boolean.Parse(pubRow["Pio"].ToString()));
                cmd.Parameters.AddWithValue("?", grpID);
                cmd.Parameters.AddWithValue("?", pubRow["RegDate"]);
                cmd.Parameters.AddWithValue("?", pubRow["BaptDte"]);
                cmd.Parameters.AddWithValue("?", pubRow["BirthDte"]);
                // Any value other than exactly "Male" or "Female" is stored as "Male".
                cmd.Parameters.AddWithValue("?", (pubRow["Sex"].ToString() == "Male" || pubRow["Sex"].ToString() == "Female") ? pubRow["Sex"] : "Male");
                // Annointed is always written as false; no old column feeds it.
                cmd.Parameters.AddWithValue("?", false);
                cmd.Parameters.AddWithValue("?", pubRow["RelName"]);
                cmd.Parameters.AddWithValue("?", pubRow["RelPhone"]);
                cmd.ExecuteNonQuery();
                //fill Rec
                cmd.CommandText = " SELECT @@IDENTITY;";

                int PubID = int.Parse(cmd.ExecuteScalar().ToString());
                cmd.Parameters.Clear();

                // Quotes are doubled to escape them in the DataTable.Select filter. Matching is on
                // the exact old name text, so every old Rec row with that name is attached to this
                // new person.
                DataRow[] recRows = OldRecTable.Select("Nme='" + pubRow["Nme"].ToString().Replace("'", "''") + "'");

                if (recRows.Length > 0)
                {
                    for (int i = 0; i < recRows.Length; i++)
                    {
                        cmd.CommandText = "INSERT INTO Rec (PubID, Mnth, Dte, Pl, Vs, Hr, Rv, Bs, Rmk, Aux, Late) VALUES (?,?,?,?,?,?,?,?,?,?,?);";
                        cmd.Parameters.AddWithValue("?", PubID);
                        cmd.Parameters.AddWithValue("?", recRows[i]["Mnth"]);
                        cmd.Parameters.AddWithValue("?", recRows[i]["Dte"]);
                        cmd.Parameters.AddWithValue("?", recRows[i]["Pl"]);
                        cmd.Parameters.AddWithValue("?", recRows[i]["Vs"]);
                        cmd.Parameters.AddWithValue("?", recRows[i]["Hr"]);
                        cmd.Parameters.AddWithValue("?", recRows[i]["Rv"]);
                        cmd.Parameters.AddWithValue("?", recRows[i]["Bs"]);
                        cmd.Parameters.AddWithValue("?", recRows[i]["Rmk"]);
                        cmd.Parameters.AddWithValue("?", recRows[i]["Aux"]);
                        cmd.Parameters.AddWithValue("?", recRows[i]["Late"]);

                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
            }
                
        }
        /// <summary>
        /// Rebuilds each name as "First Surname Other" and trims it before matching old Rec rows.
        /// Like the methods below, it copies columns 1 to 10 by position, so the old Rec layout
        /// must hold Mnth to Late in that order after column 0.
        /// </summary>
        private void FillRec(OleDbCommand cmd)
        {
            cmd.CommandText = "SELECT [ID], Firstname, Surname, Othername FROM Pub";
            DataTable allPub = new DataTable();
            OleDbDataAdapter OleDbAdpt2 = new OleDbDataAdapter(cmd);
            OleDbAdpt2.Fill(allPub);

            foreach (DataRow pubRow in allPub.Rows)
            {
                string name = String.Format("{0} {1} {2}", pubRow["Firstname"], pubRow["Surname"], pubRow["Othername"]);
                name = name.Trim();
                DataRow[] recRows = OldRecTable.Select(String.Format("Nme = '{0}'", name.Replace("'", "''")));

                if (recRows.Length > 0)
                {
                    for (int i = 0; i < recRows.Length; i++)
                    {
                        DataRow recRow = recRows[i];

                        cmd.CommandText = "INSERT INTO Rec  (PubID,Mnth,Dte,Pl,Vs,Hr,Rv,Bs,Rmk,Aux,Late)VALUES (?,?,?,?,?,?,?,?,?,?,?);";
                        // Column 0 is [ID], the first column in the SELECT list.
                        cmd.Parameters.AddWithValue("?", pubRow[0]);
                        for (int c = 1; c <= 10; c++)
                            cmd.Parameters.AddWithValue("?", recRow[c]);
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }

                cmd.Parameters.Clear();
            }
        }
        /// <summary>
        /// The command text is set once, because the loop only changes parameters. Bapt, Pio and
        /// Grp are copied as they are; Grp is not mapped to a group ID.
        /// </summary>
        private void FillSentPub(OleDbCommand cmd)
        {
            StringBuilder b = new StringBuilder
                ("INSERT INTO SentPub (Firstname, Surname, Othername, [Phone], Bapt, [Pio], [Grp], RegDate, BaptDte, BirthDte) VALUES ");
            b.Append(" (?,?,?,?,?,?,?,?,?,?);");
            string qry = b.ToString();
            cmd.CommandText = qry;
            foreach (DataRow pubRow in OldSentPub.Rows)
            {
                string t = pubRow["Nme"].ToString().Trim();
                string[] fullname = t.Split(' ');
                string firstname = fullname[0];
                string lastname = fullname.Length > 2 ? fullname[2] : fullname.Length > 1 ? fullname[1] : "";
                string othername = fullname.Length > 2 ? fullname[1] : "";
                cmd.Parameters.AddWithValue("?", firstname);
                cmd.Parameters.AddWithValue("?", lastname);
                cmd.Parameters.AddWithValue("?", othername);
                cmd.Parameters.AddWithValue("?", pubRow["Phone"]);
                cmd.Parameters.AddWithValue("?", pubRow["Bapt"]);
                cmd.Parameters.AddWithValue("?", pubRow["Pio"]);
                cmd.Parameters.AddWithValue("?", pubRow["Grp"]);
                cmd.Parameters.AddWithValue("?", pubRow["RegDate"]);
                cmd.Parameters.AddWithValue("?", pubRow["BaptDte"]);
                cmd.Parameters.AddWithValue("?", pubRow["BirthDte"]);
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();                
            }
        }
        /// <summary>
        /// Old SentCards rows are matched to each new SentPub row by the name text that
        /// DatabaseUpgraderOct2023.OldName returns for that row. Each match is inserted under the
        /// new row's ID.
        /// </summary>
        private void FillSentRec(OleDbCommand cmd)
        {
            cmd.CommandText = "SELECT [ID], Firstname, Surname, Othername FROM SentPub";
            DataTable allPub = new DataTable();
            OleDbDataAdapter OleDbAdpt2 = new OleDbDataAdapter(cmd);
            OleDbAdpt2.Fill(allPub);

            foreach (DataRow pubRow in allPub.Rows)
            {
                string name = DatabaseUpgraderOct2023.OldName(pubRow);
                DataRow[] recRows = OldSentCards.Select(String.Format("Nme = '{0}'", name.Replace("'", "''")));
                if (recRows.Length > 0)
                {
                    for (int i = 0; i < recRows.Length; i++)
                    {
                        DataRow recRow = recRows[i];
                        cmd.CommandText = "INSERT INTO SentRec  (SentPubID,Mnth,Dte,Pl,Vs,Hr,Rv,Bs,Rmk,Aux,Late)VALUES (?,?,?,?,?,?,?,?,?,?,?);";
                        cmd.Parameters.AddWithValue("?", pubRow[0]);
                        for (int c = 1; c <= 10; c++)
                            cmd.Parameters.AddWithValue("?", recRow[c]);

                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// Gives each new SentPub row its SentCardDate rows from the old table, matched by name in
        /// the same way as FillSentRec.
        /// </summary>
        private void FillSentCardDate(OleDbCommand cmd)
        {
            cmd.CommandText = "SELECT * FROM SentPub";
            DataTable allPub = new DataTable();
            OleDbDataAdapter OleDbAdpt2 = new OleDbDataAdapter(cmd);
            OleDbAdpt2.Fill(allPub);

            //fill the table

            foreach (DataRow pubRow in allPub.Rows)
            {
                object ID = pubRow["ID"];
                string nme = DatabaseUpgraderOct2023.OldName(pubRow);

                DataRow[] sentCardRows = OldSentCardDate.Select("Nme='" + nme.Replace("'", "''") + "'");
                if (sentCardRows.Length > 0)
                {
                    foreach (DataRow sentCardRow in sentCardRows)
                    {
                        cmd.CommandText = "INSERT INTO SentCardDate (SentPubID, DteDeleted, Cong, City) VALUES(?,?,?,?);";
                        // OleDb parameters are matched by position, so their order must follow the
                        // column list in the INSERT.
                        cmd.Parameters.AddRange(new OleDbParameter[] { new OleDbParameter("?", ID), 
                                    new OleDbParameter("?", sentCardRow["DteDeleted"]), 
                                    new OleDbParameter("?", sentCardRow["Cong"]), 
                                    new OleDbParameter("?", sentCardRow["City"])});
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
            }

            
        }
        
        /// <summary>
        /// Only name parts, Phone and RegDate are copied. Names are split as in FillPub.
        /// </summary>
        private void FillPendingPub(OleDbCommand cmd)
        {
            foreach (DataRow pubRow in OldPendingPub.Rows)
            {
                string t = pubRow["Nme"].ToString().Trim();
                string[] fullname = t.Split(' ');
                string firstname = fullname[0];
                string lastname = fullname.Length > 2 ? fullname[2] : fullname.Length > 1 ? fullname[1] : "";
                string othername = fullname.Length > 2 ? fullname[1] : "";

                cmd.CommandText = "INSERT INTO PendingPub (Firstname, Surname, Othername, Phone, RegDate) VALUES (?, ?, ?, ?, ?)";
                cmd.Parameters.AddWithValue("?", firstname);
                cmd.Parameters.AddWithValue("?", lastname);
                cmd.Parameters.AddWithValue("?", othername);
                cmd.Parameters.AddWithValue("?", pubRow["Phone"]);
                cmd.Parameters.AddWithValue("?", pubRow["RegDate"]);
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
            }
        }
        /// <summary>
        /// Reads back the new PendingPub IDs and attaches the old PendingRec rows, matched by name.
        /// Columns are copied by position as in FillRec.
        /// </summary>
        private void FillPendingRec(OleDbCommand cmd)
        {
            cmd.CommandText = "SELECT [ID], Firstname, Surname, Othername FROM PendingPub";
            DataTable allPub = new DataTable();
            OleDbDataAdapter OleDbAdpt2 = new OleDbDataAdapter(cmd);
            OleDbAdpt2.Fill(allPub);

            foreach (DataRow pubRow in allPub.Rows)
            {
                string name = DatabaseUpgraderOct2023.OldName(pubRow);
                DataRow[] recRows = OldPendingRec.Select(String.Format("Nme = '{0}'", name.Replace("'", "''")));

                if (recRows.Length > 0)
                {
                    for (int i = 0; i < recRows.Length; i++)
                    {
                        DataRow recRow = recRows[i];

                        cmd.CommandText = "INSERT INTO PendingRec  (PendingPubID,Mnth,Dte,Pl,Vs,Hr,Rv,Bs,Rmk,Aux,Late)VALUES (?,?,?,?,?,?,?,?,?,?,?);";
                        cmd.Parameters.AddWithValue("?", pubRow[0]);
                        for (int c = 1; c <= 10; c++)
                            cmd.Parameters.AddWithValue("?", recRow[c]);
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }

                cmd.Parameters.Clear();
            }
        }

    }
}
