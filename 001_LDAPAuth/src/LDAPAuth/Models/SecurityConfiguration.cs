using System.Collections.Generic;
using System.Web;

namespace LDAPAuth.Models
{
    /// <summary>
    /// Security configuration class for broader security sections
    /// </summary>
    public class SecurityConfiguration
    {
        public SecurityCaptcha SecurityCaptcha { get; set; }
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
    }

    public class SecurityCaptcha
    {
        /// <summary>
        /// No default is set, so this list stays null until assigned.
        /// </summary>
        public List<Captcha> Captcha { get; set; }
    }
}
