/*
 * Handles the client sign-in POST. After a duplicate-session check, an optional captcha check and
 * a check on the chosen domain controller, it branches on the controller type. For a local
 * directory, credentials are checked with PrincipalContext and the user's entry is found through
 * the bind account; enrollment, OU permission and login restriction then decide. For Office365,
 * the Office365 class validates against the access group. Success fills session values and
 * redirects to Home/Index. Failures return JSON whose "type" and "invalid" fields name the reason,
 * and enrolled users' failures feed the lockout logic. Every audit write comes after user.Password
 * has been passed through GetSha256FromString.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Hosting;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using SyriNor.Controllers;


namespace LDAPAuth.Controllers
{
    [Client]
    public partial class HomeController : ClientControllerBase
    {
        /// <summary>
        /// NoStore with a zero duration keeps responses out of every cache. NoInlining makes
        /// MethodBase.GetCurrentMethod in the catch blocks report this action rather than a caller
        /// it could be inlined into.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ActionResult Login(User user)
        {
            // Declared outside the try so the outer catch can dispose it whichever branch created
            // it.
            DirectoryEntry entry = null;
            // Read before the try, so a failure here escapes the action instead of reaching the
            // logging catch.
            var adminConfiguration = _dcBL.GetAdminConfig();

            try
            {
                // A post whose UserName equals the user already held in SessionHelper.LoggedIn is
                // refused and audited as a failed login.
                if (!string.IsNullOrEmpty(SessionHelper.LoggedIn))
                {
                    var username = Request.Form["UserName"];
                    if (username == SessionHelper.LoggedIn)
                    {
                        //Add Audit
                        user.Password = GetSha256FromString(user.Password);
                        AddUserLogs(UserAuditAction.UserLogin, "userName_password_null", false, user, user.Username, UserRole.Client);
                        return Json(new
                        {
                            type = "error",
                            invalid = "userName_password_null"
                        }, JsonRequestBehavior.AllowGet);
                    }
                }

                // The Security configuration is read through reflection by property name and cast
                // to SecurityConfiguration.
                var securityCaptcha = (SecurityConfiguration) adminConfiguration.GetType().GetProperty("Security").GetValue(adminConfiguration, null);

                // The captcha check runs only when the Captcha entry at index 1 is enabled and
                // IsCaptchaEnabled is exactly 1.
                if (securityCaptcha.SecurityCaptcha.Captcha[1].IsEnabled && adminConfiguration.IsCaptchaEnabled == 1)
                {
                    // The secret comes from the captcha entry whose Type is "ClientLogin".
                    var model = securityCaptcha.SecurityCaptcha.Captcha.FirstOrDefault(f => f.Type == "ClientLogin");
                    var secretKey = model.SecretKey;
                    var captchaResponse = Request.Form["g-recaptcha-response"];
                    var webClient = new WebClient();
                    // The posted g-recaptcha-response token and the secret go to Google's
                    // reCAPTCHA verification endpoint, which answers in JSON.
                    var result = webClient.DownloadString("https://www.google.com/recaptcha/api/siteverify?secret=" + secretKey + "&response=" + captchaResponse);
                    var obj = (JObject) JsonConvert.DeserializeObject(result);
                    // Only the "success" field of the reply is read and turned into a boolean.
                    var status = Convert.ToBoolean(obj["success"].ToString());
                    // A failed captcha is answered with the same "userName_password_null" code as
                    // bad credentials.
                    if (status == false)
                    {
                        //Add Audit
                        user.Password = GetSha256FromString(user.Password);
                        AddUserLogs(UserAuditAction.UserLogin, "userName_password_null", false, user, user.Username, UserRole.Client);
                        return Json(new
                        {
                            type = "error",
                            invalid = "userName_password_null"
                        }, JsonRequestBehavior.AllowGet);
                    }
                }

                // A zero or negative DomainControllerId is refused before any directory or
                // enrollment lookup.
                if (user.DomainControllerId <= 0)
                {
                    //Add Audit
                    user.Password = GetSha256FromString(user.Password);
                    AddUserLogs(UserAuditAction.UserLogin, "userName_null", false, user, user.Username, UserRole.Client);
                    return Json(new
                    {
                        type = "error",
                        invalid = "userName_null"
                    }, JsonRequestBehavior.AllowGet);
                }

                var domainController = _dcBL.GetDomain(user.DomainControllerId);
                var dcType = domainController.DomainControllerType;
                // Every case returns. The default case throws, the outer catch logs it, and the
                // caller gets the generic "userName_null" answer.
                switch (dcType)
                {
                    case DomainControllerType.LocalDc:
                    {
                        SetSecureFlags(domainController.DomainName);

                        // Opened with the stored domain account. It serves only as the search
                        // root; the user's own password is checked separately below.
                        entry = new DirectoryEntry("LDAP://" + domainController.DomainFqdn, domainController.DomainUserName, domainController.DomainPassword, OAuthType);
                        bool result;
                        using (var principalContext = new PrincipalContext(ContextType.Domain, domainController.DomainName))
                        {
                            // True only when this username and password authenticate against the
                            // named domain.
                            result = principalContext.ValidateCredentials(user.Username, user.Password);
                        }

                        if (result)
                        {
                            var search = new DirectorySearcher(entry);
                            if (user.Username.Contains("@"))
                                search.Filter = String.Format("({0}={1})", PrincipalLoginName, EscapeLdapFilterValue(user.Username));
                            else
                                search.Filter = String.Concat("(&(objectclass=", ObjectClassUser, ")(", SAMAccountName, "=", EscapeLdapFilterValue(user.Username), "))");

                            // SessionHelper.Dispose(false) runs before any session value for this
                            // login is written, so whatever it resets cannot undo them.
                            SessionHelper.Dispose(false);
                            SetDomainControllerIdInSession(user.DomainControllerId);
                            // FindOne returns the first matching entry; its directory entry feeds
                            // GetUserProfile for the GUID, names and distinguished name.
                            var searchResult = search.FindOne();
                            var res = searchResult.GetDirectoryEntry();
                            var userProfile = GetUserProfile(res);
                            SessionHelper.Guid = userProfile.Guid;
                            SessionHelper.UserPrincipalName = userProfile.UserPrincipalName;
                            // Enrollment is looked up by the UpnLogin taken from the directory
                            // profile, not by the typed name. Null means no enrollment record
                            // exists.
                            var enrollment = _enrollmentBL.GetEnrollmentDetailsByUserName(userProfile.UpnLogin, user.DomainControllerId);
                            if (enrollment == null)
                            {
                                // Cuts the first RDN off the distinguished name, leaving the
                                // parent container: "CN=Jane,OU=East,OU=Sales,DC=corp,DC=local"
                                // becomes "OU=East,OU=Sales,DC=corp,DC=local".
                                var searchString = userProfile.DistinguishedName.Substring(userProfile.DistinguishedName.IndexOf(",", StringComparison.Ordinal) + 1);
                                var validLoginOuMatchFlag = false;
                                var enrollmentPermissionList = _dcBL.GetDomainControllerEnrollmentPermissions(domainController.DomainControllerId);
                                // Only users with no enrollment record face the OU check, and only
                                // when the controller has permission entries; an empty list lets
                                // everyone through.
                                if (enrollmentPermissionList.Any())
                                {
                                    foreach (var permissionEntry in enrollmentPermissionList)
                                    {
                                        // An exact match with the parent container always passes.
                                        // A recursive entry also passes any container whose text
                                        // contains it, so "OU=Sales,DC=corp,DC=local" admits
                                        // "OU=East,OU=Sales,DC=corp,DC=local". A non-recursive
                                        // entry needs the exact match.
                                        if (permissionEntry.DistinguishedName == searchString.Trim())
                                        {
                                            validLoginOuMatchFlag = true;
                                            break;
                                        }
                                        if (!permissionEntry.Recursive) continue;
                                        if (!searchString.Trim().Contains(permissionEntry.DistinguishedName)) continue;
                                        validLoginOuMatchFlag = true;
                                        break;
                                    }

                                    if (!validLoginOuMatchFlag)
                                    {
                                        //Add Audit
                                        user.Password = GetSha256FromString(user.Password);
                                        AddUserLogs(UserAuditAction.UserLogin, "ou_not_matching", false, user, user.Username, UserRole.Client);

                                        return Json(new
                                        {
                                            type = "error",
                                            invalid = "ou_not_matching"
                                        }, JsonRequestBehavior.AllowGet);
                                    }
                                }
                            }
                            // Checked on the directory login name after the OU check, for enrolled
                            // and unenrolled users alike.
                            if (_loginBL.IsUserLoginRestricted(userProfile.UsrLogin))
                            {
                                //Add Audit
                                user.Password = GetSha256FromString(user.Password);
                                AddUserLogs(UserAuditAction.UserLogin, "accountDisabled", false, user, user.Username, UserRole.Client);
                                return Json(new
                                {
                                    type = "error",
                                    invalid = "accountDisabled"
                                }, JsonRequestBehavior.AllowGet);
                            }
                            //Check whether user is enrolled or not
                            var isEnrolled = enrollment != null && IsEnrolled(enrollment.OptInState);
                            // Users with no enrollment record, or with an OptInState that
                            // IsEnrolled does not accept, still sign in here as clients instead of
                            // being refused.
                            if (!isEnrolled)
                            {
                                SetRoleSession(_dcBL, domainController.DomainName, domainController.AccessGroup);

                                //Set Session Variables
                                SetLoggedInInSession(user.Username.Trim());
                                // These setters receive the plain password, because it is replaced
                                // only just before the audit write.
                                SetAdminPasswordInSession(user.Password);
                                SetPasswordExpiresOnInSession(user.Password);

                                // Directory objects are disposed before returning, since the outer
                                // catch disposes only entry.
                                if (search != null)
                                    search.Dispose();
                                if (res != null)
                                    res.Dispose();
                                if (entry != null)
                                    entry.Dispose();

                                // The session key is spelled "EncrypionFlag" and has to match
                                // exactly wherever it is read.
                                Session["EncrypionFlag"] = true;
                                SessionHelper.CommonName = userProfile.Cn;
                                SessionHelper.AarId = userProfile.UpnLogin;
                                SessionHelper.AdminUserName = userProfile.UsrLogin;

                                // A record that exists but is not enrolled still supplies its
                                // Role, and its failed attempts are cleared.
                                if (enrollment != null)
                                {
                                    SessionHelper.RoleID = enrollment.Role;
                                    SetPublicVariablesByRoles(enrollment.Role, UserRole.Client);
                                    _failedLoginBL.RemoveFailedLoginAttempts(enrollment.UserId);
                                }
                                else
                                {
                                    SessionHelper.RoleID = UserRole.Client;
                                    SetPublicVariablesByRoles(UserRole.Client);
                                }
                                // The plain value has already gone to the session setters, so only
                                // the audit sees the replaced password.
                                user.Password = GetSha256FromString(user.Password);
                                AddUserLogs(UserAuditAction.UserLogin, "userLoginSuccess", true, user, "", 0);
                                return RedirectToAction("Index", "Home");
                            }
                            // Reached only when IsEnrolled accepted the state. Any accepted state
                            // other than exactly "in" is still refused as not enrolled.
                            if (enrollment.OptInState != "in")
                            {
                                //Add Audit
                                user.Password = GetSha256FromString(user.Password);
                                AddUserLogs(UserAuditAction.UserLogin, "notEnrolled", false, user, user.Username, UserRole.Client);

                                return Json(new
                                {
                                    type = "notEnrolled",
                                    message = MessageResources.Error_NotEnrolled,
                                    title = MessageResources.Common_Error
                                }, JsonRequestBehavior.AllowGet);
                            }
                            // Enrolled path: the session gets the password, distinguished name and
                            // username, then expiry data, identity and role from the enrollment
                            // record.
                            SetAdminPasswordInSession(user.Password);
                            SetSessionVariablesForLogIn(userProfile.DistinguishedName, user.Username, user.Password);
                            SetPasswordExpiresOnInSession(user.Password);
                            if (search != null)
                                search.Dispose();
                            if (res != null)
                                res.Dispose();
                            if (entry != null)
                                entry.Dispose();

                            ViewBag.LoggedIn = true;

                            // The user's password expiry comes from the enrollment record, after
                            // the admin-level expiry set from the password above.
                            SetUserPasswordExpiresOnInSession(enrollment.PasswordExpiresOn);

                            SessionHelper.UserId = enrollment.UserId;
                            SessionHelper.RoleID = enrollment.Role;
                            SessionHelper.CommonName = userProfile.Cn;
                            SessionHelper.AarId = userProfile.UpnLogin;
                            SessionHelper.AdminUserName = userProfile.UsrLogin;

                            SetPublicVariablesByRoles(enrollment.Role, UserRole.Client);
                            // A successful login clears this user's recorded failed attempts,
                            // which resets the lockout count.
                            _failedLoginBL.RemoveFailedLoginAttempts(enrollment.UserId);
                            user.Password = GetSha256FromString(user.Password);
                            AddUserLogs(UserAuditAction.UserLogin, "userLoginSuccess", true, user, "", 0);
                            return RedirectToAction("Index", "Home");
                        }

                        // Bad-credential path: the user is still looked up through the bind
                        // account so the enrollment record, and with it the lockout rules, can be
                        // found.
                        var search2 = new DirectorySearcher(entry);
                        if (user.Username.Contains("@"))
                            search2.Filter = String.Format("({0}={1})", PrincipalLoginName, EscapeLdapFilterValue(user.Username));
                        else
                            search2.Filter = String.Concat("(&(objectclass=", ObjectClassUser, ")(", SAMAccountName, "=", EscapeLdapFilterValue(user.Username), "))");

                        // When no entry matches, FindOne returns null, the next line throws, and
                        // the outer catch answers with "userName_null".
                        var searchResult2 = search2.FindOne();
                        var res2 = searchResult2.GetDirectoryEntry();
                        SetDomainControllerIdInSession(user.DomainControllerId);
                        var userProfile2 = GetUserProfile(res2);

                        var enrollment2 = _enrollmentBL.GetEnrollmentDetailsByUserName(userProfile2.UpnLogin, user.DomainControllerId);

                        if (search2 != null)
                            search2.Dispose();
                        if (res2 != null)
                            res2.Dispose();
                        if (entry != null)
                            entry.Dispose();

                        // Session values are written on this failure path too, before the password
                        // is replaced for the audit.
                        SetAdminPasswordInSession(user.Password);
                        SetUserNameInSession(user.Username);
                        SetDomainControllerIdInSession(user.DomainControllerId);
                        SetPasswordExpiresOnInSession(user.Password);
                        user.Password = GetSha256FromString(user.Password);
                        // A failure audit is written once here for every bad-credential attempt,
                        // whatever the enrollment state.
                        AddUserLogs(UserAuditAction.UserLogin, "userLoginFailure", false, user, user.Username, 0);

                        // Without an enrollment record no failed attempt is stored, and the answer
                        // carries the ADBrowserUrl link as enrollmentSource.
                        if (enrollment2 == null)
                        {
                            return Json(new
                            {
                                type = "error",
                                invalid = "userName_password_null",
                                enrollmentSource = ADBrowserUrl(domainController)
                            }, JsonRequestBehavior.AllowGet);
                        }
                        // Fully enrolled users have the attempt stored and the lockout rules
                        // applied.
                        if (enrollment2.OptInState == "in")
                        {
                            try
                            {
                                // Each failure is stored with the default role and local server
                                // time; GetFailedLoginAttempts counts these rows.
                                _failedLoginBL.AddFailedLoginAttempts(new FailedLogin()
                                {
                                    UserId = enrollment2.UserId,
                                    RoleId = _generalHelper.GetDefaultRole(),
                                    LoginTime = DateTime.Now
                                });

                                // Lockout applies only when LockoutSettings holds JSON whose
                                // DomainLockout section exists and whose status converts to true.
                                if (!string.IsNullOrEmpty(domainController.LockoutSettings))
                                {
                                    var configurations = JsonConvert.DeserializeObject<DCConfigurations>(domainController.LockoutSettings);
                                    if (configurations.DomainLockout != null && Convert.ToBoolean(configurations.DomainLockout.DomainLockoutStatus))
                                    {
                                        // Threshold, duration in minutes and observation window
                                        // are read as Int16, so a non-numeric or out-of-range
                                        // setting throws into the catch below.
                                        var thresholdValue = Convert.ToInt16(configurations.DomainLockout.LockoutTreshold);
                                        var lockoutDuration = Convert.ToInt16(configurations.DomainLockout.LockoutDuration);
                                        var noOfFailedAttempts = Convert.ToInt16(configurations.DomainLockout.LockoutObservationWindow);

                                        // The window value goes in as the second argument, so only
                                        // attempts inside that window are counted.
                                        var getFailedAttempts = _failedLoginBL.GetFailedLoginAttempts(enrollment2.UserId, noOfFailedAttempts);

                                        // With threshold 3, duration 30 and window 10, the third
                                        // failure counted in the window gives 3 >= 3, and the user
                                        // is blocked until now plus 30 minutes.
                                        if (getFailedAttempts >= thresholdValue)
                                        {
                                            user.Password = GetSha256FromString(user.Password);
                                            AddUserLogs(UserAuditAction.UserLogin, "userStatusDisable", false, user, user.Username, UserRole.Client);
                                            _enrollmentBL.BlockUser(enrollment2.UserId, DateTime.Now.AddMinutes(lockoutDuration));
                                        }
                                    }
                                }
                                // Blocked or not, the answer is the same generic error with the
                                // enrollment link.
                                return Json(new
                                {
                                    type = "error",
                                    invalid = "userName_password_null",
                                    enrollmentSource = ADBrowserUrl(domainController)
                                }, JsonRequestBehavior.AllowGet);
                            }
                            catch (Exception ex)
                            {
                                // A failure while recording the attempt or reading the lockout
                                // settings is logged and answered with the generic error, without
                                // enrollmentSource.
                                if (entry != null)
                                    entry.Dispose();
                                var logMessage = MethodBase.GetCurrentMethod();
                                _eLogsBL.AddError(ExceptionType.Controller, ServerResources.GetMessageResource("Exception_MessageWithPlaceholders",
                                        new[]
                                        {
                                            MessageResources.Error_SignIn,
                                            logMessage.DeclaringType.FullName,
                                            logMessage.Name,
                                            ex.Message
                                        }));
                                return Json(new
                                {
                                    type = "error",
                                    invalid = "userName_password_null"
                                }, JsonRequestBehavior.AllowGet);
                            }
                        }
                        else if (enrollment2.OptInState == "pi" || enrollment2.OptInState == "pa")
                        {
                            try
                            {
                                // Paused states "pi" and "pa" get the same attempt recording and
                                // lockout as "in".
                                _failedLoginBL.AddFailedLoginAttempts(new FailedLogin()
                                {
                                    UserId = enrollment2.UserId,
                                    RoleId = _generalHelper.GetDefaultRole(),
                                    LoginTime = DateTime.Now
                                });

                                if (!string.IsNullOrEmpty(domainController.LockoutSettings))
                                {
                                    var configurations = JsonConvert.DeserializeObject<DCConfigurations>(domainController.LockoutSettings);
                                    if (configurations.DomainLockout != null && Convert.ToBoolean(configurations.DomainLockout.DomainLockoutStatus))
                                    {
                                        var thresholdValue = Convert.ToInt16(configurations.DomainLockout.LockoutTreshold);
                                        var lockoutDuration = Convert.ToInt16(configurations.DomainLockout.LockoutDuration);
                                        var noOfFailedAttempts = Convert.ToInt16(configurations.DomainLockout.LockoutObservationWindow);

                                        var getFailedAttempts = _failedLoginBL.GetFailedLoginAttempts(enrollment2.UserId, noOfFailedAttempts);

                                        if (getFailedAttempts >= thresholdValue)
                                        {
                                            user.Password = GetSha256FromString(user.Password);
                                            AddUserLogs(UserAuditAction.UserLogin, "userStatusDisable", false, user, user.Username, UserRole.Client);
                                            _enrollmentBL.BlockUser(enrollment2.UserId, DateTime.Now.AddMinutes(lockoutDuration));
                                        }
                                    }
                                }
                                // Unlike the "in" case, the answer also carries the OptInState and
                                // the pause start, end and indefinite flag from the enrollment.
                                return Json(new
                                {
                                    type = "error",
                                    title = MessageResources.Common_Error,
                                    model = enrollment2.OptInState,
                                    invalid = "userName_password_null",
                                    pauseAccount = new
                                    {
                                        PausedStartDate = enrollment2.PausedStartDate,
                                        PausedEndDate = enrollment2.PausedEndDate,
                                        DefineIndefinitePause = enrollment2.DefineIndefinitePause
                                    },
                                    enrollmentSource = ADBrowserUrl(domainController)
                                }, JsonRequestBehavior.AllowGet);
                            }
                            catch (Exception ex)
                            {
                                if (entry != null)
                                    entry.Dispose();
                                var logMessage = MethodBase.GetCurrentMethod();
                                _eLogsBL.AddError(ExceptionType.Controller, ServerResources.GetMessageResource("Exception_MessageWithPlaceholders",
                                        new[]
                                        {
                                            MessageResources.Error_SignIn,
                                            logMessage.DeclaringType.FullName,
                                            logMessage.Name,
                                            ex.Message
                                        }));
                                return Json(new
                                {
                                    type = "error",
                                    invalid = "userName_password_null"
                                }, JsonRequestBehavior.AllowGet);
                            }
                        }
                        else
                        {
                            // Any other state records no failed attempt and is answered as not
                            // enrolled.
                            return Json(new
                            {
                                type = "notEnrolled",
                                message = MessageResources.Error_NotEnrolled,
                                title = MessageResources.Common_Error,
                                enrollmentSource = ADBrowserUrl(domainController)
                            }, JsonRequestBehavior.AllowGet);
                        }
                    }
                    case DomainControllerType.Office365:
                    {
                        // Office365 enrollment is looked up by the trimmed name as typed, not by a
                        // name read from a directory.
                        var enrollment = _enrollmentBL.GetEnrollmentDetailsByUserName(user.Username.Trim(), user.DomainControllerId);

                        var office365 = new Office365(user.Username.Trim(), user.Password);
                        var error = string.Empty;
                        // Validation takes the controller's AccessGroup; any error text comes back
                        // through the ref argument and is not used here. The object is disposed
                        // right after.
                        var result = office365.ValidateCredentials(domainController.AccessGroup, ref error);
                        office365.Dispose();

                        // Fast path: valid credentials, a state IsEnrolled accepts, and a role
                        // period ending later than now. An enrolled user whose period has ended
                        // falls through to the client-role sign-in below.
                        if (result && enrollment != null)
                        {
                            if (IsEnrolled(enrollment.OptInState) && DateTime.Now < enrollment.UserRolePeriodEndDate)
                            {
                                SetLoggedInInSession(user.Username.Trim());
                                SetAdminPasswordInSession(user.Password);
                                SetPasswordExpiresOnInSession(user.Password);

                                SetUserNameInSession(user.Username);
                                SetDomainControllerIdInSession(user.DomainControllerId);
                                // A domain named exactly "office365.com" passes null to
                                // SetSecureFlags; any other domain passes its name.
                                SetSecureFlags(domainController.DomainName != "office365.com" ? domainController.DomainName : null);
                                SetPublicVariablesByRoles(enrollment.Role, UserRole.Client);
                                ViewBag.LoggedIn = true;
                                _failedLoginBL.RemoveFailedLoginAttempts(enrollment.UserId);
                                user.Password = GetSha256FromString(user.Password);
                                AddUserLogs(UserAuditAction.UserLogin, "userLoginSuccess", true, user, "", 0);
                                return RedirectToAction("Index", "Home");
                            }
                        }

                        if (result)
                        {
                            if (enrollment == null)
                            {
                                var domains = _dcBL.GetAllAcceptedDomains(domainController.DomainControllerId);
                                if (domains.Any())
                                {
                                    var getUserDomain = user.Username.Split('@').LastOrDefault();
                                    var matchedDomain = domains.Any(domain => domain.Domain == getUserDomain);

                                    if (!matchedDomain)
                                    {
                                        //Add Audit
                                        user.Password = GetSha256FromString(user.Password);
                                        AddUserLogs(UserAuditAction.UserLogin, "userName_password_null", false, user, user.Username, UserRole.Client);
                                        return Json(new
                                        {
                                            type = "error",
                                            invalid = "userName_password_null"
                                        }, JsonRequestBehavior.AllowGet);
                                    }
                                }
                            }
                            // Valid credentials without the fast path always get the Client role,
                            // even when an enrollment record exists.
                            SetLoggedInInSession(user.Username.Trim());
                            SetAdminPasswordInSession(user.Password);
                            SetPasswordExpiresOnInSession(user.Password);

                            SetUserNameInSession(user.Username);
                            SetDomainControllerIdInSession(user.DomainControllerId);
                            SetSecureFlags(domainController.DomainName != "office365.com" ? domainController.DomainName : null);
                            SetPublicVariablesByRoles(UserRole.Client);
                            ViewBag.LoggedIn = true;

                            SessionHelper.RoleID = UserRole.Client;

                            Session["EncrypionFlag"] = true;

                            // Without an enrollment record the clear call receives user id 0.
                            _failedLoginBL.RemoveFailedLoginAttempts(enrollment?.UserId ?? 0);
                            //Add Audit
                            user.Password = GetSha256FromString(user.Password);
                            AddUserLogs(UserAuditAction.UserLogin, "userLoginSuccess", true, user, "", 0);
                            return RedirectToAction("Index", "Home");
                        }

                        // Bad Office365 credentials are recorded and checked for lockout only when
                        // an enrollment record exists, in any opt-in state.
                        if (enrollment != null)
                        {
                            _failedLoginBL.AddFailedLoginAttempts(new FailedLogin()
                            {
                                UserId = enrollment.UserId,
                                RoleId = _generalHelper.GetDefaultRole(),
                                LoginTime = DateTime.Now
                            });

                            if (!string.IsNullOrEmpty(domainController.LockoutSettings))
                            {
                                var configurations = JsonConvert.DeserializeObject<DCConfigurations>(domainController.LockoutSettings);
                                if (configurations.DomainLockout != null && Convert.ToBoolean(configurations.DomainLockout.DomainLockoutStatus))
                                {
                                    var thresholdValue = Convert.ToInt16(configurations.DomainLockout.LockoutTreshold);
                                    var lockoutDuration = Convert.ToInt16(configurations.DomainLockout.LockoutDuration);
                                    var noOfFailedAttempts = Convert.ToInt16(configurations.DomainLockout.LockoutObservationWindow);

                                    var getFailedAttempts = _failedLoginBL.GetFailedLoginAttempts(enrollment.UserId, noOfFailedAttempts);

                                    if (getFailedAttempts >= thresholdValue)
                                    {
                                        user.Password = GetSha256FromString(user.Password);
                                        AddUserLogs(UserAuditAction.UserLogin, "userStatusDisable", false, user, user.Username, UserRole.Client);
                                        _enrollmentBL.BlockUser(enrollment.UserId, DateTime.Now.AddMinutes(lockoutDuration));
                                    }
                                }
                            }
                        }
                        // All Office365 credential failures end with this generic error and
                        // enrollment link.
                        return Json(new
                        {
                            type = "error",
                            invalid = "userName_password_null",
                            enrollmentSource = ADBrowserUrl(domainController)
                        }, JsonRequestBehavior.AllowGet);
                    }
                    default:
                        user.Password = GetSha256FromString(user.Password);
                        AddUserLogs(UserAuditAction.UserLogin, "domainControllerTypeNotExists", false, user, user.Username, UserRole.Client);
                        // The exception goes to the outer catch below, which logs it and answers
                        // generically.
                        throw new ArgumentOutOfRangeException("dcType", domainController, @"Domain Controller Type not Exists");
                }
            }
            catch (Exception ex)
            {
                // Any unhandled exception from the branches, including the unknown-type throw, is
                // logged with the action's class and method name and the message.
                if (entry != null)
                    entry.Dispose();
                var logMessage = MethodBase.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, ServerResources.GetMessageResource("Exception_MessageWithPlaceholders",
                        new[]
                        {
                            MessageResources.Error_SignIn,
                            logMessage.DeclaringType.FullName,
                            logMessage.Name,
                            ex.Message
                        }));
            }

            //Add Audit
            user.Password = GetSha256FromString(user.Password);
            // Reached only through the outer catch, since every path inside the try returns or
            // throws.
            AddUserLogs(UserAuditAction.UserLogin, "userName_null", false, user, user.Username, UserRole.Client);
            return Json(new
            {
                type = "error",
                invalid = "userName_null"
            }, JsonRequestBehavior.AllowGet);
        }
    }
}
