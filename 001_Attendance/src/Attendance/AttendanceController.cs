/*
 * Reads and writes meetings and monthly attendance in an OLE DB database, and renders monthly
 * attendance as HTML tables. Months travel as text such as "March 2021": GetMonthAndYear and
 * MonthToInteger turn them into numbers for date ranges, and GetMonths expands a first and last
 * month into every month between them. Most database methods open their own connection from the
 * static ConnectionString inherited from Model, so the constructor or GetMeetings(string) must set
 * it before those queries run. GetMeetingsBetweenTwoMonths passes GetMonths' list to
 * GetAttendanceByMonths, and GetPage turns that result into one table per month.
 */
using System.Linq;
using System.Text;
using System;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Collections.Generic;
using Attendance.Models;
using System.Data;
using System.Net;

namespace Attendance
{
    public class AttendanceController : Models.Model
    {

        /// <summary>
        /// Returns a new, unopened connection on every read; the caller owns it and must open and
        /// dispose it.
        /// </summary>
        public OleDbConnection Conn
        {
            get
            {
                return new OleDbConnection(ConnectionString);
            }
            
            
        }


        /// <summary>
        /// Assigns the static ConnectionString, so building any controller changes the connection
        /// used by every Model subclass and every static method here.
        /// </summary>
        public AttendanceController(string Constring)
        {
            ConnectionString = Constring;
           
        }

        /// <summary>
        /// Returns total attendances per month
        /// </summary>
        public static Dictionary<string,int> Total(string[] months, string conn)
        {
            // Calls the single-month Total once per month, each with its own connection; a month
            // repeated in the input makes Add throw ArgumentException.
            var total = new Dictionary<string, int>();
            foreach (var m in months)
            {
                var subTotal =Total(m,conn);
                total.Add(m, subTotal);
            }
            return total;
        }

        /// <summary>
        /// Sums attendance.count for rows whose created_at falls within the month. Example:
        /// "February 2024" gives m = {2, 2024}, a start of 1 February 2024 and, since DaysInMonth
        /// is 29, a stop of 29 February 2024. When no row matches, SUM yields DBNull, whose text is
        /// empty, so TryParse fails and 0 is returned.
        /// </summary>
        public static int Total(string month,string connectionString)
        {
            var m = GetMonthAndYear(month);
            using (OleDbConnection conn = new OleDbConnection(connectionString))
            {
                conn.Open();
                using (OleDbCommand cmd = conn.CreateCommand())
                {
                    // OLE DB binds these parameters by position, so the start value must be added
                    // before the stop value.
                    cmd.CommandText = "SELECT SUM(count) FROM attendance WHERE (created_at>=@start) AND (created_at <=@stop)";
                    var startDate = new DateTime(m[1], m[0], 1);
                    
                    int day = DateTime.DaysInMonth(m[1], m[0]);
                    var stopDate = new DateTime(m[1], m[0], day);
                    // Both dates are sent as short-date text in the current culture's format, not
                    // as DateTime values.
                    cmd.Parameters.AddWithValue("start", startDate.ToShortDateString());
                    cmd.Parameters.AddWithValue("stop", stopDate.ToShortDateString());
                    var sum =cmd.ExecuteScalar().ToString();
                    if (int.TryParse(sum, out int total))
                    {
                        return int.Parse(sum);
                    }

                }
            }
            return 0;
        }

        /// <summary>
        /// Loads every meeting id into an int array; an empty meetings table yields an empty array.
        /// This method uses the connection string passed in, not the static one.
        /// </summary>
        public static int[] GetMeetingIDs(string connection_string)
        {
            using (OleDbConnection conn = new OleDbConnection(connection_string))
            {
                conn.Open();
                using (OleDbDataAdapter da = new OleDbDataAdapter())
                {
                    da.SelectCommand = conn.CreateCommand();
                    da.SelectCommand.CommandText = "SELECT id FROM meetings";

                    DataTable dt = new DataTable();
                    da.Fill(dt);
                    var ids = Array.CreateInstance(typeof(int), dt.Rows.Count);
                    for (var i = 0; i < dt.Rows.Count; i++)
                    {
                        ids.SetValue(dt.Rows[i].Field<int>("id"), i);
                    }
                    return ((int[])ids);
                }
            }
        }


