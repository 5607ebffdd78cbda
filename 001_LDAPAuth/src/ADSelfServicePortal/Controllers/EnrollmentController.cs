/*
 * Serves the pages and JSON actions a signed-in user goes through to enrol in, or change, the
 * multi-factor method their directory is set up for. Index builds the page from three sources: the
 * session, the stored enrolment, and the directory's JSON configuration. It also issues whatever
 * the chosen method needs in advance, either an authenticator key shown as a QR code or a mailed
 * one-time code. Both the key and the code are parked in session state. EnrollUser later checks
 * the user's answer against those session values and saves the enrolment through
 * UpdateUserDetails. SendEmailOTP lets the page ask for a fresh mailed code.
 */
using ADSelfServicePortal.BusinessLayer;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using ADSelfServicePortal.Utility;
using Google.Authenticator;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Mvc;
using System.Web.Security;
using ElvoTra;
using SyriNor.Controllers;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using User = LDAPAuth.Models.User;
using SessionHelper = LDAPAuth.Helper.SessionHelper;
using LanguageManager = LDAPAuth.Helper.LanguageManager;

namespace ADSelfServicePortal.Controllers
{
    /// <summary>
    /// Controller for the enrolment page and its AJAX calls; every action reads the signed-in
    /// user's identity and domain from SessionHelper rather than from the request.
    /// </summary>
    [LDAPAuth.Helper.Client]
    public class EnrollmentController : ClientControllerBase
    {
        [HttpGet]
        public ActionResult Index()
        {
            EnrollmentViewModel viewModel = new EnrollmentViewModel
            {
                DomainControllerType = SessionHelper.DCType
            };

            // The domain record supplies both the service credentials used for Office 365 lookups
            // and the Configurations JSON parsed further down.
            DomainControllerModel domainControllerModel = _dcBL.GetDomain(SessionHelper.DCId);
            Enrollment enrollmentData = _enrollmentBL.GetEnrollmentDetail(SessionHelper.UserPrincipalName, SessionHelper.DCId);

            switch (SessionHelper.DCType)
            {
                case DomainControllerType.LocalDc:
                    // Profile data is only fetched for users with no enrolment yet, since only
                    // they get the blank form to fill in.
                    if (!enrollmentData.IsSuccess)
                    {
                        viewModel.UserProfile = GetUserProfile(null);
                        if (!viewModel.UserProfile.IsSuccess)
                        {
                            // A failed profile lookup ends the login as well as the page, so the
                            // user must sign in again.
                            FormsAuthentication.SignOut();
                            SessionHelper.Dispose(true);

                            string errorReason = string.Empty;
                            if (!string.IsNullOrWhiteSpace(viewModel.UserProfile.ErrorReason))
                            {
                                // Long reasons are cut to 200 characters and always get "..."
                                // appended; a 350-character reason becomes 203 characters, a
                                // 50-character one becomes 53.
                                errorReason = new string(viewModel.UserProfile.ErrorReason.Take(200).ToArray()) + "...";
                            }

                            ErrorViewModel errorViewModel = new ErrorViewModel
                            {
                                ErrorReason = errorReason,
                                ErrorCode = ErrorCodes.ServerError,
                                ErrorDescription = LanguageManager.GetCaption("SERVER_ERROR")
                            };
                            return PartialView("Error", errorViewModel);
                        }

                        viewModel.UserProfile.FullName = $"{viewModel.UserProfile.FirstName} {viewModel.UserProfile.LastName}";
                    }

                    break;
                case DomainControllerType.Office365:
                    if (!enrollmentData.IsSuccess)
                    {
                        // The service account stored on the domain record, not the user, is what
                        // queries the directory.
                        Office365 office365 = new Office365(domainControllerModel.UserName, domainControllerModel.Password);
                        byte[] image = new byte[0];
                        string jsonOff365 = string.Empty;
                        string error = string.Empty;
                        bool success = office365.GetUser(domainControllerModel.Domain, SessionHelper.UserPrincipalName, ref jsonOff365, ref error, true);

                        if (!success)
                        {
                            // Unlike the local-directory branch, this reason is not truncated
                            // before "..." is added.
                            string errorReason = error + "...";
                            // The client is disposed on both the failure and success paths, so no
                            // later code in the action may use it.
                            office365.Dispose();
                            FormsAuthentication.SignOut();
                            SessionHelper.Dispose(true);

                            ErrorViewModel errorViewModel = new ErrorViewModel
                            {
                                ErrorReason = errorReason,
                                ErrorCode = ErrorCodes.ServerError,
                                ErrorDescription = LanguageManager.GetCaption("SERVER_ERROR")
                            };
                            return PartialView("Error", errorViewModel);
                        }

                        // The JSON filled in by GetUser is mapped onto the profile; the user
                        // principal name doubles as the email address.
                        Office365Model office365User = JsonConvert.DeserializeObject<Office365Model>(jsonOff365);
                        viewModel.UserProfile.FullName = office365User.DisplayName;
                        viewModel.UserProfile.Email = office365User.UserPrincipalName;
                        viewModel.UserProfile.Mobile = office365User.Mobile;
                        bool hasPhoto = office365.GetUserThumbnailPhoto(domainControllerModel.Domain, SessionHelper.UserPrincipalName, ref image);
                        office365.Dispose();
                        // A null photo, not an empty array, tells the view there is no thumbnail.
                        viewModel.UserProfile.ThumbnailPhoto = hasPhoto ? image : null;
                    }

                    break;
                default:
                    // Only the two directory kinds above are handled; any other session value
                    // aborts the request.
                    throw new ArgumentOutOfRangeException();
            }

            DCConfigurations configurations = JsonConvert.DeserializeObject<DCConfigurations>(domainControllerModel.Configurations);

            viewModel.MfaViewModel.MfaEnabledForDc = configurations.MFA.EnabledMfaTypeId;
            viewModel.AllowProfileUpdate = configurations.BasicPolicy.ProfileUpdate;
            viewModel.IsEnrolled = enrollmentData.IsSuccess;

            // Existing answers are only loaded when the directory's method is system-defined
            // questions, so an enrolled user sees their own questions prefilled.
            if (enrollmentData.IsSuccess)
            {
                viewModel.MfaViewModel.MfaEnabledForUser = enrollmentData.MFAType;
                if (viewModel.MfaViewModel.MfaEnabledForDc == MfaTypes.SystemDefinedQuestion)
                {
                    viewModel.MfaViewModel.UserSecurityQuestions = _securityQueBL.GetAllUserQuestions(enrollmentData.Id, domainControllerModel.Id, "");
                }
            }

            //Enabled MFA Method
            switch (configurations.MFA.EnabledMfaTypeId)
            {
                case MfaTypes.None:
                    break;
                case MfaTypes.SystemDefinedQuestion:
                    viewModel.MfaViewModel.SystemSecurityQuestions = _securityQueBL.GetAllSecurityQuestions((int)MfaTypes.SystemDefinedQuestion);
                    viewModel.MfaViewModel.TotalSystemSecurityQuestion = configurations.MFA.SystemQuestions;
                    break;
                case MfaTypes.AdQuestion:
                    viewModel.MfaViewModel.AdSecurityQuestion = _securityQueBL.GetAllSecurityQuestions((int)MfaTypes.AdQuestion);
                    viewModel.MfaViewModel.TotalAdQuestions = configurations.MFA.ADQuestions;
                    break;
                case MfaTypes.GoogleAuth:
                case MfaTypes.MicrosoftAuth:
                    // A new key and QR code are only made when the user isn't already enrolled
                    // with this same method. An enrolled user gets none, and EnrollUser then falls
                    // back to their stored key.
                    if (configurations.MFA.EnabledMfaTypeId != enrollmentData.MFAType)
                    {
                        TwoFactorAuthenticator tfa = new TwoFactorAuthenticator();
                        string accountName = SessionHelper.UserPrincipalName;
                        // A random key of the user's own, kept until a code from it is confirmed.
                        SessionHelper.AuthenticatorKey = CaptchaHelper.GetRandomText(20, true);
                        byte[] accountBytes = Encoding.UTF8.GetBytes(SessionHelper.AuthenticatorKey);
                        // The QR code carries the Base32 text of the key's UTF-8 bytes. The
                        // authenticator app and the server therefore derive their codes from the
                        // same bytes.
                        string secretKey = Base32.ToBase32String(accountBytes, true);
                        SetupCode setupCode = tfa.GenerateSetupCode("AD Self Service Portal", accountName, secretKey, true, 300);
                        viewModel.MfaViewModel.QRCode = setupCode.QrCodeSetupImageUrl;
                    }
                    break;
                case MfaTypes.EmailVerify:
                    // As with authenticators, a code is only mailed when the user isn't already
                    // enrolled with email verification.
                    if (configurations.MFA.EnabledMfaTypeId != enrollmentData.MFAType)
                    {
                        MFASMTP mfa = _userBL.GetSMTPSettings();

                        // Six copies of the digit string each give up one character chosen by
                        // NextSecureIndex, yielding a code such as "048213"; leading zeros survive
                        // because it stays a string.
                        string otp = new string(Enumerable.Repeat("0123456789", 6)
                            .Select(s => s[NextSecureIndex(s.Length)]).ToArray());

                        string toAddress = mfa.Email;
                        string subject = enrollmentData.IsSuccess ? "OTP for Reset Password" : "OTP for Enrollment";
                        string body = "Your OTP for Reset Password is: " + otp;
                        string fromAddress = string.Empty;

                        using (SmtpClient smtp = new SmtpClient())
                        {
                            try
                            {
                                switch (SessionHelper.DCType)
                                {
                                    case DomainControllerType.LocalDc:
                                        // The user's own address is looked up per directory kind
                                        // and becomes the recipient.
                                        fromAddress = GetUserProfile(null).Email;
                                        break;
                                    case DomainControllerType.Office365:
                                        fromAddress = SessionHelper.UserPrincipalName;
                                        break;
                                    default:
                                        throw new ArgumentOutOfRangeException();
                                }

                                // MailMessage takes the sender first, so the message goes from the
                                // configured SMTP account to the user's address.
                                MailMessage message = new MailMessage(toAddress, fromAddress, subject, body);
                                message.IsBodyHtml = true;
                                // This sets the process-wide callback, so it governs every later
                                // TLS connection made through ServicePointManager, not just this
                                // mail.
                                ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
                                smtp.EnableSsl = true;
                                smtp.UseDefaultCredentials = false;
                                smtp.Credentials = new NetworkCredential(mfa.Email, mfa.Password);
                                smtp.Host = mfa.Server;
                                smtp.Port = mfa.Port;
                                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                                smtp.Send(message);
                                // The code is stored only after Send returns; if sending throws,
                                // whatever code the session already held stays in place.
                                SessionHelper.RandomEmailNumber = otp;
                                _userBL.AddEmailLogs(toAddress, fromAddress, subject, null);
                            }
                            catch (Exception exception)
                            {
                                System.Reflection.MethodBase methodInfo = System.Reflection.MethodBase.GetCurrentMethod();
                                _eLogsBL.AddError(ExceptionType.Controller.ToString(), String.Format("{0}.{1}: {2}", methodInfo.ReflectedType.Name, methodInfo.Name, exception.Message));
                                _userBL.AddEmailLogs(toAddress, fromAddress, subject, exception.Message);
                            }
                        }
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return PartialView(viewModel);
        }

        /// <summary>
        /// Accepts a server certificate only when the platform reported no chain, name or
        /// availability errors.
        /// </summary>
        private bool RemoteServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Draws four bytes from the cryptographic generator, reads them as an unsigned integer and
        /// takes the remainder. For example, 4294967295 % 10 gives 5. maxValue must be positive, or
        /// the modulo throws.
        /// </summary>
        private static int NextSecureIndex(int maxValue)
        {
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }

            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)maxValue);
        }

