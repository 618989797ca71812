using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Attendance;
using CustomSetup;

/// <summary>
/// Keeps meeting attendance in a database of the program: sets up the tables, registers two
/// meetings, records four months for each, then prints the report page for a range of months
/// across a year end, the monthly totals and one meeting's attendance over a period.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: AttendanceExample.exe <database file>");
            return 1;
        }
        string path = Path.GetFullPath(args[0]);
        if (!File.Exists(path))
            DatabaseUpgrader.MakeDatabase(path);
        string conString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path;
        var controller = new AttendanceController(conString);
        Console.WriteLine(AttendanceController.CreateTables() ? "Attendance tables made." : "Attendance tables were there already.");

        controller.CreateMeeting("Midweek Meeting", "Thursday");
        controller.CreateMeeting("Weekend Meeting", "Sunday");
        string[] months = { "November 2023", "December 2023", "January 2024", "February 2024" };
        int[] attendance = { 212, 198, 231, 205 };
        foreach (var meeting in AttendanceController.GetMeetings(conString))
        {
            for (int i = 0; i < months.Length; i++)
            {
                // Four meetings a month; the weekend meeting draws a few more.
                int total = attendance[i] + 20 * (meeting.Key - 1);
                DateTime date = DateTime.ParseExact(months[i], "MMMM yyyy", CultureInfo.InvariantCulture).AddDays(27);
                if (!controller.RecordAttendance(meeting.Key, months[i], total, 4, total / 4.0, date, out string message))
                    Console.WriteLine($"{meeting.Value}, {months[i]}: {message.Replace(Environment.NewLine, " ")}");
            }
        }

        Console.WriteLine();
        Console.WriteLine("Report page, " + months.First() + " to " + months.Last() + ":");
        Console.WriteLine(AttendanceController.GetPage(AttendanceController.GetMeetingsBetweenTwoMonths(months.First(), months.Last())));
        Console.WriteLine();
        Console.WriteLine("Monthly totals:");
        foreach (var total in AttendanceController.Total(months, conString))
            Console.WriteLine($"  {total.Key}: {total.Value}");

        var first = AttendanceController.GetMeetings(conString).OrderBy(m => m.Key).First();
        DateTime from = new DateTime(2023, 12, 1), to = new DateTime(2024, 1, 31);
        Console.WriteLine();
        Console.WriteLine($"{first.Value}, {from:d} to {to:d}:");
        foreach (var value in AttendanceController.GetMeetingAttendance(first.Key, from, to))
            Console.WriteLine($"  {value.Key}: {value.Value}");
        return 0;
    }
}
