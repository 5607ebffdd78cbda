/*
 * Passes access-log writes and reads, the user report and the audit-log report straight to a
 * UserLogsManager, adding no checks or transformation; results and failures come back unchanged.
 */
using System.Collections.Generic;
using ADSelfServicePortal.Models;
using DAT.Common.Models;
using LDAPAuth.DAL;
using LDAPAuth.Models;

namespace LDAPAuth.BusinessLayer
{
    /// <summary>
    /// Wrapper over UserLogsManager: users' access logs and the admin's user and audit reports.
    /// </summary>
    public class UserLogsBuisnessLayer
    {
        /// <summary>
        /// Each instance builds its own manager in the constructor, and it is never replaced
        /// afterwards.
        /// </summary>
        private readonly UserLogsManager _userLogsManager;

        public UserLogsBuisnessLayer()
        {
            _userLogsManager = new UserLogsManager();
        }

        public bool AddUserAccessLogs(int userId, int accessId, string ipAddress)
        {
            return _userLogsManager.AddUserAccessLogs(userId, accessId, ipAddress);
        }

        public List<UserAccess> GetUserAccessLogs(int userId, int accessId)
        {
            return _userLogsManager.GetUserAccessLogs(userId, accessId);
        }

        /// <summary>
        /// The paging, sort, search and report filters in the DTO reach the manager as given.
        /// </summary>
        public UserReportList GetUserReport(ReportPaginationDto paginationDto)
        {
            return _userLogsManager.GetUserReport(paginationDto);
        }

        public AuditLogList GetAuditLogs(ReportPaginationDto paginationDto)
        {
            return _userLogsManager.GetAuditLogs(paginationDto);
        }
    }
}