        [HttpPost]
        public JsonResult EnrollUser(EnrollmentDto enrollmentDto)
        {
            try
            {
                // Licence quota is only checked when creating a new enrolment; updates by enrolled
                // users skip it.
                if (!enrollmentDto.IsEnrolled)
                {
                    var licensingObj = (Licensing)Activator.CreateInstance(ElvoTra.LicensingClass.FromClsid(new Guid("BE263F30-179D-4FED-8F3E-E541CC803802")));
                    licensingObj.CheckLicenseKey((string)_licenseBusinessLayer.GetServerGuid());

                    LicenseActivation licence = (LicenseActivation)_licenseBusinessLayer.GetLicensingDemoDetails();
                    // Only the first space-separated token of each limit is compared. With "50
                    // Users" available and "50 Users" consumed, 50 > 50 is false, so the quota is
                    // exceeded. A non-numeric token throws and ends in the server-error reply
                    // below.
                    string[] total = licence.AvailableLimit.Split(' ');
                    string[] consumed = licence.ConsumedLimit.Split(' ');
                    bool withinLimit = Convert.ToInt32(total[0]) > Convert.ToInt32(consumed[0]);

                    if (!withinLimit)
                    {
                        AddUserLogs(UserAuditAction.QuotaExceeded, "QUOTA_EXCEEDED", false, enrollmentDto);
                        return Json(new StatusModel { IsSuccess = false, ErrorReason = LanguageManager.GetCaption("QUOTA_EXCEEDED") });
                    }
                }

                MfaTypes mfaType = enrollmentDto.EnabledMFAType;

                switch (mfaType)
                {
                    case MfaTypes.EmailVerify:
                        string sentOtp = SessionHelper.RandomEmailNumber;
                        // A mailed code is good for one try.
                        SessionHelper.RandomEmailNumber = null;
                        if (string.IsNullOrEmpty(sentOtp) || sentOtp != enrollmentDto.EmailOTP)
                        {
                            return Json(new StatusModel
                            {
                                IsSuccess = false,
                                ErrorReason = LanguageManager.GetCaption("INVALID_EMAIL_OTP")
                            });
                        }

                        User emailUser = UpdateUserDetails(enrollmentDto);
                        return Json(new StatusModel
                        {
                            IsSuccess = emailUser.IsSuccess,
                            IsUpdated = enrollmentDto.UpdateMFA,
                            ErrorReason = LanguageManager.GetCaption(emailUser.ErrorCode)
                        });
                    case MfaTypes.GoogleAuth:
                    case MfaTypes.MicrosoftAuth:
                        Google.Authenticator.TwoFactorAuthenticator tfa = new TwoFactorAuthenticator();
                        // The key the enrolment page gave, or else the one the user enrolled with.
                        string authenticatorKey = SessionHelper.AuthenticatorKey ?? _enrollmentBL.GetAuthenticatorKey(SessionHelper.UserId);
                        bool isValid = tfa.ValidateTwoFactorPIN(authenticatorKey, enrollmentDto.QRCode);
                        if (isValid != true)
                        {
                            return Json(new StatusModel
                            {
                                IsSuccess = false,
                                ErrorReason = LanguageManager.GetCaption("INVALID_OTP")
                            });
                        }

                        User authenticatorUser = UpdateUserDetails(enrollmentDto);
                        // The key is saved only after the enrolment row exists. For a new
                        // enrolment, UpdateUserDetails has by then put the new id in
                        // SessionHelper.UserId. A failed save of the key turns the whole result
                        // into a failure.
                        if (authenticatorUser.IsSuccess)
                            authenticatorUser.IsSuccess = _enrollmentBL.SetAuthenticatorKey(SessionHelper.UserId, authenticatorKey);
                        return Json(new StatusModel
                        {
                            IsSuccess = authenticatorUser.IsSuccess,
                            IsUpdated = enrollmentDto.UpdateMFA,
                            ErrorReason = LanguageManager.GetCaption(authenticatorUser.ErrorCode)
                        });
                    case MfaTypes.SystemDefinedQuestion:
                        // A request that only changes questions leaves the enrolment record
                        // untouched and reuses the id already in session.
                        if (!enrollmentDto.UpdateSecurityQuestion)
                        {
                            User questionUser = UpdateUserDetails(enrollmentDto);
                            if (!questionUser.IsSuccess)
                            {
                                return Json(new StatusModel
                                {
                                    IsSuccess = false,
                                    ErrorReason = LanguageManager.GetCaption(questionUser.ErrorCode)
                                });
                            }
                        }

                        // Must follow UpdateUserDetails, which may have just assigned a new user
                        // id to the session.
                        enrollmentDto.UserId = SessionHelper.UserId;
                        StatusModel securityQuestions = _securityQueBL.AddUserSecurityQuestions(enrollmentDto);
                        return Json(new StatusModel
                        {
                            IsSuccess = securityQuestions.IsSuccess,
                            IsUpdated = enrollmentDto.UpdateSecurityQuestion ? enrollmentDto.UpdateSecurityQuestion : enrollmentDto.UpdateMFA,
                            ErrorReason = LanguageManager.GetCaption(securityQuestions.ErrorCode)
                        });
                    case MfaTypes.AdQuestion:
                        User adUser = UpdateUserDetails(enrollmentDto);
                        return Json(new StatusModel
                        {
                            IsSuccess = adUser.IsSuccess,
                            IsUpdated = enrollmentDto.UpdateMFA,
                            ErrorReason = LanguageManager.GetCaption(adUser.ErrorCode)
                        });
                    case MfaTypes.None:
                        // Leaving the switch here reaches the same logged server-error reply as an
                        // exception does.
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception exception)
            {
                var methodInfo = System.Reflection.MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller.ToString(), String.Format("{0}.{1}: {2}", methodInfo.ReflectedType.Name, methodInfo.Name, exception.Message));
            }

            // Reached only after an exception or MfaTypes.None; every successful or
            // validation-failed path has already returned.
            AddUserLogs(UserAuditAction.Enrollment, "SERVER_ERROR", false, enrollmentDto);
            return Json(new StatusModel { IsSuccess = false, ErrorReason = LanguageManager.GetCaption("SERVER_ERROR") });
        }

