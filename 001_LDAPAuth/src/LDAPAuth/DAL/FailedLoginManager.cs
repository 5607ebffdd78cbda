/*
 * Keeps a per-user record of failed sign-in attempts in SQL through three commands named in
 * Constants. Each method opens its own connection from the inherited _connectionString, and the
 * methods share no other state. Add and Remove return true once the command runs and false after
 * an exception, which they report through the inherited _exceptionLogsBL. Get returns the number
 * of attempts inside a recent window of minutes, or int.MaxValue after any failure.
 */
using ADSelfServicePortal.DAL;
using ADSelfServicePortal.Models;
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Runtime.CompilerServices;


namespace LDAPAuth.DAL
{
    /// <summary>
    /// BusinessManagerBase supplies _connectionString and _exceptionLogsBL, which every method here
    /// depends on.
    /// </summary>
    public class FailedLoginManager : BusinessManagerBase
    {
        // Add Failed Login Attempts
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AddFailedLoginAttempts(LDAPAuth.Models.FailedLogin failedLogin)
        {
            try
            {
                // Disposing the connection at the end of this block closes it even when opening or
                // executing throws.
                using (SqlConnection sqlConnection = new SqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = new SqlCommand(LDAPAuth.Constants.AddFailedLogin, sqlConnection))
                    {
                        // Create parameter table.
                        sqlCommand.Parameters.AddWithValue("UserId", failedLogin.UserId);
                        // The attempt time is not taken from the model. It is the server's local
                        // clock, formatted as a culture-dependent string with the "G" pattern, so
                        // the database must parse that text.
                        sqlCommand.Parameters.AddWithValue("DateTime", DateTime.Now.ToString("G"));
                        // The IP address is stored exactly as the caller supplied it, with no
                        // check here.
                        sqlCommand.Parameters.AddWithValue("IPAddress", failedLogin.IPAddress);

                        // Open Connection 
                        sqlConnection.Open();

                        // Execute stored procedure
                        using (sqlCommand)
                        {
                            sqlCommand.ExecuteNonQuery();
                        }
                    }
                }
                // Success means only that ExecuteNonQuery returned. The number of affected rows is
                // not checked.
                return true;
            }
            catch (Exception exGeneral)
            {
                // GetCurrentMethod reports this method by name. The NoInlining attribute keeps it
                // from being inlined into a caller, which would make the report name the wrong
                // method.
                MethodBase method = MethodBase.GetCurrentMethod();
                // SQLExceptionErrorMsg is filled with the class name, the method name and the
                // exception message, in that order.
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(LDAPAuth.Constants.SQLExceptionErrorMsg, method.ReflectedType.Name, method.Name, exGeneral.Message));
            }
            // This line is reached only after the catch has logged the error.
            return false;
        }

        // Delete Failed Login Attempts
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RemoveFailedLoginAttempts(int userId)
        {

            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = new SqlCommand(LDAPAuth.Constants.DeleteFailedLogin, sqlConnection))
                    {
                        // Create parameter table.
                        sqlCommand.Parameters.AddWithValue("UserId", userId);


                        // Open Connection 
                        sqlConnection.Open();

                        // Execute stored procedure
                        using (sqlCommand)
                        {
                            sqlCommand.ExecuteNonQuery();
                            sqlCommand.Dispose();
                        }
                        sqlConnection.Close();

                    }
                }

                // This returns true even if the user had no recorded attempts, because a delete
                // that matches nothing does not throw.
                return true;
            }
            catch (Exception exGeneral)
            {
                MethodBase method = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(LDAPAuth.Constants.SQLExceptionErrorMsg, method.ReflectedType.Name, method.Name, exGeneral.Message));
            }
            return false;
        }


        // Get Failed Login Attempts of the user
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetFailedLoginAttempts(int userId, int minutes)
        {
            // A failure reads as more attempts than any threshold, so the lockout still applies.
            int attempts = 0;
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCommand = new SqlCommand(LDAPAuth.Constants.GetFailedLogins, sqlConnection))
                    {
                        // Create parameter table.
                        sqlCommand.Parameters.AddWithValue("UserId", userId);
                        // The window is sent as a negative number: minutes 15 becomes -15, and
                        // minutes 0 becomes 0.
                        sqlCommand.Parameters.AddWithValue("TimeSpan", 0 - minutes);


                        // Open Connection 
                        sqlConnection.Open();

                        // Execute stored procedure
                        using (sqlCommand)
                        {
                            // A null scalar makes ToString throw; the catch then logs it.
                            attempts = Int32.Parse(sqlCommand.ExecuteScalar().ToString());
                            sqlCommand.Dispose();
                        }
                        sqlConnection.Close();

                    }
                }
            }
            catch (Exception exGeneral)
            {
                MethodBase method = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(LDAPAuth.Constants.SQLExceptionErrorMsg, method.ReflectedType.Name, method.Name, exGeneral.Message));
                attempts = int.MaxValue;
            }
            // A successful read returns the first column of the first row parsed as an integer, so
            // a scalar of 3 gives 3. A failure returns int.MaxValue, set in the catch.
            return attempts;
        }
    }
}
