/*
 * Records error log entries and reads them back a page at a time, both through one
 * ErrorLogsManager.
 */
using LDAPAuth.DAL;
using LDAPAuth.Models;
using System;
using System.Web;

namespace LDAPAuth.BusinessLayer
{
    public class ErrorLogsBusinessLayer
    {
        /// <summary>
        /// Set only in the constructor, so every call below uses the manager made there.
        /// </summary>
        private ErrorLogsManager _errorLogsManager;

        public void AddError(string action, string description)
        {
            ErrorLogs errorLogs = new ErrorLogs();
            errorLogs.Action = action;
            errorLogs.Description = description;
            _errorLogsManager.AddErrorLogs(errorLogs);
        }

        public ErrorLogList GetUserErrorLogs(DAT.Common.Models.PaginationDto pgDto)
        {
            return _errorLogsManager.GetUserErrorLogs(pgDto);
        }

        public ErrorLogsBusinessLayer()
        {
            _errorLogsManager = new ErrorLogsManager();
        }
    }
}