        /// <summary>
        /// Adds an enrolment, or updates the existing one when UpdateMFA is set. The record is
        /// built from session data plus the chosen method, and the new id is copied into the
        /// session after a successful add.
        /// </summary>
        private User UpdateUserDetails(EnrollmentDto enrollmentDto)
        {
            User userDetail = new User
            {
                IpAddress = _generalHelper.GetIpAddress(),
                MFAType = enrollmentDto.EnabledMFAType,
                UserPrincipalName = SessionHelper.UserPrincipalName,
                DCid = SessionHelper.DCId,
                PasswordExpiresOn = SessionHelper.PasswordExpiresOn,
                Email = SessionHelper.UserEmail,
                MfaEnabledForUser = enrollmentDto.MfaEnabledForUser,
                Id = enrollmentDto.UpdateMFA ? SessionHelper.UserId : 0
            };

            User enrolledUser;
            if (enrollmentDto.UpdateMFA)
            {
                enrolledUser = _enrollmentBL.UpdateEnrollment(userDetail);
            }
            else
            {
                enrolledUser = _enrollmentBL.AddEnrollment(userDetail);
            }

            // After an update the session id is already correct; only a fresh add needs to publish
            // the new id for later calls such as SetAuthenticatorKey.
            if (enrolledUser.IsSuccess && !enrollmentDto.UpdateMFA)
            {
                SessionHelper.UserId = enrolledUser.Id;
            }

            return enrolledUser;
        }

