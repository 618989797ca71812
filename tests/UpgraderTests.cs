/*
 * Tests the two upgraders, which move an older database keyed everywhere by the full name in Nme
 * into the template's FSDB.mdb with ID keys and split names. OldDatabase writes that older layout
 * as FSDB.csa, and Pub and Record build parameterised insert rows for it. After UpgradeDatabase
 * the tests read the new file with joins on the ID columns. These show that members, records,
 * moved-away members with their transfer details, and pending members all arrive linked, and that
 * the older file is deleted.
 */
using System;
using System.IO;
using System.Linq;
using CustomSetup;
using Xunit;

namespace BackEnd.Tests
{
    public class UpgraderTests
    {
        /// <summary>
        /// The shared column list of the four older record tables: eleven columns, matching the
        /// eleven "?" in AddRec.
        /// </summary>
        const string Rec = "(Nme TEXT(100), Mnth TEXT(50), Dte DATETIME, Pl INTEGER, Vs INTEGER, Hr DOUBLE, Rv INTEGER, Bs INTEGER, Rmk TEXT(100), Aux BIT, Late BIT)";
        /// <summary>
        /// Twelve placeholders, filled in Pub's column order because the statement names no
        /// columns.
        /// </summary>
        const string AddPub = "INSERT INTO Pub VALUES (?,?,?,?,?,?,?,?,?,?,?,?)";
        /// <summary>
        /// {0} takes the table name through string.Format, so one statement serves Rec, SentCards
        /// and PendingRec.
        /// </summary>
        const string AddRec = "INSERT INTO {0} VALUES (?,?,?,?,?,?,?,?,?,?,?)";

        /// <summary>An older database as the program kept it before October 2023: rows keyed by full name.</summary>
        internal static string OldDatabase(string folder, params object[] rows)
        {
            // The older file is always named FSDB.csa. InstallerTests relies on this name to place
            // one in DATA.
            string path = Db.Create(Path.Combine(folder, "FSDB.csa"),
                "CREATE TABLE Pub (Nme TEXT(100), Phone TEXT(50), Address TEXT(100), Bapt BIT, Pio BIT, Grp INTEGER, RegDate DATETIME, BaptDte DATETIME, BirthDte DATETIME, Sex TEXT(20), RelName TEXT(100), RelPhone TEXT(50))",
                "CREATE TABLE Rec " + Rec, "CREATE TABLE SentCards " + Rec, "CREATE TABLE PendingRec " + Rec,
                "CREATE TABLE SentPub (Nme TEXT(100), Phone TEXT(50), Bapt BIT, Pio BIT, Grp INTEGER, RegDate DATETIME, BaptDte DATETIME, BirthDte DATETIME)",
                "CREATE TABLE SentCardDate (Nme TEXT(100), DteDeleted DATETIME, Cong TEXT(100), City TEXT(100))",
                "CREATE TABLE PendingPub (Nme TEXT(100), Phone TEXT(50), RegDate DATETIME)");
            // Rows are inserted only after every table exists.
            Db.Run(path, rows);
            return path;
        }

        /// <summary>
        /// The values follow Pub's column order: name, phone, address, baptised, pioneer, group,
        /// three dates, sex and two relative fields.
        /// </summary>
        internal static object[] Pub(string name, int group, string sex = "Male") =>
            new object[] { AddPub, name, "0244", "Accra", true, false, group, new DateTime(2020, 1, 5), new DateTime(2010, 3, 1), new DateTime(1990, 7, 2), sex, "Kin", "0200" };

        /// <summary>
        /// Every record gets the same date and counts. Only the name, month and hours differ, so
        /// the hours tell records apart.
        /// </summary>
        static object[] Record(string table, string name, string month, double hours) =>
            new object[] { string.Format(AddRec, table), name, month, new DateTime(2023, 10, 1), 1, 2, hours, 3, 4, "ok", false, false };

