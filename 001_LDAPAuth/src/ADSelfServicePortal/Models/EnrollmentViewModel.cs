/*
 * Holds what an enrollment view shows or posts back: the user's directory and Office 365 profiles,
 * MFA settings and the enrollment flags.
 */
using LDAPAuth.Models;

namespace ADSelfServicePortal.Models
{
    public class EnrollmentViewModel
    {
        /// <summary>
        /// Creates the nested models up front so views can use their members without null checks.
        /// </summary>
        public EnrollmentViewModel()
        {
            UserProfile = new User();
            Office365UserProfile = new Office365Model();
            MfaViewModel = new MFAViewModel();
        }

        public User UserProfile { get; set; }
        public Office365Model Office365UserProfile { get; set; }
        public bool IsEnrolled { get; set; }
        public MFAViewModel MfaViewModel { get; set; }
        public bool AllowProfileUpdate { get; set; }
        public bool UpdateEnrollment { get; set; }
        public DomainControllerType DomainControllerType { get; set; }
    }
}
