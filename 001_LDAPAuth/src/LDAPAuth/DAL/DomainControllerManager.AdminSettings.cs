/*
 * Writes the portal administrator's own settings to the AdminConfiguration table: password, IP
 * restriction, date format, captcha options and auth settings. Each method follows one pattern. It
 * runs a single statement, counts success only when exactly one row is affected or the call
 * returns without error, audit-logs a success, and returns early. An exception is written to the
 * exception log and falls through to a failure audit entry. Callers get the same model back with
 * IsSuccess and a message key, so every path returns a result rather than throwing. SetProperties
 * fills the account name that the audit logs carry.
 */
using System;
using System.Reflection;
using System.Data.Common;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Web;
using ADSelfServicePortal.DAL;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Models;
using System.Collections;
using Newtonsoft.Json;

namespace LDAPAuth.DAL
{
    public partial class DomainControllerManager : BusinessManagerBase
    {
        #region Admin

        /// <summary>
        /// Stores a new password for the admin role given by adminConfiguration.Id. Whether one
        /// AdminConfiguration row was updated sets IsSuccess and the message key. The model is
        /// returned after a success or failure audit entry.
        /// </summary>
        public AdminConfiguration ChangePassword(AdminConfiguration adminConfiguration)
        {
            try
            {
                // The account is filled first, so the audit entry written on any later path names
                // the admin even when the caller sent none.
                SetProperties(adminConfiguration, adminConfiguration.NTAccount);
                using (var con = new SqlConnection(_connectionString))
                {
                    var sqlQuery = string.Format("{0} @Password {1}", "SELECT * from [dbo].[AdminConfiguration] Where Password = ", "and AdminRoleId =" + adminConfiguration.Id);
                    var cmd = new SqlCommand(sqlQuery, con);
                    cmd.Parameters.AddWithValue("@Password", adminConfiguration.Password.RemoveAllWhiteSpaces() ?? string.Empty);
                    con.Open();
                    using (cmd)
                    {
                        var dataReader = cmd.ExecuteReader();
                        adminConfiguration.IsSuccess = dataReader.RecordsAffected == 1;
                        adminConfiguration.ErrorMessage = adminConfiguration.IsSuccess ? StringConstants._SuccessMessage : StringConstants._GenericErrorMessage;
                        dataReader.Close();
                    }
                    // The query above only reads; the new password is written here.
                    var update = new SqlCommand("UPDATE AdminConfiguration SET Password = @Password WHERE AdminRoleId = @AdminRoleId", con);
                    // The password is bound as a parameter, with null replaced by an empty string.
                    // The role id is bound as a parameter too.
                    update.Parameters.AddWithValue("@Password", adminConfiguration.Password.RemoveAllWhiteSpaces() ?? string.Empty);
                    update.Parameters.AddWithValue("@AdminRoleId", adminConfiguration.Id);
                    using (update)
                    {
                        // Success means exactly one row had this AdminRoleId. No matching row, or
                        // several, is reported as the generic error.
                        adminConfiguration.IsSuccess = update.ExecuteNonQuery() == 1;
                        adminConfiguration.ErrorMessage = adminConfiguration.IsSuccess ? StringConstants._SuccessMessage : StringConstants._GenericErrorMessage;
                    }
                }
                if (adminConfiguration.IsSuccess)
                {
                    SetProperties(adminConfiguration, adminConfiguration.NTAccount);
                    SaveLogs(AuditAction.ChangePassword, adminConfiguration.ErrorMessage, true, new { adminConfiguration });
                    return adminConfiguration;
                }
            }
            catch (Exception e)
            {
                // The message logged is "Class |Method|\tmessage", taken by reflection from the
                // running method.
                var currentMethod =
                                System.Reflection.MethodInfo.GetCurrentMethod() as System.Reflection.MethodInfo;
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL.ToString(),
                    string.Format("{0} |{1}|\t{2}", currentMethod.ReflectedType.Name, currentMethod.Name, e.Message));
            }
            // Any path that did not return above is a failure. The message is forced to the
            // generic key before the failure audit entry.
            adminConfiguration.ErrorMessage = StringConstants._GenericErrorMessage;
            SetProperties(adminConfiguration, adminConfiguration.NTAccount);
            SaveLogs(AuditAction.ChangePassword, adminConfiguration.ErrorMessage, false, new { adminConfiguration });
            return adminConfiguration;
        }