        /// <summary>Both upgraders, the older one and the October 2023 one, move the same rows.</summary>
        [Theory, InlineData(false), InlineData(true)]
        public void UpgradeMovesMembersRecordsMovedAwayAndPendingIntoTheTemplate(bool october2023)
        {
            string folder = Db.TempFolder();
            // The names have one, two or three words, the members fall into groups 1 and 2, and
            // one member has two records. Two moved-away members each have a card and a transfer
            // row, and three pending members each have one record.
            string old = OldDatabase(folder,
                Pub("Ann Smith", 1), Pub("John Paul Mensah", 2), Pub("Kofi Boateng", 1), Pub("Kwame", 2),
                Record("Rec", "Ann Smith", "SEPTEMBER 2023", 10), Record("Rec", "Ann Smith", "OCTOBER 2023", 12),
                Record("Rec", "John Paul Mensah", "SEPTEMBER 2023", 5), Record("Rec", "Kwame", "MAY 2023", 8),
                new object[] { "INSERT INTO SentPub VALUES (?,?,?,?,?,?,?,?)", "Ama Efua Owusu", "0555", true, true, 3, new DateTime(2019, 1, 1), new DateTime(2015, 1, 1), new DateTime(1980, 1, 1) },
                Record("SentCards", "Ama Efua Owusu", "AUGUST 2023", 30),
                new object[] { "INSERT INTO SentCardDate VALUES (?,?,?,?)", "Ama Efua Owusu", new DateTime(2023, 9, 2), "North", "Kumasi" },
                new object[] { "INSERT INTO SentPub VALUES (?,?,?,?,?,?,?,?)", "Yaw Boateng", "0556", true, false, 1, new DateTime(2018, 1, 1), new DateTime(2014, 1, 1), new DateTime(1985, 1, 1) },
                Record("SentCards", "Yaw Boateng", "JULY 2023", 20),
                new object[] { "INSERT INTO SentCardDate VALUES (?,?,?,?)", "Yaw Boateng", new DateTime(2023, 8, 3), "South", "Tamale" },
                new object[] { "INSERT INTO PendingPub VALUES (?,?,?)", "Yaw Darko", "0277", new DateTime(2023, 5, 1) },
                Record("PendingRec", "Yaw Darko", "MAY 2023", 4),
                new object[] { "INSERT INTO PendingPub VALUES (?,?,?)", "Kofi Adu Darko", "0278", new DateTime(2023, 6, 1) },
                Record("PendingRec", "Kofi Adu Darko", "JUNE 2023", 6),
                new object[] { "INSERT INTO PendingPub VALUES (?,?,?)", "Esi", "0279", new DateTime(2023, 7, 1) },
                Record("PendingRec", "Esi", "JULY 2023", 2));
            // A larger file of that name, left by an earlier run, is replaced whole.
            string mdb = Path.Combine(folder, "FSDB.mdb");
            // 1 << 20 is 1,048,576 bytes of zeros.
            File.WriteAllBytes(mdb, new byte[1 << 20]);

            // Both upgraders take only the older file's path and write FSDB.mdb beside it.
            if (october2023) new DatabaseUpgraderOct2023(old).UpgradeDatabase();
            else new DatabaseUpgrader(old).UpgradeDatabase();

            // A file shorter than 1 << 20 bytes shows it was replaced, not written over in place.
            Assert.True(new FileInfo(mdb).Length < 1 << 20);
            Assert.False(File.Exists(old));
            // Groups holds each distinct Grp once: four members give just 1 and 2.
            Assert.Equal(new[] { 1, 2 }, Db.Query(mdb, "SELECT Grp FROM Groups ORDER BY Grp").Rows.Cast<System.Data.DataRow>().Select(r => (int)r[0]));

            var pubs = Db.Query(mdb, "SELECT Pub.ID, Firstname, Othername, Surname, Groups.Grp FROM Pub INNER JOIN Groups ON Pub.GroupID = Groups.ID ORDER BY Pub.ID");
            // Names are split on spaces. Three words fill Firstname, Othername and Surname, two
            // leave Othername empty, and one fills only Firstname. An empty column prints as
            // nothing between the bars.
            Assert.Equal(new[] { "Ann||Smith|1", "John|Paul|Mensah|2", "Kofi||Boateng|1", "Kwame|||2" },
                pubs.Rows.Cast<System.Data.DataRow>().Select(r => $"{r[1]}|{r[2]}|{r[3]}|{r[4]}"));
            // Records are found by the member's new ID and ordered by hours, 10 before 12.
            var annRecords = Db.Query(mdb, $"SELECT Mnth, Hr, Dte FROM Rec WHERE PubID = {pubs.Rows[0]["ID"]} ORDER BY Hr");
            Assert.Equal(new[] { "SEPTEMBER 2023", "OCTOBER 2023" }, annRecords.Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
            // Each record keeps its Dte.
            Assert.Equal(new DateTime(2023, 10, 1), annRecords.Rows[0]["Dte"]);
            Assert.Equal(1, Db.Query(mdb, $"SELECT * FROM Rec WHERE PubID = {pubs.Rows[1]["ID"]}").Rows.Count);
            // The fourth member, with a one-word name, keeps its single record.
            Assert.Equal(1, Db.Query(mdb, $"SELECT * FROM Rec WHERE PubID = {pubs.Rows[3]["ID"]}").Rows.Count);

            // Each member with a record (and transfer date), so a record that is not found leaves its member out.
            var sent = Db.Query(mdb, "SELECT Firstname, Othername, Surname, Grp, Hr FROM SentPub INNER JOIN SentRec ON SentPub.ID = SentRec.SentPubID ORDER BY SentPub.ID");
            // Grp is read from SentPub itself, so group 3 arrives even though Groups holds only 1
            // and 2.
            Assert.Equal(new[] { "Ama|Efua|Owusu|3|30", "Yaw||Boateng|1|20" }, sent.Rows.Cast<System.Data.DataRow>().Select(r => $"{r[0]}|{r[1]}|{r[2]}|{r[3]}|{r[4]}"));
            var moved = Db.Query(mdb, "SELECT Surname, DteDeleted, Cong, City FROM SentPub INNER JOIN SentCardDate ON SentPub.ID = SentCardDate.SentPubID ORDER BY SentPub.ID");
            Assert.Equal(new[] { "Owusu North Kumasi", "Boateng South Tamale" }, moved.Rows.Cast<System.Data.DataRow>().Select(r => $"{r[0]} {r[2]} {r[3]}"));
            // The transfer date, congregation and city attach to each moved-away member through
            // SentPubID.
            Assert.Equal(new[] { new DateTime(2023, 9, 2), new DateTime(2023, 8, 3) }, moved.Rows.Cast<System.Data.DataRow>().Select(r => (DateTime)r[1]));

            var pending = Db.Query(mdb, "SELECT Firstname, Othername, Surname, Mnth FROM PendingPub INNER JOIN PendingRec ON PendingPub.ID = PendingRec.PendingPubID ORDER BY PendingPub.ID");
            // Pending names split the same way, and their records link through PendingPubID.
            Assert.Equal(new[] { "Yaw||Darko|MAY 2023", "Kofi|Adu|Darko|JUNE 2023", "Esi|||JULY 2023" }, pending.Rows.Cast<System.Data.DataRow>().Select(r => $"{r[0]}|{r[1]}|{r[2]}|{r[3]}"));
        }

        [Fact]
        public void UpgradeStoresAnUnknownSexAsMaleStartsAnnointedFalseAndFindsRecordsOfANameWithAnApostrophe()
        {
            string folder = Db.TempFolder();
            // Sex "M" is neither of the two spelled-out values. The apostrophe in a name must not
            // break the lookup of its record.
            string old = OldDatabase(folder, Pub("Sean O'Neil", 1, "M"), Pub("Esi Ansah", 1, "Female"),
                Record("Rec", "Sean O'Neil", "JUNE 2023", 7));

            new DatabaseUpgraderOct2023(old).UpgradeDatabase();

            var pubs = Db.Query(Path.Combine(folder, "FSDB.mdb"), "SELECT ID, Surname, Sex, Annointed FROM Pub ORDER BY ID");
            // The unknown sex is stored as Male, and Annointed starts as False for both members.
            Assert.Equal(new[] { "O'Neil Male False", "Ansah Female False" },
                pubs.Rows.Cast<System.Data.DataRow>().Select(r => $"{r[1]} {r[2]} {r[3]}"));
            // The apostrophe name's record is found, with its 7 hours.
            Assert.Equal(7.0, Db.Query(Path.Combine(folder, "FSDB.mdb"), $"SELECT Hr FROM Rec WHERE PubID = {pubs.Rows[0]["ID"]}").Rows[0][0]);
        }

        [Fact]
        public void MakeDatabaseWritesTheTemplate()
        {
            string path = Path.Combine(Db.TempFolder(), "New.mdb");
            DatabaseUpgraderOct2023.MakeDatabase(path);
            // The length of the template as freshly written, used as the reference below.
            long length = new FileInfo(path).Length;
            // Over a larger file, each upgrader's copy is the template alone.
            foreach (Action<string> make in new Action<string>[] { DatabaseUpgraderOct2023.MakeDatabase, DatabaseUpgrader.MakeDatabase })
            {
                // Zeros twice the template's length fill the path before each write.
                File.WriteAllBytes(path, new byte[length * 2]);
                make(path);
                // The same length each time shows MakeDatabase replaces the file whole rather than
                // writing into it.
                Assert.Equal(length, new FileInfo(path).Length);
            }

            var pub = Db.Query(path, "SELECT * FROM Pub");
            Assert.Equal(0, pub.Rows.Count);
            // The template's Pub table carries the Annointed column, spelled as in the schema.
            Assert.Contains("Annointed", pub.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(0, Db.Query(path, "SELECT * FROM PendingRec").Rows.Count);
        }
    }
}
