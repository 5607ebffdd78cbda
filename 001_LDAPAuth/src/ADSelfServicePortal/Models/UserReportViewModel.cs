/*
 * Carries user reports, admin audit logs and user logs for one page of a report view, with a label
 * for its date column.
 */
using System.Collections.Generic;
using LDAPAuth.Models;
using System.Web;

namespace ADSelfServicePortal.Models
{ 
    public class UserReportViewModel
    {
        #region Public Properties
        public List<UserReports> UserReportList {get;set;}
        public AuditLogList AdminAuditLogs { get; set; }
        public List<UserLogs> UserLogsList { get; set; }
        public int PageNo { get; set; }
        public string DateColumnLabel { get; set; }
        #endregion
        #region Constructor
        public UserReportViewModel()
        {
           // All three members are created up front, so a section with no data loaded is empty
           // rather than null.
           this.UserReportList= new List<UserReports>();
           UserLogsList = new List<UserLogs>();
           AdminAuditLogs = new AuditLogList();
        }
        #endregion
    }
}
