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

        // The names the controllers use for the values above.
        public int UserId { get => Id; set => Id = value; }
        public int EnrollmentID { get => Id; set => Id = value; }
        public int MfaTypeId { get => (int)MFAType; set => MFAType = (MfaTypes)value; }
        /// <summary>"in" for an enrolled user, "pa" while the enrolment is blocked; null when there is none.</summary>
        public string OptInState => !IsSuccess ? null : BlockedUntil > DateTime.Now ? "pa" : "in";
        public DateTime? PausedStartDate => null;
        public DateTime? PausedEndDate => BlockedUntil > DateTime.Now ? BlockedUntil : null;
        public bool DefineIndefinitePause => false;
        public UserRole Role { get; set; } = UserRole.Client;
        public DateTime? PasswordExpiresOn { get; set; }
        /// <summary>Until when the user may sign in and verify; a blocked enrolment's time has passed.</summary>
        public DateTime UserRolePeriodEndDate => BlockedUntil > DateTime.Now ? DateTime.MinValue : DateTime.MaxValue;
        public DateTime AccessCodeEndDate => UserRolePeriodEndDate;
}
}
