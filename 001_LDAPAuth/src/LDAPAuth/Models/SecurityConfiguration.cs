using System.Collections.Generic;
using System.Web;

namespace LDAPAuth.Models
{
    /// <summary>
    /// Security configuration class for broader security sections
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(SecurityConfigurationConverter))]
    public class SecurityConfiguration
    {
        public SecurityCaptcha SecurityCaptcha { get; set; }
    
        /// <summary>Whether sign-in asks for a captcha; set from the admin configuration.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsLoginCaptcha { get; set; }
}

    /// <summary>
    /// Configurations for captcha to prevent robotic login
    /// </summary>
    public class Captcha
    {
        public string CaptchaType { get; set; }

        public bool IsEnabled { get; set; }

        public string PublicKey { get; set; }

        /// <summary>
        /// Secret key for the captcha service, which belongs with server-side settings.
        /// </summary>
        public string PrivateKey { get; set; }
    
        public const string Numeric = "Numeric";
        /// <summary>Numeric, or letters and digits.</summary>
        public string SetCaptcha { get; set; }
        // The names the controllers use for the values above.
        public bool IsActive { get => IsEnabled; set => IsEnabled = value; }
        public bool IsCaptchaEnable { get => IsEnabled; set => IsEnabled = value; }
        public string Type { get => CaptchaType; set => CaptchaType = value; }
        public string Name { get => PublicKey; set => PublicKey = value; }
        public string SiteKey { get => PublicKey; set => PublicKey = value; }
        public string SecretKey { get => PrivateKey; set => PrivateKey = value; }
}

    public class SecurityCaptcha
    {
        /// <summary>
        /// No default is set, so this list stays null until assigned.
        /// </summary>
        public List<Captcha> Captcha { get; set; }
    }

    public static class CaptchaType
    {
        /// <summary>The captcha a third party serves as an image, Google's.</summary>
        public static readonly string Image = ADSelfServicePortal.Models.CaptchaTypes.GoogleCaptcha;
    }

    /// <summary>
    /// Reads the captcha list that the captcha settings page stores, in the order it keeps:
    /// the system captcha first, Google's second.
    /// </summary>
    public class SecurityConfigurationConverter : Newtonsoft.Json.JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(System.Type objectType) => objectType == typeof(SecurityConfiguration);

        public override object ReadJson(Newtonsoft.Json.JsonReader reader, System.Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            return new SecurityConfiguration { SecurityCaptcha = new SecurityCaptcha { Captcha = serializer.Deserialize<List<Captcha>>(reader) } };
        }

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            throw new System.NotSupportedException();
        }
    }
}
