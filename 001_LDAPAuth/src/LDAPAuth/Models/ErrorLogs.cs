/*
 * Carries error log entries, each with its time as a DateTime and as a separate string, plus a
 * list of entries with a total count.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace LDAPAuth.Models
{
    public class ErrorLogs
    {
        public int Id { get; set; }

        public string Action { get; set; }

        public string Description { get; set; }

        public DateTime Timestamp { get; set; }

        public string TimestampString { get; set; }
    }

    public class ErrorLogList
    {
        public List<ErrorLogs> ErrorLogs { get; set; }

        public int TotalRecords { get; set; }

        public ErrorLogList()
        {
            // Starts as an empty list rather than null.
            ErrorLogs = new List<ErrorLogs>();
        }
    }
}