        public AdminConfiguration ChangeRestrictAccessSettings(AdminConfiguration adminConfiguration)
        {
            // The generic error is set up front, so an exception before the query runs still
            // returns a failure message.
            adminConfiguration.ErrorMessage = StringConstants._GenericErrorMessage;

            try
            {
                using (var con = new SqlConnection(_connectionString))
                {
                    var sqlQuery = StringConstants._changeAdminSpecificSettingsQuery + adminConfiguration.RestrictAccess + StringConstants._withAdminColumn + adminConfiguration.Access2IPs?.Replace("'", "''") + StringConstants._whereAdminIdColumnCondition + adminConfiguration.Id;
                    var cmd = new SqlCommand(sqlQuery, con);
                    con.Open();
                    using (cmd)
                    {
                        var dataReader = cmd.ExecuteReader();
                        // For this UPDATE, RecordsAffected is the number of rows changed, so an
                        // unknown admin id gives 0 and a failure.
                        adminConfiguration.IsSuccess = dataReader.RecordsAffected == 1;
                        adminConfiguration.ErrorMessage = adminConfiguration.IsSuccess ? StringConstants._SuccessMessage : StringConstants._GenericErrorMessage;
                    }
                }
                if (adminConfiguration.IsSuccess)
                {
                    SaveLogs(AuditAction.ChangeRestrictAccess, adminConfiguration.ErrorMessage, true, new { adminConfiguration });
                    return adminConfiguration;
                }
            }
            catch (Exception e)
            {
                var currentMethod =
                                System.Reflection.MethodInfo.GetCurrentMethod() as System.Reflection.MethodInfo;
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL.ToString(),
                    string.Format("{0} |{1}|\t{2}", currentMethod.ReflectedType.Name, currentMethod.Name, e.Message));
            }

