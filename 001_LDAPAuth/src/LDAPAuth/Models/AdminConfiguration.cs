/*
 * Holds the admin portal settings and the per-domain-controller policy data as plain models,
 * filled from and saved as JSON with Newtonsoft.Json. AdminConfiguration keeps raw flags and JSON
 * text, and adds alias properties over that same storage, so writing any alias changes the value
 * behind it. DCConfigurations stores four policy sections and derives flattened settings objects
 * from them on each read. Those derived properties are marked JsonIgnore and so are left out of
 * its serialized form.
 */
using ADSelfServicePortal.Models;
using System;
using System.Web;

namespace LDAPAuth.Models
{
    public class AdminConfiguration : StatusModel
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ConfirmPassword { get; set; }
        public int FirstLogin { get; set; }
        public bool IsEnable { get; set; }
        /// <summary>
        /// Security below treats only CaptchaOnLogin == 1 as captcha on, so any other number counts
        /// as off.
        /// </summary>
        public int CaptchaOnLogin { get; set; }
        public int CaptchaOnReset { get; set; }
        public string CaptchaConfiguration { get; set; }
        public int RestrictAccess { get; set; }
        public string Access2IPs { get; set; }
        public string DateTimeFormat { get; set; }

        public string PasswordExpiryConfig { get; set; }

        public AdminAuthSettings AdminAuthSettings { get; set; }
        /// <summary>
        /// The account the change is made for, kept with the audit entry.
        /// </summary>
        public string NTAccount { get; set; }
    
