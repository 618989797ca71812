/*
 * Saves a meeting row and reads back its monthly attendance records, both through the static
 * ConnectionString inherited from Model. Save inserts the name and day. Attendance queries one
 * month at a time for this meeting's ID, so ID must be set first.
 */
using System;
using System.Data.OleDb;
using System.Collections.Generic;
namespace Attendance.Models
{
    public class Meeting : Model
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Day { get; set; }
        public DateTime CreatedAt { get; private set; }
       
        static Meeting()
        {

        }
        /// <summary>
        /// Returns this when the insert succeeds and null when it throws, for example on a
        /// duplicate name under the UNIQUE constraint.
        /// </summary>
        public Meeting Save()
        {
            using (OleDbConnection conn = new OleDbConnection(ConnectionString))
            {
                conn.Open();

                using (OleDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO meetings ([name],[day]) VALUES (?,?)";
                    cmd.Parameters.AddWithValue("name", Name);
                    cmd.Parameters.AddWithValue("day", Day);

                    try
                    {
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            return this;
                        }
                    }
                    catch (Exception)
                    {
                        return null;
                    }

                }
            }
            return this;
        }

        /// <summary>
        /// Opens a new connection for each month and appends that month's rows by created_at,
        /// giving one flat list ordered by month and then date. Months with no rows add nothing.
        /// Only MeetingId, Count, Month, Total and Average are filled.
        /// </summary>
        public List<Attendance> Attendance(string[] months)
        {
            var data = new List<Attendance>();
            foreach (var month in months)
            {
                using (var conn = new OleDbConnection(ConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT * FROM Attendance WHERE ([meeting_id]=?) AND ([month]=?) ORDER BY created_at ASC;";
                        // Parameters are bound by position, so meeting_id must come before month
                        // to match the placeholders.
                        cmd.Parameters.AddRange(
                            new OleDbParameter[]{
                                new OleDbParameter("meeting_id", ID),
                                new OleDbParameter("month", month)
                            }
                            );
                        var rdr =cmd.ExecuteReader();

                        Attendance attendance = null;
                        while (rdr.Read())
                        {
                             attendance = new Attendance()
                            {
                                MeetingId = (int)rdr["meeting_id"],
                                Count = (int)rdr["count"],
                                Month = month,
                                Total= (int)rdr["total"],
                                Average= (double)rdr["average"]
                            };
                             data.Add(attendance);
                        }
                    }
                }
            }

            return data;

        }
    }

}
