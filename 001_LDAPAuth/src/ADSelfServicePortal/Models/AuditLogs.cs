/*
 * Defines one audit entry and the action names stored in it. AuditLogs records who acted
 * (username, distinguished name, role, IP address), when, what and with which input. AuditAction
 * names administrator actions, and UserAuditAction names end-user actions, almost all as strings
 * meant for the Action property. Neither class writes or reads a log; they only carry values for
 * other code.
 */
using System;

namespace ADSelfServicePortal.Models
{
    /// <summary>
    /// Plain holder with no checks. Every property keeps its default (null for references,
    /// DateTime.MinValue for Timestamp) until a caller sets it.
    /// </summary>
    public class AuditLogs
    {
        public AuditLogs()
        {

        }

        public string Action { get; set; }
        public string Description { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Kept apart from Timestamp. Nothing here derives one from the other, so setting only one
        /// leaves the other at its default.
        /// </summary>
        public string TimestampString { get; set; }
        public string UserDistinguishName { get; set; }
        public string IPAddress { get; set; }
        public string LogType { get; set; }
        public string Username { get; set; }
        public UserRole UserRole { get; set; }
        /// <summary>
        /// Typed as object, so any value fits, including null or a boxed number. Readers must cast
        /// or serialize it before use.
        /// </summary>
        public object InputParams { get; set; }
    }
    /// <summary>
    /// These fields are static readonly rather than const, so they cannot serve as switch case
    /// labels or attribute arguments. Compare them with == or Equals instead.
    /// </summary>
    public static class AuditAction
    {
        public static readonly string AddDC = @"AddDC";
        /// <summary>
        /// The profile settings' audit table keys its actions by number.
        /// </summary>
        public static readonly int AddProfileSetting = 1;
        public static readonly string AddOfficeDomain = @"AddOfficeDomain";
        public static readonly string AdminLogin = @"AdminLogin";
        public static readonly string EditDC = @"EditDC";
        public static readonly string EditOfficeDomain = @"EditOfficeDomain";
        public static readonly string DeleteOfficeDomain = @"DeleteOfficeDomain";
        public static readonly string DeleteDC = @"DeleteDC";
        /// <summary>
        /// The stored text is ChangeDC, not the field name, so filters on logged Action text must
        /// use the value.
        /// </summary>
        public static readonly string ChangeDefaultDc = @"ChangeDC";
        public static readonly string SaveOuPermission = @"SaveOuPermission";
        public static readonly string DeleteOuPermission = @"DeleteOuPermission";
        public static readonly string IncludeSubOus = @"IncludeSubOus";
        public static readonly string ExcludeSubOus = @"ExcludeSubOus";
        public static readonly string IncludeDomain = @"IncludeDomain";
        public static readonly string ExcludeDomain = @"ExcludeDomain";
        /// <summary>
        /// From here through DisableAttribute, the values insert Profile into the field names; for
        /// example, AddCustomAttribute stores AddCustomProfileAttribute.
        /// </summary>
        public static readonly string AddCustomAttribute = @"AddCustomProfileAttribute";
        public static readonly string EditCustomAttribute = @"EditCustomProfileAttribute";
        public static readonly string DeleteCustomAttribute = @"DeleteCustomProfileAttribute";
        public static readonly string EnableAttribute = @"EnableProfileAttribute";
        public static readonly string DisableAttribute = @"DisableProfileAttribute";
        /// <summary>
        /// UpdateQuestions stores UpdateCQSPolicy, and UpdateMFA below likewise stores
        /// UpdateMFAPolicy.
        /// </summary>
        public static readonly string UpdateQuestions = @"UpdateCQSPolicy";
        public static readonly string UpdateBasicPolicy = @"UpdateBasicPolicy";
        public static readonly string UpdateAdvancePolicy = @"UpdateAdvancePolicy";
        public static readonly string UpdatePasswordPolicy = @"UpdatePasswordPolicy";
        public static readonly string UpdateUserProfilePolicy = @"UpdateUserProfilePolicy";
        public static readonly string UpdateMFA = @"UpdateMFAPolicy";
        public static readonly string SendTestEmail = @"SendTestEmail";
        public static readonly string AddSmtpSettings = @"AddSmtpSettings";
        public static readonly string EditSmtpSettings = @"EditSmtpSettings";
        public static readonly string EditAdminAuthSettings = @"EditAdminAuthSettings";
        public static readonly string PasswordExpiryEmailConfig = @"PasswordExpiryEmailConfig";
        public static readonly string ChangePassword = @"ChangePassword";
        public static readonly string ChangeRestrictAccess = @"ChangeRestrictAccess";
        public static readonly string ChangeDateFormat = @"ChangeDateFormat";
        public static readonly string EditTranslation = @"EditTranslation";
        public static readonly string DeleteLanguage = @"DeleteLanguage";
        public static readonly string AddLanguage = @"AddLanguage";
        public static readonly string ChangeCaptchaSettings = @"ChangeCaptchaSettings";
        public static readonly string DeactivateLicense = @"DeactivateLicense";
        public static readonly string UpgradeLicense = @"UpgradeLicense";
        public static readonly string ActivateLicenseKey = @"ActivateLicenseKey";
        public static readonly string ActivateLicense = @"ActivateLicense";
        /// <summary>
        /// This field stores ActivateDemoLicense, which is longer than its field name.
        /// </summary>
        public static readonly string ActivateDemo = @"ActivateDemoLicense";
        public static readonly string GetReport = @"GetReport";
        public static readonly string DisEnrollUser = @"DisEnrollUser";
    }
    /// <summary>
    /// End-user counterparts of AuditAction, with the same static readonly shape but only string
    /// values.
    /// </summary>
    public static class UserAuditAction
    {
        public static readonly string UserLogin = @"UserLogin";
        public static readonly string UserLogout = @"UserLogout";
        public static readonly string EditProfile = @"EditProfile";
        public static readonly string UpdateProfileImage = @"UpdateProfileImage";
        /// <summary>
        /// Same text as AuditAction.ChangePassword. The Action string alone therefore cannot tell
        /// which of the two constants produced an entry.
        /// </summary>
        public static readonly string ChangePassword = @"ChangePassword";
        public static readonly string ResetPassword = @"ResetPassword";
        public static readonly string AccountUnlock = @"AccountUnlock";
        public static readonly string Enrollment = @"Enrollment";
        public static readonly string ValidateUser = @"ValidateUser";
        public static readonly string ValidateQuestions = @"ValidateQuestions";
        public static readonly string ValidateQR = @"ValidateQR";
        public static readonly string LanguageUpdate = @"LanguageUpdate";
        public static readonly string MFAPolicyUpdate = @"MFAPolicyUpdate";
        public static readonly string QuotaExceeded = @"QuotaExceeded";
    }
}
