/*
 * Declares how a card PDF is filled from publisher details and report rows, given either plain
 * year numbers or prepared service years, with failure text returned through errorMessage.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace CPRFactory
{
    public interface IRecorder
    {
        bool FillCard(Dictionary<string, object> pubInfo, string SourceCPRC, string outCprc, int[] service_years, DataTable Rec, BackgroundWorker bw, int percent, out string errorMessage, bool temp = false);
        bool FillCPR(Dictionary<string, object> pubInfo, string SourceCPRC, string outCprc, ServiceYear[] serviceYears, DataTable Rec, BackgroundWorker bw, int percent, out string errorMessage, bool temp = false);
    }
}
