/*
 * Checks that Recorder fills a card PDF form from a member dictionary and a DataTable of monthly
 * records, for one ServiceYear or several. Values reads every AcroForm field's /V back with
 * PdfSharp: a text field gives its string and a check box gives its state name, such as "/Yes" or
 * "/Off". Row gathers the five fields of one month's line. BlankWithFields saves altered copies of
 * the blank card so the realignment path and a missing field can be tested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using CPRFactory;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Recorder keeps the form in a static field, so these tests run one at a time.</summary>
    public class RecorderTests
    {
        /// <summary>
        /// Each test instance gets its own folder, so "Card.pdf" and "Changed.pdf" never clash
        /// between tests.
        /// </summary>
        readonly string _folder = Db.TempFolder();
        /// <summary>
        /// BlankCard.pdf must be deployed beside the test assembly.
        /// </summary>
        readonly string _blank = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BlankCard.pdf");
        /// <summary>
        /// WorkerReportsProgress is on, so ReportProgress calls on this worker are allowed. No
        /// handler is attached.
        /// </summary>
        readonly BackgroundWorker _worker = new BackgroundWorker { WorkerReportsProgress = true };

        /// <summary>
        /// The member has ID 7. BaptDte is DBNull, so the card's baptism field comes out empty. The
        /// privileges list and the pioneer flag set the check boxes.
        /// </summary>
        static Dictionary<string, object> Member(bool pioneer = false, params string[] privileges) => new Dictionary<string, object>
        {
            ["ID"] = 7, ["Nme"] = "Ama Owusu", ["Phone"] = "0244", ["BirthDte"] = "1990-02-07", ["BaptDte"] = DBNull.Value,
            ["Sex"] = "Female", ["Annointed"] = false, ["Pioneer"] = pioneer, ["Privileges"] = new List<string>(privileges)
        };

        /// <summary>
        /// The ID column name can be changed, to show that records keyed by SentPubID match as
        /// well.
        /// </summary>
        static DataTable Records(string idColumn = "PubID")
        {
            var rec = new DataTable();
            rec.Columns.Add(idColumn, typeof(int));
            rec.Columns.Add("Mnth", typeof(string));
            rec.Columns.Add("Dte", typeof(DateTime));
            rec.Columns.Add("Bs", typeof(int));
            rec.Columns.Add("Hr", typeof(double));
            rec.Columns.Add("Rmk", typeof(string));
            rec.Columns.Add("Aux", typeof(bool));
            rec.Rows.Add(7, "SEPTEMBER 2023", new DateTime(2023, 10, 2), 2, 6, "", false);
            rec.Rows.Add(7, "OCTOBER 2023", new DateTime(2023, 11, 1), 0, 32, "Aux", true);
            // This row belongs to ID 8, so this member's card leaves that month blank.
            rec.Rows.Add(8, "NOVEMBER 2023", new DateTime(2023, 12, 1), 4, 9, "Not hers", false);
            // A row with no Dte still shows its studies, but its first box stays unmarked.
            rec.Rows.Add(7, "DECEMBER 2023", DBNull.Value, 5, 8, "", false);
            rec.Rows.Add(7, "AUGUST 2024", new DateTime(2024, 9, 1), 1, 5, "", false);
            rec.Rows.Add(7, "SEPTEMBER 2024", new DateTime(2024, 10, 1), 3, 7, "", false);
            return rec;
        }

        /// <summary>Each field's value as written: text, or the state name of a check box.</summary>
        static Dictionary<string, string> Values(string pdf)
        {
            var values = new Dictionary<string, string>();
            // Import mode is read-only, which is enough to read field values.
            PdfDocument document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
            PdfArray fields = document.Internals.Catalog.Elements.GetDictionary("/AcroForm").Elements.GetArray("/Fields");
            for (int i = 0; i < fields.Elements.Count; i++)
            {
                PdfDictionary field = fields.Elements.GetDictionary(i);
                PdfItem value = field.Elements["/V"];
                // /V is a PdfString for text and a PdfName for check boxes. A field never written
                // has no /V and maps to null, as the tests expect for unshown hours.
                values[field.Elements.GetString("/T")] = (value as PdfString)?.Value ?? (value as PdfName)?.Value;
            }
            return values;
        }

        /// <summary>A copy of the blank card whose /Fields array is changed, its page widgets kept.</summary>
        string BlankWithFields(Action<PdfArray> change)
        {
            string path = Path.Combine(_folder, "Changed.pdf");
            // Modify mode allows saving, but the copy goes to Changed.pdf and the blank itself is
            // never written.
            PdfDocument document = PdfReader.Open(_blank, PdfDocumentOpenMode.Modify);
            change(document.Internals.Catalog.Elements.GetDictionary("/AcroForm").Elements.GetArray("/Fields"));
            document.Save(path);
            return path;
        }

        [Fact]
        public void ACardCarriesTheMembersDetailsAndEachMonthInItsRow()
        {
            string card = Path.Combine(_folder, "Card.pdf");
            // Fills service year 2024 with the Elder privilege. The error text becomes the
            // assertion message if the fill fails.
            Assert.True(new Recorder().FillCPR(Member(false, "Elder"), _blank, card, new ServiceYear(2024), Records(), _worker, 10, out string error), error);

            var v = Values(card);
            // Name and phone share one field, joined by a fixed run of spaces.
            Assert.Equal("Ama Owusu             0244", v["900_1_Text_SanSerif"]);
            Assert.Equal("1990-02-07", v["900_2_Text_SanSerif"]);
            Assert.Equal("", v["900_5_Text_SanSerif"]);
            // With Elder given and no pioneer flag, boxes 4, 6 and 8 are on, and 3, 7, 9 and 10
            // are off.
            Assert.Equal(new[] { "/Off", "/Yes", "/Yes", "/Off", "/Yes", "/Off", "/Off" },
                new[] { 3, 4, 6, 7, 8, 9, 10 }.Select(n => v[$"900_{n}_CheckBox"]));
            Assert.Equal("2024", v["900_13_Text_C_SanSerif"]);
            // September is row 20: shared, studies, no hours outside an auxiliary month.
            Assert.Equal(new[] { "/Yes", "2", "/Off", null, "" }, Row(v, 20));
            // October, an auxiliary month: its box and hours; no studies, so the zero is blank.
            Assert.Equal(new[] { "/Yes", "", "/Yes", "32", "Aux" }, Row(v, 21));
            // That month's only record belongs to ID 8, so this line is never written: boxes off
            // and values null.
            Assert.Equal(new[] { "/Off", null, "/Off", null, null }, Row(v, 22));
            // December's row has no date, so its box stays unmarked.
            Assert.Equal(new[] { "/Off", "5", "/Off", null, "" }, Row(v, 23));
            Assert.Equal(new[] { "/Yes", "1", "/Off", null, "" }, Row(v, 31));
        }

        /// <summary>
        /// One month line: first box, studies, auxiliary box, hours and remarks, under prefixes 901
        /// to 905 followed by the line number.
        /// </summary>
        static string[] Row(Dictionary<string, string> v, int n) =>
            new[] { v[$"901_{n}_CheckBox"], v[$"902_{n}_Text_C_SanSerif"], v[$"903_{n}_CheckBox"], v[$"904_{n}_S21_Value"], v[$"905_{n}_Text_SanSerif"] };

        [Fact]
        public void SeveralYearsGiveACardEachBesideTheOutput()
        {
            IRecorder recorder = new Recorder();
            string card = Path.Combine(_folder, "Card.pdf");
            // Given two years, FillCard writes one card per year, named with the year after the
            // output's name. The output path itself is not created.
            Assert.True(recorder.FillCard(Member(), _blank, card, new[] { 2024, 2025 }, Records(), _worker, 10, out string error), error);

            Assert.False(File.Exists(card));
            Assert.Equal("2024", Values(Path.Combine(_folder, "Card 2024.pdf"))["900_13_Text_C_SanSerif"]);
            var next = Values(Path.Combine(_folder, "Card 2025.pdf"));
            Assert.Equal("2025", next["900_13_Text_C_SanSerif"]);
            Assert.Equal("3", next["902_20_Text_C_SanSerif"]);

            // A single ServiceYear passed in an array writes straight to the output path.
            Assert.True(recorder.FillCPR(Member(), _blank, card, new[] { new ServiceYear(2024) }, Records(), _worker, 10, out error), error);
            Assert.Equal("2024", Values(card)["900_13_Text_C_SanSerif"]);
        }

        [Fact]
        public void ACardWhoseFormListsNoFieldsFillsAfterRealigning()
        {
            // Emptying /Fields leaves page widgets that the form's field list no longer names.
            string source = BlankWithFields(fields => fields.Elements.Clear());
            var recorder = new Recorder();
            // The realigned path is not read afterwards. Filling the same altered source must
            // still find the name and year fields.
            recorder.RealignDoc(source, out string realigned);

            string card = Path.Combine(_folder, "Card.pdf");
            Assert.True(recorder.FillCPR(Member(), source, card, new ServiceYear(2024), Records(), _worker, 10, out string error), error);
            Assert.Equal("2024", Values(card)["900_13_Text_C_SanSerif"]);
            Assert.Equal("Ama Owusu             0244", Values(card)["900_1_Text_SanSerif"]);
        }

        [Fact]
        public void ASourceWithoutTheServiceYearFieldThrowsAndLeavesNoCard()
        {
            string source = BlankWithFields(fields =>
            {
                // Walks backwards so RemoveAt never shifts an index still to be visited.
                for (int i = fields.Elements.Count - 1; i >= 0; i--)
                    if (fields.Elements.GetDictionary(i).Elements.GetString("/T") == "900_13_Text_C_SanSerif") fields.Elements.RemoveAt(i);
            });
            string card = Path.Combine(_folder, "Card.pdf");

            // Without the service year field the fill throws InvalidDataException rather than
            // returning false, and it writes no card.
            Assert.Throws<InvalidDataException>(() => new Recorder().FillCPR(Member(), source, card, new ServiceYear(2024), Records(), _worker, 10, out _));
            Assert.False(File.Exists(card));
        }

        [Fact]
        public void ARegularPioneerShowsHoursEveryMonthAndRecordsMatchOnSentPubID()
        {
            string card = Path.Combine(_folder, "Card.pdf");
            // These records are keyed by SentPubID and must still match the member's ID 7.
            Assert.True(new Recorder().FillCPR(Member(true), _blank, card, new ServiceYear(2024), Records("SentPubID"), _worker, 10, out string error), error);

            var v = Values(card);
            // Box 10 is on for a pioneer.
            Assert.Equal("/Yes", v["900_10_CheckBox"]);
            Assert.Equal(new[] { "6", "32", null, "5" }, new[] { 20, 21, 22, 31 }.Select(n => v[$"904_{n}_S21_Value"]));
        }
    }
}
