// Stand-in for the Jet OLE DB provider (System.Data.OleDb over Microsoft.Jet.OLEDB.4.0), which
// runs only on Windows. A database is an SQLite file, reached through Mono.Data.Sqlite; the Jet
// SQL that the parts send is turned into SQLite's by JetSql. Only the members the parts call.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : DbConnection
    {
        internal SqliteConnection Inner;

        public OleDbConnection() { }
        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString { get; set; }
        public override string Database => "";
        public override string DataSource => new OleDbConnectionStringBuilder(ConnectionString).DataSource;
        public override string ServerVersion => "04.00.0000";
        public override ConnectionState State => Inner == null ? ConnectionState.Closed : ConnectionState.Open;

        /// <summary>
        /// The Data Source is a Windows path: backslashes are separators. Provider, User ID and the
        /// password are taken and ignored. A missing file, or one that is no database, throws.
        /// </summary>
        public override void Open()
        {
            if (Inner != null) throw new InvalidOperationException("The connection is already open.");
            string path = DataSource.Replace('\\', '/');
            if (!File.Exists(path)) throw new OleDbException($"Could not find file '{DataSource}'.", null);
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, FailIfMissing = true }.ConnectionString);
            try
            {
                connection.Open();
                using (var probe = connection.CreateCommand())
                {
                    probe.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                    probe.ExecuteScalar();
                }
            }
            catch (SqliteException e)
            {
                connection.Dispose();
                throw new OleDbException("Unrecognized database format '" + DataSource + "'.", e);
            }
            Inner = connection;
        }

        public override void Close()
        {
            Inner?.Dispose();
            Inner = null;
        }

        public new OleDbCommand CreateCommand() => new OleDbCommand { Connection = this };
        protected override DbCommand CreateDbCommand() => CreateCommand();

        public new OleDbTransaction BeginTransaction() => (OleDbTransaction)BeginDbTransaction(IsolationLevel.ReadCommitted);
        /// <summary>
        /// The isolation level passed in is dropped, and the transaction always reports
        /// ReadCommitted; the real connection asks the provider for the requested level.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (Inner == null) throw new InvalidOperationException("The connection is not open.");
            return new OleDbTransaction(this, Inner.BeginTransaction());
        }

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }

    public class OleDbTransaction : DbTransaction
    {
        readonly OleDbConnection _connection;
        internal readonly SqliteTransaction Inner;

        internal OleDbTransaction(OleDbConnection connection, SqliteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection => _connection;
        public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();
    }

    public class OleDbException : DbException
    {
        public OleDbException(string message, Exception inner) : base(message, inner) { }
    }

    public class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public OleDbConnectionStringBuilder() { }
        public OleDbConnectionStringBuilder(string connectionString) { ConnectionString = connectionString; }

        public string DataSource
        {
            get => TryGetValue("Data Source", out object value) ? value.ToString() : "";
            set => this["Data Source"] = value;
        }
    }
}
