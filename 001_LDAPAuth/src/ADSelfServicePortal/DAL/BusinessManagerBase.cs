/*
 * Base class for data-access managers that sets up the database connection string and shared
 * helper objects in its constructor. Subclasses call GetConnection, then GetSqlCommand for each
 * stored procedure, and finally Dispose to close the connection. SaveLogs builds an audit entry
 * and falls back to session values for the user name and role when none are passed.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using ADSelfServicePortal.BusinessLayer;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Helper;

namespace ADSelfServicePortal.DAL
{
    public class BusinessManagerBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SaveLogs(string action, string errorKey, bool status, object inputParams = null, string userName = "", UserRole userRole = default(UserRole))
        {
            AuditLogBusinessLayer logsBL = _auditLogBL;
            AuditLogs logs = new AuditLogs();
            logs.Action = action;
            logs.Description = LanguageManager.GetErrorDesc(errorKey);
            // A null, empty or whitespace-only userName falls back to the session user.
            logs.Username = string.IsNullOrWhiteSpace(userName) ? SessionWrapper.UserName : userName;
            logs.LogType = status ? LogType.Success : LogType.Failed;
            logs.InputParams = inputParams;
            // Passing the enum's default value also means "use the session role", so that value
            // can't be logged explicitly. The distinguished name below always comes from the
            // session.
            logs.UserRole = userRole == default(UserRole)? SessionWrapper.UserRole : userRole;
            logs.UserDistinguishName = SessionWrapper.UserDistinguishName;
            logs.IPAddress = _generalHelper.GetIpAddress();
            logsBL.SaveLogs(logs);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BusinessManagerBase()
        {
            _connectionString = new GeneralHelper().GetDbPath();
            _exceptionLogsBL = new ErrorLogsBusinessLayer();
            _auditLogBL = new AuditLogBusinessLayer();
            _generalHelper = new GeneralHelper();
        }
        protected string ConnectionString => _connectionString;

        /// <summary>
        /// The connection of a command made with GetSqlCommand; Dispose closes it.
        /// </summary>
        private SqlConnection _connection;

        /// <summary>
        /// Must run before GetSqlCommand; otherwise commands are created with a null connection.
        /// </summary>
        protected void GetConnection()
        {
            _connection = new SqlConnection(_connectionString);
            _connection.Open();
        }

        protected SqlCommand GetSqlCommand(string procedureName)
        {
            // CommandType is StoredProcedure, so procedureName must name a stored procedure, not
            // contain SQL text.
            return new SqlCommand(procedureName, _connection) { CommandType = System.Data.CommandType.StoredProcedure };
        }

        protected void Dispose()
        {
            // Clearing the field makes a second call do nothing.
            _connection?.Dispose();
            _connection = null;
        }

        protected readonly string _connectionString;
        protected readonly ErrorLogsBusinessLayer _exceptionLogsBL;
        protected readonly AuditLogBusinessLayer _auditLogBL;
        protected readonly GeneralHelper _generalHelper;
    }
}
