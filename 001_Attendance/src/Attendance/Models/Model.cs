/*
 * Holds the connection string shared by every model, a setup check, and the attendance record type
 * with its find, insert, update and delete operations. Each operation opens its own connection
 * from the static ConnectionString, so that value must be assigned before any call. Insert keeps
 * one record per meeting per month by first querying for an existing row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace Attendance.Models
{
    public class Model
    {
        /// <summary>
        /// Static, so Model and every subclass share it; assigning it through any of them changes
        /// it for all.
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// Reports true only when attendance has at least one row: ExecuteScalar returns null when
        /// there are no rows, and a query error such as a missing table is swallowed and also gives
        /// false. Open sits outside the try, so a bad connection string throws.
        /// </summary>
        public static bool IsSetup()
        {
            object meeting_id = null;
            using (OleDbCommand cmd = new OleDbCommand("SELECT [meeting_id] FROM attendance",new OleDbConnection(ConnectionString)))
            {
                cmd.Connection.Open();
                try
                {
                    meeting_id = cmd.ExecuteScalar();
                }
                catch
                {

                }
                finally
                {
                    cmd.Connection.Close();
                }
            }
            return meeting_id != null;
        }

    }

    /// <summary>
    /// One attendance row for a meeting and month; Meeting holds the joined meeting name and is
    /// filled only by queries that join meetings.
    /// </summary>
    public class Attendance : Model
    {
        public int ID { get; set; }
        public int MeetingId { get; set; }
        public string Month { get; set; }
        public int Count { get; set; }
        public int Total { get; set; }
        public double Average { get; set; }
        public string Meeting { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Returns true once the DELETE runs, whether or not any row had this ID.
        /// </summary>
        public bool Delete()
        {
            using (OleDbConnection conn = new OleDbConnection(ConnectionString))
            {
                conn.Open();
                using(OleDbCommand cmd=conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM attendance WHERE id=?";
                    cmd.Parameters.AddWithValue("@id", ID);
                    cmd.ExecuteNonQuery();
                    return true;
                }

            }
            
        }
        /// <summary>
        /// Joins meetings to attendance for the given id and returns null when nothing matches.
        /// Otherwise it returns the last row read, which is the only one because id is the primary
        /// key.
        /// </summary>
        public static Attendance Find(int id)
        {
            Attendance att = null;
            using(OleDbConnection conn=new OleDbConnection(ConnectionString))
            {
                conn.Open();
                using(OleDbCommand cmd=conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT meetings.name, attendance.* FROM meetings INNER JOIN attendance ON meetings.id=attendance.meeting_id WHERE attendance.id=?";
                    cmd.Parameters.AddWithValue("@id", id);
                    OleDbDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        att = new Attendance()
                        {
                            ID = (int)reader["id"],
                            Month = (string)reader["month"],
                            Meeting = (string)reader["name"],
                            MeetingId = (int)reader["meeting_id"],
                            Count = (int)reader["count"],
                            Total=(int)reader["total"],
                            Average=(double)reader["average"],
                            CreatedAt = (DateTime)reader["created_at"]
                        };

                    }
                }
            }
            return att;
        }

        /// <summary>
        /// Requires a MeetingId of at least 1, or throws NoNullAllowedException. Writes every field
        /// back by ID and returns this without checking how many rows changed; updated_at is sent
        /// as short-date text from UpdatedAt.
        /// </summary>
        public Attendance Update()
        {
            if (MeetingId < 1)
            {
                throw new NoNullAllowedException("There must be meeting_id");
            }
            const string sql = "UPDATE attendance  SET attendance.meeting_id = ?, attendance.month = ?, attendance.count = ?, attendance.total = ?, attendance.average = ?, attendance.updated_at=? WHERE (attendance.id=?);";

            using (OleDbConnection conn=new OleDbConnection(ConnectionString))
            {
                conn.Open();
                using(OleDbCommand cmd=conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // OLE DB binds by position, so this order must match the placeholders:
                    // meeting_id, month, count, total, average, updated_at, then id.
                    cmd.Parameters.AddRange(
                        new OleDbParameter[]
                        {
                            new OleDbParameter("@meetingid",MeetingId),
                            new OleDbParameter("@month",Month),
                            new OleDbParameter("@count",Count),
                            new OleDbParameter("@total",Total),
                            new OleDbParameter("@average",Average),
                            new OleDbParameter("@updated_at",UpdatedAt.ToShortDateString()),
                            new OleDbParameter("@id",ID)
                        }
                        );

                    cmd.ExecuteNonQuery();
                    return this;
                }
            }

        }
        /// <summary>
        /// Returns false without writing when a row for the same month and meeting_id already
        /// exists, and true after the insert. A MeetingId below 1 throws NoNullAllowedException,
        /// and database errors propagate.
        /// </summary>
        public bool Save()
        {
            if (MeetingId < 1)
            {
                throw new NoNullAllowedException("There must be meeting_id");
            }
            string sql = "INSERT INTO [attendance] ([meeting_id],   [month], [count],[total],[average], [created_at])  VALUES (?,?,?,?,?,?)";


            using (OleDbConnection conn = new OleDbConnection(ConnectionString))
            {
                object id = null;
                conn.Open();
                using (OleDbCommand cmd = conn.CreateCommand())
                {
                    // Month goes first and meeting_id second, matching the placeholder order.
                    cmd.CommandText = "SELECT * FROM attendance WHERE (month=?) AND (meeting_id=?)";
                    cmd.Parameters.AddRange(new OleDbParameter[]{
                        new OleDbParameter("@month",Month),
                        new OleDbParameter("@meeting_id",MeetingId)
                    });
                    OleDbDataReader reader;

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        id = reader["id"];
                    }
                    reader.Close();
                    if (id != null)
                    {
                        return false;
                    }
                    cmd.CommandText = "SELECT COUNT(id) FROM attendance";
                    int count = int.Parse(cmd.ExecuteScalar().ToString());
                    // Clearing removes the duplicate-check parameters so the insert gets only its
                    // own six.
                    cmd.Parameters.Clear();
                    ++count;
                    cmd.CommandText = sql;
                    cmd.Parameters.AddRange(new OleDbParameter[]
                     {
                                new OleDbParameter("@meetingid",MeetingId),
                                new OleDbParameter("@month",Month),
                                new OleDbParameter("@count",Count),
                                new OleDbParameter("@total",Total),
                                new OleDbParameter("@average",Average),
                                new OleDbParameter("@created_at",CreatedAt)
                     });
                    cmd.ExecuteNonQuery();
                    return true;

                }
            }




        }
    }
}
