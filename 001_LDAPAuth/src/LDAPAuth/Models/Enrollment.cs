using System;
using System.Web;
using ADSelfServicePortal.Models;
using System.Security.Cryptography.X509Certificates;

namespace LDAPAuth.Models
{
    public class Enrollment: StatusModel
    {
        public int Id { get; set; }
        public string userPrincipalName { get; set; }
        public string DCid { get; set; }
        public DateTime EnrolledOn { get; set; }
        public string IPaddress { get; set; }
        /// <summary>
        /// Non-nullable, so an unblocked record holds a past or default date rather than null.
        /// </summary>
        public DateTime BlockedUntil { get; set; }
        /// <summary>
        /// Reset and unlock attempts are counted separately, each with its own timestamp.
        /// </summary>
        public int ResetPwdAttempts { get; set; }
        public int UnlockAccAttempts { get; set; }
        public DateTime UnlockAccOn { get; set; }
        public DateTime PwdResetOn { get; set; }

        public MfaTypes MFAType { get; set; }

    }
}
