/*
 * Carries what a dashboard view displays: user accesses, domain controllers, admin configuration,
 * login outcome and message, and whether the domain controller tab is active.
 */
using System.Collections.Generic;
using LDAPAuth.Models;
namespace ADSelfServicePortal.Models
{
    public class DashboardViewModel
    {
        public List<UserAccess> UserAccessesList { get; set; }
        public List<DomainControllerModel> DomainControllerList { get; set; }
        public AdminConfiguration AdminConfiguration { get; set; }
        public bool IsLoginSuccess { get; set; }
        public string LoginMsg { get; set; }
        public bool DcTabActive { get; set; }
        /// <summary>
        /// Both lists start empty so a view can enumerate them without null checks, while
        /// AdminConfiguration stays null until assigned.
        /// </summary>
        public DashboardViewModel()
        {
            this.UserAccessesList = new List<UserAccess>();
            this.DomainControllerList = new List<DomainControllerModel>();
        }
    }
    public class DomainControllerViewModel
    {
        public List<DomainControllerModel> DomainControllerList { get; set; }
    }
}