            SaveLogs(AuditAction.ChangeRestrictAccess, adminConfiguration.ErrorMessage, false, new { adminConfiguration });
            return adminConfiguration;
        }

        /// <summary>
        /// Sets the admin's DateTimeFormat and returns a StatusModel, logging the id and format in
        /// the audit entry on both success and failure.
        /// </summary>
        public StatusModel ChangeDateFormat(int adminId, string dateFormat)
        {
            var deleteAccess = new StatusModel()
            {
                ErrorMessage = StringConstants._GenericErrorMessage
            };
            try
            {
                using (var con = new SqlConnection(_connectionString))
                {
                    // Quotes in the format are doubled, so dd'h'MM becomes dd''h''MM inside the
                    // literal. A null format makes the statement set an empty string.
                    var sqlQuery = StringConstants._updateDateFormatQuery + dateFormat?.Replace("'", "''") + StringConstants._whereAdminIdColumnCondition + adminId;
                    var cmd = new SqlCommand(sqlQuery, con);
                    con.Open();
                    using (cmd)
                    {
                        var dataReader = cmd.ExecuteReader();
                        // A success replaces the preset generic message. A failure keeps the
                        // generic message.
                        deleteAccess.IsSuccess = dataReader.RecordsAffected == 1;
                        deleteAccess.ErrorMessage = deleteAccess.IsSuccess ? StringConstants._SuccessMessage : deleteAccess.ErrorMessage;
                        dataReader.Close();
                    }
                }
                if (deleteAccess.IsSuccess)
                {
                    SaveLogs(AuditAction.ChangeDateFormat, deleteAccess.ErrorMessage, true, new { adminId, dateFormat });
                    return deleteAccess;
                }
            }
            catch (Exception e)
            {
                var currentMethod =
                                System.Reflection.MethodInfo.GetCurrentMethod() as System.Reflection.MethodInfo;
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL.ToString(),
                    string.Format("{0} |{1}|\t{2}", currentMethod.ReflectedType.Name, currentMethod.Name, e.Message));
            }
            // This failure entry is reached after an exception or when no row, or more than one,
            // was updated.
            SaveLogs(AuditAction.ChangeDateFormat, deleteAccess.ErrorMessage, false, new { adminId, dateFormat });
            return deleteAccess;
        }

        /// <summary>
        /// change captcha setting
        /// </summary>
        /// <param name="adminId">admin id</param>
        /// <param name="onLogin">on login status</param>
        /// <param name="onReset">on reset status</param>
        public StatusModel ChangeCaptchaSettings(int adminId, int onLogin, int onReset, string captchaConfiguration)
        {
            // Sets CaptchaOnLogin, CaptchaOnReset and CaptchaConfiguration for one admin row,
            // following the same pattern of a preset generic message, exactly one changed row for
            // success, and an audit entry.
            var deleteAccess = new StatusModel()
            {
                ErrorMessage = StringConstants._GenericErrorMessage
            };
            try
            {
                using (var con = new SqlConnection(_connectionString))
                {
                    // Example: admin 2, onLogin 1, onReset 0 and configuration {} give UPDATE
                    // AdminConfiguration SET CaptchaOnLogin = 1, CaptchaOnReset = 0,
                    // CaptchaConfiguration = '{}' WHERE Id = 2. Quotes in the configuration are
                    // doubled.
                    var sqlQuery = StringConstants._updateCaptchaQuery + onLogin + StringConstants._captchaOnResetColumnCondition + onReset + StringConstants._captchaConfigurationColumnCondition + captchaConfiguration?.Replace("'", "''") + StringConstants._whereAdminIdColumnCondition + adminId;
                    var cmd = new SqlCommand(sqlQuery, con);
                    con.Open();
                    using (cmd)
                    {
                        var dataReader = cmd.ExecuteReader();
                        deleteAccess.IsSuccess = dataReader.RecordsAffected == 1;
                        deleteAccess.ErrorMessage = deleteAccess.IsSuccess ? StringConstants._SuccessMessage : deleteAccess.ErrorMessage;
                        dataReader.Close();
                    }
                }
                if (deleteAccess.IsSuccess)
                {
                    SaveLogs(AuditAction.ChangeCaptchaSettings, deleteAccess.ErrorMessage, true, new { adminId, onLogin, onReset, captchaConfiguration });
                    return deleteAccess;
                }
            }
            catch (Exception e)
            {
                var currentMethod =
                                System.Reflection.MethodInfo.GetCurrentMethod() as System.Reflection.MethodInfo;
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL.ToString(),
                    string.Format("{0} |{1}|\t{2}", currentMethod.ReflectedType.Name, currentMethod.Name, e.Message));
            }
            SaveLogs(AuditAction.ChangeCaptchaSettings, deleteAccess.ErrorMessage, false, new { adminId, onLogin, onReset, captchaConfiguration });
            return deleteAccess;
        }

        /// <summary>
        /// Sends the whole settings object to spSaveAdminAuthSettings as one JSON parameter.
        /// Success here means only that the call did not throw, since no row count is checked.
        /// </summary>
        public StatusModel SaveAdminAuthSettings(AdminAuthSettings adminAuth)
        {
            StatusModel statusModel = new StatusModel()
            {
                ErrorMessage = StringConstants._GenericErrorMessage
            };
            Hashtable logData = null;
            try
            {
                // An empty culture becomes en-US before the object is serialized, so the stored
                // JSON always carries a culture.
                adminAuth.Culture = (string.IsNullOrEmpty(adminAuth.Culture) ? StringConstants._defaultCulture : adminAuth.Culture).RemoveAllWhiteSpaces();

                logData = new Hashtable();
                // The JSON is taken after the culture has been adjusted and goes into the @Request
                // parameter.
                logData.Add(StringConstants._REQUEST, JsonConvert.SerializeObject(adminAuth));
                DataAccess.ExecuteNonQuery(StringConstants._saveAdminAuthSettingsQuery, logData);
                // This is set only when ExecuteNonQuery returns without an exception. A failure on
                // the database side that throws skips to the catch and is logged.
                statusModel.IsSuccess = true;
                statusModel.ErrorMessage = "Admin auth settings saved.";

                if (statusModel.IsSuccess)
                {
                    SaveLogs(AuditAction.EditAdminAuthSettings, statusModel.ErrorMessage, true, new { adminAuth });
                    return statusModel;
                }
            }
            catch (Exception e)
            {
                var currentMethod =
                                System.Reflection.MethodInfo.GetCurrentMethod() as System.Reflection.MethodInfo;
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL.ToString(),
                    string.Format("{0} |{1}|\t{2}", currentMethod.ReflectedType.Name, currentMethod.Name, e.Message));
            }
            SaveLogs(AuditAction.EditAdminAuthSettings, statusModel.ErrorMessage, false, new { adminAuth });
            return statusModel;
        }

        #endregion

        /// <summary>
        /// Fills the account the change is made for, from the signed-in admin when none is given.
        /// </summary>
        private static void SetProperties(AdminConfiguration adminConfiguration, string ntAccount)
        {
            // An explicit account passed in is kept. Null or empty falls back to the signed-in
            // session user's name.
            adminConfiguration.NTAccount = string.IsNullOrEmpty(ntAccount) ? SessionWrapper.UserName : ntAccount;
        }

        /// <summary>
        /// Records the IP of the admin's last login. Returns true only when exactly one row with
        /// that Id changed. An exception is logged and returns false.
        /// </summary>
        public bool UpdateLastLoginIP(int adminId, string ipAddress)
        {
            bool isSuccess = false;
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    // The IP is bound as the @ipAddress parameter, with null sent as an empty
                    // string. The integer admin id is appended after WHERE Id =.
                    string strSql = string.Format("{0} @ipAddress {1}", "UPDATE AdminConfiguration SET LastLoginIP = ", "WHERE Id = " + adminId);
                    var cmd = new SqlCommand(strSql, connection);
                    cmd.Parameters.AddWithValue("@ipAddress", ipAddress ?? string.Empty);
                    connection.Open();
                    using (cmd)
                    {
                        var dataReader = cmd.ExecuteReader();
                        // RecordsAffected counts the rows changed by the UPDATE, so a missing
                        // admin id returns false.
                        isSuccess = dataReader.RecordsAffected == 1;
                        cmd.Dispose();
                    }
                    connection.Close();
                    return isSuccess;
                }
            }
            catch (Exception e)
            {
                var currentMethod =
                   System.Reflection.MethodInfo.GetCurrentMethod() as System.Reflection.MethodInfo;
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL.ToString(),
                    string.Format("{0} |{1}|\t{2}", currentMethod.ReflectedType.Name, currentMethod.Name, e.Message));
            }
            return isSuccess;
        }
    }
}
