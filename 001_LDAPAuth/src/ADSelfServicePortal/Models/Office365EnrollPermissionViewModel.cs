/*
 * Holds accepted domain lists and the name and id of one Office 365 domain for a view.
 */
using LDAPAuth.Models;
using System.Collections.Generic;
using System.Web;

namespace ADSelfServicePortal.Models
{
    public class Office365EnrollPermissionViewModel
    {
        public Office365EnrollPermissionViewModel()
        {
            DomainList = new List<AcceptedDomains>();
        }

        public List<AcceptedDomains> DomainList {get; set;}
        /// <summary>
        /// The constructor leaves this list null, unlike DomainList, until it is assigned.
        /// </summary>
        public List<AcceptedDomains> AcceptedDomainList { get; set; }
        public string OfficeDomainName { get; set; }
        public int OfficeDomainId { get; set; }
    }
}
