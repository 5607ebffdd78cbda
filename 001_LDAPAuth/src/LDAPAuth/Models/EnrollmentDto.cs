using ADSelfServicePortal.Models;
using System.Collections.Generic;
using System.Web;

namespace LDAPAuth.Models
{
    /// <summary>
    /// Represents details for a user's MFA enrollment
    /// </summary>
    public class EnrollmentDto
    {
        /// <summary>
        /// The constructor sets this to an empty list, so callers can add questions without a null
        /// check.
        /// </summary>
        public List<SecurityQuestion> SecurityQuestions { get; set; }

        /// <summary>
        /// UserId associated with Mfa
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Indicates whether user is enrolled
        /// </summary>
        public bool IsEnrolled { get; set; }

        /// <summary>
        /// Holds the MFA type enabled for this user, kept apart from EnabledMFAType below.
        /// </summary>
        public MfaTypes MfaEnabledForUser { get; set; }

        public bool UpdateMFA { get; set; }

        public bool UpdateSecurityQuestion { get; set; }

        public string QRCode { get; set; }

        public string EmailOTP { get; set; }

        public MfaTypes EnabledMFAType { get; set; }

        public EnrollmentDto()
        {
            // Starting with an empty list means a new DTO reports zero security questions rather
            // than null.
            SecurityQuestions = new List<SecurityQuestion>();
        }
    }
}
