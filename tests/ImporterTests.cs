/*
 * Tests Importer, which copies the members and given related tables of another program database
 * into the user's own file and reports progress through a BackgroundWorker. Each test builds its
 * databases from the bundled template with MakeDatabase and fills them with parameterised inserts
 * made by Pub and Rec. It then awaits Import and checks the three-element result: two counts and a
 * status text. A cancelled run and a failed insert must both leave the user's file with only its
 * earlier rows.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CustomSetup;
using DataExchange;
using Xunit;

namespace BackEnd.Tests
{
    public class ImporterTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and the fixed
        /// file names never clash.
        /// </summary>
        readonly string _folder = Db.TempFolder();

        /// <summary>A database of the program, from the bundled template, holding the given rows.</summary>
        string Database(string name, params object[] rows)
        {
            string path = Path.Combine(_folder, name);
            // The template is written first, so the inserts find the program's tables.
            DatabaseUpgraderOct2023.MakeDatabase(path);
            Db.Run(path, rows);
            return path;
        }

        /// <summary>
        /// Members differ only by ID and first name. The surname and the two flags are the same for
        /// all.
        /// </summary>
        static object[] Pub(int id, string firstname) =>
            new object[] { "INSERT INTO Pub (ID, Firstname, Surname, Bapt, Pio) VALUES (?,?,?,?,?)", id, firstname, "Mensah", true, false };

        static object[] Rec(int pubId, string month) =>
            new object[] { "INSERT INTO Rec (PubID, Mnth, Hr, Aux) VALUES (?,?,?,?)", pubId, month, 10, false };

        static BackgroundWorker Worker() => new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

        static string[] Column(string path, string sql) => Db.Query(path, sql).Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();

        string Own() => Database("Own.mdb", Pub(1, "Ann"), Rec(1, "SEPTEMBER 2023"));

        /// <summary>
        /// Only member 1 and its record also exist in Own, so members 2 and 3 are new by ID.
        /// </summary>
        string Other() => Database("Other.mdb", Pub(1, "Ann"), Pub(2, "Kofi"), Pub(3, "Esi"),
            Rec(1, "SEPTEMBER 2023"), Rec(2, "SEPTEMBER 2023"), Rec(3, "OCTOBER 2023"));

        [Fact]
        public async Task ImportAddsOnlyTheRowsThatAreNewByKeyAndLeavesTheUsersFileAsItWas()
        {
            string own = Own(), other = Other();
            byte[] otherBefore = File.ReadAllBytes(other);
            // A snapshot of .csa files in the temp folder. Comparing it afterwards shows the
            // import leaves no such copy behind.
            var copiesBefore = Directory.GetFiles(Path.GetTempPath(), "*.csa");
            var worker = Worker();
            int lastPercent = -1;
            // Only the last reported percentage is kept, and it must reach 100 by the end.
            worker.ProgressChanged += (s, e) => lastPercent = e.ProgressPercentage;

            var importer = new Importer(own, other, Db.ConString(own), "Pub", "Rec");
            object[] result = await importer.Import(worker);

            Assert.Equal(new object[] { 2, 4, "Finished" }, result);
            Assert.Equal(100, lastPercent);
            Assert.Equal(new[] { "Ann", "Kofi", "Esi" }, Column(own, "SELECT Firstname FROM Pub ORDER BY ID"));
            Assert.Equal(new[] { "1 SEPTEMBER 2023", "2 SEPTEMBER 2023", "3 OCTOBER 2023" },
                Db.Query(own, "SELECT PubID, Mnth FROM Rec ORDER BY PubID").Rows.Cast<DataRow>().Select(r => $"{r[0]} {r[1]}"));
            // Byte-for-byte equality shows the other database is only read.
            Assert.Equal(otherBefore, File.ReadAllBytes(other));
            Assert.Equal(copiesBefore, Directory.GetFiles(Path.GetTempPath(), "*.csa"));
        }

        [Fact]
        public async Task NothingNewGivesZerosAndFinished()
        {
            string own = Own();
            // A byte copy of the user's file, so every row already exists and nothing counts as
            // new.
            File.Copy(own, Path.Combine(_folder, "Same.mdb"));
            var importer = new Importer(own, Path.Combine(_folder, "Same.mdb"), Db.ConString(own), "Pub", "Rec");
            Assert.Equal(new object[] { 0, 0, "Finished" }, await importer.Import(Worker()));
        }

        [Fact]
        public async Task ACancelledImportRollsBack()
        {
            string own = Own();
            var importer = new Importer(own, Other(), Db.ConString(own), "Pub", "Rec");
            var worker = Worker();
            // Cancellation is asked for on the first report above zero, so it arrives after the
            // import has begun.
            worker.ProgressChanged += (s, e) => { if (e.ProgressPercentage > 0) worker.CancelAsync(); };

            // Both counts come back as zero, and the file keeps its one member and one record.
            Assert.Equal(new object[] { 0, 0, "Cancelled" }, await importer.Import(worker));
            Assert.Equal(new[] { "Ann" }, Column(own, "SELECT Firstname FROM Pub"));
            Assert.Single(Column(own, "SELECT Mnth FROM Rec"));
        }

        [Fact]
        public async Task AFailedInsertRollsBackAndIsReported()
        {
            const string meetings = "CREATE TABLE meetings ([id] INTEGER PRIMARY KEY, [name] VARCHAR(220))";
            // Both files hold a meetings table keyed on id, and the user's row already takes id 1.
            string own = Database("Own.mdb", Pub(1, "Ann"), meetings, new object[] { "INSERT INTO meetings VALUES (?,?)", 1, "Midweek" });
            // A new meeting by name whose id the program's database already holds.
            string other = Database("Other.mdb", Pub(1, "Ann"), Pub(2, "Kofi"), meetings, new object[] { "INSERT INTO meetings VALUES (?,?)", 1, "Weekend" });

            object[] result = await new Importer(own, other, Db.ConString(own), "Pub", "Meetings").Import(Worker());

            // The id clash makes the import fail. The status text is not "Finished", and the new
            // member from the same import is rolled back as well.
            Assert.Equal(new object[] { 0, 0 }, result.Take(2));
            Assert.NotEqual("Finished", result[2]);
            Assert.Equal(new[] { "Ann" }, Column(own, "SELECT Firstname FROM Pub"));
        }

        /// <summary>
        /// A column made from its name alone must hold strings.
        /// </summary>
        [Fact]
        public void AColumnGivenOnlyItsNameHoldsText() => Assert.Equal(typeof(string), new myDataColumn("Nme").DataType);

        [Fact]
        public void AFileThatIsNoDatabaseOrOfAnOlderLayoutIsRefused()
        {
            string own = Own();
            string text = Path.Combine(_folder, "Notes.csa");
            File.WriteAllText(text, "not a database");
            // A text file is refused while the Importer is being built. The message must name the
            // file after the fragment as written.
            Assert.Contains("valiating " + text, Assert.ThrowsAny<Exception>(() => new Importer(own, text, Db.ConString(own), "Pub")).Message);

            // A real database whose Pub table has the older Nme layout is refused with
            // FormatException specifically.
            string older = Db.Create(Path.Combine(_folder, "Older.csa"), "CREATE TABLE Pub (ID INTEGER, Nme TEXT(100))");
            Assert.Throws<FormatException>(() => new Importer(own, older, Db.ConString(own), "Pub", "Rec"));
        }
    }
}
