/*
 * Reads and changes language records in a SQL Server database. Each public method opens its own
 * connection from the inherited connection string, so calls share no state. The read methods map
 * rows to AdLanguage or Office365Language objects. AddLanguage and DeleteLanguage return a
 * StatusModel whose ErrorCode starts as a failure code and changes to the success code only when
 * exactly one row is affected. Every exception is caught and written to the inherited exception
 * log, so callers get an empty or default result instead of an exception. Add and delete also
 * write exactly one audit entry per call, marked as success or failure.
 */
using ADSelfServicePortal.DAL;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;

namespace LDAPAuth.DAL
{
    /// <summary>
    /// Uses _connectionString, _exceptionLogsBL and SaveLogs, all inherited from
    /// BusinessManagerBase.
    /// </summary>
    public class LanguageManager : BusinessManagerBase
    {

        /// <summary>
        /// Looks up one language by id with a parameterized query. If no row matches, Read returns
        /// false and the first column access throws; the catch logs this, so the caller receives an
        /// AdLanguage with default field values, never null.
        /// </summary>
        public AdLanguage GetLanguageDetails(int id)
        {
            AdLanguage language = new AdLanguage();
            try
            {
                using (SqlConnection con = new SqlConnection(_connectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(Resources.Language.Select_AdLanguageSQLQuery, con))
                    {
                        cmd.Parameters.AddWithValue(Resources.Login.id, id);
                        con.Open();
                        using (cmd)
                        {
                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                using (reader)
                                {
                                    // Only the first row is read, and any further rows returned by
                                    // the query are ignored.
                                    reader.Read();
                                    language.Language = reader[Resources.Language.Language].ToString();
                                    language.FilePath = reader[Resources.Language.File_Path].ToString();
                                    language.Id = Convert.ToInt32(reader[Resources.Login.id]);
                                    language.IsRTL = Convert.ToBoolean(reader[Resources.Language.IsRTL]);
                                }

                                reader.Close();
                            }

                            cmd.Dispose();
                        }
                    }

                    con.Close();
                }
            }
            catch (Exception error)
            {
                MethodBase currentMethod = MethodBase.GetCurrentMethod();
                // The resource template receives the class name, method name and exception message
                // as its three format arguments.
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Resources.Language.SELECT_LANGUAGE_BY_ID, currentMethod.ReflectedType.Name, currentMethod.Name, error.Message));
            }

            return language;
        }

        /// <summary>
        /// Get Language List 
        /// </summary>
        public List<AdLanguage> GetAllLanguage()
        {

            // Rows are added in the order the query returns them. If a row fails to convert
            // partway through, the exception is logged and the rows read before it are still
            // returned.
            List<AdLanguage> ldapAuth = new System.Collections.Generic.List<AdLanguage>();
            try
            {
                using (SqlConnection con = new SqlConnection(_connectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(Resources.Language.GET_LANGUAGELIST, con))
                    {

                        con.Open();
                        using (cmd)
                        {
                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                using (reader)
                                {
                                    while (reader.Read())
                                    {
                                        AdLanguage language = new AdLanguage();

                                        language.Language = reader[Resources.Language.Language].ToString();
                                        language.FilePath = reader[Resources.Language.File_Path].ToString();
                                        language.Id = Convert.ToInt32(reader[Resources.Login.id]);
                                        language.IsRTL = Convert.ToBoolean(reader[Resources.Language.IsRTL]);

                                        ldapAuth.Add(language);
                                    }
                                }

                                reader.Close();
                            }

                            cmd.Dispose();
                        }
                    }

                    con.Close();
                }
            }
            catch (Exception error)
            {
                MethodBase currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Resources.Language.GET_LANGUAGE_LIST_SQL_EXCEPTION_ERROR, currentMethod.ReflectedType.Name, currentMethod.Name, error.Message));
            }

            return ldapAuth;
        }

        /// <summary>
        /// Add Language
        /// </summary>
        /// <param name="language"></param>
        public StatusModel AddLanguage(AdLanguage language)
        {

            // ErrorCode starts as the failure code, so both an exception and a row count other
            // than one report ADD_LANGUAGE_FAILED.
            StatusModel status = new StatusModel { ErrorCode = Resources.Language.ADD_LANGUAGE_FAILED };
            try
            {
                using (SqlConnection con = new SqlConnection(_connectionString))
                {
                    // The INSERT text is built by joining resource fragments with the values.
                    // Language and FilePath go through EscapeSqlText, and IsRTL becomes one of two
                    // resource literals. For example, a Language of O'Neil appears in the
                    // statement as O''Neil.
                    string query = string.Concat(Resources.Language.INSERT_INTO, Resources.Language.TABLENAME, Resources.Language.SQLQUERY_INSERT1, EscapeSqlText(language.Language), Resources.Language.SQLQUERY_INSERT2, EscapeSqlText(language.FilePath), Resources.Language.SQLQUERY_INSERT2, language.IsRTL ? Resources.Login.True_val : Resources.Login.False_val, Resources.Language.SQLQUERY_INSERT3);
                    SqlCommand cmd = new SqlCommand(query, con);
                    con.Open();
                    using (cmd)
                    {
                        SqlDataReader reader = cmd.ExecuteReader();
                        // RecordsAffected counts the rows the statement changed. Success requires
                        // exactly 1, so 0 rows counts as failure, and so does more than one.
                        status.IsSuccess = (reader.RecordsAffected == 1) ? true : false;
                        status.ErrorCode = (status.IsSuccess) ? Resources.Language.STATUS_TRUE : status.ErrorCode;
                        reader.Dispose();
                    }
                }


                // A success is audited and returned here, so the failure audit at the end runs
                // only when the insert threw or affected a row count other than one.
                if (status.IsSuccess)
                {
                    SaveLogs(AuditAction.AddLanguage, status.ErrorCode, true, new { language }, "", 0);
                    return status;
                }
            }
            catch (Exception error)
            {
                MethodBase currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Resources.Language.ADD_LANGUAGE, currentMethod.ReflectedType.Name, currentMethod.Name, error.Message));
            }

            // The whole language object is attached to the failure audit entry, so the entry shows
            // what was attempted.
            SaveLogs(AuditAction.AddLanguage, status.ErrorCode, false, new { language }, "", 0);
            return status;
        }

        /// <summary>
        /// Delete Language
        /// </summary>
        /// <param name="languageId"></param>
        public StatusModel DeleteLanguage(int languageId)
        {

            // As in AddLanguage, the failure code stays in place unless exactly one row is
            // reported as affected.
            StatusModel status = new StatusModel { ErrorCode = Resources.Language.DELETE_LANGUAGE_FAILED };
            try
            {
                using (SqlConnection con = new SqlConnection(_connectionString))
                {
                    // The command text is the procedure name, then the parameter text from
                    // resources, then the id as a decimal string; an id of 7 is appended as 7.
                    SqlCommand cmd = new SqlCommand(Resources.Language.SP_DeleteLanguage + Resources.Language.Sql_Parameters + languageId, con);
                    con.Open();

                    using (cmd)
                    {
                        SqlDataReader reader = cmd.ExecuteReader();
                        status.IsSuccess = (reader.RecordsAffected == 1) ? true : false;
                        status.ErrorCode = (status.IsSuccess) ? Resources.Language.STATUS_TRUE : status.ErrorCode;
                        reader.Dispose();
                    }
                }

                if (status.IsSuccess)
                {
                    // Only the id is recorded in the audit entry, not the deleted language's
                    // details.
                    SaveLogs(AuditAction.DeleteLanguage, status.ErrorCode, true, new { languageId }, "", 0);
                    return status;
                }
            }
            catch (Exception error)
            {
                MethodBase currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Resources.Language.DELETE_LANGUAGE, currentMethod.ReflectedType.Name, currentMethod.Name, error.Message));
            }

            SaveLogs(AuditAction.DeleteLanguage, status.ErrorCode, false, new { languageId }, "", 0);
            return status;
        }

        /// <summary>
        /// Returns Office 365 language entries from a stored procedure called with lang. Read
        /// failures are logged, and whatever rows were already read are returned.
        /// </summary>
        public List<Office365Language> GetOffice365Languages(string lang = "")
        {
            List<Office365Language> languages = new List<Office365Language>();
            try
            {
                // The hashtable maps the parameter name from resources to lang, and
                // DataAccess.GetDataReader runs the stored procedure with that parameter. An
                // omitted argument is passed on as an empty string.
                Hashtable hsTable = new Hashtable()
                {
                    { Resources.Language.Lang, lang }
                };

                SqlDataReader reader = DataAccess.GetDataReader(Resources.Language.SP_GetLanguageOffice365, hsTable);
                while (reader.Read())
                {
                    // The columns map to the entry's Id, ISO code and display name; a missing or
                    // null Language_Id makes Convert.ToInt32 throw, which the catch logs.
                    Office365Language language = new Office365Language
                    {
                        Id = Convert.ToInt32(reader[Resources.Language.Language_Id]),
                        ISO = reader[Resources.Language.Office365Lang].ToString(),
                        Language = reader[Resources.Language.Language].ToString()
                    };

                    languages.Add(language);
                }

                reader.Close();
            }
            catch (Exception error)
            {
                MethodBase currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Resources.Language.GET_OFFICE365_LANGUAGE, currentMethod.ReflectedType.Name, currentMethod.Name, error.Message));
            }

            return languages;
        }

        /// <summary>
        /// Doubles every single quote so that the value can sit inside a quoted SQL string literal.
        /// A null value becomes an empty string, so a null Language or FilePath is inserted as
        /// empty text rather than NULL.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }
    }
}
