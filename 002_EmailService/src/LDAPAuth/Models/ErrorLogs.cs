/*
 * Plain data record for one error log entry, holding an id, an action, a description and a
 * timestamp.
 */
using System;

namespace LDAPAuth.Models
{
    public class ErrorLogs
    {
        public int Id { get; set; }
        public string Action { get; set; }
        public string Description { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
