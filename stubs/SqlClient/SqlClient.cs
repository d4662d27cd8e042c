// STAND-IN: not Microsoft.Data.SqlClient. SQL Server can't be had on these machines, so this small
// replacement of the SqlClient classes that the MIMEREX programs call hands on to MariaDB through
// MySqlConnector. It translates the T-SQL that the programs send with the few rules that their
// statements need (see Translate). Only the members that the programs call are here.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;

        public SqlConnection(string connectionString)
        {
            Inner = new MySqlConnection(ToMariaDb(connectionString));
        }

        /// <summary>
        /// Data Source/Server and Initial Catalog name the server and database; Integrated Security
        /// means the operating-system user over MariaDB's local socket (unix_socket authentication).
        /// </summary>
        internal static string ToMariaDb(string connectionString)
        {
            var given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var b = new MySqlConnectionStringBuilder();
            foreach (string key in given.Keys)
            {
                string value = given[key].ToString();
                switch (key.ToLowerInvariant())
                {
                    case "data source": case "server": b.Server = value; break;
                    case "initial catalog": case "database": b.Database = value; break;
                    case "user id": case "uid": b.UserID = value; break;
                    case "password": case "pwd": b.Password = value; break;
                    case "integrated security":
                        if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("sspi", StringComparison.OrdinalIgnoreCase))
                        {
                            b.ConnectionProtocol = MySqlConnectionProtocol.UnixSocket;
                            b.UserID = Environment.UserName;
                        }
                        break;
                }
            }
            // The socket, whichever of Data Source and Integrated Security comes first.
            if (b.ConnectionProtocol == MySqlConnectionProtocol.UnixSocket)
                b.Server = "/run/mysqld/mysqld.sock";
            return b.ConnectionString;
        }

        public void Open()
        {
            Inner.Open();
            // T-SQL evaluates every SET expression on the old row and reads || as concatenation.
            using (var cmd = new MySqlCommand("SET SESSION sql_mode = CONCAT(@@sql_mode, ',SIMULTANEOUS_ASSIGNMENT,PIPES_AS_CONCAT')", Inner))
                cmd.ExecuteNonQuery();
        }

        public void Close() { Inner.Close(); }

        public void Dispose() { Inner.Dispose(); }
    }

    /// <summary>The type only: nothing in the programs creates a transaction.</summary>
    public sealed class SqlTransaction
    {
        private SqlTransaction() { }
    }

    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand() { }

        public SqlCommand(string cmdText, SqlConnection connection) : this(cmdText, connection, null) { }

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public SqlConnection Connection { get; set; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlDataReader ExecuteReader() { return new SqlDataReader(Build().ExecuteReader()); }

        public int ExecuteNonQuery()
        {
            using (var cmd = Build())
                return cmd.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            using (var cmd = Build())
                return cmd.ExecuteScalar();
        }

        public void Dispose() { }

        private MySqlCommand Build()
        {
            var cmd = new MySqlCommand(CommandType == CommandType.StoredProcedure ? CommandText : Translate(CommandText), Connection.Inner);
            cmd.CommandType = CommandType;
            foreach (SqlParameter p in Parameters.Items)
                cmd.Parameters.Add(p.ToMariaDb());
            return cmd;
        }

        private static readonly Regex TopN = new Regex(@"\bselect\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase);

        /// <summary>
        /// The T-SQL of the programs in MariaDB's dialect, one small rule for each construct that
        /// the given statements use.
        /// </summary>
        internal static string Translate(string sql)
        {
            // [name] -> `name`
            sql = Regex.Replace(sql, @"\[([^\]\r\n']+)\]", "`$1`");
            // #temp tables are session tables
            sql = Regex.Replace(sql, @"\bcreate\s+table\s+#", "create temporary table ", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"#(\w+)", "$1");
            // update A set S from F [where W] -> update F set S [where W]
            Match u = Regex.Match(sql, @"^\s*update\s+\w+\s+set\s+(.*?)\s+from\s+(.*?)(\s+where\s+.*)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (u.Success)
                sql = "update " + u.Groups[2].Value + " set " + u.Groups[1].Value + u.Groups[3].Value;
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bgetutcdate\s*\(\s*\)", "utc_timestamp()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bnvarchar\s*\(\s*max\s*\)", "longtext", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\s+collate\s+DATABASE_DEFAULT\b", "", RegexOptions.IgnoreCase);
            // cast(... as bit)
            sql = Regex.Replace(sql, @"\bas\s+bit\s*\)", "as unsigned)", RegexOptions.IgnoreCase);
            // + beside a string literal concatenates
            sql = Regex.Replace(sql, @"\+(?=\s*')|(?<='\s*)\+", "||");
            // A table-valued function is a stored function that returns a JSON array of ids.
            sql = Regex.Replace(sql, @"\bdbo\.(\w+)\s*\(([^()]*)\)", "json_table($1($2), '$$[*]' columns (id int path '$$'))", RegexOptions.IgnoreCase);
            // INFORMATION_SCHEMA views of SQL Server show the current database only.
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.COLUMNS\b(?!\.)", "(select * from information_schema.COLUMNS where TABLE_SCHEMA = database()) INFORMATION_SCHEMA_COLUMNS", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.COLUMNS\.", "INFORMATION_SCHEMA_COLUMNS.", RegexOptions.IgnoreCase);
            // select top N ... -> select ... limit N, at the end of that select
            for (Match m = TopN.Match(sql); m.Success; m = TopN.Match(sql))
            {
                sql = sql.Remove(m.Index, m.Length).Insert(m.Index, "select ");
                int end = EndOfSelect(sql, m.Index);
                sql = sql.Insert(end, " limit " + m.Groups[1].Value);
            }
            return sql;
        }

        /// <summary>
        /// The index just after the select that starts at start: before the parenthesis that encloses
        /// it, or at the end of the statement before a trailing ';'.
        /// </summary>
        private static int EndOfSelect(string sql, int start)
        {
            int depth = 0;
            bool inString = false;
            for (int i = start; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'') inString = !inString;
                else if (inString) continue;
                else if (c == '(') depth++;
                else if (c == ')' && --depth < 0) return i;
            }
            return sql.TrimEnd().TrimEnd(';').TrimEnd().Length;
        }
    }

    public sealed class SqlParameter
    {
        internal SqlParameter(string name, SqlDbType type, int size)
        {
            ParameterName = name.StartsWith("@") ? name : "@" + name;
            SqlDbType = type;
            Size = size;
        }

        public string ParameterName { get; }
        public SqlDbType SqlDbType { get; }
        public int Size { get; }
        public object Value { get; set; }

        internal MySqlParameter ToMariaDb()
        {
            object value = Value ?? DBNull.Value;
            MySqlDbType type;
            switch (SqlDbType)
            {
                case SqlDbType.Int: type = MySqlDbType.Int32; break;
                case SqlDbType.Bit:
                    type = MySqlDbType.Bit;
                    if (value is bool b) value = b ? 1 : 0;
                    break;
                case SqlDbType.DateTime: type = MySqlDbType.DateTime; break;
                case SqlDbType.Date:
                    type = MySqlDbType.Date;
                    // SQL Server converts a date string with the session's culture.
                    if (value is string s) value = DateTime.Parse(s, CultureInfo.CurrentCulture).Date;
                    break;
                case SqlDbType.Float: type = MySqlDbType.Double; break;
                case SqlDbType.VarBinary: type = MySqlDbType.LongBlob; break;
                default: type = MySqlDbType.VarChar; break;
            }
            return new MySqlParameter(ParameterName, type) { Value = value };
        }
    }

    public sealed class SqlParameterCollection
    {
        internal readonly System.Collections.Generic.List<SqlParameter> Items = new System.Collections.Generic.List<SqlParameter>();

        public int Count { get { return Items.Count; } }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType) { return Add(parameterName, sqlDbType, 0); }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            var p = new SqlParameter(parameterName, sqlDbType, size);
            Items.Add(p);
            return p;
        }

        public void Clear() { Items.Clear(); }
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly MySqlDataReader inner;

        internal SqlDataReader(MySqlDataReader reader) { inner = reader; }

        public bool HasRows { get { return inner.HasRows; } }
        public object this[string name] { get { return inner[name]; } }
        public object this[int i] { get { return inner[i]; } }

        public bool Read() { return inner.Read(); }
        public bool IsDBNull(int i) { return inner.IsDBNull(i); }
        public void Close() { inner.Close(); }
        public void Dispose() { inner.Dispose(); }
    }
}
