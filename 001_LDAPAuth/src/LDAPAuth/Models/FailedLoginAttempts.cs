/*
 * Records one failed login: the user's id, its time and the IP address it came from.
 */
using System;
using System.Web;

namespace LDAPAuth.Models
{
    public class FailedLoginAttempts
    {
        public int UserId { get; set; }
        public DateTime Timestamp { get; set; }
        public string IpAddress { get; set; }
		
    }
}
