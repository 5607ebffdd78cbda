/*
 * Passes audit log records straight to the data-layer AuditLogManager and returns its StatusModel
 * result unchanged.
 */
using System.Web;
using ADSelfServicePortal.Models;
namespace ADSelfServicePortal.BusinessLayer
{
    public class AuditLogBusinessLayer
    {
        DAL.AuditLogManager _auditLogManager;

        public AuditLogBusinessLayer()
        {
            // Each instance creates and keeps its own manager.
            _auditLogManager = new DAL.AuditLogManager();
        }
        public StatusModel SaveLogs(AuditLogs auditLogs)
        {
            return _auditLogManager.SaveLogs(auditLogs);
        }
    }
}
