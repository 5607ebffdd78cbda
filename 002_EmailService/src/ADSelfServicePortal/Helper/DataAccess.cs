/*
 * Runs stored procedures against the SQL Server database whose connection string GeneralHelper
 * builds once, when this class is first used. Both public methods go through SetSqlCommand, which
 * opens a new connection on each call and copies every Hashtable entry into a named parameter.
 * GetDataReader hands the open connection over to the reader, while ExecuteDataCommand closes the
 * connection itself.
 */
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace ADSelfServicePortal.Helper
{
    public static class DataAccess
    {
        static string sql;
        static readonly string path = new LDAPAuth.Helper.GeneralHelper().GetDbPath();

        public static SqlDataReader GetDataReader(string sql, Hashtable @params)
        {
            // CloseConnection means the connection closes when the reader does, so callers must
            // close or dispose the reader to free the connection.
            return SetSqlCommand(sql, @params).ExecuteReader(CommandBehavior.CloseConnection);
        }

        private static SqlCommand SetSqlCommand(string sql, Hashtable hsh)
        {
            SqlCommand cmd = new SqlCommand();

            cmd.CommandText = sql;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Connection = GetSqlConnection();
            cmd.CommandTimeout = 180;
            ADSelfServicePortal.Helper.DataAccess.sql = sql;

            if (hsh != null && hsh.Count > 0)
            {
                string separator = "";

                foreach (string key in hsh.Keys)
                {
                    try
                    {
                        ADSelfServicePortal.Helper.DataAccess.sql = ADSelfServicePortal.Helper.DataAccess.sql + separator + key + "='" + hsh[key]?.ToString() + "'";
                    }
                    catch
                    {
                        ADSelfServicePortal.Helper.DataAccess.sql = ADSelfServicePortal.Helper.DataAccess.sql + separator + key + " = 'error'";
                    }

                    separator = ", ";
                    // Each key becomes the parameter name, so keys must match the procedure's
                    // parameter names, including any leading @.
                    cmd.Parameters.Add(new SqlParameter(key, hsh[key]));
                }
            }

            return cmd;
        }

        private static SqlConnection GetSqlConnection()
        {
            SqlConnection cn = new SqlConnection(path);
            cn.Open();

            return cn;
        }

        public static void ExecuteDataCommand(string sql, Hashtable hsh)
        {
            SqlCommand cmd = SetSqlCommand(sql, hsh);
            cmd.ExecuteNonQuery();
            cmd.Connection.Close();
            cmd.Connection.Dispose();
            cmd.Dispose();
        }
    }
}
