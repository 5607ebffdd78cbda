/*
 * Passes each request for SMTP settings, enrolled users or password-expiry configuration straight
 * to a DatabaseLayer and returns its result without checking or changing it.
 */
using EmailService.DAL;
using EmailService.Model;


namespace EmailService.Helper
{
    public class DatabaseHelper
    {
        /// <summary>
        /// Created once per helper in the constructor and shared by all three getters.
        /// </summary>
        DatabaseLayer dataLayer;

        public DatabaseHelper()
        {
            dataLayer = new DatabaseLayer();
        }

        public SmtpSettings GetSmtpSettings()
        {
            var returnObj = dataLayer.GetSmtpSettings();

            return returnObj;
        }

        public EnrolledUserList GetEnrolledUserList()
        {
            var returnObj = dataLayer.GetEnrolledUserList();

            return returnObj;
        }

        public PasswordExpiryConfig GetPasswordExpiryConfig()
        {
            var returnObj = dataLayer.GetPasswordExpiryConfig();

            return returnObj;
        }

    }
}
