using System;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using EmailService.Model;

namespace EmailService.Helper
{
    /// <summary>
    /// Sends the service's mails through System.Net.Mail with the SMTP settings the admin saved. Like
    /// DatabaseLayer, a failure is logged and reported through IsSuccess instead of thrown.
    /// </summary>
    public class EmailHelper : IDisposable
    {
        private readonly SmtpSettings smtpSettings;
        private readonly SmtpClient smtpClient;

        public EmailHelper(SmtpSettings smtpSettings)
        {
            this.smtpSettings = smtpSettings;
            smtpClient = new SmtpClient(smtpSettings.ServerName, smtpSettings.ServerPort)
            {
                EnableSsl = smtpSettings.SSLEnabled,
                UseDefaultCredentials = false,
                Credentials = new NetworkCredential(smtpSettings.Email, smtpSettings.Password),
                DeliveryMethod = SmtpDeliveryMethod.Network
            };
        }

        /// <summary>
        /// Mails the user the given body under the subject of the settings.
        /// </summary>
        public StatusModel SendEmail(EnrolledUsers user, string body)
        {
            StatusModel status = new StatusModel();
            try
            {
                using (MailMessage message = new MailMessage(smtpSettings.Email, user.Email, smtpSettings.EmailSubject, body))
                {
                    message.IsBodyHtml = true;
                    smtpClient.Send(message);
                }
                status.IsSuccess = true;
            }
            catch (Exception ex)
            {
                status.ErrorReason = ex.Message;
                FileLogger.WriteToFile(string.Format(CommonKeys.ErrorFormatLogMessage, MethodBase.GetCurrentMethod().ReflectedType, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
            return status;
        }

        public void Dispose()
        {
            smtpClient.Dispose();
        }
    }
}
