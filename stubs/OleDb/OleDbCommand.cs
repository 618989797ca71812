// Part of the Jet stand-in (see OleDbConnection.cs): commands, their positional parameters, and
// the translation of Jet's SQL into SQLite's.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbCommand : DbCommand
    {
        public OleDbCommand() { }
        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public override string CommandText { get; set; }
        /// <summary>
        /// CommandTimeout starts at 0 here and is never read, whereas the real OleDbCommand
        /// defaults to 30 seconds and hands it to the provider.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new OleDbConnection Connection { get; set; }
        public new OleDbTransaction Transaction { get; set; }
        public new OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        protected override DbConnection DbConnection { get => Connection; set => Connection = (OleDbConnection)value; }
        protected override DbTransaction DbTransaction { get => Transaction; set => Transaction = (OleDbTransaction)value; }
        protected override DbParameterCollection DbParameterCollection => Parameters;

        public override int ExecuteNonQuery() => Run(c => c.ExecuteNonQuery());
        public override object ExecuteScalar() => OleDbDataReader.ToJet(Run(c => c.ExecuteScalar()));
        public new OleDbDataReader ExecuteReader() => (OleDbDataReader)ExecuteDbDataReader(CommandBehavior.Default);
        /// <summary>
        /// The behavior argument is ignored, so CommandBehavior.CloseConnection has no effect here,
        /// unlike the real command, which closes the connection when the reader closes.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Run(c => new OleDbDataReader(c.ExecuteReader()));

        /// <summary>
        /// Cancel and Prepare do nothing here; the real command asks the provider to cancel a
        /// running command or to prepare it.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new OleDbParameter();

        static readonly Regex AddColumns = new Regex(@"^\s*ALTER\s+TABLE\s+(\S+)\s+ADD\s+COLUMN\s+(.+?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Jet adds the columns of one ALTER TABLE all or none; SQLite takes one column a statement,
        /// so they run inside a savepoint. Any SQLite error surfaces as OleDbException.
        /// </summary>
        T Run<T>(Func<SqliteCommand, T> execute)
        {
            if (Connection?.Inner == null) throw new InvalidOperationException("The command needs an open connection.");
            try
            {
                Match alter = AddColumns.Match(CommandText);
                if (!alter.Success)
                {
                    SqliteCommand command = Translate(CommandText);
                    T result = execute(command);
                    if (!(result is OleDbDataReader)) command.Dispose();
                    return result;
                }
                Raw("SAVEPOINT jet_alter");
                try
                {
                    foreach (string column in JetSql.SplitTopLevel(alter.Groups[2].Value))
                        Raw($"ALTER TABLE {alter.Groups[1].Value} ADD COLUMN {JetSql.Translate(JetSql.TextWithoutCase(column), out _)}");
                }
                catch
                {
                    Raw("ROLLBACK TO jet_alter");
                    throw;
                }
                finally
                {
                    Raw("RELEASE jet_alter");
                }
                return default(T);
            }
            catch (SqliteException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }

        void Raw(string sql)
        {
            using (var command = Connection.Inner.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Placeholders become @p0, @p1 ... and take the parameters by position, whatever their
        /// names, as OLE DB binds them; parameters beyond the placeholders are ignored.
        /// </summary>
        SqliteCommand Translate(string jetSql)
        {
            var command = Connection.Inner.CreateCommand();
            command.CommandText = JetSql.Translate(jetSql, out int placeholders);
            if (Transaction != null) command.Transaction = Transaction.Inner;
            if (placeholders > Parameters.Count)
                throw new OleDbException("No value given for one or more required parameters.", null);
            for (int i = 0; i < placeholders; i++)
                command.Parameters.Add(new SqliteParameter("@p" + i, JetSql.ToStored(Parameters[i].Value)));
            return command;
        }
    }

    static class JetSql
    {
        const string Today = "(strftime('%Y-%m-%d 00:00:00','now','localtime'))";
        const string StoredDate = "yyyy-MM-dd HH:mm:ss";
        static readonly Regex Tokens = new Regex(@"'(?:[^']|'')*'|\[\?\]|@@IDENTITY\b|@\w+|\?|\bDate\(\)|\bAUTOINCREMENT\b|\bCOUNTER\b", RegexOptions.IgnoreCase);
        static readonly Regex UpdateSet = new Regex(@"^\s*UPDATE\s.*?(?=\bWHERE\b|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex QualifiedTarget = new Regex(@"[\w\[\]]+\.([\w\[\]]+)(\s*=)");
        static readonly Regex CreateTable = new Regex(@"^(\s*CREATE\s+TABLE\s+[^(]+\()(.*)(\)[\s;]*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex TextColumn = new Regex(@"^(?:\[[^\]]*\]|\w+)\s+(?:\w*(?:CHAR|TEXT)\w*|MEMO)\b(?:\s*\(\s*\d+\s*\))?", RegexOptions.IgnoreCase);

        public static string Translate(string sql, out int placeholders)
        {
            Match create = CreateTable.Match(sql);
            if (create.Success)
                sql = create.Groups[1].Value + string.Join(", ", SplitTopLevel(create.Groups[2].Value).Select(TextWithoutCase)) + create.Groups[3].Value;
            int count = 0;
            string result = Tokens.Replace(sql, token =>
            {
                string text = token.Value.ToUpperInvariant();
                if (text.StartsWith("'")) return token.Value;
                if (text == "@@IDENTITY") return "last_insert_rowid()";
                if (text == "DATE()") return Today;
                if (text == "AUTOINCREMENT" || text == "COUNTER") return "INTEGER";
                return "@p" + count++;
            });
            placeholders = count;
            // Jet names the updated columns with their table (SET t.col = ?); SQLite does not.
            return UpdateSet.Replace(result, set => QualifiedTarget.Replace(set.Value, "$1$2"));
        }

        /// <summary>
        /// Jet compares text without regard to case, in = as in a UNIQUE constraint: a text column's
        /// definition (VARCHAR, TEXT(n) and the like) takes SQLite's NOCASE collation, which folds
        /// the ASCII letters.
        /// </summary>
        public static string TextWithoutCase(string column) => TextColumn.Replace(column, "$0 COLLATE NOCASE");

        /// <summary>Splits at commas outside brackets, parentheses and quotes.</summary>
        public static IEnumerable<string> SplitTopLevel(string list)
        {
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < list.Length; i++)
            {
                char c = list[i];
                if (c == '\'') quoted = !quoted;
                else if (!quoted && (c == '(' || c == '[')) depth++;
                else if (!quoted && (c == ')' || c == ']')) depth--;
                else if (!quoted && depth == 0 && c == ',')
                {
                    yield return list.Substring(start, i - start).Trim();
                    start = i + 1;
                }
            }
            yield return list.Substring(start).Trim();
        }

        /// <summary>
        /// Dates are stored in one sortable form, so that they compare as dates do in Jet: DateTime
        /// values and text in the culture's short-date form alike.
        /// </summary>
        public static object ToStored(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case DateTime date:
                    return date.ToString(StoredDate, CultureInfo.InvariantCulture);
                case bool flag:
                    return flag ? 1 : 0;
                case string text when DateTime.TryParseExact(text, CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern,
                                                              CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date):
                    return date.ToString(StoredDate, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }
    }

    public class OleDbParameter : DbParameter
    {
        public OleDbParameter() { }
        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        /// <summary>
        /// ParameterName starts as null here, while the real OleDbParameter returns an empty string
        /// for an unset name.
        /// </summary>
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; }
        public override object Value { get; set; }
        /// <summary>
        /// This does nothing here; the real OleDbParameter goes back to inferring its DbType from
        /// Value.
        /// </summary>
        public override void ResetDbType() { }
    }

    public class OleDbParameterCollection : DbParameterCollection
    {
        readonly List<OleDbParameter> _items = new List<OleDbParameter>();

        public OleDbParameter AddWithValue(string name, object value)
        {
            var parameter = new OleDbParameter(name, value);
            _items.Add(parameter);
            return parameter;
        }

        public new OleDbParameter this[int index] => _items[index];
        public override int Count => _items.Count;
        public override object SyncRoot => _items;
        /// <summary>
        /// A null is added here without a check, while the real collection throws
        /// ArgumentNullException; the cast also lets a null through where the real one rejects it.
        /// </summary>
        public override int Add(object value)
        {
            _items.Add((OleDbParameter)value);
            return _items.Count - 1;
        }
        public override void AddRange(Array values)
        {
            foreach (object value in values) Add(value);
        }
        public override void Clear() => _items.Clear();
        public override bool Contains(object value) => _items.Contains(value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => _items.GetEnumerator();
        public override int IndexOf(object value) => _items.IndexOf((OleDbParameter)value);
        public override int IndexOf(string parameterName) => _items.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => _items.Insert(index, (OleDbParameter)value);
        public override void Remove(object value) => _items.Remove((OleDbParameter)value);
        public override void RemoveAt(int index) => _items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => _items[index];
        protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => _items[index] = (OleDbParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = (OleDbParameter)value;
    }
}
