/*
 * Pairs a numeric identifier with the name of an access type.
 */
using LDAPAuth.Models;
using System;
using System.Web;

namespace LDAPAuth.Models
{
    public class AccessTypes
    {
		
		
	public int Id { get; set; }
        public string Type { get; set; }
    }
}
