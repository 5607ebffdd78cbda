/*
 * A plain record of one logged user action: who did it, what was done, the inputs as an untyped
 * object, the log type, time and client IP.
 */
using System;
using System.Web;

namespace LDAPAuth.Models
{
    public class UserLogs
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Action { get; set; }
        public string Username { get; set; }
        public object InputParams { get; set; }
        public string Description { get; set; }

        public string LogType { get; set; }

        public DateTime Timestamp { get; set; }

        public string IPAddress { get; set; }
    }
}
