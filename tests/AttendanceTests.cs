/*
 * Exercises the Attendance models and AttendanceController against a fresh database file made for
 * each test. Each test creates meetings, records monthly attendance through the controller, and
 * reads the results back by ID, by month, by a range of months and by a date range. The
 * constructor makes the file, builds the controller on its connection string and creates the
 * tables. The Record helper records one meeting's month, then finds the new row's ID among that
 * month's records. The assertions fix rules that callers rely on: one record per meeting and month
 * whatever the month's case, zero totals for empty months, and a report page that leaves out
 * months without records.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Attendance;
using Attendance.Models;
using Xunit;
using AttendanceRecord = Attendance.Models.Attendance;

namespace BackEnd.Tests
{
    /// <summary>The models share one static connection string, so these tests run one at a time.</summary>
    public class AttendanceTests
    {
        readonly string _conString;
        readonly AttendanceController _controller;

        public AttendanceTests()
        {
            // xUnit builds this class afresh for every test, so each test gets its own file and no
            // data carries over.
            _conString = Db.ConString(Db.Create(Path.Combine(Db.TempFolder(), "Attendance.mdb")));
            _controller = new AttendanceController(_conString);
            // Run after the controller is built; the first test expects a repeat call to return
            // false.
            AttendanceController.CreateTables();
        }

        /// <summary>
        /// Single throws unless exactly one meeting has the name, so an unknown or duplicated
        /// meeting fails the test here.
        /// </summary>
        int MeetingId(string name) => AttendanceController.GetMeetings(_conString).Single(m => m.Value == name).Key;

        int Record(string meeting, string month, int count, DateTime date)
        {
            // The figures derive from count: total is twice it and average half of it, so 40 gives
            // 80 and 20. Dividing by 2.0 keeps odd counts exact, so 45 gives 22.5. The out message
            // becomes the failure text.
            Assert.True(_controller.RecordAttendance(MeetingId(meeting), month, count * 2, count, count / 2.0, date, out string message), message);
            // The ID is read back as the only record of that meeting in the month.
            return _controller.GetAttendanceByMonths(new[] { month })[month].Single(a => a.Meeting == meeting).ID;
        }

        [Fact]
        public void TablesAreSetUpOnceAndIsSetupWaitsForARecord()
        {
            Assert.False(AttendanceController.CreateTables());
            // The tables already exist, but IsSetup is expected to stay false until a meeting has
            // an attendance record.
            Assert.False(Model.IsSetup());
            _controller.CreateMeeting("Midweek", "Thursday");
            Record("Midweek", "March 2024", 40, new DateTime(2024, 3, 7));
            Assert.True(Model.IsSetup());
        }

        [Fact]
        public void MeetingsAreRegisteredAndListed()
        {
            Assert.NotNull(_controller.CreateMeeting("Midweek", "Thursday"));
            Assert.NotNull(_controller.CreateMeeting("Weekend", "Sunday"));
            // A second meeting named Midweek is refused with null even though its day differs.
            Assert.Null(_controller.CreateMeeting("Midweek", "Friday"));

            var meetings = AttendanceController.GetMeetings(_conString);
            Assert.Equal(new[] { "Midweek", "Weekend" }, meetings.Values.OrderBy(n => n));
            Assert.Equal(meetings.Keys.OrderBy(k => k), AttendanceController.GetMeetingIDs(_conString).OrderBy(k => k));
            // The array overload returns meeting objects with Name and Day, not the ID-to-name
            // dictionary of the connection-string overload.
            Assert.Equal(new[] { "Midweek Thursday", "Weekend Sunday" },
                AttendanceController.GetMeetings(new string[0]).Select(m => $"{m.Name} {m.Day}").OrderBy(n => n));
        }

        [Fact]
        public void AMonthIsRecordedOncePerMeeting()
        {
            _controller.CreateMeeting("Midweek", "Thursday");
            Record("Midweek", "March 2024", 40, new DateTime(2024, 3, 7));

            Assert.False(_controller.RecordAttendance(MeetingId("Midweek"), "March 2024", 90, 45, 22.5, new DateTime(2024, 3, 14), out string message));
            Assert.StartsWith("Attendance record has already been saved", message);
            // Meeting ID 0 is expected to throw NoNullAllowedException rather than return false
            // with a message.
            Assert.Throws<NoNullAllowedException>(() => _controller.RecordAttendance(0, "April 2024", 1, 1, 1, DateTime.Today, out message));
        }

        [Fact]
        public void ARecordIsFoundEditedAndDeleted()
        {
            _controller.CreateMeeting("Midweek", "Thursday");
            int id = Record("Midweek", "March 2024", 40, new DateTime(2024, 3, 7));

            var found = AttendanceRecord.Find(id);
            Assert.Equal("Midweek March 2024 40 80 20", $"{found.Meeting} {found.Month} {found.Count} {found.Total} {found.Average}");
            Assert.Equal(new DateTime(2024, 3, 7), found.CreatedAt);

            found.Count = 44;
            found.UpdatedAt = new DateTime(2024, 3, 9);
            // After Update, created_at still holds 7 March, although UpdatedAt was set to 9 March.
            found.Update();
            var row = _controller.GetAttendanceRow(id);
            Assert.Equal("Midweek 44", $"{row["meeting"]} {row["count"]}");
            Assert.Equal(new DateTime(2024, 3, 7), row["created_at"]);

            found.Delete();
            Assert.Null(AttendanceRecord.Find(id));
        }

        [Fact]
        public void TheReportPageListsEachMonthOfARangeAcrossAYearEnd()
        {
            _controller.CreateMeeting("Midweek", "Thursday");
            _controller.CreateMeeting("Talk & Study", "Sunday");
            Record("Midweek", "November 2023", 40, new DateTime(2023, 11, 30));
            Record("Talk & Study", "November 2023", 60, new DateTime(2023, 11, 26));
            Record("Talk & Study", "January 2024", 70, new DateTime(2024, 1, 28));

            var byMonth = AttendanceController.GetMeetingsBetweenTwoMonths("November 2023", "February 2024");
            Assert.Equal(new[] { "November 2023", "December 2023", "January 2024", "February 2024" }, byMonth.Keys);
            // December and February keep their keys with empty lists, in calendar order across the
            // year end.
            Assert.Equal(new[] { 2, 0, 1, 0 }, byMonth.Values.Select(v => v.Count));

            string page = AttendanceController.GetPage(byMonth);
            Assert.Contains("<h3 class='card-header'>November 2023</h3>", page);
            // The ampersand is HTML-escaped, and 70 shows total 140 and average 35, derived as in
            // Record.
            Assert.Contains("<td>Talk &amp; Study</td><td>70</td><td>140</td><td>35</td>", page);
            Assert.DoesNotContain("December 2023", page);
            // Splitting on "<table" gives one more piece than there are tables, so this asserts
            // two tables: one each for November and January.
            Assert.Equal(2, page.Split(new[] { "<table" }, StringSplitOptions.None).Length - 1);

            // A range that ends before it starts gives only the start month.
            Assert.Equal(new[] { "March 2024" }, AttendanceController.GetMeetingsBetweenTwoMonths("March 2024", "January 2024").Keys);
        }

        [Fact]
        public void MonthlyTotalsCountTheLastDayAndGiveZeroForAnEmptyMonth()
        {
            _controller.CreateMeeting("Midweek", "Thursday");
            _controller.CreateMeeting("Weekend", "Sunday");
            Record("Midweek", "February 2024", 40, new DateTime(2024, 2, 1));
            Record("Weekend", "February 2024", 60, new DateTime(2024, 2, 29));

            // 40 + 60 = 100: the record on 29 February, the month's last day, counts, and the
            // month's case does not matter.
            Assert.Equal(100, AttendanceController.Total("february 2024", _conString));
            var totals = AttendanceController.Total(new[] { "February 2024", "MARCH 2024" }, _conString);
            // An empty month gives 0, and the keys keep the order the months were asked in.
            Assert.Equal(new[] { 100, 0 }, totals.Values);
            // A misspelt month throws a plain Exception whose message is "Invalid month".
            Assert.Equal("Invalid month", Assert.Throws<Exception>(() => AttendanceController.Total("Febuary 2024", _conString)).Message);
        }

        [Fact]
        public void MonthNamesMatchTheirRecordsInAnyCase()
        {
            _controller.CreateMeeting("Midweek", "Thursday");
            Record("Midweek", "October 2024", 40, new DateTime(2024, 10, 31));

            var byMonth = AttendanceController.GetMeetingsBetweenTwoMonths("october 2024", "January 2025");
            // The key keeps the lower case it was asked with, yet it still finds the October 2024
            // record.
            Assert.Equal("Midweek 40", byMonth["october 2024"].Select(a => $"{a.Meeting} {a.Count}").Single());

            // The lower-case month is refused as a duplicate of the October 2024 record.
            Assert.False(_controller.RecordAttendance(MeetingId("Midweek"), "october 2024", 90, 45, 22.5, new DateTime(2024, 10, 31), out string message));
            Assert.StartsWith("Attendance record has already been saved", message);
        }

        [Fact]
        public void AMeetingsAttendanceOverAPeriod()
        {
            _controller.CreateMeeting("Midweek", "Thursday");
            Record("Midweek", "March 2024", 40, new DateTime(2024, 3, 28));
            Record("Midweek", "April 2024", 50, new DateTime(2024, 4, 25));

            // The range ends on the record's own date, and that record is still counted.
            var march = AttendanceController.GetMeetingAttendance(MeetingId("Midweek"), new DateTime(2024, 3, 1), new DateTime(2024, 3, 28));
            Assert.Equal("40 80 20", $"{march["count"]} {march["total"]} {march["average"]}");
            // A range with no records gives an empty result, not null.
            Assert.Empty(AttendanceController.GetMeetingAttendance(MeetingId("Midweek"), new DateTime(2024, 5, 1), new DateTime(2024, 5, 31)));

            var meeting = AttendanceController.GetMeetings(new string[0]).Single();
            // The meeting from the array overload gets its ID set by hand before its Attendance is
            // read.
            meeting.ID = MeetingId("Midweek");
            Assert.Equal(new[] { "March 2024 40", "April 2024 50" }, meeting.Attendance(new[] { "March 2024", "April 2024" }).Select(a => $"{a.Month} {a.Count}"));
        }
    }
}
