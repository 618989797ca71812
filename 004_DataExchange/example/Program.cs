using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Attendance;
using CustomSetup;
using DataExchange;

/// <summary>
/// Imports the rows that the program's own database lacks from another database of the program,
/// with a BackgroundWorker that prints the progress, then prints the counts and the status.
/// </summary>
static class Program
{
    static readonly string[] AllTables = { "Groups", "Pub", "Rec", "PendingPub", "PendingRec", "SentPub", "SentRec", "Meetings", "Attendance" };

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: DataExchangeExample.exe <program's database> <other database> [table ...]");
            return 1;
        }
        string own = Path.GetFullPath(args[0]), other = Path.GetFullPath(args[1]);
        string conString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + own;
        if (!File.Exists(own))
        {
            // A new program database: the bundled template with the attendance tables.
            DatabaseUpgrader.MakeDatabase(own);
            new AttendanceController(conString);
            AttendanceController.CreateTables();
        }
        string[] tables = args.Length > 2 ? args.Skip(2).ToArray() : AllTables;

        var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
        worker.ProgressChanged += (sender, e) => Console.WriteLine($"{e.ProgressPercentage,3}% {e.UserState}");
        var importer = new Importer(own, other, conString, tables);
        object[] result = importer.Import(worker).Result;
        Console.WriteLine($"New members: {result[0]}, rows processed: {result[1]}, status: {result[2]}");
        return 0;
    }
}
