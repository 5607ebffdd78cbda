/*
 * Stores and reads portal user records, user access and failed-login history, SMTP settings, email
 * logs and the password-expiry email configuration in SQL Server. Each method goes either through
 * DataAccess, which takes a stored procedure name and a Hashtable of parameters, or through a
 * SqlConnection opened on the shared _connectionString. Every method catches any exception, logs
 * it through _exceptionLogsBL with the class name, method name and message, and still returns a
 * result. A failed read therefore gives an empty or partly filled list or model. The SMTP,
 * enrollment and expiry-config writes set IsSuccess and then record an audit entry through
 * SaveLogs with that outcome and their inputs.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using LDAPAuth.Models;
using LDAPAuth.BusinessLayer;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;

namespace ADSelfServicePortal.DAL
{
    /// <summary>
    /// Uses _connectionString, _exceptionLogsBL and SaveLogs without declaring them, so they come
    /// from BusinessManagerBase, and changing them there changes every method below.
    /// </summary>
    public class UserManager : BusinessManagerBase
    {
        /// <summary>
        /// Reads all Enrolled users details from DB
        /// </summary>
        /// <param name="dcId">DC Id filter</param>
        /// <param name="sort">Sort Alphabetically</param>
        public List<User> GetAllUsers(int dcId = 0, bool sort = false, string reportUser = null)
        {
            // The list is created before the try so the caller gets every row mapped before an
            // exception, or an empty list, and never null.
            List<User> usersList = new List<User>();
            try
            {
                // The keys must match the parameter names of the uGetConfiguredUsers procedure;
                // dcId 0 and sort false are passed through unchanged, and the procedure decides
                // what they mean.
                Hashtable htParams = new Hashtable
                {
                   {"@dcId", dcId},
                    { "@srt", sort},
                    {"@reportUser", reportUser??"" }
                };

                SqlDataReader r = DataAccess.GetDataReader("uGetConfiguredUsers", htParams);
                while (r.Read())
                {
                    User obj = new User();
                    // Id and DCid are parsed from their text form, so a null or non-numeric value
                    // throws here and ends the loop, leaving only the rows read so far.
                    obj.Id = int.Parse(r["id"].ToString());
                    obj.UserPrincipalName = r["UserPrincipalName"].ToString();
                    obj.DCid = int.Parse(r["DCid"].ToString());
                    obj.IpAddress = r["RemoteAddress"].ToString();
                    // A database null comes back as DBNull.Value, whose ToString is empty, so each
                    // date is parsed only when the column has a value and otherwise keeps the User
                    // property's default.
                    if (!string.IsNullOrEmpty((r["ConfiguredOn"] ?? "").ToString()))
                    {
                        obj.EnrolledOn = DateTime.Parse(r["ConfiguredOn"].ToString());
                    }
                    if (!string.IsNullOrEmpty((r["UpdatedOn"] ?? "").ToString()))
                    {
                        obj.UpdatedOn = DateTime.Parse(r["UpdatedOn"].ToString());
                    }
                    if (!string.IsNullOrEmpty((r["PwdResetOn"] ?? "").ToString()))
                    {
                        obj.PwdResetOn = DateTime.Parse(r["PwdResetOn"].ToString());
                    }
                    if (!string.IsNullOrEmpty((r["UnlockAccOn"] ?? "").ToString()))
                    {
                        obj.UnlockAccOn = DateTime.Parse(r["UnlockAccOn"].ToString());
                    }
                    if (!string.IsNullOrEmpty((r["BlockedUntil"] ?? "").ToString()))
                    {
                        obj.BlockedUntil = DateTime.Parse(r["BlockedUntil"].ToString());
                    }
                    usersList.Add(obj);
                }
                r.Close();
            }
            catch (Exception ex)
            {
                // This catch-and-log pattern repeats in every method; the message carries only
                // ex.Message, not the stack trace.
                var currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error: {0} Method: {1} \n Data: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            // An empty list here means either no matching rows or a failure that was logged;
            // callers cannot tell which.
            return usersList;
        }

        /// <summary>
        /// Fetch User Accesses
        /// </summary>
        public List<UserAccess> GetUsersAccesses(int dcId = 0)
        {
            List<UserAccess> userAccesses = new List<UserAccess>();
            try
            {
                using (SqlConnection myConnection = new SqlConnection(_connectionString))
                {
                    string oString = "Select * from UserAccess";
                    // Only a positive dcId adds the filter, so 0 or a negative value returns every
                    // UserAccess row.
                    if (dcId > 0)
                    {
                        oString += " where DomainControllerId=" + dcId.ToString();
                    }
                    SqlCommand oCmd = new SqlCommand(oString, myConnection);
                    myConnection.Open();
                    using (oCmd)
                    {
                        using (SqlDataReader oReader = oCmd.ExecuteReader())
                        {
                            while (oReader.Read())
                            {
                                // The cast to AccessType unboxes the raw column value, so it works
                                // only when the column's CLR type matches the enum's underlying
                                // type; otherwise it throws and the partly built list is returned.
                                userAccesses.Add(new UserAccess()
                                {
                                    UserId = Convert.ToInt32(oReader["DomainUserId"]),
                                    AccessId = (AccessType)oReader["AccessId"],
                                    Timestamp = Convert.ToDateTime(oReader["Created"])
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error: {0} Method: {1} \n Data: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            return userAccesses;
        }

        /// <summary>
        /// Fetch User Accesses by User Id
        /// </summary>
        public List<UserAccess> GetUsersAccesses(int userId, AccessType accessType)
        {
            List<UserAccess> userAccesses = new List<UserAccess>();
            try
            {
                using (SqlConnection myConnection = new SqlConnection(_connectionString))
                {
                    // With @offsetval bound to 0 the computed hours column equals created, and the
                    // mapping below reads Created rather than hours.
                    SqlCommand oCmd = new SqlCommand("Select hours=DATEADD(hour, @offsetval, created), * from UserAccess where DomainUserId=" + userId.ToString() + " and AccessId=" + Convert.ToInt32(accessType).ToString() + " order by created desc", myConnection);
                    oCmd.Parameters.AddWithValue("@offsetval", 0);
                    myConnection.Open();
                    using (oCmd)
                    {
                        using (SqlDataReader oReader = oCmd.ExecuteReader())
                        {
                            while (oReader.Read())
                            {
                                userAccesses.Add(new UserAccess()
                                {
                                    UserId = Convert.ToInt32(oReader["DomainUserId"]),
                                    AccessId = (AccessType)oReader["AccessId"],
                                    Timestamp = Convert.ToDateTime(oReader["Created"]),
                                    IpAddress = oReader["RemoteAddress"].ToString()
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error: {0} Method: {1} \n Data: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            return userAccesses;
        }

        /// <summary>
        /// Fetch UserFailedLoginAttempts
        /// </summary>
        public List<FailedLoginAttempts> GetAllFailedAttempts(int userId)
        {
            List<FailedLoginAttempts> attempts = new List<FailedLoginAttempts>();
            try
            {
                using (SqlConnection myConnection = new SqlConnection(_connectionString))
                {
                    SqlCommand oCmd = new SqlCommand("Select hours=DATEADD(hour, @offsetval, Timestamp),* from UserFailedLoginAttempts where DomainUserId=" + userId.ToString() + " order by id desc", myConnection);
                    oCmd.Parameters.AddWithValue("@offsetval", 0);
                    myConnection.Open();
                    using (oCmd)
                    {
                        using (SqlDataReader oReader = oCmd.ExecuteReader())
                        {
                            while (oReader.Read())
                            {
                                FailedLoginAttempts attempt = new FailedLoginAttempts();
                                attempt.UserId = int.Parse(oReader["DomainUserId"].ToString());
                                // The timestamp round-trips through its string form, so parsing
                                // depends on the current culture reading back what ToString wrote.
                                attempt.Timestamp = DateTime.Parse(oReader["Timestamp"].ToString());
                                attempt.IpAddress = oReader["Remoteaddress"].ToString();
                                attempts.Add(attempt);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error: {0} Method: {1} \n Data: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            return attempts;
        }

        /// <summary>
        /// Add DB details for SMTP Config
        /// </summary>
        /// <param name="mFASMTP">MFASMTP Model</param>
        public MFASMTP AddSMTPConfig(MFASMTP mFASMTP)
        {
            try
            {
                using (SqlConnection dbConnection = new SqlConnection(_connectionString))
                {
                    string oString = "INSERT INTO SMTPConfig (Server,Port,Email,PwdEncr,IsSSL)" + "VALUES (@server, @port, @email, @pwdEncr, @isSSL)";
                    SqlCommand dbCommand = new SqlCommand(oString, dbConnection);
                    dbCommand.Parameters.AddWithValue("@server", mFASMTP.Server ?? "");
                    dbCommand.Parameters.AddWithValue("@port", mFASMTP.Port);
                    dbCommand.Parameters.AddWithValue("@email", mFASMTP.Email ?? "");
                    // The password is encrypted from the caller's plain value before the later
                    // line replaces mFASMTP.Password, so the stored ciphertext comes from the
                    // original input.
                    dbCommand.Parameters.AddWithValue("@pwdEncr", LDAPAuth.Helper.SecurePassword.Encrypt(mFASMTP.Password) ?? "");
                    dbCommand.Parameters.AddWithValue("@isSSL", mFASMTP.IsSSL);
                    dbConnection.Open();
                    using (dbCommand)
                    {
                        SqlDataReader result = dbCommand.ExecuteReader();
                        // The INSERT runs through ExecuteReader, and RecordsAffected holds the row
                        // count once the statement has run; exactly one inserted row counts as
                        // success.
                        mFASMTP.IsSuccess = (result.RecordsAffected == 1);
                        result.Dispose();
                    }
                }
                if (mFASMTP.IsSuccess)
                {
                    mFASMTP.ErrorCode = "test";
                    // Password is overwritten with the SecurePasswordString result before the
                    // model is audit-logged and returned, so the caller gets that value back in
                    // place of the password it sent.
                    mFASMTP.Password = PasswordHelper.SecurePasswordString(mFASMTP.Password);
                    SaveLogs(AuditAction.AddSmtpSettings, mFASMTP.ErrorCode, true, new { mFASMTP });
                    return mFASMTP;
                }
            }
            catch (Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error: {0} Method: {1} \n Data: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            // Reached when the row count was not 1 or an exception was caught; the same password
            // replacement happens before the failure is audit-logged.
            mFASMTP.ErrorCode = "test";
            mFASMTP.Password = PasswordHelper.SecurePasswordString(mFASMTP.Password);
            SaveLogs(AuditAction.AddSmtpSettings, mFASMTP.ErrorCode, false, new { mFASMTP });
            return mFASMTP;
        }


        /// <summary>
        /// Update DB details for SMTP Config
        /// </summary>
        /// <param name="mFASMTP">MFASMTP Model</param>
        public MFASMTP EditSMTPConfig(MFASMTP mFASMTP)
        {
            try
            {
                using (SqlConnection dbConnection = new SqlConnection(_connectionString))
                {
                    string oString = "UPDATE SMTPConfig SET Server = @server, Port = @port, Email = @email, PwdEncr = @pwdEncr, IsSSL = @isSSL WHERE ID = @id";
                    SqlCommand dbCommand = new SqlCommand(oString, dbConnection);
                    dbCommand.Parameters.AddWithValue("@server", mFASMTP.Server ?? "");
                    dbCommand.Parameters.AddWithValue("@port", mFASMTP.Port);
                    dbCommand.Parameters.AddWithValue("@email", mFASMTP.Email ?? "");
                    dbCommand.Parameters.AddWithValue("@pwdEncr", LDAPAuth.Helper.SecurePassword.Encrypt(mFASMTP.Password) ?? "");
                    dbCommand.Parameters.AddWithValue("@isSSL", mFASMTP.IsSSL);
                    dbCommand.Parameters.AddWithValue("@id", mFASMTP.Id);
                    dbConnection.Open();
                    using (dbCommand)
                    {
                        SqlDataReader result = dbCommand.ExecuteReader();
                        // An Id that matches no row affects zero rows, so IsSuccess stays false
                        // and the method goes on to the failure audit below.
                        mFASMTP.IsSuccess = (result.RecordsAffected == 1);
                        result.Dispose();
                    }
                }
                if (mFASMTP.IsSuccess)
                {
                    mFASMTP.ErrorCode = "test";
                    mFASMTP.Password = PasswordHelper.SecurePasswordString(mFASMTP.Password);
                    SaveLogs(AuditAction.EditSmtpSettings, mFASMTP.ErrorCode, true, new { mFASMTP });
                    return mFASMTP;
                }
            }
            catch (Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error: {0} Method: {1} \n Data: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            mFASMTP.ErrorCode = "test";
            mFASMTP.Password = PasswordHelper.SecurePasswordString(mFASMTP.Password);
            SaveLogs(AuditAction.EditSmtpSettings, mFASMTP.ErrorCode, false, new { mFASMTP });

            return mFASMTP;
        }

        /// <summary>
        /// DB Update for User Configuration
        /// </summary>
        /// <param name="user">User Object</param>
        /// <returns>Status Object</returns>
        public ADSelfServicePortal.Models.StatusModel DisEnrollUser(User user)
        {
            // success and obj end up as the same instance, so the error code set on obj is the one
            // returned if the call fails.
            ADSelfServicePortal.Models.StatusModel success = new ADSelfServicePortal.Models.StatusModel();
            ADSelfServicePortal.Models.StatusModel obj = new ADSelfServicePortal.Models.StatusModel();
            obj.ErrorCode = "AVProcessing";
            success = obj;
            try
            {
                Hashtable htParams = new Hashtable();
                htParams.Add("@UsrId", user.Id);
                // The uDelConfiguredUsr procedure receives only the user's Id; the rest of the
                // User object is used only in the audit entry.
                DataAccess.ExecuteDataCommand("uDelConfiguredUsr", htParams);
                // Success here means the procedure call returned without throwing; no row count is
                // checked, so an Id with no matching row still reports success.
                success.IsSuccess = true;
                if (success.IsSuccess)
                {
                    success.ErrorCode = "GenErrorBackend";
                    SaveLogs(AuditAction.DisEnrollUser, success.ErrorCode, true, new { user });
                    return success;
                }

            }
            catch (Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error: {0} Method: {1} \n Data: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            // Reached only when an exception was caught, and the status still carries the initial
            // error code set above.
            SaveLogs(AuditAction.DisEnrollUser, success.ErrorCode, false, new { user });
            return success;
        }

        /// <summary>
        /// Get SMTP Settings Configured
        /// </summary>
        /// <returns>Returns smtp configuration</returns>
        public MFASMTP GetSMTPSettings()
        {
            // A new model is returned even on failure or when there are no rows, with IsSuccess
            // left at its default so callers can tell that no settings were loaded.
            MFASMTP smtp = new MFASMTP();
            try
            {
                Hashtable htParams = new Hashtable();
                // The using statement covers the loop without braces, so the reader is disposed
                // once the loop ends.
                using (SqlDataReader r = DataAccess.GetDataReader("uGetSMTPConfig", htParams))
                while (r.Read())
                {
                    smtp.Server = r["Server"].ToString();
                    smtp.Port = Convert.ToInt32(r["Port"]);
                    smtp.Email = r["Email"].ToString();
                    // The stored password is decrypted, so the returned model holds the usable
                    // password and not the stored ciphertext.
                    smtp.Password = LDAPAuth.Helper.SecurePassword.Decrypt(r["PwdEncr"].ToString());
                    smtp.IsSSL = Convert.ToBoolean(r["IsSSL"]);
                    smtp.IsSuccess = true;
                    // Only the first row returned by uGetSMTPConfig is used; any further rows are
                    // ignored.
                    break;
                }
            }
            catch (Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error: {0} Method: {1} \n Data: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            return smtp;
        }


        /// <summary>
        /// Add Email Log to DB
        /// </summary>
        /// <param name="fromAddress">From Address</param>
        /// <param name="toAddress">To Address</param>
        /// <param name="subject">Subject</param>
        /// <param name="error">error messages</param>
        /// <returns>boolean status of insertion</returns>
        public bool AddEmailLogs(string fromAddress, string toAddress, string subject, string error = null)
        {
            bool success = false;
            try
            {
                using (SqlConnection dbConnection = new SqlConnection(_connectionString))
                {
                    string oString = "INSERT INTO EmailLogs (FromAddress,ToAddress,Subject,Error,Created)" + "VALUES (@fromAddress, @toAddress, @subject, @error, @created)";
                    SqlCommand dbCommand = new SqlCommand(oString, dbConnection);
                    dbCommand.Parameters.AddWithValue("@fromAddress", fromAddress ?? "");
                    dbCommand.Parameters.AddWithValue("@toAddress", toAddress ?? "");
                    dbCommand.Parameters.AddWithValue("@subject", subject ?? "");
                    dbCommand.Parameters.AddWithValue("@error", error ?? "");
                    // Local time is sent as text with a 24-hour clock; the colons are quoted
                    // literals, so the culture's time separator cannot change the format.
                    dbCommand.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss"));
                    dbConnection.Open();
                    using (dbCommand)
                    {
                        SqlDataReader result = dbCommand.ExecuteReader();
                        success = (result.RecordsAffected == 1);
                    }
                }
            }
            catch (Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error: {0} Method: {1} \n Data: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            return success;
        }

        /// <summary>
        /// Saves the whole expiry configuration as JSON into the Config column of the row with the
        /// given id, and returns a status whose ErrorReason comes from LanguageManager.
        /// </summary>
        public ADSelfServicePortal.Models.StatusModel SavePasswordExpiryConfig(int configId, PasswordExpiryConfig config)
        {
            ADSelfServicePortal.Models.StatusModel status = default;

            ADSelfServicePortal.Models.StatusModel obj = new ADSelfServicePortal.Models.StatusModel();
            // The status starts as a failure, so any exception before the update completes still
            // leaves the generic backend error code.
            obj.ErrorCode = "GenErrorBackend";
            status = obj;
            try
            {
                using (SqlConnection dbConnection = new SqlConnection(_connectionString))
                {
                    string sqlInsert = "UPDATE PwdExpiryEmailConfig SET Config=@config WHERE id=@id";
                    SqlCommand dbCommand = new SqlCommand(sqlInsert, dbConnection);

                    // The config is serialized in full with Newtonsoft.Json, so the column always
                    // holds the complete object and never a partial update.
                    dbCommand.Parameters.AddWithValue("@config", Newtonsoft.Json.JsonConvert.SerializeObject(config));
                    dbCommand.Parameters.AddWithValue("@id", configId);

                    dbConnection.Open();
                    using (dbCommand)
                    {
                        SqlDataReader dbResult = dbCommand.ExecuteReader();
                        status.IsSuccess = dbResult.RecordsAffected == 1;
                    }
                    // The code follows the affected row count: one row gives the success code,
                    // while zero rows, such as an unknown configId, keep the generic error.
                    status.ErrorCode = status.IsSuccess ? "ConfigUpdateSuccess" : "GenErrorBackend";
                }

                // The description is looked up from whichever code was just chosen, so the message
                // matches the outcome.
                status.ErrorReason = LDAPAuth.Helper.LanguageManager.GetErrorDesc(status.ErrorCode);

                if (status.IsSuccess)
                {
                    SaveLogs(AuditAction.PasswordExpiryEmailConfig, status.ErrorCode, true, new { configId, config });
                    return status;
                }
            }
            catch (Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error: {0} Method: {1} \n Data: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            // On every failure path the reason is reset to the generic backend description, while
            // ErrorCode keeps the value set earlier.
            status.ErrorReason = LDAPAuth.Helper.LanguageManager.GetErrorDesc("GenErrorBackend");

            SaveLogs(AuditAction.PasswordExpiryEmailConfig, status.ErrorCode, false, new { configId, config });

            return status;
        }
    }
}
