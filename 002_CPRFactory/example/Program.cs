/*
 * Builds one member's details as a name-to-value dictionary and their monthly records as an
 * in-memory Rec table, then gives both to Recorder twice. The first call is FillCPR for the 2024
 * service year, and the second is FillCard through IRecorder for 2024 and 2025. Each call gets the
 * blank card's path, the output path and a BackgroundWorker that prints progress. Each call
 * reports success as a bool and a failure through its out error string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using CPRFactory;

/// <summary>
/// Fills a publisher record card from a blank card (a PDF form): one member's details and monthly
/// records, for one service year, then cards for two service years through IRecorder.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        // Both paths are required; with fewer arguments the usage goes to standard error and the
        // exit code is 1.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: CPRFactoryExample.exe <blank card.pdf> <output card.pdf>");
            return 1;
        }
        // Full paths keep the later calls independent of the working directory.
        string blank = Path.GetFullPath(args[0]), output = Path.GetFullPath(args[1]);
        var pubInfo = new Dictionary<string, object>
        {
            ["ID"] = 7,
            ["Nme"] = "Ama Efua Owusu",
            ["Phone"] = "0244 123 456",
            ["BirthDte"] = "1990-02-07",
            ["BaptDte"] = "2010-03-01",
            ["Sex"] = "Female",
            ["Annointed"] = false,
            ["Pioneer"] = false,
            ["Privileges"] = new List<string>()
        };
        // The member's monthly records, as the program reads them from its Rec table.
        var rec = new DataTable("Rec");
        rec.Columns.Add("PubID", typeof(int));
        rec.Columns.Add("Mnth", typeof(string));
        rec.Columns.Add("Dte", typeof(DateTime));
        rec.Columns.Add("Bs", typeof(int));
        rec.Columns.Add("Hr", typeof(double));
        rec.Columns.Add("Rmk", typeof(string));
        rec.Columns.Add("Aux", typeof(bool));
        // Each Dte falls in the month after its Mnth; for example, SEPTEMBER 2023 is dated 2
        // October 2023. Hr is a double column, so the int 6 is stored as 6.0.
        rec.Rows.Add(7, "SEPTEMBER 2023", new DateTime(2023, 10, 2), 2, 6, "", false);
        rec.Rows.Add(7, "OCTOBER 2023", new DateTime(2023, 11, 1), 3, 32, "Auxiliary pioneer", true);
        rec.Rows.Add(7, "NOVEMBER 2023", new DateTime(2023, 12, 3), 0, 5, "", false);
        rec.Rows.Add(7, "DECEMBER 2023", new DateTime(2024, 1, 4), 1, 8, "Late report", false);
        rec.Rows.Add(7, "SEPTEMBER 2024", new DateTime(2024, 10, 1), 2, 7, "", false);

        // WorkerReportsProgress must be true, or ReportProgress throws InvalidOperationException;
        // the handler right-aligns the percentage in three characters before the UserState text.
        var worker = new BackgroundWorker { WorkerReportsProgress = true };
        worker.ProgressChanged += (sender, e) => Console.WriteLine($"{e.ProgressPercentage,3}% {e.UserState}");
        var recorder = new Recorder();
        bool written = recorder.FillCPR(pubInfo, blank, output, new ServiceYear(2024), rec, worker, 50, out string error);
        Console.WriteLine(written ? "Card for the 2024 service year: " + output : "No card: " + error);

        IRecorder cards = recorder;
        // The same output path is passed again and error is reused, so the message printed
        // reflects only this call.
        written = cards.FillCard(pubInfo, blank, output, new[] { 2024, 2025 }, rec, worker, 100, out error);
        Console.WriteLine(written ? "Cards for 2024 and 2025 beside it." : "No cards: " + error);
        // The exit code follows only the second call; the first call's result only changes what is
        // printed.
        return written ? 0 : 1;
    }
}