        /// <summary>The display names of the domain controllers users sign in to.</summary>
        public string DomainController { get; set; }
        // The names the controllers use for the values above.
        public int IsCaptchaEnabled { get => CaptchaOnLogin; set => CaptchaOnLogin = value; }
        /// <summary>
        /// Hides the inherited Status with a view of CaptchaOnReset, so setting Status also changes
        /// ConfigurationSetup. Code that holds the object as a StatusModel still reads and writes
        /// the base property instead.
        /// </summary>
        public new int Status { get => CaptchaOnReset; set => CaptchaOnReset = value; }
        public int ConfigurationSetup { get => CaptchaOnReset; set => CaptchaOnReset = value; }
        public string SecuritySettings { get => CaptchaConfiguration; set => CaptchaConfiguration = value; }
        public string SetSecurityConfigurations { get => CaptchaConfiguration; set => CaptchaConfiguration = value; }
        /// <summary>The captcha settings, read, with whether sign-in asks for one.</summary>
        public SecurityConfiguration Security
        {
            get
            {
                // Deserializes the stored JSON on every read, so changes made to the returned
                // object are not kept. Null or empty text gives null. Otherwise IsLoginCaptcha is
                // set from CaptchaOnLogin, so 1 gives true while 0 or 2 give false.
                var security = string.IsNullOrEmpty(CaptchaConfiguration) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<SecurityConfiguration>(CaptchaConfiguration);
                if (security != null) security.IsLoginCaptcha = CaptchaOnLogin == 1;
                return security;
            }
        }
}

    public class LoginAttribute
    {
        public int Id { get; set; }
        public string Attribute { get; set; }
        public int IsChangeable { get; set; }

    }

    public class CaptchaConfiguration
    {
        public string CaptchaType { get; set; }
        public bool IsEnabled { get; set; }
        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }
    }

    public class PasswordExpiryConfig
    {
        public string EmailBeforePasswordExpire { get; set; }
        public bool IsEnabled { get; set; }
        public string Subject { get; set; }
        public int SetDays { get; set; }
    }


    public class AdminAuthSettings
    {
        public bool DefaultAdminEnabled { get; set; }
        public int DcId { get; set; }
        public string SecurityGroupName { get; set; }
        public string Culture { get; set; }
    }


    public class Countries
    {
        public string id { get; set; }
        public string value { get; set; }
        /// <summary>
        /// this.value names the property, since the setter's own value parameter would otherwise
        /// hide it. Reading or writing Name reads or writes value.
        /// </summary>
        public string Name { get => value; set => this.value = value; }
    }

    /// <summary>
    /// Each derived property below builds a new object from the current sections. DomainLockout is
    /// null unless AdvancedPolicy and its FailedAttempts are both set, and it copies the
    /// failed-attempt limits across unchanged.
    /// </summary>
    public class DCConfigurations
    {
        public BasicPolicy BasicPolicy { get; set; }
        public AdvancedPolicy AdvancedPolicy { get; set; }
        public PasswordComplexity PasswordComplexity { get; set; }
        public MFA MFA { get; set; }
    
        // The policies under the names the controllers read them by.
        [Newtonsoft.Json.JsonIgnore]
        public DomainLockoutSettings DomainLockout => AdvancedPolicy?.FailedAttempts == null ? null : new DomainLockoutSettings
        {
            DomainLockoutStatus = AdvancedPolicy.FailedAttempts.IsEnable,
            LockoutTreshold = AdvancedPolicy.FailedAttempts.MaxFailedAttempts,
            LockoutDuration = AdvancedPolicy.FailedAttempts.UnblockAccountAfter,
            LockoutObservationWindow = AdvancedPolicy.FailedAttempts.WithinTime
        };
        /// <summary>
        /// Both unlock flags take the same BasicPolicy.UnlockAccount value, and a missing
        /// BasicPolicy gives null.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public AccountUnlock AccountUnlockSettings => BasicPolicy == null ? null : new AccountUnlock
        {
            EnableAccountUnlockPassword = BasicPolicy.UnlockAccount,
            EnableAccountUnlockWithoutPassword = BasicPolicy.UnlockAccount
        };
        /// <summary>
        /// Unlike the other derived settings, a missing MFA gives a default object (disabled, zero
        /// questions) rather than null, so callers can read it without a null check.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public MfaSettings MfaSettings => MFA == null ? new MfaSettings() : new MfaSettings
        {
            IsEnabled = MFA.IsEnable, NoOfAdQuestionsToShow = MFA.ADQuestions, NoOfRandomQuestionsToShow = MFA.SystemQuestions
        };
        [Newtonsoft.Json.JsonIgnore]
        public bool EnableMFA => MFA != null && MFA.IsEnable;
        /// <summary>
        /// The == true turns a missing AdvancedPolicy or ResetPassword into false; IsUnlock below
        /// follows the same rule for UnlockAccount.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsPwdReset => AdvancedPolicy?.ResetPassword?.IsEnable == true;
        /// <summary>
        /// Falls back to "0" when AdvancedPolicy, ResetPassword or AllowedAttempts is null;
        /// UnlockCount below follows the same rule for UnlockAccount.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string PwdResetCount => AdvancedPolicy?.ResetPassword?.AllowedAttempts ?? "0";
        [Newtonsoft.Json.JsonIgnore]
        public bool IsUnlock => AdvancedPolicy?.UnlockAccount?.IsEnable == true;
        [Newtonsoft.Json.JsonIgnore]
        public string UnlockCount => AdvancedPolicy?.UnlockAccount?.AllowedAttempts ?? "0";
        /// <summary>
        /// Fixed audit message keys, the same on every instance.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string PwdResetAuditMessage => "PwdResetAttemptsLeft";
        [Newtonsoft.Json.JsonIgnore]
        public string UnlockAuditMessage => "UnlockAttemptsLeft";
        /// <summary>Users' photos are shown on their profile.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public DisplaySettings DisplaySection => new DisplaySettings { EnableShowUserPhotoInUserProfile = true };
        /// <summary>
        /// GetType reads the runtime type, so a derived class reports its own name, not
        /// DCConfigurations.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string ConfigAssemblyQualifiedName => GetType().AssemblyQualifiedName;
}



    public class DomainLockoutSettings
    {
        public bool DomainLockoutStatus { get; set; }
        public string LockoutTreshold { get; set; }
        public string LockoutDuration { get; set; }
        public string LockoutObservationWindow { get; set; }
    }

    public class AccountUnlock
    {
        public bool EnableAccountUnlockPassword { get; set; }
        public bool EnableAccountUnlockWithoutPassword { get; set; }
    }

    public class MfaSettings
    {
        public bool IsEnabled { get; set; }
        public int NoOfAdQuestionsToShow { get; set; }
        public int NoOfRandomQuestionsToShow { get; set; }
    }

    public class DisplaySettings
    {
        public bool EnableShowUserPhotoInUserProfile { get; set; }
    }
}
