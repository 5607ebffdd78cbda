/*
 * Pairs a password expiry configuration with a flag for whether SMTP settings are enabled.
 */
using LDAPAuth.Models;

namespace ADSelfServicePortal.Models
{
    public class PasswordExpiryViewModel
    {
        public bool SmtpSettingsEnable { get; set; }
        public PasswordExpiryConfig PasswordExpiryConfig { get; set; }

        /// <summary>
        /// Sets nothing, so the flag starts false and the configuration null.
        /// </summary>
        public PasswordExpiryViewModel()
        {
        }
    }
}
