/*
 * Renders the MFA verification page and prepares what it needs. It first copies two values from a
 * 64-bit HKLM registry key into ViewBag, logging any error without stopping. It then reads the
 * directory's JSON configuration; when MFA is enabled, the user's enrolled MFA type decides which
 * ViewBag flags and data the view gets. For email verification it emails a fresh six-digit code
 * and stores it in Session.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using ADSelfServicePortal.Models;
using ADSelfServicePortal.Helper;
using System.Net.Mail;
using System.Net;
using System.Security.Cryptography;
using LDAPAuth.Models;
using Microsoft.Win32;
using LDAPAuth.Helper;
using Newtonsoft.Json;

namespace LDAPAuth.Controllers
{
    public partial class HomeController : ClientControllerBase
    {
         [AllowAnonymous]
         [HttpGet]
         public ActionResult VerifyQuestions(string q)
         {
            try
            {
                // Registry64 is asked for explicitly, so the 64-bit hive is read even when the
                // process runs as 32-bit.
                using (RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    RegistryKey developerKey = view.OpenSubKey(@"Software\DevelopersRegkey", true);
                    object isValid = null;
                    if (developerKey != null)
                    {
                        isValid = developerKey.GetValue("PBE");
                    }
                    else
                    {
                        // A missing subkey is created. The new key holds no values, so both reads
                        // below return null and neither ViewBag entry is set.
                        developerKey = view.CreateSubKey(@"Software\DevelopersRegkey");
                    }

                    object PBE = developerKey.GetValue("SD22");
                    developerKey.Dispose();

                    if (isValid != null)
                    {
                        ViewBag.PBE = "PBE:" + isValid.ToString();
                    }

                    if (PBE != null)
                    {
                        ViewBag.DeveloperValue = PBE;
                    }
                    view.Close();
                }
            }
            catch (Exception ex)
            {
                // Registry failures are only logged. The page still renders, just without the
                // registry values.
                var currentMethod = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, $"{currentMethod?.DeclaringType?.FullName} {currentMethod?.Name}{Environment.NewLine}{ex}");
            }

            ViewBag.Q = q;
            // MFA data is added only when the domain exists, has a non-empty configuration string
            // and has MFA enabled. Otherwise the view gets only Q.
            var domainDetails = _dcBL.GetDomain(GetDirectoryId());

            if (domainDetails != null && !string.IsNullOrEmpty(domainDetails.DomainConfigurations))
            {
                DCConfigurations dcConfig = (DCConfigurations)JsonConvert.DeserializeObject(domainDetails.DomainConfigurations, typeof(DCConfigurations));
                if (dcConfig != null && dcConfig.MfaSettings.IsEnabled)
                {
                    var userEnrollment = _enrollmentBL.GetEnrollmentDetailsByUserName(GetUserNameForClient(), GetDirectoryId());
                    // The stored enrollment id is cast straight to the enum. An id with no
                    // matching member falls to the default branch and throws.
                    MfaTypes type = (MfaTypes)userEnrollment.MfaTypeId;

                    switch (type)
                    {
                        case MfaTypes.MicrosoftAuth:
                            ViewBag.MicrosoftAuth = true;
                            break;
                        case MfaTypes.AdQuestion:
                            var adQuestionsList = _securityQueBL.GetAllSecurityQuestions((int)MfaTypes.AdQuestion);
                            // The AD question list is not trimmed here. The configured count goes
                            // to the view separately.
                            var adQuestionsCount = dcConfig.MfaSettings.NoOfAdQuestionsToShow;
                            ViewBag.AdQuestions = adQuestionsList;
                            ViewBag.NoOfAdQuestions = adQuestionsCount;
                            break;
                        case MfaTypes.GoogleAuth:
                            ViewBag.QrCode = true;
                            break;
                        case MfaTypes.EmailVerify:
                            RandomNumberGenerator r = RandomNumberGenerator.Create();
                            // Draws four cryptographic random bytes and reduces them modulo the
                            // alphabet length. For example, 4294967295 % 10 = 5 gives '5'.
                            char randomChar(string s)
                            {
                                byte[] buffer = new byte[4];
                                r.GetBytes(buffer);
                                return s[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)s.Length)];
                            }
                            var mfaSmtp = _userBL.GetSMTPSettings();
                            string chars = "0123456789";
                            // Repeat yields the digit string six times, and each copy is mapped to
                            // one random character, giving a six-digit code.
                            string code = new string(Enumerable.Repeat(chars, 6).Select(randomChar).ToArray());
                            string from = mfaSmtp.Username;
                            string subject = "NORVETEC-One-time password";
                            string body = string.Format("Your one-time password is {0}", code);
                            User userDetails = new User();
                            SmtpClient client = new SmtpClient();

                            try
                            {
                                // The recipient depends on the provider type. Any other type
                                // throws inside the try, so it is logged as a failed send.
                                switch (domainDetails.ProviderType)
                                {
                                    case DomainControllerType.LocalDc:
                                        userDetails = GetUserProfile(null);
                                        break;
                                    case DomainControllerType.Office365:
                                        userDetails.Email = GetPrincipalNameForClient();
                                        break;
                                    default:
                                        throw new ArgumentOutOfRangeException();
                                }

                                // The sender address is the SMTP account's username, the same
                                // account used for authentication below.
                                MailMessage mail = new MailMessage(from, userDetails.Email, subject, body);
                                mail.IsBodyHtml = true;

                                client.EnableSsl = true;
                                client.UseDefaultCredentials = false;
                                client.Credentials = new NetworkCredential(mfaSmtp.Username, mfaSmtp.Password);
                                client.Port = mfaSmtp.Port;
                                client.Host = mfaSmtp.SMTPServer;
                                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                                client.Send(mail);

                                // The code is stored only after Send returns. If sending fails,
                                // Session keeps whatever MailCode it already held.
                                Session["MailCode"] = code;
                                _userBL.AddEmailLogs(from, userDetails.Email, subject, null);
                            }
                            catch (Exception ex)
                            {
                                var currentMethod = MethodInfo.GetCurrentMethod();
                                _eLogsBL.AddError(ExceptionType.Controller, $"{currentMethod?.DeclaringType?.FullName} {currentMethod?.Name}{Environment.NewLine}{ex}");
                                // The email log receives the exception text on failure and null on
                                // success.
                                _userBL.AddEmailLogs(from, userDetails.Email, subject, ex.ToString());
                            }
                            finally
                            {
                                client?.Dispose();
                            }

                            // The view is switched to email verification even when sending failed.
                            ViewBag.EmailVerify = true;
                            break;
                        case MfaTypes.SystemDefinedQuestion:
                            var questions = _securityQueBL.GetAllUserQuestions(0, GetDirectoryId(), GetUserNameForClient());
                            ViewBag.Questions = questions;
                            var randomQuestions = dcConfig.MfaSettings.NoOfRandomQuestionsToShow;
                            // The shown count is capped at the number of questions the user has.
                            // With 5 configured and 3 answered, 3 are shown.
                            ViewBag.NoOfQuestions = randomQuestions > questions.Count ? questions.Count : randomQuestions;
                            // The capped count is kept in Session so it is still available on a
                            // later request.
                            Session[SessionKey.RequiredAnswers] = ViewBag.NoOfQuestions;
                            break;
                        case MfaTypes.None:
                            break;
                        default:
                            // This throw is outside any try, so an unknown MFA type escapes the
                            // action.
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }

            // The view is named explicitly.
            return View("VerifyQuestions");
        }
    }
}
