// Stand-in for the System.Data.SqlClient members the programs call: SQL Server can't be had here, so
// every command goes to MariaDB through MySqlConnector. The stand-in adapts SQL Server's dialect,
// not the given SQL: a procedure call (a stored-procedure command, or a procedure name sent as
// text, with or without arguments) becomes a CALL whose arguments are matched by name (a missing one
// is NULL, an extra one is an error); the T-SQL of the given inline SQL is rewritten; names longer
// than MariaDB's 64 characters map to "h" + the MD5 of the name (the schema uses the same rule); a
// DataTable parameter goes over as JSON text. It is compiled into each program as source.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;
using Newtonsoft.Json;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;

        public SqlConnection(string connectionString)
        {
            // SQL Server's key names (Data Source, Initial Catalog, User Id) are aliases MySqlConnector knows.
            var builder = new MySqlConnectionStringBuilder(connectionString)
            {
                SslMode = MySqlSslMode.None,
                CharacterSet = "utf8mb4",
                ConvertZeroDateTime = true
            };
            Inner = new MySqlConnection(builder.ConnectionString);
        }

        public ConnectionState State => Inner.State;

        public void Open() => SqlException.Wrap(() => { Inner.Open(); return 0; });

        public void Close() => Inner.Close();

        public void Dispose() => Inner.Dispose();

        public SqlCommand CreateCommand() => new SqlCommand(null, this);
    }

    public sealed class SqlParameter
    {
        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }

        /// <summary>The name without its "@", as SQL Server compares it.</summary>
        internal string Key => SqlNames.Map((ParameterName ?? string.Empty).TrimStart('@'));
    }

    public sealed class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        private readonly List<SqlParameter> _items = new List<SqlParameter>();

        public int Count => _items.Count;

        public SqlParameter this[int index] => _items[index];

        public SqlParameter Add(SqlParameter parameter)
        {
            // A null parameter is stored without complaint and only fails later, when Build reads
            // its Key. SqlClient's Add throws ArgumentNullException at once.
            _items.Add(parameter);
            return parameter;
        }

        public SqlParameter AddWithValue(string parameterName, object value) => Add(new SqlParameter(parameterName, value));

        public IEnumerator<SqlParameter> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand() { }

        public SqlCommand(string cmdText) => CommandText = cmdText;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public int CommandTimeout { get; set; } = 30;

        public SqlConnection Connection { get; set; }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

        public SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            return SqlException.Wrap(() => new SqlDataReader(Build().ExecuteReader(behavior)));
        }

        public int ExecuteNonQuery() => SqlException.Wrap(() => Build().ExecuteNonQuery());

        public object ExecuteScalar() => SqlException.Wrap(() => Build().ExecuteScalar());

        public void Dispose() { }

        private static readonly Regex ProcedureText = new Regex(@"^\s*(?:EXEC(?:UTE)?\s+)?(?:\[?dbo\]?\.)?\[?(?<name>[\w\-=]+)\]?(?:\s+(?<args>.*?))?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private MySqlCommand Build()
        {
            if (string.IsNullOrWhiteSpace(CommandText))
            {
                // The message names ExecuteReader even when ExecuteNonQuery or ExecuteScalar was
                // called. SqlClient puts the name of the method actually in use at the start of
                // this message.
                throw new InvalidOperationException("ExecuteReader: CommandText property has not been initialized");
            }
            var command = new MySqlCommand { Connection = Connection?.Inner, CommandTimeout = CommandTimeout };
            Match call = ProcedureText.Match(CommandText);
            bool isProcedure = CommandType == CommandType.StoredProcedure
                || (call.Success && !SqlDialect.IsKeyword(call.Groups["name"].Value) && SqlDialect.ProcedureExists(command.Connection, call.Groups["name"].Value));
            if (isProcedure && CommandType != CommandType.StoredProcedure && call.Groups["args"].Success)
            {
                BuildPositionalCall(command, call.Groups["name"].Value, call.Groups["args"].Value);
            }
            else if (isProcedure)
            {
                BuildNamedCall(command, CommandType == CommandType.StoredProcedure ? CommandText.Trim() : call.Groups["name"].Value);
            }
            else
            {
                command.CommandText = SqlDialect.Rewrite(CommandText);
                foreach (SqlParameter parameter in Parameters)
                {
                    command.Parameters.AddWithValue("@" + parameter.Key, SqlDialect.ToDbValue(parameter.Value));
                }
            }
            return command;
        }

        /// <summary>
        /// EXEC with arguments in the text: "proc @a, @b" or "proc 5" or "proc @x = @p0".
        /// </summary>
        private void BuildPositionalCall(MySqlCommand command, string name, string args)
        {
            List<string> declared = SqlDialect.ProcedureParameters(command.Connection, name);
            string[] given = args.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
            var values = new object[declared.Count];
            var set = new bool[declared.Count];
            for (int i = 0; i < given.Length; i++)
            {
                string arg = given[i];
                int position = i;
                int equals = arg.IndexOf('=');
                if (equals > 0)
                {
                    position = declared.FindIndex(d => string.Equals(d, SqlNames.Map(arg.Substring(0, equals).Trim().TrimStart('@')), StringComparison.OrdinalIgnoreCase));
                    arg = arg.Substring(equals + 1).Trim();
                }
                if (position < 0 || position >= declared.Count)
                {
                    throw new SqlException("Procedure or function " + name + " has too many arguments specified.");
                }
                values[position] = arg.StartsWith("@") ? ParameterValue(arg) : (object)arg.Trim('\'');
                set[position] = true;
            }
            WriteCall(command, name, values);
        }

        private object ParameterValue(string reference)
        {
            string key = SqlNames.Map(reference.TrimStart('@'));
            SqlParameter parameter = Parameters.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            if (parameter == null)
            {
                throw new SqlException("Must declare the scalar variable \"" + reference + "\".");
            }
            return parameter.Value;
        }

        private void BuildNamedCall(MySqlCommand command, string name)
        {
            List<string> declared = SqlDialect.ProcedureParameters(command.Connection, name);
            var values = new object[declared.Count];
            foreach (SqlParameter parameter in Parameters)
            {
                int position = declared.FindIndex(d => string.Equals(d, parameter.Key, StringComparison.OrdinalIgnoreCase));
                if (position < 0)
                {
                    throw new SqlException("@" + parameter.Key + " is not a parameter for procedure " + name + ".");
                }
                values[position] = parameter.Value;
            }
            WriteCall(command, name, values);
        }

        private static void WriteCall(MySqlCommand command, string name, object[] values)
        {
            var text = new StringBuilder("CALL `" + SqlNames.Map(name) + "`(");
            for (int i = 0; i < values.Length; i++)
            {
                text.Append(i == 0 ? "@p" : ", @p").Append(i);
                command.Parameters.AddWithValue("@p" + i, SqlDialect.ToDbValue(values[i]));
            }
            command.CommandText = text.Append(")").ToString();
        }
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly MySqlDataReader _inner;

        internal SqlDataReader(MySqlDataReader inner) => _inner = inner;

        public bool HasRows => _inner.HasRows;

        public int RecordsAffected => _inner.RecordsAffected;

        public bool IsClosed => _inner.IsClosed;

        public object this[int ordinal] => _inner.GetValue(ordinal);

        public object this[string name] => _inner.GetValue(GetOrdinal(name));

        public int GetOrdinal(string name) => _inner.GetOrdinal(SqlNames.Map(name));

        public object GetValue(int ordinal) => _inner.GetValue(ordinal);

        public bool Read() => SqlException.Wrap(() => _inner.Read());

        public void Close() => _inner.Close();

        public void Dispose() => _inner.Dispose();
    }

    public sealed class SqlException : Exception
    {
        public SqlException(string message, Exception inner = null) : base(message, inner) { }

        /// <summary>
        /// For errors this stub raises itself (missing procedure, extra argument, undeclared
        /// variable) the number is 0, and otherwise it is MariaDB's error number. SqlClient gives
        /// SQL Server's own error numbers, so code that branches on a particular Number will not
        /// see it here.
        /// </summary>
        public int Number => (InnerException as MySqlException)?.Number ?? 0;

        internal static T Wrap<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (MySqlException e)
            {
                throw new SqlException(e.Message, e);
            }
        }
    }

    internal static class SqlNames
    {
        /// <summary>
        /// MariaDB allows 64 characters in a name; a longer one becomes "h" and its MD5 in hex.
        /// </summary>
        internal static string Map(string name)
        {
            if (name == null || name.Length <= 64)
            {
                return name;
            }
            using (var md5 = MD5.Create())
            {
                return "h" + string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(name)).Select(b => b.ToString("x2")));
            }
        }
    }

    internal static class SqlDialect
    {
        private static readonly ConcurrentDictionary<string, List<string>> Procedures = new ConcurrentDictionary<string, List<string>>();

        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "WITH", "CALL", "SET", "CREATE", "DROP", "ALTER", "TRUNCATE"
        };

        internal static bool IsKeyword(string word) => Keywords.Contains(word);

        internal static bool ProcedureExists(MySqlConnection connection, string name) => ProcedureParameters(connection, name, false) != null;

        /// <summary>
        /// The procedure's declared parameters in order, without a leading "@", read once from
        /// information_schema.
        /// </summary>
        internal static List<string> ProcedureParameters(MySqlConnection connection, string name, bool required = true)
        {
            string mapped = SqlNames.Map(name);
            List<string> parameters = Procedures.GetOrAdd(connection.Database + "." + mapped, key =>
            {
                using (var command = new MySqlCommand("SELECT p.PARAMETER_NAME FROM information_schema.ROUTINES r LEFT JOIN information_schema.PARAMETERS p ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.ROUTINE_NAME AND p.ORDINAL_POSITION > 0 WHERE r.ROUTINE_SCHEMA = DATABASE() AND r.ROUTINE_TYPE = 'PROCEDURE' AND r.ROUTINE_NAME = @name ORDER BY p.ORDINAL_POSITION", connection))
                {
                    command.Parameters.AddWithValue("@name", mapped);
                    var found = new List<string>();
                    bool exists = false;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            exists = true;
                            if (!reader.IsDBNull(0))
                            {
                                found.Add(reader.GetString(0).TrimStart('@'));
                            }
                        }
                    }
                    return exists ? found : null;
                }
            });
            if (parameters == null)
            {
                Procedures.TryRemove(connection.Database + "." + mapped, out _);
                if (required)
                {
                    throw new SqlException("Could not find stored procedure '" + name + "'.");
                }
            }
            return parameters;
        }

        internal static object ToDbValue(object value)
        {
            switch (value)
            {
                case null:
                    // A null Value goes out as SQL NULL here. SqlClient sends no value for a
                    // parameter whose Value is null, so SQL Server reports the parameter as not
                    // supplied unless DBNull.Value was used.
                    return DBNull.Value;
                case Enum e:
                    return Convert.ToInt32(e);
                case DataTable table:
                    return JsonConvert.SerializeObject(table);
                default:
                    return value;
            }
        }

        private static readonly (Regex, string)[] Rules =
        {
            // SELECT TOP n ... → SELECT ... LIMIT n
            (new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline), "SELECT $2 LIMIT $1"),
            // table hints
            (new Regex(@"\s*(?:WITH\s*)?\(\s*NOLOCK\s*\)", RegexOptions.IgnoreCase), ""),
            // [dbo].[x] and [x]
            (new Regex(@"\[dbo\]\.", RegexOptions.IgnoreCase), ""),
            (new Regex(@"\[(\w+)\]"), "`$1`"),
            // select-list "alias = expr" at the start of the list
            (new Regex(@"^(\s*SELECT\s+)(\w+)\s*=\s*(DATEADD\([^)]*\))\s*,\s*\*", RegexOptions.IgnoreCase), "$1$3 AS $2, {table}.*"),
            // DATEADD(unit, n, x) → DATE_ADD(x, INTERVAL n unit)
            (new Regex(@"DATEADD\(\s*(\w+)\s*,\s*([^,]+?)\s*,\s*([^)]+?)\s*\)", RegexOptions.IgnoreCase), "DATE_ADD($3, INTERVAL $2 $1)"),
            // INSERT ... OUTPUT Inserted.Id VALUES (...); SELECT SCOPE_IDENTITY() → INSERT ... VALUES (...) RETURNING Id
            (new Regex(@"\s+OUTPUT\s+Inserted\.(\w+)(\s+VALUES\s*\(.*?\))\s*;\s*SELECT\s+SCOPE_IDENTITY\(\)\s*;?", RegexOptions.IgnoreCase | RegexOptions.Singleline), "$2 RETURNING $1"),
            (new Regex(@"SCOPE_IDENTITY\(\)", RegexOptions.IgnoreCase), "LAST_INSERT_ID()")
        };

        internal static string Rewrite(string sql)
        {
            foreach ((Regex pattern, string replacement) in Rules)
            {
                sql = pattern.Replace(sql, replacement);
            }
            Match from = Regex.Match(sql, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase);
            return sql.Replace("{table}", from.Success ? from.Groups[1].Value : string.Empty);
        }
    }
}
