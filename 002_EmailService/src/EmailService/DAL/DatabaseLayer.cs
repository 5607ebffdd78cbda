/*
 * Reads the email service's SMTP settings, enrolled users and password-expiry configuration from
 * stored procedures through DataAccess readers, and maps the rows into model objects. Each method
 * creates an empty result object first and fills it only as reading succeeds. On any exception it
 * logs the declaring type, method name and message through FileLogger and returns the object as it
 * stands. No state is shared between the methods or between calls.
 */
using EmailService.Helper;
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Reflection;
using LDAPAuth.Helper;
using EmailService.Model;
using LDAPAuth.Models;
using ADSelfServicePortal.Helper;
using Newtonsoft.Json;

namespace EmailService.DAL
{
    public class DatabaseLayer
    {
        /// <summary>
        /// Only the first row is read. IsSuccess is set only after all five fields map, so a
        /// missing row or a failed conversion returns an object with IsSuccess left unset. A DBNull
        /// in the SSL column, for example, makes the bool cast throw.
        /// </summary>
        public SmtpSettings GetSmtpSettings()
        {
            SmtpSettings smtpSettings = new SmtpSettings();
            try
            {
                Hashtable hashtable = new Hashtable();

                using (SqlDataReader sqlDataReader = DataAccess.GetDataReader(ConstantValues.SpGetSmtpSettings, hashtable))
                {
                    if (sqlDataReader.Read())
                    {
                        smtpSettings.Email = sqlDataReader[CommonKeys.EmailField].ToString();
                        // The stored value goes through SecurePassword.Decrypt, so Password holds
                        // the decrypted form.
                        smtpSettings.Password = SecurePassword.Decrypt(sqlDataReader[CommonKeys.PasswordField].ToString());
                        smtpSettings.SSLEnabled = (bool)sqlDataReader[CommonKeys.SslEnabledField];
                        smtpSettings.ServerName = sqlDataReader[CommonKeys.ServerNameField].ToString();
                        smtpSettings.ServerPort = Convert.ToInt32(sqlDataReader[CommonKeys.ServerPortField]);
                        smtpSettings.IsSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.WriteToFile(string.Format(CommonKeys.ErrorFormatLogMessage, MethodBase.GetCurrentMethod().ReflectedType, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
            return smtpSettings;
        }

        /// <summary>
        /// Queries users for the local domain controller type. Rows with a blank or whitespace
        /// email are skipped. If an exception occurs partway through the loop, the users added
        /// before it are still returned.
        /// </summary>
        public EnrolledUserList GetEnrolledUserList()
        {
            SqlDataReader sqlDataReader = null;
            string email = null;
            EnrolledUserList enrolledUserList = new EnrolledUserList();
            try
            {

                Hashtable hashtable = new Hashtable();
                hashtable.Add(CommonKeys.DcTypeParam, DomainControllerType.LocalDc);
                sqlDataReader = DataAccess.GetDataReader(ConstantValues.SpGetEnrolledUserList, hashtable);
                while (sqlDataReader.Read())
                {
                    email = sqlDataReader[CommonKeys.EmailField].ToString();
                    if (string.IsNullOrWhiteSpace(email))
                    {
                        continue;
                    }
                    // The as-cast gives a null PasswordExpiredDate when the column is DBNull
                    // instead of throwing.
                    enrolledUserList.EnrolledUsers.Add(new EnrolledUsers
                    {
                        Email = email,
                        PasswordExpiredDate = sqlDataReader[CommonKeys.PasswordExpiryDateField] as DateTime?,
                        IsSuccess = true
                    });
                }
            }
            catch (Exception ex)
            {
                FileLogger.WriteToFile(string.Format(CommonKeys.ErrorFormatLogMessage, MethodBase.GetCurrentMethod().ReflectedType, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
            finally
            {
                // Runs on both the normal and the exception path. The null-conditional covers the
                // case where GetDataReader itself threw and left the reader null.
                sqlDataReader?.Close();
            }
            return enrolledUserList;
        }

        /// <summary>
        /// The whole config is one JSON column in the first row. If there is no row or the JSON is
        /// blank, a default-constructed config is returned. If the JSON is malformed, the error is
        /// logged and the default is kept, because the assignment never completes.
        /// </summary>
        public PasswordExpiryConfig GetPasswordExpiryConfig()
        {
            PasswordExpiryConfig passwordExpiryConfig = new PasswordExpiryConfig();
            try
            {
                Hashtable hashtable = new Hashtable();
                SqlDataReader sqlDataReader = DataAccess.GetDataReader(ConstantValues.SpGetPasswordExpiryConfig, hashtable);
                string json = null;
                if (sqlDataReader.Read())
                {
                    json = sqlDataReader[CommonKeys.PasswordExpiryConfigField].ToString();
                }

                if (string.IsNullOrWhiteSpace(json))
                {
                    // With no using block, this early return must close the reader itself.
                    sqlDataReader.Close();
                    return passwordExpiryConfig;
                }

                passwordExpiryConfig = JsonConvert.DeserializeObject<PasswordExpiryConfig>(json);
                if (sqlDataReader != null)
                {
                    sqlDataReader.Close();
                }
            }
            catch (Exception ex)
            {
                FileLogger.WriteToFile(string.Format(CommonKeys.ErrorFormatLogMessage, MethodBase.GetCurrentMethod().ReflectedType, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
            return passwordExpiryConfig;
        }
    }
}
