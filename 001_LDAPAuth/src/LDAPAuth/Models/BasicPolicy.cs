/*
 * Plain settings classes that hold a portal's policy options: feature switches, failed-attempt and
 * reset/unlock limits, password complexity, MFA choices and the SMTP account used for MFA mail.
 * AdvancedPolicy groups the FailedAttempts, ResetPassword and UnlockAccount settings, while MFA
 * uses the MfaTypes type from the imported namespace. None of the classes holds logic beyond the
 * two aliases in MFASMTP.
 */
using ADSelfServicePortal.Models;
namespace LDAPAuth.Models
{
    public class BasicPolicy
    {
        public bool ProfileUpdate { get; set; }
        public bool ChangePassword { get; set; }
        public bool ForgotPassword { get; set; }
        public bool UnlockAccount { get; set; }
    }
    public class FailedAttempts
    {
        public bool IsEnable { get; set; }
        /// <summary>
        /// Limits and time spans are kept as strings, so nothing here checks that they hold
        /// numbers.
        /// </summary>
        public string MaxFailedAttempts { get; set; }
        public string WithinTime { get; set; }
        public string UnblockAccountAfter { get; set; }

    }
    public class ResetPassword
    {
        public bool IsEnable { get; set; }
        public string AllowedAttempts { get; set; }
    }
    public class UnlockAccount
    {
        public bool IsEnable { get; set; }
        public string AllowedAttempts { get; set; }
    }
    public class AdvancedPolicy
    {
        /// <summary>
        /// The three nested objects are not created here, so each stays null until assigned.
        /// </summary>
        public FailedAttempts FailedAttempts { get; set; }
        public ResetPassword ResetPassword { get; set; }
        public UnlockAccount UnlockAccount { get; set; }
    }

    public class PasswordComplexity
    {

        public string MinLength { get; set; }
        public string AlphaCharacters { get; set; }
        public string NumericCharacters { get; set; }
        public string SpecialCharacters { get; set; }
        public string UpperAlphaCharacters { get; set; }
    }

    public class MFA
    {
        public bool IsEnable { get; set; }
        public int SystemQuestions { get; set; }
        public MfaTypes EnabledMfaTypeId { get; set; }
        public int SystemQuestionVerificationCriteria { get; set; }
        public int ADQuestions { get; set; }
        public bool GoogleAuth { get; set; }
        public bool MicrosoftAuth { get; set; }
        public bool EmailAuth { get; set; }
    }

    /// <summary>
    /// Through StatusModel, one object carries the SMTP settings together with StatusModel's
    /// members.
    /// </summary>
    public class MFASMTP : StatusModel
    {
        public int Id { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public bool IsSSL { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string TargetEmail { get; set; }


            // The names the controllers use for the values above.
        public string Username { get => Email; set => Email = value; }
        public string SMTPServer { get => Server; set => Server = value; }
}
}
