/*
 * Fills a PDF form with a publisher's details and monthly report rows, writing one copy per
 * service year. FillCard turns plain years into ServiceYear objects. The array FillCPR names each
 * output file and calls the single-year FillCPR, which opens the source form through iText, checks
 * a marker field, sets header boxes through SetValue and writes the per-month values that
 * NewBindDataToControl and BindRecord collect from the table. The static form field is the state
 * they share, and the single-year FillCPR sets it before any SetValue call. RealignDoc separately
 * rewrites a source whose form lists no fields.
 */
using iText.Forms.Fields;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Action;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CPRFactory
{
    public class Recorder : IRecorder
    {
        //--------Declare variables ---
        public static iText.Forms.PdfAcroForm form;
        public static IDictionary<string, PdfFormField> pdfForm;

        /// <summary>
        /// Works on a copy: src is read and rewritten to tempCpr.pdf in the temp folder, then that
        /// copy replaces src, so src itself is changed and dest reports the temp path.
        /// </summary>
        public void RealignDoc(string src, out string dest)
        {
            dest = Path.GetTempPath() + @"\tempCpr.pdf";

            using (PdfDocument pdfDoc = new PdfDocument(new PdfReader(src), new PdfWriter(dest)))
            {
                // Passing true lets iText create the form if it is absent; a form with no fields
                // at all is patched from the page annotations.
                if (iText.Forms.Fields.PdfFormCreator.GetAcroForm(pdfDoc, true).GetAllFormFields().Count < 1)
                    FixMissingAcroFields(pdfDoc);

                pdfDoc.Close();
            }
            // Overwrite must be true because src already exists.
            File.Copy(dest, src, true);
        }

        /// <summary>
        /// Adds every annotation of every page to the AcroForm Fields array so that field lookups
        /// can find them. It expects the catalog to hold an AcroForm with a Fields array, and it
        /// closes the document when done.
        /// </summary>
        public static void FixMissingAcroFields(PdfDocument pdf)
        {
            // Get the PdfDictionary for the AcroForm
            PdfCatalog catalog = pdf.GetCatalog();
            PdfDictionary acro = catalog.GetPdfObject().GetAsDictionary(PdfName.AcroForm);
            PdfArray fields = acro.GetAsArray(PdfName.Fields);

            // iText numbers pages from 1, hence the inclusive bound.
            for (int i = 1; i <= pdf.GetNumberOfPages(); i++)
            {
                PdfPage page = pdf.GetPage(i);
                IList<iText.Kernel.Pdf.Annot.PdfAnnotation> annotations = page.GetAnnotations();
                foreach (iText.Kernel.Pdf.Annot.PdfAnnotation ann in annotations)
                {
                    fields.Add(ann.GetPdfObject());
                }
            }
            new iText.Kernel.Events.PdfDocumentEvent("EndPdfPage", pdf);
            pdf.Close();
        }

        /// <summary>
        /// Writes one card. Both paths must sit in existing folders, or it returns false with
        /// errorMessage naming the folder. A source without the year field 900_13 is taken as the
        /// wrong form: the partial output is deleted and InvalidDataException is thrown rather than
        /// false returned. On success errorMessage stays empty.
        /// </summary>
        public bool FillCPR(Dictionary<string, object> pubInfo, string SourceCPRC, string outCprc, ServiceYear serviceYear, DataTable Rec, BackgroundWorker bw, int percent, out string errorMessage, bool temp = false)
        {
            bool returnVal = false;
            // pubInfo must hold Privileges as a List<string>; the cast throws for any other type.
            List<string> privileges = (List<string>)pubInfo["Privileges"];
            if (!TestDirectory(SourceCPRC, out errorMessage))
                return false;
            if (!TestDirectory(outCprc, out errorMessage))
                return false;
            using (PdfDocument doc = new PdfDocument(new PdfReader(SourceCPRC), new PdfWriter(outCprc)))
            {
                // The shared static form must be set here, before the SetValue calls below read
                // it.
                form = PdfFormCreator.GetAcroForm(doc, true);
                bw.ReportProgress(percent, "Generating CPR for " + pubInfo["Nme"]);

                PdfFormField field = null;
                try
                {
                    // Any exception from the lookup is treated the same as a missing field.
                    field = form.GetField("900_13_Text_C_SanSerif");
                }
                catch
                {
                }
                if (field == null)
                {
                    doc.Close();
                    File.Delete(outCprc);
                    throw new InvalidDataException("Invalid document provided as S-21!", new InvalidDataException());
                }

                SetValue("900_1_Text_SanSerif", pubInfo["Nme"].ToString() + "             " + pubInfo["Phone"].ToString());

                // DBNull becomes an empty field; any other value is written in its ToString form.
                string dateValue = pubInfo["BirthDte"] != DBNull.Value ? pubInfo["BirthDte"].ToString() : "";
                SetValue("900_2_Text_SanSerif", dateValue);

                dateValue = pubInfo["BaptDte"] != DBNull.Value ? pubInfo["BaptDte"].ToString() : "";
                SetValue("900_5_Text_SanSerif", dateValue);

                // Only the exact strings Male and Female tick a box; any other value leaves both
                // unticked.
                if (pubInfo["Sex"].ToString() == "Male")
                    SetValue("900_3_CheckBox", "Yes");
                else if (pubInfo["Sex"].ToString() == "Female")
                    SetValue("900_4_CheckBox", "Yes");

                string optionValue = (bool)pubInfo["Annointed"] ? "Yes" : "No";
                switch (optionValue)
                {
                    case "Yes":
                        SetValue("900_7_CheckBox", "Yes");
                        break;
                    case "No":
                        SetValue("900_6_CheckBox", "Yes");
                        break;
                    default:
                        break;
                }

                if (privileges.Contains("MS"))
                    SetValue("900_9_CheckBox", "Yes");
                if (privileges.Contains("Elder"))
                    SetValue("900_8_CheckBox", "Yes");

                // When set here, showHour makes hours show for every month; otherwise BindRecord
                // shows hours only in months flagged Aux.
                bool showHour = false;
                if (privileges.Contains("Special Pioneer"))
                {
                    SetValue("900_11_CheckBox", "Yes");
                    showHour = true;
                }
                if (privileges.Contains("Field Missionary"))
                {
                    SetValue("900_12_CheckBox", "Yes");
                    showHour = true;
                }
                if ((bool)pubInfo["Pioneer"])
                {
                    SetValue("900_10_CheckBox", "Yes");
                    showHour = true;
                }
                Dictionary<string, object> fieldValues = NewBindDataToControl(Rec, serviceYear, pubInfo["ID"].ToString(), showHour);
                int i = 0;
                // Keys and Values of one unchanged dictionary enumerate in matching order, so
                // keys[i] pairs with values[i].
                string[] keys = fieldValues.Keys.ToArray();
                object[] values = fieldValues.Values.ToArray();
                while (i < keys.Length)
                {
                    string fieldName = keys[i].ToString();
                    string data = values[i].ToString();

                    // A zero, such as 0 hours, is left blank on the card; DBNull values already
                    // turn into empty text through ToString.
                    if (data == "0")
                        data = "";
                    // Names missing from the form are skipped silently here, whereas SetValue
                    // catches and logs.
                    PdfFormField f = form.GetField(fieldName);
                    if (f != null)
                        f.SetValue(data);
                    i++;
                }

                // One open action, since a second SetOpenAction would replace the first: the
                // calculated fields are brought up to date, then the dirty flag is cleared.
                doc.GetCatalog().SetOpenAction(PdfAction.CreateJavaScript("this.calculateNow(); this.dirty=false;"));
                doc.Close();
                returnVal = true;
            }
            return returnVal;
        }

        public bool FillCard(Dictionary<string, object> pubInfo, string SourceCPRC, string outCprc, int[] service_years, DataTable Rec, BackgroundWorker bw, int percent, out string errorMessage, bool temp = false)
        {
            // Each year number becomes a ServiceYear ending in that year, so 2024 covers September
            // 2023 through August 2024.
            return FillCPR(pubInfo, SourceCPRC, outCprc, service_years.Select(year => new ServiceYear(year)).ToArray(), Rec, bw, percent, out errorMessage, temp);
        }

        /// <summary>
        /// One card per service year. With one year the card is outCprc itself; with several, each
        /// goes beside it with its year before the extension ("Card.pdf" gives "Card 2024.pdf").
        /// True only when every card was written; otherwise errorMessage holds the first failure's.
        /// </summary>
        public bool FillCPR(Dictionary<string, object> pubInfo, string SourceCPRC, string outCprc, ServiceYear[] serviceYears, DataTable Rec, BackgroundWorker bw, int percent, out string errorMessage, bool temp = false)
        {
            errorMessage = string.Empty;
            bool allWritten = true;
            // An empty array writes nothing and returns true with an empty message.
            foreach (ServiceYear serviceYear in serviceYears)
            {
                // Duplicate years give the same file name, so the later card overwrites the
                // earlier one.
                string card = serviceYears.Length == 1 ? outCprc
                    : Path.Combine(Path.GetDirectoryName(outCprc), $"{Path.GetFileNameWithoutExtension(outCprc)} {serviceYear.Year}{Path.GetExtension(outCprc)}");
                // The single-year call comes before && so it runs for every year even after a
                // failure; && allWritten only keeps the first message. An exception from that
                // call, such as one for a wrong source form, ends the loop.
                if (!FillCPR(pubInfo, SourceCPRC, card, serviceYear, Rec, bw, percent, out string message, temp) && allWritten)
                {
                    allWritten = false;
                    errorMessage = message;
                }
            }
            return allWritten;
        }

        /// <summary>
        /// Sets a field on the static form and asks iText to regenerate its appearance. A missing
        /// field or any other failure is written to the console and returns false, so one bad name
        /// does not stop the card.
        /// </summary>
        private static bool SetValue(string field, string value, string display = "")
        {
            try
            {
                form.GetField(field).SetValue(value, true);
                return true;
            }
            catch
            {
                Console.WriteLine("Error encountered while setting value on CPR.");
            }
            return false;
        }

        /// <summary>
        /// Builds pairs of field name and value: the year field first, then the values BindRecord
        /// adds for each month of the service year. Month slots are numbered from 20, so September
        /// uses 20 and August 31. For year 2024, September's filter reads Mnth='SEPTEMBER 2023'.
        /// </summary>
        private static Dictionary<string, object> NewBindDataToControl(DataTable reportTable, ServiceYear ServiceYear, string PublisherID, bool showHour = false)
        {
            // Makes Select compare strings without regard to case, so a stored Mnth of September
            // 2023 matches SEPTEMBER 2023.
            reportTable.CaseSensitive = false;
            Dictionary<string, object> bindData = new Dictionary<string, object>();
            string[] months = ServiceYear.Months.ToArray();
            bindData.Add("900_13_Text_C_SanSerif", ServiceYear.Year.ToString());
            int mIndex = 20;
            // Single quotes are doubled so that an ID or month containing an apostrophe stays a
            // valid filter literal.
            string publisherFilter = (PublisherID ?? string.Empty).Replace("'", "''");

            for (int z = 0; z < months.Length; z++)
            {
                string text = months[z];
                string monthFilter = (text ?? string.Empty).Replace("'", "''");
                DataRow[] rows = null;
                DataRow dataRow = null;
                try
                {
                    rows = reportTable.Select("PubID='" + publisherFilter + "' AND Mnth='" + monthFilter + "'");
                }
                catch (Exception ex)
                {
                    // A failed Select, such as on a table without a PubID column, is retried
                    // against SentPubID.
                    try { rows = reportTable.Select("SentPubID='" + publisherFilter + "' AND Mnth='" + monthFilter + "'"); } catch { }
                    Console.WriteLine(ex.Message);
                }

                // Only the first matching row is used; a month with no row passes null and its
                // fields stay blank.
                dataRow = rows.Length > 0 ? rows[0] : null;
                BindRecord(ref bindData, showHour, text, mIndex, dataRow);
                mIndex++;
            }
            return bindData;
        }

        /// <summary>
        /// Adds one month's entries under slot monthIndex: a 901 tick when dte is set, 902 from Bs,
        /// a 903 tick when Aux, 904 hours when hours are shown, and 905 from Rmk. A null row adds
        /// nothing.
        /// </summary>
        private static void BindRecord(ref Dictionary<string, object> data, bool showHour, string month, int monthIndex, DataRow row)
        {
            CultureInfo cinfo = CultureInfo.CurrentUICulture;
            TextInfo tinfo = cinfo.TextInfo;

            month = tinfo.ToTitleCase(month);
            if (row != null)
            {
                if (row["dte"] != DBNull.Value)
                    data.Add("901_" + monthIndex + "_CheckBox", "Yes");

                data.Add("902_" + monthIndex + "_Text_C_SanSerif", row["Bs"]);

                // showHour is a value parameter, so an Aux month turns on hours for that month
                // only.
                if ((bool)row["Aux"])
                {
                    data.Add("903_" + monthIndex + "_CheckBox", "Yes");
                    showHour = true;
                }

                if (showHour)
                {
                    data.Add("904_" + monthIndex + "_S21_Value", row["Hr"]);
                }

                data.Add("905_" + monthIndex + "_Text_SanSerif", row["Rmk"]);
            }
        }

        private static void MakeRemark(ref Dictionary<string, object> data, int month, DataRow dr = null)
        {
            string fieldName = "906_" + month + "_Text_Scroll";

            string rmk = dr != null && DBNull.Value != dr["Rmk"] ? dr["Rmk"].ToString() : "";
            if (dr != null)
            {
                if ((bool)dr["Aux"])
                    rmk += " Aux Pio.";
            }

            data.Add(fieldName, rmk);
        }

        /// <summary>
        /// Checks only that the folder part of path exists, not the file itself. A bare name such
        /// as Card.pdf gives an empty folder, which Directory.Exists reports as missing. The
        /// message starts with a newline.
        /// </summary>
        private static bool TestDirectory(string path, out string message)
        {
            bool returnVal = true;
            message = string.Empty;
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                message += Environment.NewLine + directory + " does not exist!";
                returnVal = false;
            }
            return returnVal;
        }
    }
}
