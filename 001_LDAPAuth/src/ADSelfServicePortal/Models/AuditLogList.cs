/*
 * Holds audit log entries and a separate total count; the list starts empty rather than null.
 */
using System.Collections.Generic;
using System.Web;

namespace ADSelfServicePortal.Models
{
    public class AuditLogList
    {
        public AuditLogList()
        {
            AuditLogs = new List<AuditLogs>();
        }

        public List<AuditLogs> AuditLogs { get; set; }
        public int TotalRecords { get; set; }
    }
}