        /// <summary>
        /// Also assigns the static ConnectionString, which later static calls such as
        /// GetMeetingAttendance and GetMeetings(string[]) then read. Returns meeting id mapped to
        /// name; a NULL name becomes an empty string.
        /// </summary>
        public static Dictionary<int,string> GetMeetings(string conString)
        {
            ConnectionString = conString;
            using (OleDbConnection conn = new OleDbConnection(ConnectionString))
            {
                conn.Open();
                using (OleDbDataAdapter da = new OleDbDataAdapter())
                {
                    da.SelectCommand = conn.CreateCommand();
                    da.SelectCommand.CommandText = "SELECT id, name FROM meetings";

                    DataTable dt = new DataTable();
                    da.Fill(dt);
                    var data = new Dictionary<int, string>();
                    for (var i = 0; i < dt.Rows.Count; i++)
                    {

                        // The DataRow indexer falls back to a case-insensitive column match, so
                        // "ID" finds the id column.
                        var key = int.Parse(dt.Rows[i]["ID"].ToString());


                        data.Add(key, dt.Rows[i]["name"].ToString());
                        
                    }
                    return data;
                }
            }
        }

        /// <summary>
        /// Builds a card header and a table for each month whose list has at least one entry; empty
        /// months and null entries produce no markup. Month and meeting names are HTML-encoded, and
        /// numbers are written as they are. Each row's element ids embed the record ID, so ID 5
        /// gives tr5, edit5 and delete5.
        /// </summary>
        public static string GetPage(Dictionary<string,List<Attendance.Models.Attendance>> toPrint)
        {
            
            StringBuilder sb = new StringBuilder();
            foreach (var month in toPrint.Keys)
            {
                if (toPrint[month].Count >= 1)
                {
                    sb.Append("<h3 class='card-header'>" + WebUtility.HtmlEncode(month) + "</h3>");
                    sb.Append("<table class='table data-table'>");
                    sb.Append("<thead>");
                    sb.Append("<tr><th>Meeting</th><th>Count</th><th>Total</th><th>Average</th><th class='no-print'>Actions</th></tr>");
                    sb.Append("</thead>");
                    sb.Append("<tbody>");
                    foreach (var attendance in toPrint[month])
                    {
                        if (attendance != null)
                        {
                            sb.Append("<tr id='tr" + attendance.ID + "'><td>" + WebUtility.HtmlEncode(attendance.Meeting) + "</td><td>" + attendance.Count + "</td><td>" + attendance.Total + "</td><td>"+attendance.Average+ "</td><td><a href='#' id='edit" + attendance.ID + "' class='no-print'>Edit</a>|<a href='#' id='delete"+ attendance.ID+ "' class='no-print'>Delete</a></td></tr>");
                        }

                    }
                    sb.Append("</tbody>");
                    sb.Append("</table>");
                    sb.Append("<br>");
                    sb.Append("<br>");

                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns count, total and average of the first matching row as strings. A row matches on
        /// meeting and on a created_at between from and to inclusive. The break stops after one
        /// row, and an empty dictionary means nothing matched. Reads the static ConnectionString,
        /// so it must be set first.
        /// </summary>
        public static Dictionary<string,string> GetMeetingAttendance(int meetingId, DateTime from, DateTime to)
        {
            using (OleDbConnection conn = new OleDbConnection(ConnectionString))
            {
                conn.Open();
                using(OleDbCommand cmd=conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT [count], [total], [average] FROM attendance WHERE (meeting_id=?) AND ((created_at >=?) AND (created_at <=?))";
                    var str_from = from.ToShortDateString();
                    var str_to = to.ToShortDateString();
                    // The placeholders are positional, so these three values must stay in meeting,
                    // from, to order.
                    cmd.Parameters.AddWithValue("?",meetingId);
                    cmd.Parameters.AddWithValue("?",str_from);
                    cmd.Parameters.AddWithValue("?",str_to);
                    OleDbDataReader reader =cmd.ExecuteReader();
                    var d = new Dictionary<string, string>();
                    while (reader.Read())
                    {
                        d.Add("count", reader["count"].ToString());
                        d.Add("total", reader["total"].ToString());
                        d.Add("average", reader["average"].ToString());
                        break;
                    }
                    
                    return d;
                }
            }
        }

        /// <summary>
        /// Runs one query per month over a single connection and command, returning each month
        /// mapped to its joined meeting and attendance records. A month with no rows still gets an
        /// empty list, which GetPage then skips.
        /// </summary>
        public Dictionary<string,List<Attendance.Models.Attendance>> GetAttendanceByMonths(string[] months)
        {

            var data = new Dictionary<string,List<Attendance.Models.Attendance>>();
            using (OleDbConnection conn = new OleDbConnection(ConnectionString))
            {
                conn.Open();
                using (OleDbCommand cmd = conn.CreateCommand())
                {
                    foreach (var month in months)
                    {
                        // Matches on the stored month text, so each month passed in must be
                        // written the way attendance.month stores it.
                        cmd.CommandText = "SELECT meetings.name, attendance.id, attendance.count, attendance.total, attendance.average, attendance.created_at FROM meetings INNER JOIN attendance ON meetings.id = attendance.meeting_id WHERE (attendance.month = ?) ";
                        cmd.Parameters.AddWithValue("month", month);
                        var attendances = new List<Attendance.Models.Attendance>();
                        var reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            
                            // The direct casts need non-NULL integer and double values, and
                            // CreateTables declares these columns NOT NULL.
                            var attendance = new Attendance.Models.Attendance()
                            {
                                ID =(int)reader["id"],
                                Meeting = reader["name"].ToString(),
                                Count = (int)reader["count"],
                                Total=(int)reader["total"],
                                Average=(double)reader["average"],
                                Month =month
                            };
                            attendances.Add(attendance);

                        }
                        data.Add(month, attendances);
                        // Clearing keeps the next month's query at a single parameter. Closing the
                        // reader frees the connection for the next ExecuteReader, because a
                        // connection allows only one open reader.
                        cmd.Parameters.Clear();
                        reader.Close();
                        
                    }
                    return data;

                }
            }


        }
        /// <summary>
        /// Expands the month range, then loads attendance for each month through a new controller
        /// built from the current static ConnectionString. Example: "November 2020" to "February
        /// 2021" queries four months.
        /// </summary>
        public static Dictionary<string,List<Attendance.Models.Attendance>> GetMeetingsBetweenTwoMonths(string firstMonth, string secondMonth)
        {
            var months = GetMonths(firstMonth, secondMonth).ToArray();
           
            return new AttendanceController(ConnectionString).GetAttendanceByMonths(months);

        }

        /// <summary>
        /// Returns every month from startMonth to stopMonth inclusive; the first entry is
        /// startMonth as passed, and later ones are built as "&lt;YearMonths name&gt;
        /// &lt;year&gt;". Example: "November 2020" to "February 2021" adds December 2020, January
        /// 2021 and February 2021 at iter 1, 2 and 3. It then stops because the current date equals
        /// the end date. A stop month equal to or earlier than the start returns only the start.
        /// </summary>
        static List<string> GetMonths(string startMonth, string stopMonth)
        {
            List<String> months = new List<string>();
            months.Add(startMonth);
            var m = GetMonthAndYear(startMonth);
            DateTime startDate = new DateTime(m[1], m[0], 1);

            m = GetMonthAndYear(stopMonth);
            DateTime endDate = new DateTime(m[1], m[0], 1);
            DateTime currentDate = startDate;
            int iter = 1;
            while (currentDate < endDate)
            {
                // Each offset is taken from startDate, and every date here is the first of its
                // month, so AddMonths never has to clip the day.
                currentDate = startDate.AddMonths(iter);
                var mName = ((YearMonths)currentDate.Month).ToString();
                string month = $"{mName} {currentDate.Year}";
                months.Add(month);
                iter++;
                  
            }
            return months;
        }

        static bool CompareYears(int firstYear, int secondYear)
        {
            return firstYear < secondYear;
        }


        /// <summary>
        /// Returns the saved Meeting, or null when Meeting.Save catches an insert error, for
        /// example a name already taken under UNIQUE([name]).
        /// </summary>
        public Meeting CreateMeeting(string name, string day)
        {
            Meeting meeting = new Meeting()
            {
                Name = name,
                Day = day
            };
            return meeting.Save();
        }

        /// <summary>
        /// message starts as the duplicate-record text and is cleared only on success, so every
        /// false return carries it. Attendance.Save returns false only when a record for this
        /// meeting and month already exists. A meeting_id below 1 throws NoNullAllowedException,
        /// and database errors propagate.
        /// </summary>
        public  bool RecordAttendance(int meeting_id, string month, int total, int count, double average, DateTime date, out string message)
        {
            message = "Attendance record has already been saved for this meeting" + Environment.NewLine + "Edit it instead.";
            Attendance.Models.Attendance attendance = new Models.Attendance()
            {
                MeetingId = meeting_id,
                Month = month,
                Total = total,
                Count = count,
                Average = average,
                CreatedAt = date
            };

            if (attendance.Save())
            {
                message = "";
                return true;
            }
            else
            {
                return false;
            }

        }

        

       

        /// <summary>
        /// Fill opens and closes the connection itself. Returns the first matching row, with
        /// columns meeting, id, meeting_id, count and created_at; when no attendance row has this
        /// id, Rows[0] throws IndexOutOfRangeException.
        /// </summary>
        public DataRow GetAttendanceRow(int id)
        {
            using (OleDbDataAdapter da = new OleDbDataAdapter())
            {
                da.SelectCommand = new OleDbCommand();
                da.SelectCommand.CommandText = "SELECT  meetings.name AS [meeting], attendance.id,attendance.meeting_id, attendance.count, attendance.created_at FROM meetings INNER JOIN attendance ON meetings.id = attendance.meeting_id WHERE (((attendance.id)=[?]));";
                da.SelectCommand.Connection = new OleDbConnection(ConnectionString);
                da.SelectCommand.Parameters.AddWithValue("@id",id);
                
                var dt = new DataTable();
                da.Fill(dt);
                return dt.Rows[0];
            }
        }
        /// <summary>
        /// Reads every meeting into a Meeting with ID, Name and Day filled, using the static
        /// ConnectionString; the direct casts throw if name, day or created_at is NULL.
        /// </summary>
        public static List<Meeting> GetMeetings(string[] months)
        {
            var m = new List<Meeting>();

            using (OleDbConnection conn = new OleDbConnection(ConnectionString))
            {
                conn.Open();
                using (OleDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM Meetings";
                    OleDbDataReader rdr;
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        int id = (int)rdr["id"];
                        string name=(string)rdr["name"];
                        string day = (string)rdr["day"];
                        DateTime createdAt = (DateTime)rdr["created_at"];
                        var meeting = new Meeting()
                        {
                            ID = id,
                            Name = name,
                            Day=day
                        };

                        m.Add(meeting);
                        
                    }
                }
            }

            return m;
        }

        
        /// <summary>
        /// Maps the first space-separated word to 1 through 12, ignoring case, so "march 2021"
        /// gives 3; any other word throws an Exception with the message "Invalid month".
        /// </summary>
        static int MonthToInteger(string month)
        {
            int _month = 0;
            char separator = ' ';
            var m = month.Split(separator)[0];
            switch (m.ToUpper())
            {
                case "JANUARY":
                    _month = 1;
                    break;
                case "FEBRUARY":
                    _month = 2;
                    break;
                case "MARCH":
                    _month = 3;
                    break;
                case "APRIL":
                    _month = 4;
                    break;
                case "MAY":
                    _month = 5;
                    break;
                case "JUNE":
                    _month = 6;
                    break;
                case "JULY":
                    _month = 7;
                    break;
                case "AUGUST":
                    _month = 8;
                    break;
                case "SEPTEMBER":
                    _month = 9;
                    break;
                case "OCTOBER":
                    _month = 10;
                    break;
                case "NOVEMBER":
                    _month = 11;
                    break;
                case "DECEMBER":
                    _month = 12;
                    break;

                default:
                    throw new Exception("Invalid month");
            }

            return _month;
        }
        /// <summary>
        /// Creates meetings before attendance because attendance's foreign key references
        /// meetings(id). Returns false on any OleDbException, such as a table that already exists;
        /// if only the second statement fails, meetings stays created. UNIQUE([month],[meeting_id])
        /// allows one attendance record per meeting per month, the same rule Attendance.Save
        /// checks.
        /// </summary>
        public static bool CreateTables()
        {
           
                using (OleDbConnection conn = new OleDbConnection(ConnectionString))
                {
                    conn.Open();
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "CREATE TABLE meetings ([id] AUTOINCREMENT NOT NULL PRIMARY KEY,  [name] VARCHAR(220) NOT NULL, [day] VARCHAR(15) NOT NULL, [created_at] DATETIME DEFAULT Date(), [updated_at] DATETIME DEFAULT Date(), UNIQUE([name])); ";
                        try
                        {
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = "CREATE TABLE attendance ([id] AUTOINCREMENT NOT NULL PRIMARY KEY, [meeting_id] INTEGER NOT NULL, [month] VARCHAR NOT NULL, [count] INTEGER NOT NULL, [total] INTEGER NOT NULL, [average] DOUBLE NOT NULL,   [created_at] DATETIME DEFAULT Date(),[updated_at] DATETIME DEFAULT Date(), FOREIGN KEY ([meeting_id]) REFERENCES meetings(id), UNIQUE([month],[meeting_id]));";
                            cmd.ExecuteNonQuery();
                            return true;
                        }
                        catch (OleDbException)
                        {
                            return false;
                        }
                    }
                }
            
        }
        /// <summary>
        /// Returns {month, year}, so callers read m[0] as the month and m[1] as the year; "March
        /// 2021" gives {3, 2021}. Input with no space-separated year throws
        /// IndexOutOfRangeException, and a non-numeric year throws FormatException.
        /// </summary>
        private static int[] GetMonthAndYear(string _month)
        {
            char separator = ' ';

            var m = _month.Split(separator);

            var month = MonthToInteger(m[0]);
            return new int[] { month, int.Parse(m[1].Trim()) };
        }

        public void Dispose()
        {
            
        }
    }
}
