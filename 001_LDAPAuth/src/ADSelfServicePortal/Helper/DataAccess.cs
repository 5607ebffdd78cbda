/*
 * Runs stored procedures against a database whose connection string is read once, when the class
 * is first used. Every public call builds its command through GetSqlCommand, which opens a fresh
 * connection and binds each Hashtable entry as a named parameter. Callers then either hand back a
 * reader that owns that connection or run the command and close the connection themselves.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Data;
using System.Data.SqlClient;
using LDAPAuth.Helper;

namespace ADSelfServicePortal.Helper
{
    public static class DataAccess
    {
        private static string sqlQuery;
        private static readonly string connectionString = new GeneralHelper().GetDbPath();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SqlDataReader GetDataReader(string sql, Hashtable @params) {
            // CloseConnection ties the connection to the reader, so the caller must dispose the
            // reader or the connection stays open.
            return GetSqlCommand(sql, @params).ExecuteReader(CommandBehavior.CloseConnection);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SqlCommand GetSqlCommand(string sql, Hashtable @params)  {
            var cmd = new SqlCommand();
            cmd.CommandText = sql;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandTimeout = 180;
            cmd.Connection = GetSqlConnection();
            sqlQuery = sql + " ";
            if (@params != null && @params.Count > 0) {
                var whereClause = "";
                foreach (var o in @params.Keys) {
                    // Keys must be strings, or this cast throws. Each key also becomes the
                    // SqlParameter name.
                    var key = (string)o;
                    try {
                        sqlQuery = sqlQuery + whereClause + key + "='" + @params[key] + "'";
                    } catch {
                        sqlQuery = sqlQuery + whereClause + key + "='''";
                    }
                    // The separator applies from the second entry on.
                    whereClause = " AND ";

                    cmd.Parameters.Add(new SqlParameter(key, @params[key]));
                }
            }

            return cmd;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SqlConnection GetSqlConnection() {
            var conn = new SqlConnection(connectionString);
            conn.Open();
            return conn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ExecuteNonQuery(string sql, Hashtable hsh) {
            using (var cmd = GetSqlCommand(sql, hsh))
            using (var conn = cmd.Connection) {
                return cmd.ExecuteNonQuery();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object ExecuteScaler(string sql, Hashtable hsh) {
            using (var cmd = GetSqlCommand(sql, hsh))
            using (var conn = cmd.Connection) {
                return cmd.ExecuteScalar();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasRecords(string sql, Hashtable hsh) {
            using (var reader = GetDataReader(sql, hsh)) {
                // Disposing the reader also closes its connection, because GetDataReader passes
                // CloseConnection.
                return reader.HasRows;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ExecuteDataCommand(string sql, Hashtable hsh) {
            var cmd = GetSqlCommand(sql, hsh);
            var conn = cmd.Connection;
            cmd.ExecuteNonQuery();
            conn.Close();
            conn.Dispose();
            cmd.Dispose();
        }
    }
}
