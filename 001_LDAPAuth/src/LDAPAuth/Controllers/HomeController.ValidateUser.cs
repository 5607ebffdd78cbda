/*
 * Checks whether a person asking for a password reset or account unlock is enrolled and still
 * allowed to verify, and returns a JSON verdict to the client. After enough failed attempts
 * recorded in session, it first demands a reCAPTCHA check. It then loads the chosen domain
 * configuration and finds the person either in a local directory over LDAP or through the
 * Office365 helper. Both paths check the enrollment's access-code end date and count access logs
 * against the reset or unlock limit in the email server settings. On success the enrollment and
 * profile are stored in SessionHelper for later steps, and every outcome is written to the user
 * audit log.
 */
using System;
using System.DirectoryServices;
using System.Net;
using System.Text;
using System.Web.Mvc;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using LDAPAuth.Models;
using LDAPAuth.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyriNor.Controllers;
using System.Runtime.CompilerServices;

namespace LDAPAuth.Controllers
{
    [Helper.Client]
    public partial class HomeController : ClientControllerBase
    {
        /// <summary>
        /// Posted anonymously with the user's chosen domain controller and name; isPwdReset selects
        /// the reset limits instead of the unlock ones. NoInlining keeps GetCurrentMethod in the
        /// catch blocks reporting this method's name in the error log. Every exit returns Validated
        /// plus an mmmsg caption, and only the two success branches return Validated true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [AllowAnonymous, HttpPost]
        public JsonResult ValidateUser(User user, bool isPwdReset = false)
        {
            // The outer try catches anything the inner LocalDc catch does not, including the
            // Office365 lookup failure and the unknown-type exception below, and sends control to
            // the final not-validated reply.
            try
            {
                // A null model is answered at once, before any logging, because the audit calls
                // below read the user's fields.
                if (null == user)
                    return Json(new { Validated = false, mmmsg = 004 }, JsonRequestBehavior.AllowGet);

                // The captcha counts as passed until the session's failed count reaches the
                // configured threshold; for example, with FailedAttempts 3, every call from the
                // fourth on must carry a reCAPTCHA token.
                var isCaptchaValidated = true;
                if (SessionHelper.ValidationAttempts >= SessionHelper._appConfig.FailedAttempts)
                {
                    isCaptchaValidated = false;
                    // When the threshold is reached and the form has no token, isCaptchaValidated
                    // stays false and the request is refused as captcha not validated.
                    var rcv = Request.Form["g-recaptcha-Response"];
                    if (rcv != null)
                    {
                        string response = rcv;
                        var captha = "";
                        string secret = "YOUR_RECAPTCHA_SECRET_KEY";

                        // The token and secret go to the public reCAPTCHA siteverify endpoint as
                        // query parameters, and the success flag in the JSON reply decides the
                        // check.
                        var url = string.Format("https://www.google.com/recaptcha/api/siteverify?secret={0}&response={1}&remoteip={2}", secret, response, captha);
                        var wc = new WebClient();
                        // A network failure makes DownloadString throw, which the outer catch
                        // turns into the not-validated reply.
                        var result = wc.DownloadString(url);
                        var json = JObject.Parse(result);
                        isCaptchaValidated = (bool)json["success"];
                    }
                }

                if (isCaptchaValidated)
                {
                    var rc = _dcBL.GetAdminConfig();

                    // DomainControllerId comes from the posted form; GetDomain resolves it to the
                    // connection settings that both lookup paths use.
                    var dcConfig = _dcBL.GetDomain(user.DomainControllerId);

                    // TempDCId is set before the branch runs, so it stays in session however the
                    // lookup below ends.
                    ValidateTheDomainConnection(dcConfig);
                    SessionHelper.TempDCId = dcConfig.Id;

                    // Only the two known directory kinds are handled; any other value throws and
                    // ends in the generic not-validated reply.
                    switch (dcConfig.DomainControllerType)
                    {
                        case DomainControllerType.LocalDc:
                            // This inner try turns any LDAP, lookup or parsing failure on the
                            // local path into a logged not-validated reply, so the outer catch is
                            // not reached from here.
                            try
                            {
                                // SetSecureFlags is called with the OAuth connection domain before
                                // the DirectoryEntry is built, and OAuthType supplies the bind's
                                // authentication flags.
                                SetSecureFlags(dcConfig.OAuthConnectionDomain);
                                // The bind path is the LDAP prefix followed by the configured
                                // domain, and it binds with the service account rather than the
                                // person's own credentials.
                                var domainpath = $"{_ldapPrefix}{dcConfig.Domain}";
                                var de = new DirectoryEntry(domainpath, dcConfig.ServiceAccountUsername, dcConfig.ServiceAccountPassword, OAuthType);

                                DirectorySearcher search = new DirectorySearcher(de);

                                if (user.EnrolleeSAMAccountName.ToLower().Contains($@"@"))
                                {
                                    search.Filter = $"(userPrincipalName={EscapeLdapFilterValue(user.EnrolleeSAMAccountName)})";
                                }
                                else
                                {
                                    search.Filter = $"(SAMAccountName={EscapeLdapFilterValue(user.EnrolleeSAMAccountName)})";
                                }

                                // FindOne returns the first match or null; a null result makes the
                                // next line throw, which the inner catch reports as not validated.
                                SearchResult result = search.FindOne();

                                DirectoryEntry userADEntry = result.GetDirectoryEntry();

                                // When GetUserProfile yields null, control falls through to the
                                // break and the shared not-validated reply after the switch.
                                User userProfile = GetUserProfile(userADEntry);
                                if (userProfile != null)
                                {
                                    // Enrollment is looked up by the directory's user principal
                                    // name, not by the posted name, and is scoped to this domain
                                    // id.
                                    var enrollment = _enrollmentBL.GetEnrollmentDetailsByUserName(userProfile.UserPrincipalName, dcConfig.Id);
                                    if (enrollment != null)
                                    {
                                        // These defaults clear the code requirement and message,
                                        // so a domain without an email server still produces a
                                        // usable profile.
                                        var endDate = enrollment.AccessCodeEndDate;
                                        userProfile.AuthenticationCodeIsRequired = false;
                                        userProfile.UMessage = string.Empty;
                                        // An enrollment whose access-code end date has passed,
                                        // compared with local time, counts as a failed attempt
                                        // toward the captcha threshold.
                                        if (DateTime.Now > endDate)
                                        {
                                            AddUserLogs(UserAuditAction.ValidateUser, "Verification Required Expired or Exhausted", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
                                            SessionHelper.ValidationAttempts++;
                                            SessionHelper.Dispose(true);
                                            return Json(new
                                            {
                                                Validated = false, mmmsg = LanguageManager.GetCaption("Verification Required Expired or Exhausted")
                                            }, JsonRequestBehavior.AllowGet);
                                        }
                                        else
                                        {
                                            #region User has not exhausted number of times of verification

                                            // Verification limits apply only when the domain has
                                            // an email server configured; without one the user is
                                            // validated with no code required.
                                            if (dcConfig.EmailServer != null)
                                            {
                                                var smtpconf = dcConfig.EmailServer;
                                                if (smtpconf != null)
                                                {
                                                    // The action code is 2 when isPwdReset is set and 3
                                                    // otherwise; it both filters the fetched logs and is
                                                    // matched against each entry's ActionType.
                                                    int actionType = isPwdReset ? 2 : 3;
                                                    var userAccess =
                                                        _userLogsBL.GetUserAccessLogs(enrollment.EnrollmentID,
                                                            actionType);
                                                    // userCount counts log entries in the order returned
                                                    // and stops at the first entry of this action that
                                                    // is not dated today; that entry is counted too.
                                                    // Entries of another action are counted and skipped.
                                                    // For example, three same-action entries all from
                                                    // today give 3.
                                                    var userCount = 0;
                                                    if (userAccess != null && userAccess.Count > 0)
                                                    {
                                                        foreach (UserAccess ua in userAccess)
                                                        {
                                                            userCount++;
                                                            var timecheck = ua.AccessTime;
                                                            if (ua.ActionType == actionType)
                                                            {
                                                                if (null != timecheck)
                                                                    if (timecheck.Value.Date == DateTime.Now.Date)
                                                                        continue;
                                                                break;
                                                            }

                                                            continue;
                                                        }
                                                    }

                                                    if (isPwdReset)
                                                    {
                                                        // The limit is stored as text and parsed at each
                                                        // use; a non-numeric value throws and the request
                                                        // ends as not validated.
                                                        var maxVerification = smtpconf.PwdResetCount;
                                                        // Exhaustion blocks the user only when IsPwdReset is
                                                        // on; with it off, the remaining figure can go
                                                        // negative and no code is required. For example, a
                                                        // limit of 5 and userCount 3 give a message showing
                                                        // 2 and AuthenticationCodeIsRequired true, while
                                                        // userCount 5 with IsPwdReset on is refused.
                                                        if (smtpconf.IsPwdReset && userCount >= int.Parse(maxVerification))
                                                        {
                                                            AddUserLogs(UserAuditAction.ValidateUser, "Reset Code verification Exhausted", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
                                                            return Json(new
                                                            {
                                                                Validated = false, mmmsg = LanguageManager.GetCaption("Reset Code verification Exhausted")
                                                            }, JsonRequestBehavior.AllowGet);
                                                        }

                                                        // The configured audit message is localised, and its
                                                        // first placeholder receives the remaining count.
                                                        userProfile.UMessage = string.Format(LanguageManager.GetCaption(smtpconf.PwdResetAuditMessage), (int.Parse(maxVerification) - userCount));
                                                        userProfile.AuthenticationCodeIsRequired = userCount < int.Parse(maxVerification);
                                                    }
                                                    else
                                                    {
                                                        // The unlock branch mirrors the reset one using
                                                        // UnlockCount, IsUnlock and UnlockAuditMessage; for
                                                        // example, a limit of 3 and userCount 1 leave 2
                                                        // remaining and require a code.
                                                        var maxVerification = smtpconf.UnlockCount;
                                                        if (smtpconf.IsUnlock && userCount >= int.Parse(maxVerification))
                                                        {
                                                            AddUserLogs(UserAuditAction.ValidateUser, "Unlock Account verification Exhausted", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
                                                            return Json(new
                                                            {
                                                                Validated = false, mmmsg = LanguageManager.GetCaption("Unlock Account verification Exhausted")
                                                            }, JsonRequestBehavior.AllowGet);
                                                        }
                                                        userProfile.UMessage = string.Format(LanguageManager.GetCaption(smtpconf.UnlockAuditMessage), (int.Parse(maxVerification) - userCount));
                                                        userProfile.AuthenticationCodeIsRequired = userCount < int.Parse(maxVerification);
                                                    }

                                                }
                                            }

                                            #endregion User has not exhausted number of times of verification

                                            // Success clears the failed-attempt counter and stores
                                            // the enrollment, the profile and its Guid in session
                                            // for later steps; DCid ties the profile to the domain
                                            // used.
                                            SessionHelper.ValidationAttempts = 0;
                                            SessionHelper.EnrollmentData = enrollment;
                                            SessionHelper.UserProfile = userProfile;
                                            SessionHelper.Guid = userProfile.Guid;
                                            userProfile.DCid = dcConfig.Id;
                                            AddUserLogs(UserAuditAction.ValidateUser, "User validated", true, user, user.EnrolleeSAMAccountName, UserRole.Client);

                                            return Json(new
                                            {
                                                Validated = true, mmmsg = LanguageManager.GetCaption("User validated")

                                            }, JsonRequestBehavior.AllowGet);
                                        }
                                    }
                                    else
                                    {
                                        // An account that exists in the directory but was never
                                        // enrolled is refused.
                                        AddUserLogs(UserAuditAction.ValidateUser, "Enrolment data does not exists", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
                                        return Json(new
                                        {
                                            Validated = false, mmmsg = LanguageManager.GetCaption("Enrolment data does not exists")
                                        }, JsonRequestBehavior.AllowGet);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exception detail goes only to the error log; the client receives
                                // the generic caption.
                                var thisMethod = System.Reflection.MethodInfo.GetCurrentMethod();
                                _eLogsBL.AddError(ExceptionType.Controller,
                                    $"Controller - {thisMethod.DeclaringType?.Name}{Environment.NewLine}Method - {thisMethod.Name}{Environment.NewLine}Message - {ex.Message}");
                                AddUserLogs(UserAuditAction.ValidateUser, "User not validated", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
                                return Json(new { Validated = false, mmmsg = LanguageManager.GetCaption("User not validated") }, JsonRequestBehavior.AllowGet);
                            }

                            // Reached only when GetUserProfile returned null, since every other
                            // local outcome has already returned.
                            break;

                        case DomainControllerType.Office365:
                            // The Office365 path looks up enrollment by the posted name itself,
                            // before contacting the service.
                            var enrolleeData = _enrollmentBL.GetEnrollmentDetailsByUserName(user.EnrolleeSAMAccountName, dcConfig.Id);

                            if (enrolleeData != null)
                            {
                                // The helper is built from the service account. GetUser reports
                                // through ref parameters, filling outMessage with JSON on success
                                // and errorMessage on failure.
                                var office365 = new Office365(dcConfig.ServiceAccountUsername, dcConfig.ServiceAccountPassword);
                                var outMessage = "";
                                var errorMessage = string.Empty;
                                var success = office365.GetUser(dcConfig.DomainOrIpAddress, user.EnrolleeSAMAccountName, ref outMessage, ref errorMessage);
                                office365 = null;

                                // A failed lookup is raised as ItemNotFoundException carrying
                                // errorMessage; only the outer catch handles it, so it ends as not
                                // validated.
                                if (!success)
                                    throw new System.Management.Automation.ItemNotFoundException(errorMessage);

                                // The JSON is read as Office365Model and used as the User profile
                                // from here on.
                                var office365Model = JsonConvert.DeserializeObject<Office365Model>(outMessage);
                                User userProfile = office365Model;
                                // The returned principal name must equal the posted name exactly,
                                // using ordinal, case-sensitive comparison; otherwise the user is
                                // refused.
                                if (office365Model.UserPrincipalName == user.EnrolleeSAMAccountName)
                                {
                                    var endDate = enrolleeData.AccessCodeEndDate;
                                    userProfile.AuthenticationCodeIsRequired = false;
                                    userProfile.UMessage = string.Empty;
                                    // Expiry and the limit checks below follow the same rules as
                                    // the local directory path.
                                    if (DateTime.Now > endDate)
                                    {
                                        AddUserLogs(UserAuditAction.ValidateUser, "Verification Required Expired or Exhausted", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
                                        SessionHelper.ValidationAttempts++;
                                        SessionHelper.Dispose(true);
                                        return Json(new { Validated = false, mmmsg = LanguageManager.GetCaption("Verification Required Expired or Exhausted") }, JsonRequestBehavior.AllowGet);
                                    }
                                    else
                                    {
                                        #region User has not exhausted number of times of verification

                                        if (dcConfig.EmailServer != null)
                                        {
                                            var smtpconf = dcConfig.EmailServer;
                                            if (smtpconf != null)
                                            {

                                                // Uses the same action code and counting rule as the
                                                // local branch: 2 for reset and 3 for unlock, with
                                                // entries counted up to the first same-action entry
                                                // not dated today.
                                                int actionType = isPwdReset ? 2 : 3;
                                                var userAccess = _userLogsBL.GetUserAccessLogs(enrolleeData.EnrollmentID, actionType);
                                                var userCount = 0;
                                                if (userAccess != null && userAccess.Count > 0)
                                                {
                                                    foreach (UserAccess ua in userAccess)
                                                    {
                                                        userCount++;
                                                        var timecheck = ua.AccessTime;
                                                        if (ua.ActionType == actionType)
                                                        {
                                                            if (null != timecheck)
                                                                if (timecheck.Value.Date == DateTime.Now.Date)
                                                                    continue;
                                                            break;
                                                        }
                                                        continue;
                                                    }
                                                }

                                                // Applies the same limits as the local branch;
                                                // exhaustion is enforced only when the matching
                                                // enable flag is on.
                                                if (isPwdReset)
                                                {
                                                    var maxVerification = smtpconf.PwdResetCount;
                                                    if (smtpconf.IsPwdReset && userCount >= int.Parse(maxVerification))
                                                    {
                                                        AddUserLogs(UserAuditAction.ValidateUser, "Reset Code verification Exhausted", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
                                                        return Json(new { Validated = false, mmmsg = LanguageManager.GetCaption("Reset Code verification Exhausted") }, JsonRequestBehavior.AllowGet);
                                                    }
                                                    userProfile.UMessage = string.Format(LanguageManager.GetCaption(smtpconf.PwdResetAuditMessage), (int.Parse(maxVerification) - userCount));
                                                    userProfile.AuthenticationCodeIsRequired = userCount < int.Parse(maxVerification);
                                                }
                                                else
                                                {
                                                    var maxVerification = smtpconf.UnlockCount;
                                                    if (smtpconf.IsUnlock && userCount >= int.Parse(maxVerification))
                                                    {
                                                        AddUserLogs(UserAuditAction.ValidateUser, "Unlock Account verification Exhausted", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
                                                        return Json(new { Validated = false, mmmsg = LanguageManager.GetCaption("Unlock Account verification Exhausted") }, JsonRequestBehavior.AllowGet);
                                                    }
                                                    userProfile.UMessage = string.Format(LanguageManager.GetCaption(smtpconf.UnlockAuditMessage), (int.Parse(maxVerification) - userCount));
                                                    userProfile.AuthenticationCodeIsRequired = userCount < int.Parse(maxVerification);
                                                }
                                            }
                                        }

                                        #endregion User has not exhausted number of times of verification

                                        // Success resets the failed-attempt counter and stores the
                                        // enrollment and profile in session before logging.
                                        SessionHelper.ValidationAttempts = 0;
                                        SessionHelper.EnrollmentData = enrolleeData;
                                        SessionHelper.UserProfile = userProfile;
                                        AddUserLogs(UserAuditAction.ValidateUser, "User validated", true, user, user.EnrolleeSAMAccountName, UserRole.Client);

                                        return Json(new { Validated = true, mmmsg = LanguageManager.GetCaption("User validated") }, JsonRequestBehavior.AllowGet);
                                    }
                                }
                                else
                                {
                                    // A lookup that returns a different principal name is logged
                                    // and refused.
                                    AddUserLogs(UserAuditAction.ValidateUser, "User not validated", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
                                    return Json(new { Validated = false, mmmsg = LanguageManager.GetCaption("User not validated") }, JsonRequestBehavior.AllowGet);
                                }
                            }
                            else
                            {
                                // There is no enrollment for this name in this domain, so the
                                // request is refused.
                                AddUserLogs(UserAuditAction.ValidateUser, "Enrolment data does not exists", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
                                return Json(new { Validated = false, mmmsg = LanguageManager.GetCaption("Enrolment data does not exists") }, JsonRequestBehavior.AllowGet);
                            }
                            break;

                        default:
                            // Any other DomainControllerType lands in the outer catch.
                            throw new ArgumentOutOfRangeException();
                    }
                }
                else
                {
                    // A failed or missing captcha is refused without touching the directory.
                    AddUserLogs(UserAuditAction.ValidateUser, "Captcha not validated", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
                    return Json(new { Validated = false, mmmsg = LanguageManager.GetCaption("Captcha not validated") }, JsonRequestBehavior.AllowGet);
                }

                // Shared exit for a local lookup that produced no profile.
                AddUserLogs(UserAuditAction.ValidateUser, "User not validated", false, user, user.EnrolleeSAMAccountName, UserRole.Client); return Json(new { Validated = false, mmmsg = LanguageManager.GetCaption("User not validated") }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Logs the error with the controller and method name, then falls through to the
                // final reply.
                var thisMethod = System.Reflection.MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller,
                    $"Controller - {thisMethod.DeclaringType?.Name}{Environment.NewLine}Method - {thisMethod.Name}{Environment.NewLine}Message - {ex.Message}");
                AddUserLogs(UserAuditAction.ValidateUser, "User not validated", false, user, user.EnrolleeSAMAccountName, UserRole.Client);
            }

            // Single fallback reply for every exception caught by the outer handler.
            return Json(new { Validated = false, mmmsg = LanguageManager.GetCaption("User not validated") }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Escapes the characters that have meaning in an LDAP search filter as a backslash
        /// followed by two hex digits, following the LDAP filter string syntax. Other characters,
        /// including '@', pass through unchanged. For example, 'a*(b)' becomes 'a\2a\28b\29', and
        /// null or empty input is returned as is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var escaped = new StringBuilder();
            foreach (var ch in value)
            {
                switch (ch)
                {
                    // Backslash is escaped too, so input that already contains escape sequences is
                    // matched literally rather than reinterpreted.
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    // NUL is written as \00 so it never appears raw in the filter string.
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }
    }
}