        [HttpPost]
        public JsonResult SendEmailOTP()
        {
            MFASMTP mfa = _userBL.GetSMTPSettings();

            string otp = new string(Enumerable.Repeat("0123456789", 6)
                .Select(s => s[NextSecureIndex(s.Length)]).ToArray());

            string toAddress = mfa.Email;
            // The subject is the same for first enrolment and for later use.
            string subject = "OTP for Reset Password";
            string body = string.Format("Your OTP for Reset Password is: {0}", otp);
            string fromAddress = string.Empty;

            using (SmtpClient smtp = new SmtpClient())
            {
                try
                {
                    switch (SessionHelper.DCType)
                    {
                        case DomainControllerType.LocalDc:
                            fromAddress = GetUserProfile(null).Email;
                            break;
                        case DomainControllerType.Office365:
                            fromAddress = SessionHelper.UserPrincipalName;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    MailMessage message = new MailMessage(toAddress, fromAddress, subject, body);
                    message.IsBodyHtml = true;
                    ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
                    smtp.EnableSsl = true;
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new NetworkCredential(mfa.Email, mfa.Password);
                    smtp.Host = mfa.Server;
                    smtp.Port = mfa.Port;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    smtp.Send(message);
                    // As in Index, the session code changes only once the mail has been sent.
                    SessionHelper.RandomEmailNumber = otp;
                    _userBL.AddEmailLogs(toAddress, fromAddress, subject, null);
                }
                catch (Exception exception)
                {
                    _userBL.AddEmailLogs(toAddress, fromAddress, subject, exception.Message);
                    System.Reflection.MethodBase methodInfo = System.Reflection.MethodBase.GetCurrentMethod();
                    _eLogsBL.AddError(ExceptionType.Controller.ToString(), String.Format("{0}.{1}: {2}", methodInfo.ReflectedType.Name, methodInfo.Name, exception.Message));
                    // Any failure, including an unknown directory kind, is reported to the user as
                    // an SMTP settings problem.
                    return Json(new StatusModel { IsSuccess = false, ErrorReason = LanguageManager.GetCaption("SMTP_SETTINGS") });
                }
            }

            return Json(new StatusModel { IsSuccess = true, ErrorReason = LanguageManager.GetCaption("EMAIL_OTP_SENT") });
        }
    }
}
