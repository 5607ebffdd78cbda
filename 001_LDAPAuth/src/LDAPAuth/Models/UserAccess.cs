/*
 * Records one access by a user: who, which AccessType, when and from which IP address, with
 * Timestamp defaulting to the local time at creation.
 */
using ADSelfServicePortal.Models;
using LDAPAuth.Models;
using System;

namespace LDAPAuth.Models
{
    public class UserAccess
    {
		
		
	public int Id { get; set; }
        public int UserId { get; set; }
        public AccessType AccessId { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string IpAddress { get; set; }	
            // The names the controllers use for the values above.
        public DateTime? AccessTime { get => Timestamp; set => Timestamp = value ?? DateTime.Now; }
        public int ActionType { get => (int)AccessId; set => AccessId = (AccessType)value; }
}
}
