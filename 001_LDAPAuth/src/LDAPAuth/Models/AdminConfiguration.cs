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
        /// Kept as an int while IsEnable is a bool, so these switches are read as numbers, not as
        /// true or false.
        /// </summary>
        public int CaptchaOnLogin { get; set; }
        public int CaptchaOnReset { get; set; }
        /// <summary>
        /// Held as a string rather than as the CaptchaConfiguration type below, so any conversion
        /// happens outside this class.
        /// </summary>
        public string CaptchaConfiguration { get; set; }
        public int RestrictAccess { get; set; }
        public string Access2IPs { get; set; }
        public string DateTimeFormat { get; set; }

        /// <summary>
        /// Held as a string rather than as the PasswordExpiryConfig type below, so any conversion
        /// between the two happens outside this class.
        /// </summary>
        public string PasswordExpiryConfig { get; set; }

        public AdminAuthSettings AdminAuthSettings { get; set; }
        /// <summary>
        /// The account the change is made for, kept with the audit entry.
        /// </summary>
        public string NTAccount { get; set; }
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
        /// <summary>
        /// The lowercase names are the member names exactly as declared, so any JSON built from
        /// them uses the same casing.
        /// </summary>
        public string id { get; set; }
        public string value { get; set; }
    }

    public class DCConfigurations
    {
        public BasicPolicy BasicPolicy { get; set; }
        public AdvancedPolicy AdvancedPolicy { get; set; }
        public PasswordComplexity PasswordComplexity { get; set; }
        public MFA MFA { get; set; }
    }


}
