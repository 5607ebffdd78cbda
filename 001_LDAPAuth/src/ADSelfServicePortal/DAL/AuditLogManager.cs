/*
 * Writes one audit log entry to the database. SaveLogs copies the entry's fields into a table of
 * named parameters, runs one of two stored procedures chosen by the user's role, and reports the
 * result in a StatusModel. Failures are not thrown to the caller. They are recorded through the
 * error-log business layer, and IsSuccess is not set to true.
 */
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Reflection;

namespace ADSelfServicePortal.DAL
{
    public class AuditLogManager
    {
        /// <summary>
        /// Error-log writer used only in the catch block of SaveLogs.
        /// </summary>
        protected readonly LDAPAuth.BusinessLayer.ErrorLogsBusinessLayer _exceptionLogsBL = new LDAPAuth.BusinessLayer.ErrorLogsBusinessLayer();

        /// <summary>
        /// Save logs in database
        /// </summary>
        /// <param name="auditLogDto"></param>
        /// <returns></returns>
        public StatusModel SaveLogs(AuditLogs auditLogDto)
        {
            StatusModel statusModel = new StatusModel();
            try
            {
                Hashtable objParams = new Hashtable();
                objParams.Add("@Username", auditLogDto.Username);
                objParams.Add("@UserDistinguishName", auditLogDto.UserDistinguishName);
                // InputParams is stored as JSON text. When it is null, DBNull.Value is passed so
                // the procedure receives a SQL NULL rather than serialized text.
                objParams.Add("@InputParams", auditLogDto.InputParams != null ? JsonConvert.SerializeObject(auditLogDto.InputParams) : System.DBNull.Value);
                objParams.Add("@Description", auditLogDto.Description);
                objParams.Add("@LogType", auditLogDto.LogType);
                objParams.Add("@IPAddress", auditLogDto.IPAddress);
                objParams.Add("@Action", auditLogDto.Action);
                // Client users go to the client-portal procedure. Every other role, including
                // None, goes to the admin-portal procedure.
                if (auditLogDto.UserRole == UserRole.Client)
                {
                    DataAccess.ExecuteDataCommand("IOT_SSP_saveADAuditLogClientPortal", objParams);
                }
                else
                {
                    DataAccess.ExecuteDataCommand("IOT_SSP_saveADAuditLogsAdminPortal", objParams);
                }
                // Reached only if the procedure call did not throw, so a true IsSuccess means the
                // command completed.
                statusModel.IsSuccess = true;
            }
            catch (Exception ex)
            {
                // The reflected type and method name are added to the error text so the log shows
                // where the failure came from. Only ex.Message is kept, not the stack trace.
                MethodBase currentMethod = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format("LogMessage: Error occurred while Save Logs MethodName:{0} {1} ExceptionMessage:{2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            return statusModel;

        }
    }
}
