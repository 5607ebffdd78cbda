/*
 * Holds SMTP connection details and a subject line; inheriting StatusModel lets the same object
 * also carry a success flag and error reason.
 */
namespace EmailService.Model
{
    public class SmtpSettings : StatusModel
    {
        public string ServerName { get; set; }
        public int ServerPort { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public bool SSLEnabled { get; set; }
        public string EmailSubject { get; set; }

        public SmtpSettings()
        {

        }
    }
}
