/*
 * Stores and removes OU admin permissions, accepted domains and custom attributes by calling named
 * stored procedures, either through the shared DataAccess helper with a Hashtable of parameter
 * names to values or through a SqlConnection opened on _connectionString. Each method turns the
 * result into a StatusModel, or into a list for the read. A successful write records an audit
 * entry through SaveLogs with the success flag set to true. Exceptions are caught, written to
 * _exceptionLogsBL and turned into a failure message with an audit entry whose flag is false. No
 * method rethrows, so callers must check IsSuccess or look for an empty list instead of catching
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using ADSelfServicePortal.DAL;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;

namespace LDAPAuth.DAL
{
    // ReSharper disable once InconsistentNaming
    public partial class DomainControllerManager : BusinessManagerBase
    {
        #region OU permission

        /// <summary>
        /// Success here depends only on ExecuteScaler not throwing, because its return value is
        /// ignored. The success branch logs and returns early, so the code after the catch runs
        /// only when something in the try block threw.
        /// </summary>
        public StatusModel SaveOUPermission(OUPermissionModel ouPermission)
        {
            StatusModel status = new StatusModel();
            try
            {
                var keyValue = new System.Collections.Hashtable
                {
                    {"@domainControllerId", ouPermission.DomainControllerId},
                    {"@ouName", ouPermission.OuName},
                    {"@ouDistinguishedName", ouPermission.OuDistingusishedName}
                };
                DataAccess.ExecuteScaler("UX_ADSS_SaveOUAdminPermission", keyValue);
                status.IsSuccess = true;
                status.SetMessage(StatusMessage.Saved);
                if (status.IsSuccess)
                {
                    SaveLogs(AuditAction.SaveOuPermission, status.GetMessage(), true, new { ouPermission });
                    return status;
                }
            }

            catch (Exception ex)
            {
                var methodName = System.Reflection.MethodBase.GetCurrentMethod();
                // Only the class name, the method name and ex.Message are recorded, so the stack
                // trace is lost. The same pattern is repeated in every catch block of this class.
                _exceptionLogsBL.AddError(ExceptionType.SQL, $"Class: {methodName.ReflectedType.Name}, Method: {methodName.Name}, {ex.Message}");
            }
            // Reached only after an exception, which replaces the Saved message with Failed and
            // writes a failed audit entry carrying the same model.
            status.SetMessage(StatusMessage.Failed);
            SaveLogs(AuditAction.SaveOuPermission, status.GetMessage(), false, new { ouPermission });
            return status;
        }
        /// <summary>
        /// IsSuccess true here means a matching permission already exists, not that an operation
        /// succeeded. No rows and a thrown exception both leave the default StatusModel, so a
        /// caller cannot tell "not found" from "lookup failed". SaveOUPermission does not call this
        /// check itself.
        /// </summary>
        public StatusModel CheckIfOUPermissionAlreadyExist(OUPermissionModel ouPermission)
        {
            var status = new StatusModel();
            try
            {
                var keyValue = new System.Collections.Hashtable
                {
                    {"@domainControllerId", ouPermission.DomainControllerId},
                    {"@ouDistinguishedName", ouPermission.OuDistingusishedName}
                };
                using (var result = DataAccess.GetDataReader("USD_CheckIfOUPermissionExist", keyValue))
                {
                    // Every row sets the same two values, so one matching row or several give the
                    // same result.
                    while (result.Read())
                    {
                        status.IsSuccess = true;
                        status.SetMessage(StatusMessage.RecordAlreadyExist);
                    }
                    result.Close();
                }
            }

            catch (Exception ex)
            {
                var methodName = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, $"Class: {methodName.ReflectedType.Name}, Method: {methodName.Name}, {ex.Message}");
            }
            return status;
        }

        /// <summary>
        /// Success requires the procedure to return a row whose first column converts to 1. A value
        /// of 0, any other number, or no row at all leaves IsSuccess false, which leads to the
        /// Failed message and a failed audit entry with the id.
        /// </summary>
        public StatusModel DeleteOUPermission(int ouPermissionId)
        {
            StatusModel status = new StatusModel();
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    var sqlCommand = new SqlCommand("UX_ADSS_PermissionOUAdmin_Delete", connection);
                    // CommandType is set to StoredProcedure here, so the procedure name is run
                    // directly and the two parameters are bound by name.
                    sqlCommand.CommandType = System.Data.CommandType.StoredProcedure;
                    sqlCommand.Parameters.AddWithValue("@isCustom", true);                    
                    sqlCommand.Parameters.AddWithValue("@ouPermissionId", ouPermissionId);
                    connection.Open();
                    using (var result = sqlCommand.ExecuteReader())
                    {
                        if (result.Read())
                        {
                            // If the column is DBNull, Convert.ToInt32 throws. That is caught
                            // below and reported as a failure.
                            status.IsSuccess = Convert.ToInt32(result[0]) == 1;
                        }
                    }
                }
                if (status != null && status.IsSuccess)
                {
                    status.SetMessage(StatusMessage.Deleted);
                    SaveLogs(AuditAction.DeleteOuPermission, status.GetMessage(), true, new { ouPermissionId });
                    return status;
                }

            }
            catch (Exception ex)
            {
                var methodName = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, $"Class: {methodName.ReflectedType.Name}, Method: {methodName.Name}, {ex.Message}");
            }
            status.SetMessage(StatusMessage.Failed);
            SaveLogs(AuditAction.DeleteOuPermission, status.GetMessage(), false, new { ouPermissionId });
            return status;
        }
        /// <summary>
        /// The flag chooses both the message and the audit action on each path. For example, with
        /// includeSubOUs false and the procedure returning 1, the status gets ExcludeSubOUs and
        /// AuditAction.ExcludeSubOus is logged with success true. If the procedure returns 0, the
        /// status gets ExcludeSubOUsFailed instead.
        /// </summary>
        public StatusModel IncludeSubOus(int ouPermissionId, bool includeSubOUs)
        {
            StatusModel status = new StatusModel();
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    // CommandType stays Text, so this works only because SQL Server runs a
                    // procedure name at the start of a batch as a call, with the placeholders
                    // filled from the parameters added below.
                    var sqlCommand = new SqlCommand("UX_ADSS_PermissionOUAdmin_IncludeSubOUs_Update @ouPermissionId, @includeSubOUs", connection);
                    sqlCommand.Parameters.AddWithValue("@ouPermissionId", ouPermissionId);
                    sqlCommand.Parameters.AddWithValue("@includeSubOUs", includeSubOUs);
                    connection.Open();
                    using (var result = sqlCommand.ExecuteReader())
                    {
                        if (result.Read())
                        {
                            status.IsSuccess = Convert.ToInt32(result[0]) == 1;
                        }
                    }
                }

                if (status != null && status.IsSuccess)
                {
                    status.SetMessage(includeSubOUs ? StatusMessage.IncludeSubOUs : StatusMessage.ExcludeSubOUs);
                    SaveLogs(includeSubOUs ? AuditAction.IncludeSubOus : AuditAction.ExcludeSubOus, status.GetMessage(), true, new { ouPermissionId, includeSubOUs });
                    return status;
                }
            }
            catch (Exception ex)
            {
                var methodName = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, $"Class: {methodName.ReflectedType.Name}, Method: {methodName.Name}, {ex.Message}");
            }
            status.SetMessage(includeSubOUs ? StatusMessage.IncludeSubOUsFailed : StatusMessage.ExcludeSubOUsFailed);
            SaveLogs(includeSubOUs ? AuditAction.IncludeSubOus : AuditAction.ExcludeSubOus, status.GetMessage(), false, new { ouPermissionId, includeSubOUs });
            return status;
        }

        #endregion
        #region Accepted Domains       
        /// <summary>
        /// Returns every accepted-domain row for the given domain controller id, with IsSuccess set
        /// on each item. No rows gives an empty list. The direct casts need DateAdded and
        /// IncludeDomain to be non-null, otherwise an InvalidCastException is caught. If that
        /// happens partway through, the rows already added are still returned.
        /// </summary>
        public List<AcceptedDomains> GetAllAcceptedDomains(int dcId)
        {
            var list = new List<AcceptedDomains>();
            try
            {
                var keyValue = new System.Collections.Hashtable { { "@domainControllerId", dcId } };
                var result = DataAccess.GetDataReader("USD_GetAcceptedDomains", keyValue);
                while (result.Read())
                {
                    list.Add(new AcceptedDomains()
                    {
                    Id = Convert.ToInt32(result["Id"])
                    ,DomainName = result["DomainName"].ToString()
                    ,DomainControllerId = Convert.ToInt32(result["DomainControllerId"])
                    ,DateAdded = (DateTime)result["DateAdded"]
                    ,IncludeDomain = (bool)result["IncludeDomain"]
                    ,IsSuccess = true
                    });
                }
                result.Close();
            }
            catch (Exception ex)
            {
                var methodName = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, $"Class: {methodName.ReflectedType.Name}, Method: {methodName.Name}, {ex.Message}");
            }
            return list;
        }
        /// <summary>
        /// IncludeDomain selects the message and audit action on both the success and failure
        /// paths. As in SaveOUPermission, only an exception leads to failure, because the scalar
        /// result is not checked.
        /// </summary>
        public StatusModel SaveAcceptedDomain(AcceptedDomains acceptedDomain)
        {
            StatusModel status = new StatusModel();
            try
            {
                var keyValue = new System.Collections.Hashtable
                {
                    {"@domainControllerId", acceptedDomain.DomainControllerId},
                    {"@domainName", acceptedDomain.DomainName},
                    {"@includeDomain", acceptedDomain.IncludeDomain},
                };
                DataAccess.ExecuteScaler("USD_SaveAcceptedDomains", keyValue);
                status.IsSuccess = true;
                status.SetMessage(acceptedDomain.IncludeDomain ? StatusMessage.IncludeDomain : StatusMessage.ExcludeDomain);
                if (status.IsSuccess)
                {
                    SaveLogs(acceptedDomain.IncludeDomain ? AuditAction.IncludeDomain : AuditAction.ExcludeDomain, status.GetMessage(), true, new { acceptedDomain });
                    return status;
                }
            }

            catch (Exception ex)
            {
                var methodName = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, $"Class: {methodName.ReflectedType.Name}, Method: {methodName.Name}, {ex.Message}");
            }
            // Reached only after an exception. For example, a model with IncludeDomain true that
            // fails gets IncludeDomainFailed and a failed AuditAction.IncludeDomain entry.
            status.SetMessage(acceptedDomain.IncludeDomain ? StatusMessage.IncludeDomainFailed : StatusMessage.ExcludeDomainFailed);
            SaveLogs(acceptedDomain.IncludeDomain ? AuditAction.IncludeDomain : AuditAction.ExcludeDomain, status.GetMessage(), false, new { acceptedDomain });
            return status;
        }

        /// <summary>
        /// The message starts as SelectAdAttributes and is replaced only on success. A failed or
        /// zero result therefore returns SelectAdAttributes with IsSuccess false, after logging a
        /// failed DeleteCustomAttribute entry.
        /// </summary>
        public StatusModel DeleteAdAttribute(int attrId)
        {
            StatusModel status = new StatusModel { Message = StatusMessage.SelectAdAttributes };

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    var sqlCommand = new SqlCommand("CustomAttributes_Update @attrId", connection);
                    sqlCommand.Parameters.AddWithValue("@attrId", attrId);
                    connection.Open();
                    using (var result = sqlCommand.ExecuteReader())
                    {
                        if (result.Read())
                        {
                            // Success requires the first column of the first returned row to equal
                            // 1, the same rule DeleteOUPermission and IncludeSubOus use.
                            status.IsSuccess = Convert.ToInt32(result[0]) == 1;
                        }
                    }
                }

                if (status != null && status.IsSuccess)
                {
                    status.SetMessage(StatusMessage.Deleted);
                    SaveLogs(AuditAction.DeleteCustomAttribute, status.GetMessage(), true, new { attrId });
                    return status;
                }
            }

            catch (Exception ex)
            {
                var methodName = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, $"Class: {methodName.ReflectedType.Name}, Method: {methodName.Name}, {ex.Message}");
            }

            // The failure audit uses whatever message is still set, which is SelectAdAttributes,
            // because no Failed message is assigned on this path.
            SaveLogs(AuditAction.DeleteCustomAttribute, status.GetMessage(), false, new { attrId });
            return status;
        }
        #endregion
    }
}
