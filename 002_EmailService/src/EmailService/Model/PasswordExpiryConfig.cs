/*
 * Carries password-expiry email settings as plain properties; unset fields stay null, false and
 * zero.
 */
namespace EmailService.Model
{
    public class PasswordExpiryConfig
    {
        public string EmailBeforePasswordExpire { get; set; }
        public string Subject { get; set; }
        public bool IsEnabled { get; set; }
        public int SetDays { get; set; }
       

        public PasswordExpiryConfig()
        {

        }
    }
}
