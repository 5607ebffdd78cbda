/*
 * Reads and changes domain controller data in SQL Server for the partial DomainControllerManager:
 * deleting a controller, listing a controller's OUs with search, sort and paging, checking whether
 * any controller exists, switching the default controller, editing a controller or office domain,
 * and loading the admin configuration row. Each method runs its database work either through
 * DataAccess with a Hashtable of parameters or through a SqlConnection built from
 * _connectionString. That work sits in a try block whose catch records the exception through
 * _exceptionLogsBL and falls back to a failure or default result instead of rethrowing. The
 * delete, default-change and edit methods also write an audit entry through SaveLogs with a
 * success flag, the result message and an anonymous object naming the affected record.
 */
using System.Linq.Dynamic.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using ADSelfServicePortal.Models;
using LDAPAuth.Models;
using ADSelfServicePortal.DAL;
using DAT.Common.Models;
using ADSelfServicePortal.Helper;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace LDAPAuth.DAL
{
    /// <summary>
    /// This class defines the SQL Database table "DomainControllers" that holds 
    /// Domain Controller information.
    /// </summary>
    public partial class DomainControllerManager : BusinessManagerBase
    {
        /// <summary>
        /// This method deletes the DomainController record from the database.
        /// </summary>
        /// <param name="domainControllerId"></param>
        /// <returns></returns>
        public StatusModel DeleteDcRecord(int domainControllerId)
        {
            var result = new StatusModel();

            // The record is read before the delete because its Type chooses both the messages and
            // the audit action below, and the row can no longer be read once it is gone.
            DomainControllerModel dcData = GetDomainControllerDetails(domainControllerId);

            try
            {
                var param = new Hashtable();
                param.Add(DbParam.DomainControllerId, domainControllerId);

                Hashtable htparam = param;

                DataAccess.ExecuteNonQuery(DbOps.DeleteDomainControllerById, htparam);

                // Success is set as soon as ExecuteNonQuery returns without throwing, so the
                // branch below is always taken on that path. The failure messages further down are
                // reached only when the delete call throws.
                result.Success = true;

                if (result.Success)
                {
                    result.SetResult(dcData.Type == DomainControllerType.LocalDc ? Literal.DcDeletedMessage : Literal.OfficeDomainDeletedMessage);

                    SaveLogs(dcData.Type == DomainControllerType.LocalDc ? AuditAction.DeleteDC : AuditAction.DeleteOfficeDomain, result.Message, true, new { DomainControllerId = domainControllerId });

                    return result;
                }
            }
            catch (Exception ex)
            {
                MethodBase site = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error in {0}.{1}: {2}", site.ReflectedType.Name, site.Name, ex.Message));
            }

            // Failure path: the message and audit action are still chosen by the record's Type, so
            // a local controller logs DeleteDC and anything else logs DeleteOfficeDomain.
            result.SetResult(dcData.Type == DomainControllerType.LocalDc ? Literal.DcDeleteErrorMessage : Literal.OfficeDomainDeleteErrorMessage);

            SaveLogs(dcData.Type == DomainControllerType.LocalDc ? AuditAction.DeleteDC : AuditAction.DeleteOfficeDomain, result.Message , false, new { DomainControllerId = domainControllerId });

            return result;
        }

        /// <summary>
        /// This method returns the Domain Controller Ous from the database.
        /// </summary>
        /// <param name="dcId"></param>
        /// <returns></returns>
        public List<DomainControllerOus> GetDomainControllerOus(int dcId, PaginationDto pgDto)
        {            
            // Every OU row for the controller is loaded first, and the search, sort and paging are
            // then applied in memory. If an exception occurs, the list is returned as filled up to
            // that point.
            var lstDcOus = new List<DomainControllerOus>();

            try
            {
                var param = new Hashtable() { { DbParam.DomainControllerId, dcId } };

                SqlDataReader sdr = DataAccess.GetDataReader(DbOps.GetDomainControllerOus, param);

                while(sdr.Read())
                {
                    // DateAdded is cast directly, so the column must hold a DateTime. A DBNull
                    // there throws and lands in the catch below.
                    lstDcOus.Add(new DomainControllerOus() { Id = Convert.ToInt32(sdr[DbOpsDomainControllerOu.Id]), DcId = Convert.ToInt32(sdr[DbOpsDomainControllerOu.DomainControllerId]), IncludeChildOus = Convert.ToBoolean(sdr[DbOpsDomainControllerOu.IncludeChildOus]), OuName = sdr[DbOpsDomainControllerOu.OuName].ToString(), OuDistinguishName = sdr[DbOpsDomainControllerOu.OuDistinguishedName].ToString(), DateAdded = (DateTime)sdr[DbOpsDomainControllerOu.DateAdded], IsSuccess = true });
                }                

                sdr.Close();

                if (!string.IsNullOrEmpty(pgDto.SearchValue))
                {
                    // Contains here is an ordinal, case-sensitive match, so a search for "sales"
                    // does not find an OU named "Sales".
                    lstDcOus = lstDcOus.Where(d => (d.OuName.Contains(pgDto.SearchValue))).ToList();
                }

                var sortField = pgDto.SortField;

                // Sorting is applied only when the requested field equals Literal.OuNameSortField.
                // Any other field keeps the order in which the reader returned the rows.
                if (sortField == Literal.OuNameSortField)
                {
                    // A null order counts as empty and surrounding spaces are trimmed, so " DESC "
                    // sorts descending and an empty value sorts ascending. An unrecognised value
                    // such as "up" matches neither branch and leaves the order unchanged.
                    var sortOrder = (pgDto.SortOrder ?? string.Empty).Trim();

                    if (string.Equals(sortOrder, "desc", StringComparison.OrdinalIgnoreCase) || string.Equals(sortOrder, "descending", StringComparison.OrdinalIgnoreCase))
                    {
                        lstDcOus = lstDcOus.OrderByDescending(d => d.OuName).ToList();
                    }
                    else if (sortOrder.Length == 0 || string.Equals(sortOrder, "asc", StringComparison.OrdinalIgnoreCase) || string.Equals(sortOrder, "ascending", StringComparison.OrdinalIgnoreCase))
                    {
                        lstDcOus = lstDcOus.OrderBy(d => d.OuName).ToList();
                    }
                }

                // StartPage is used as a row offset, not a page number. With StartPage 20 and
                // PageSize 10, rows 21 to 30 of the filtered, sorted list are returned, and the
                // offset counts only rows that passed the search.
                lstDcOus = lstDcOus.Skip(pgDto.StartPage).Take(pgDto.PageSize).ToList();
            }            
            catch (Exception ex)
            {
                MethodBase site = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error in {0}.{1}: {2}", site.ReflectedType.Name, site.Name, ex.Message));
            }

            return lstDcOus;
        }

        /// <summary>
        /// This method is used to check if DomainControllers record are configured.
        /// </summary>
        /// <returns></returns>
        public bool IsNoDCAvailable()
        {
            int count = 0;
            try
            {
                using (SqlConnection sqlCon = new SqlConnection(_connectionString))
                {
                    using (SqlCommand sqlCmd = new SqlCommand(DbOps.GetAllDomainControllers, sqlCon))
                    {
                        sqlCon.Open();

                        using (SqlDataReader dr = sqlCmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // Each row overwrites count with its Count column, so the last
                                // row's value is kept. When no rows come back, count stays 0.
                                count = Convert.ToInt32(dr[DbParam.Count].ToString());
                            }
                            dr.Close();
                        }
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                MethodBase site = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error in {0}.{1}: {2}", site.ReflectedType.Name, site.Name, ex.Message));
            }
            // True means no controller is configured. A failed query also leaves count at 0, so
            // this returns true in that case as well.
            return count == 0;
        }

        /// <summary>
        /// This method changes the default domain controller
        /// </summary>
        /// <param name="dcId"></param>
        /// <returns></returns>
        public StatusModel ChangeDefaultDC(int dcId)
        {
            StatusModel result = new StatusModel();

            try
            {
                using (SqlConnection sqlCon = new SqlConnection(_connectionString))
                {
                    // Both commands share one connection and run in sequence: ChangeDefault runs
                    // first, then SetDefaultDc with the id appended as its argument. For example,
                    // dcId 7 gives "<SetDefaultDc text> 7".
                    SqlCommand sqlCmdResetDefault = new SqlCommand(DbOps.ChangeDefault, sqlCon);
                    SqlCommand sqlCmdSetDefault = new SqlCommand(string.Format("{0} {1}", DbOps.SetDefaultDc, dcId.ToString()), sqlCon);


                    sqlCon.Open();

                    // The reader is opened only to execute the reset and is closed at once. It
                    // must be closed before the next command runs, because a SqlConnection allows
                    // only one open reader unless multiple active result sets are enabled.
                    using (SqlDataReader dr = sqlCmdResetDefault.ExecuteReader())
                    {
                        dr.Close();
                    }
                    using (SqlDataReader dr = sqlCmdSetDefault.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Success depends on the first column of the last row equalling 1. If
                            // no row comes back, Success stays false and the error message below
                            // is used.
                            result.Success = Convert.ToInt32(dr[0]) == 1;
                        }
                        dr.Close();
                    }
                    sqlCon.Close();
                }

                if (result.Success)
                {
                    result.SetResult(Literal.DcDefaultSetMessage);
                    SaveLogs(AuditAction.ChangeDefaultDc, result.Message, true, new { DcId = dcId });
                    return result;
                }
            }
            catch (Exception ex)
            {
                MethodBase site = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error in {0}.{1}: {2}", site.ReflectedType.Name, site.Name, ex.Message));
            }

            // Reached when the procedure did not report 1 or an exception was caught. Both cases
            // are audited as a failed ChangeDefaultDc.
            result.SetResult(Literal.DcDefaultErrorMessage);

            SaveLogs(AuditAction.ChangeDefaultDc, result.Message, false, new { DcId = dcId });

            return result;
        }

        /// <summary>
        /// This method edits a domain controller or an office 365 domain
        /// </summary>
        /// <param name="dcData"></param>
        /// <returns></returns>
        public DomainControllerModel EditDomain(DomainControllerModel dcData)
        {
            // The error message is preset so that every exit other than a successful update
            // returns the model carrying it.
            dcData.Message = dcData.Type == DomainControllerType.LocalDc ? Literal.DcUpdateErrorMessage : Literal.OfficeDomainUpdateErrorMessage;

            try
            {
                // Another domain controller with the same domain is a clash.
                {
                    var param = new Hashtable();

                    param.Add(DbParam.DomainControllerId, dcData.Id);
                    param.Add(DbParam.DomainControllerName, dcData.Domain);

                    Hashtable htparam = param;

                    // A match means the edit is rejected. The clash message is set, a failed edit
                    // is audited, and the method returns without running the update.
                    if (DataAccess.HasRecords(DbOps.GetDomainControllerById, htparam))
                    {
                        dcData.Message = dcData.Type == DomainControllerType.LocalDc ? Literal.DcAlreadyExistsMessage : Literal.OfficeDomainAlreadyExistsMessage;

                        SaveLogs(dcData.Type == DomainControllerType.LocalDc ? AuditAction.EditDC : AuditAction.EditOfficeDomain, dcData.Type == DomainControllerType.LocalDc ? Literal.DcAlreadyExistsMessage : Literal.OfficeDomainAlreadyExistsMessage, false, new { DomainController = dcData });

                        return dcData;
                    }
                }

                using (SqlConnection sqlCon = new SqlConnection(_connectionString))
                {
                    // The placeholders are the procedure's arguments in its order.
                    string sqlStatement = string.Format("{0} @p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7", DbOps.UpdateDomainControllerRecord);

                    SqlCommand sqlCmd = new SqlCommand(sqlStatement, sqlCon);
                    sqlCmd.Parameters.AddWithValue("@p0", dcData.Id);
                    // Null strings are replaced with empty strings so that no parameter is sent
                    // with a null value, which SqlClient would treat as a missing argument.
                    sqlCmd.Parameters.AddWithValue("@p1", dcData.Domain ?? string.Empty);
                    sqlCmd.Parameters.AddWithValue("@p2", dcData.DCName ?? string.Empty);
                    sqlCmd.Parameters.AddWithValue("@p3", dcData.UserName ?? string.Empty);
                    // The password is encrypted through Helper.SecurePassword.Encrypt before it is
                    // stored, and a null password is encrypted as an empty string.
                    sqlCmd.Parameters.AddWithValue("@p4", Helper.SecurePassword.Encrypt(dcData.Password ?? string.Empty));
                    sqlCmd.Parameters.AddWithValue("@p5", dcData.DisplayName ?? string.Empty);
                    sqlCmd.Parameters.AddWithValue("@p6", dcData.SecurityType ?? string.Empty);
                    sqlCmd.Parameters.AddWithValue("@p7", dcData.Configurations ?? string.Empty);

                    sqlCon.Open();

                    using (SqlDataReader dr = sqlCmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // The procedure reports its outcome in the column named by
                            // Literal.Success. Only a value of 1 counts as success, and the last
                            // row read decides.
                            dcData.Success = Convert.ToInt32(dr[Literal.Success]) == 1;
                        }

                        // On failure the message set at the start is kept, so the caller sees the
                        // update error text.
                        dcData.Message = dcData.Success ? (dcData.Type == DomainControllerType.LocalDc ? Literal.DcUpdatedMessage : Literal.OfficeDomainUpdatedMessage) : dcData.Message;

                        dr.Close();
                    }
                    sqlCon.Close();
                }

                if (dcData.Success)
                {
                    SaveLogs(dcData.Type == DomainControllerType.LocalDc ? AuditAction.EditDC : AuditAction.EditOfficeDomain, dcData.Type == DomainControllerType.LocalDc ? Literal.DcUpdatedMessage : Literal.OfficeDomainUpdatedMessage, true, new { DomainController = dcData });

                    return dcData;
                }
            }
            catch (Exception ex)
            {
                MethodBase site = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error in {0}.{1}: {2}", site.ReflectedType.Name, site.Name, ex.Message));
            }

            // Reached after a failed update or a caught exception. A failed edit is audited with
            // the update error text, and dcData still carries that message from the start of the
            // method.
            SaveLogs(dcData.Type == DomainControllerType.LocalDc ? AuditAction.EditDC : AuditAction.EditOfficeDomain, dcData.Type == DomainControllerType.LocalDc ? Literal.DcUpdateErrorMessage : Literal.OfficeDomainUpdateErrorMessage, false, new { DomainController = dcData });

            return dcData;
        }

        /// <summary>
        /// This method will get the admin configuration
        /// </summary>
        /// <returns></returns>
        public AdminConfiguration GetAdminConfig()
        {
            var aCon = new AdminConfiguration();

            try
            {
                using (SqlConnection sqlCon = new SqlConnection(_connectionString))
                {
                    SqlCommand sqlCmd = new SqlCommand(DbOps.GetAdminConfig, sqlCon);

                    sqlCon.Open();

                    using (SqlDataReader dr = sqlCmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // One row holds the whole configuration; the admin auth
                            // settings are stored as JSON text.
                            aCon.Id = Convert.ToInt32(dr["Id"]);
                            aCon.UserName = dr["UserName"].ToString();
                            aCon.Password = dr["Password"].ToString();
                            aCon.FirstLogin = Convert.ToInt32(dr["FirstLogin"]);
                            aCon.IsEnable = Convert.ToBoolean(dr["IsEnable"]);
                            aCon.CaptchaOnLogin = Convert.ToInt32(dr["CaptchaOnLogin"]);
                            aCon.CaptchaOnReset = Convert.ToInt32(dr["CaptchaOnReset"]);
                            aCon.CaptchaConfiguration = dr["CaptchaConfiguration"].ToString();
                            aCon.RestrictAccess = Convert.ToInt32(dr["RestrictAccess"]);
                            aCon.Access2IPs = dr["Access2IPs"].ToString();
                            aCon.DateTimeFormat = dr["DateTimeFormat"].ToString();
                            aCon.PasswordExpiryConfig = dr["PasswordExpiryConfig"].ToString();
                            // The admin auth settings are parsed from JSON with Newtonsoft.
                            // Malformed text throws, the catch logs it, and Success stays false.
                            aCon.AdminAuthSettings = JsonConvert.DeserializeObject<AdminAuthSettings>(dr["AdminAuthSettings"].ToString());
                            aCon.DomainController = dr["DomainController"].ToString();
                        }
                        dr.Close();

                        // Success is set once the reader finishes, even if no row was read. In
                        // that case the configuration keeps its default values.
                        aCon.Success = true;
                    }
                    sqlCon.Close();
                }
            }
            catch (Exception ex)
            {
                MethodBase site = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("Error in {0}.{1}: {2}", site.ReflectedType.Name, site.Name, ex.Message));
            }

            // Callers should check Success before trusting the fields. After an exception, any
            // fields filled before the failure remain set.
            return aCon;
        }
    }
}
