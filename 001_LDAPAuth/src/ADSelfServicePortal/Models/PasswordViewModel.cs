/*
 * Bundles a user's profile, password complexity settings, domain controller type and two
 * permission flags for a password view.
 */
using LDAPAuth.Models;

namespace ADSelfServicePortal.Models
{
    public class PasswordViewModel
    {
        /// <summary>
        /// Both objects are created up front so a view can read them without null checks, while
        /// both flags default to false.
        /// </summary>
        public PasswordViewModel()
        {
            UserProfile = new User();
            PasswordComplexity = new PasswordComplexity();
        }

        public bool AllowImageUpdate { get; set; }
        public bool AllowPasswordChange { get; set; }
        public User UserProfile { get; set; }
        public PasswordComplexity PasswordComplexity { get; set; }
        public DomainControllerType DomainControllerType { get; set; }
    }
}
