/*
 * Records a failed login by user, role, IP address and time.
 */
using System;
using System.Web;


namespace LDAPAuth.Models
{
    public class FailedLogin
    {
        public int Id { get; set; }

        public int UserId { get; set; }

        public DateTime Timestamp { get; set; }

        public string IPAddress { get; set; }
            /// <summary>
            /// LoginTime reads and writes the same value as Timestamp.
            /// </summary>
            public DateTime LoginTime { get => Timestamp; set => Timestamp = value; }
        public int RoleId { get; set; }
}

}
