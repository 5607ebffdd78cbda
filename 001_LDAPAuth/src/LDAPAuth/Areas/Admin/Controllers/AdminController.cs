/*
 * Runs the admin side of the portal: the login page and its post, logout, a dashboard that may
 * start a licence, and Ajax endpoints that return per-controller statistics. Login reads the
 * stored admin configuration and checks, in order, an image captcha held in session or a Google
 * captcha, an optional IP allow list, and then the credentials. Credentials go either to the
 * stored default admin account or to the configured domain controller, where the account must also
 * be found in a configured security group. On success the login fills AdminSessionHelper, and the
 * GET login page reads that to send the admin straight to the dashboard. The statistics endpoints
 * count user access records per day over the last seven days, licence figures, and directory
 * accounts by a userAccountControl bit.
 */
using System;
using System.Net;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Mvc;
using System.Web.SessionState;
using Microsoft.Win32;
using System.Drawing;
using Newtonsoft.Json;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;

namespace LDAPAuth.Areas.Admin.Controllers
{
    /// <summary>
    /// The Admin attribute covers every action, and the login actions opt out with AllowAnonymous.
    /// Session state is read-only for the class, while actions that write session values carry an
    /// ActionSessionState attribute set to Default.
    /// </summary>
    [LDAPAuth.Helper.Admin]
    [SessionState(SessionStateBehavior.ReadOnly)]
    public class AdminController : ControllerBase
    {
        /// <summary>
        /// Renders the AdminLogin view directly, without the captcha, licence and error data that
        /// the GET AdminLogin action puts into ViewBag.
        /// </summary>
        [HttpGet]
        [OutputCache(Duration = 1, NoStore = true)]
        public ActionResult Index()
        {           
            return View("AdminLogin");
        }

        /// <summary>
        /// Login page. The POST below redirects here with an errorCode after a captcha failure, and
        /// refresh is handed to the view untouched.
        /// </summary>
        [ADSelfServicePortal.Helper.ActionSessionState(System.Web.SessionState.SessionStateBehavior.Default)]
        [HttpGet]
        [AllowAnonymous]
        [OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
        public ActionResult AdminLogin(string errorCode = "", int refresh = 0)
        {
            LDAPAuth.Models.AdminConfiguration data;
            string errorDescription = "";

            // A non-blank admin username in session marks a finished login, because the POST sets
            // it only on success.
            if (!string.IsNullOrWhiteSpace(ADSelfServicePortal.Helper.AdminSessionHelper.AdminUsername))
            {
                return RedirectToAction("Dashboard", "Admin");
            }

            ViewBag.IsRefreshed = refresh;
            // The configuration may be null, and every use of data in this action checks for that
            // first.
            data = _dcBL.GetAdminConfig();
            if (data != null && data.FirstLogin == 1)
            {
                ViewBag.IsFirstLogin = true;
            }

            try
            {
                // Reads the 64-bit registry view so the same key is found whatever the process
                // bitness. The key is opened writable and created when missing, so on a fresh
                // machine both values are null and the licence ViewBag entries stay unset. A
                // failure here, such as a lack of write rights, is only logged and the page still
                // renders.
                using (RegistryKey adRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    var openProductKey = adRoot.OpenSubKey(@"Software\ADSelfServicePLus", true);
                    if (openProductKey == null)
                    {
                        openProductKey = adRoot.CreateSubKey(@"Software\ADSelfServicePLus");
                    }
                    object LicenseStatus = openProductKey.GetValue("LicenseStatus");
                    object LicenseResult = openProductKey.GetValue("LicenseResult");

                    if (LicenseStatus != null)
                    {
                        ViewBag.LicenseStatus = LicenseStatus.ToString();
                    }
                    if (LicenseResult != null)
                    {
                        ViewBag.LicenseErrorMsg = LicenseResult;
                    }

                    openProductKey.Dispose();
                    adRoot.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged as "Class.Method: message". For example, a registry failure
                // here is logged as "AdminController.AdminLogin: " followed by the exception text.
                MethodBase m = System.Reflection.MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller, string.Format("{0}.{1}: {2}", m.ReflectedType.Name, m.Name, ex.Message));
            }

            // Captcha data is prepared only when captcha on login is switched on (value 1) and a
            // captcha configuration string is stored.
            if (data != null && data.CaptchaOnLogin == 1 && !string.IsNullOrWhiteSpace(data.CaptchaConfiguration))
            {
                try
                {
                    // The first entry of the Captcha list is taken as the image captcha and is
                    // read by position, while the Google entry is found by its type. Any failure
                    // while parsing or reading the entries is logged, and the page renders without
                    // captcha data.
                    var privateKey = (LDAPAuth.Models.SecurityConfiguration)JsonConvert.DeserializeObject(data.CaptchaConfiguration, typeof(LDAPAuth.Models.SecurityConfiguration));
                    if (privateKey != null)
                    {
                        // Simple captcha when enabled, otherwise gcaptcha
                        if (privateKey.SecurityCaptcha.Captcha[0].IsEnabled)
                        {
                            // The eight-character text is kept in session so the POST can compare
                            // the answer with it. Only its rendered image goes to the view.
                            var captchaText = LDAPAuth.Helper.CaptchaHelper.GetRandomText(8, true);
                            ADSelfServicePortal.Helper.AdminSessionHelper.CaptchaText = captchaText;
                            ViewBag.Img = LDAPAuth.Helper.CaptchaHelper.GetCaptchaImage(captchaText);
                        }
                        else
                        {
                            // The public key is all the page needs to show the Google widget, and
                            // the private key stays on the server for the POST.
                            var gcaptcha = privateKey.SecurityCaptcha.Captcha.FirstOrDefault(it => (it.CaptchaType == ADSelfServicePortal.Models.CaptchaTypes.GoogleCaptcha));
                            ViewBag.PublicKey = gcaptcha.PublicKey;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MethodBase m = System.Reflection.MethodInfo.GetCurrentMethod();
                    _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller, string.Format("{0}.{1}: {2}", m.ReflectedType.Name, m.Name, ex.Message));
                }
            }

            // Turns the code sent by a redirect into text through LanguageManager. A blank code
            // leaves the message empty.
            if (!string.IsNullOrWhiteSpace(errorCode))
                errorDescription = LDAPAuth.Helper.LanguageManager.GetErrorDesc(errorCode);

            ViewBag.ErrorMessage = errorDescription;
            return View();
        }

        /// <summary>
        /// This action function called for admin login with the default admin credentials or a directory account
        /// </summary>
        /// <param name="loginDetail">Admin username and password</param>
        /// <returns>Admin dashboard when login success and error message when login failed</returns>
        [ADSelfServicePortal.Helper.ActionSessionState(System.Web.SessionState.SessionStateBehavior.Default)]
        [HttpPost]
        [AllowAnonymous]
        [OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
        public ActionResult AdminLogin(LDAPAuth.Models.AdminConfiguration loginDetail)
        {
            // The checks run in a fixed order: image captcha, Google captcha, IP allow list, then
            // credentials. Every rejection runs the password through SecurePasswordString before
            // loginDetail goes into the audit entry.
            LDAPAuth.Models.AdminConfiguration data = _dcBL.GetAdminConfig();

            // The image captcha is enforced only while session holds captcha text. The form field
            // "adminLogin" must match it exactly, including case. A mismatch redirects to the GET
            // page, which draws a new captcha.
            if (!string.IsNullOrWhiteSpace(ADSelfServicePortal.Helper.AdminSessionHelper.CaptchaText)
                && Request["adminLogin"] != ADSelfServicePortal.Helper.AdminSessionHelper.CaptchaText)
            {
                loginDetail.Password = ADSelfServicePortal.Helper.PasswordHelper.SecurePasswordString(loginDetail.Password);
                AuditLogs(ADSelfServicePortal.Models.AuditAction.AdminLogin, "CaptchaNotVerified", false, new { loginDetail });
                return RedirectToAction("AdminLogin", new { errorCode = "CaptchaNotVerified" });
            }
            // An answered captcha is spent: a further post needs the new one the page shows.
            if (!string.IsNullOrWhiteSpace(ADSelfServicePortal.Helper.AdminSessionHelper.CaptchaText))
            {
                ADSelfServicePortal.Helper.AdminSessionHelper.CaptchaText = LDAPAuth.Helper.CaptchaHelper.GetRandomText(8, true);
                // The new image is for the views that this POST returns itself, the access-denied
                // and login-failed pages, since those do not pass through the GET action.
                ViewBag.Img = LDAPAuth.Helper.CaptchaHelper.GetCaptchaImage(ADSelfServicePortal.Helper.AdminSessionHelper.CaptchaText);
            }

            LDAPAuth.Models.SecurityConfiguration privateKey = (LDAPAuth.Models.SecurityConfiguration)JsonConvert.DeserializeObject(data.CaptchaConfiguration ?? string.Empty, typeof(LDAPAuth.Models.SecurityConfiguration));

            // With no captcha configuration stored, there is no Google captcha to check.
            if (privateKey != null && privateKey.SecurityCaptcha.Captcha[1].IsEnabled && data.CaptchaOnLogin == 1)
            {
                var gcaptcha = privateKey.SecurityCaptcha.Captcha.FirstOrDefault(it => (it.CaptchaType == ADSelfServicePortal.Models.CaptchaTypes.GoogleCaptcha));

                using (var w = new WebClient())
                {
                    // Sends the stored secret and the widget's answer from the form field
                    // g-recaptcha-response to Google's siteverify service. The JSON reply carries
                    // a boolean "success".
                    var postData = string.Format("secret={0}&response={1}", gcaptcha.PrivateKey, Request["g-recaptcha-response"]);
                    // Response Json
                    var response = w.DownloadString("https://www.google.com/recaptcha/api/siteverify?" + postData);

                    //JSON -> Object
                    var captchaData = Newtonsoft.Json.Linq.JObject.Parse(response);

                    //Accessing Data
                    bool captchaStatus = (bool)captchaData.SelectToken("success");

                    // A failed Google check is handled like a wrong image captcha: a masked audit
                    // entry and a redirect carrying errorCode CaptchaNotVerified.
                    if (!captchaStatus)
                    {
                        loginDetail.Password = ADSelfServicePortal.Helper.PasswordHelper.SecurePasswordString(loginDetail.Password);
                        AuditLogs(ADSelfServicePortal.Models.AuditAction.AdminLogin, "CaptchaNotVerified", false, new { loginDetail });
                        return RedirectToAction("AdminLogin", new { errorCode = "CaptchaNotVerified" });
                    }
                }
            }

            //restricting the access based on the allowed IP's
            if (Convert.ToBoolean(data.RestrictAccess))
            {
                List<string> allowedIPs = data.Access2IPs.Split('\n').ToList();

                //allow only selected IP's
                if (!allowedIPs.Contains(_generalHelper.GetIpAddress()))
                {
                    loginDetail.Password = ADSelfServicePortal.Helper.PasswordHelper.SecurePasswordString(loginDetail.Password);
                    AuditLogs(ADSelfServicePortal.Models.AuditAction.AdminLogin, "AdminLoginDenied", false, new { loginDetail });
                    // A blocked address gets the login view back with IsAccessDenied set instead
                    // of a redirect, so no credentials are checked.
                    ViewBag.IsAccessDenied = true;
                    return View();
                }
            }

            // The two modes exclude each other. While the default admin is enabled, directory
            // accounts are never tried, and a wrong default login falls through to the shared
            // failure path.
            if (data.AdminAuthSettings.DefaultAdminEnabled)
            {
                // Both the username and the password are compared with ordinal, case-sensitive
                // equality against the stored values.
                if (data.UserName.Equals(loginDetail.UserName)
                    && data.Password.Equals(loginDetail.Password))
                {
                    // Session values are cleared with Dispose(false) before the new admin values
                    // are written, while logout calls Dispose(true).
                    ADSelfServicePortal.Helper.AdminSessionHelper.Dispose(false);
                    ADSelfServicePortal.Helper.AdminSessionHelper.AdminUsername = loginDetail.UserName;
                    ADSelfServicePortal.Helper.AdminSessionHelper.AdminRole = ADSelfServicePortal.Models.UserRole.Admin;
                    ADSelfServicePortal.Helper.AdminSessionHelper.DateFormat = data.DateTimeFormat;
                    loginDetail.Password = ADSelfServicePortal.Helper.PasswordHelper.SecurePasswordString(loginDetail.Password);
                    _dcBL.UpdateLastLoginIP(data.Id, _generalHelper.GetIpAddress());
                    AuditLogs(ADSelfServicePortal.Models.AuditAction.AdminLogin, "AdminLoginSuccess", true, new { loginDetail });
                    // LoginSuccess is passed on to Dashboard, which turns it into a message for
                    // the page.
                    return RedirectToAction("Dashboard", new { errorCode = "LoginSuccess" });
                }
            }
            else
            {
                try
                {
                    // AdminAuthSettings.DcId selects which stored domain controller checks admin
                    // logins.
                    var dcModel = _dcBL.GetDomain(data.AdminAuthSettings.DcId);

                    string ldapConnectionString = "LDAP://" + dcModel.DCName;
                    // The upper-cased security type is handed to SetSecureFlags before any
                    // DirectoryEntry here is built with OAuthType.
                    SetSecureFlags(dcModel.SecurityType.ToUpper());

                    if (loginDetail.UserName.Contains("\\"))
                    {
                        string Username = loginDetail.UserName.Split('\\').LastOrDefault();
                        loginDetail.UserName = Username;
                    }

                    bool isValidCredentials;
                    // ValidateCredentials only proves the password against the controller. Group
                    // membership and account identity are checked next using the stored service
                    // account.
                    using (PrincipalContext newContext = new PrincipalContext(ContextType.Domain, dcModel.DCName))
                    {
                        isValidCredentials = newContext.ValidateCredentials(loginDetail.UserName, loginDetail.Password);
                    }

                    if (isValidCredentials)
                    {
                        using (var directoryEntry = new DirectoryEntry(ldapConnectionString, dcModel.UserName, dcModel.Password, OAuthType))
                        {
                            // Looks for an object whose memberOf holds exactly the configured
                            // group name and whose userPrincipalName equals the entered name.
                            // memberOf lists only direct membership, and the entered name must be
                            // the account's UPN for this to match.
                            DirectorySearcher ds = new DirectorySearcher(directoryEntry)
                            {
                                Filter = "(&(memberOf=" + data.AdminAuthSettings.SecurityGroupName + ")(userPrincipalName=" + EscapeLdapFilterValue(loginDetail.UserName) + "))"
                            };

                            SearchResult srt = ds.FindOne();

                            if (srt != null)
                            {
                                // This is the distinguished name of the group member that was
                                // found. It is used to confirm that the same account also matches
                                // by sAMAccountName or mail.
                                string distinguishedName = srt.Properties["distinguishedName"][0].ToString();

                                // Both lookups must resolve to the same distinguished name, so the
                                // entered name must work as the UPN and also as the sAMAccountName
                                // or mail of that one account.
                                if (UserMatchesValue(directoryEntry, loginDetail.UserName, distinguishedName))
                                {
                                    // GetADUser loads the profile again. IsSuccess is true only
                                    // when the account was found and read without error.
                                    LDAPAuth.Models.User m = GetADUser(dcModel, loginDetail);

                                    if (m.IsSuccess)
                                    {
                                        ADSelfServicePortal.Helper.AdminSessionHelper.Dispose(false);
                                        ADSelfServicePortal.Helper.AdminSessionHelper.AdminDistinguishName = m.DistinguishedName;
                                        // The display name is shown when one is set. Otherwise the
                                        // name as entered, after any domain prefix was cut, is
                                        // used.
                                        ADSelfServicePortal.Helper.AdminSessionHelper.AdminUsername = string.IsNullOrWhiteSpace(m.DisplayName) ? loginDetail.UserName : m.DisplayName;
                                        ADSelfServicePortal.Helper.AdminSessionHelper.DateFormat = data.DateTimeFormat;
                                        ADSelfServicePortal.Helper.AdminSessionHelper.AdminRole = ADSelfServicePortal.Models.UserRole.Admin;
                                        loginDetail.Password = ADSelfServicePortal.Helper.PasswordHelper.SecurePasswordString(loginDetail.Password);
                                        _dcBL.UpdateLastLoginIP(data.Id, _generalHelper.GetIpAddress());
                                        AuditLogs(ADSelfServicePortal.Models.AuditAction.AdminLogin, "AdminLoginSuccess", true, new { loginDetail });
                                        return RedirectToAction("Dashboard", new { errorCode = "LoginSuccess" });
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A directory or network error is logged, and the attempt then counts as a
                    // failed login below.
                    MethodBase m = System.Reflection.MethodInfo.GetCurrentMethod();
                    _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller, string.Format("{0}.{1}: {2}", m.ReflectedType.Name, m.Name, ex.Message));
                }
            }

            // This is the shared failure path. It covers wrong default credentials, an invalid
            // directory password, no group match, a mismatched lookup, a profile read failure and
            // any caught exception.
            loginDetail.Password = ADSelfServicePortal.Helper.PasswordHelper.SecurePasswordString(loginDetail.Password);
            AuditLogs(ADSelfServicePortal.Models.AuditAction.AdminLogin, "AdminLoginFailed", false, new { loginDetail });
            ViewBag.IsLoginFailed = true;
            return View();
        }

        /// <summary>
        /// Searches from the given entry by sAMAccountName or mail and loads only
        /// distinguishedName. It returns true only when the first hit's distinguishedName contains
        /// the given value, and false when nothing is found.
        /// </summary>
        private bool UserMatchesValue(DirectoryEntry entry, string userName, string value)
        {
            string escapedUserName = EscapeLdapFilterValue(userName);
            var sr = new DirectorySearcher(entry, "(|(sAMAccountName=" + escapedUserName + ")(mail=" + escapedUserName + "))", new string[] { "distinguishedName" }).FindOne();
            return sr != null && sr.Properties["distinguishedName"].Contains(value);
        }

        /// <summary>
        /// Escapes the characters that have special meaning in an LDAP filter value as a backslash
        /// plus two hex digits, so "a*b(c)" becomes "a\2ab\28c\29". Each input character is handled
        /// once, so backslashes it adds are never escaped again. A null or empty input is returned
        /// as it is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var builder = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': builder.Append(@"\5c"); break;
                    case '*': builder.Append(@"\2a"); break;
                    case '(': builder.Append(@"\28"); break;
                    case ')': builder.Append(@"\29"); break;
                    case '\0': builder.Append(@"\00"); break;
                    default: builder.Append(ch); break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Builds a User from the directory. It never throws: when no account is found, or on any
        /// exception, the object comes back with IsSuccess left false and its fields unset.
        /// </summary>
        private LDAPAuth.Models.User GetADUser(LDAPAuth.Models.DomainControllerModel dcModel, LDAPAuth.Models.AdminConfiguration loginDetail)
        {
            #region Authenticate AD user and get the user object

            LDAPAuth.Models.User user = new LDAPAuth.Models.User();
            string ldapConnectionString;
            try
            {
                ldapConnectionString = "LDAP://" + dcModel.DCName;
                using (var directoryEntry = new DirectoryEntry(ldapConnectionString, dcModel.UserName, dcModel.Password, OAuthType))
                {
                    DirectorySearcher ds = new DirectorySearcher(directoryEntry);
                    string escapedUserName = EscapeLdapFilterValue(loginDetail.UserName);

                    // A name with "@" is matched against userPrincipalName only. Any other name
                    // may match either sAMAccountName or userPrincipalName.
                    if (loginDetail.UserName.Contains("@"))
                    {
                        ds.Filter = "(userPrincipalName=" + escapedUserName + ")";
                    }
                    else
                    {
                        ds.Filter = "(|(sAMAccountName=" + escapedUserName + ")(userPrincipalName=" + escapedUserName + "))";
                    }

                    SearchResult srt = ds.FindOne();
                    // GetDirectoryEntry is called only when there is a hit. A null from the ?. is
                    // allowed by using, and the srt check below skips the reads.
                    using (var userEntry = srt?.GetDirectoryEntry())
                    {
                        if (srt != null)
                        {
                            // Each optional attribute becomes an empty string when it is absent or
                            // blank, and [0] is read only after the value has proved non-empty.
                            user.FirstName = string.IsNullOrEmpty(userEntry.Properties["givenName"].Value?.ToString()) ? "" : userEntry.Properties["givenName"][0].ToString();
                            user.LastName = string.IsNullOrEmpty(userEntry.Properties["sn"].Value?.ToString()) ? "" : userEntry.Properties["sn"][0].ToString();
                            user.Email = string.IsNullOrEmpty(userEntry.Properties["mail"].Value?.ToString()) ? "" : userEntry.Properties["mail"][0].ToString();
                            // distinguishedName is read directly, with no emptiness guard.
                            user.DistinguishedName = userEntry.Properties["distinguishedName"][0]?.ToString();
                            user.ThumbnailPhoto = userEntry.Properties["thumbnailPhoto"].Value as byte[];

                            // A profile image file is written only when the account has a
                            // thumbnailPhoto. The UPN is read first because it names the file.
                            if (user.ThumbnailPhoto != null)
                            {
                                user.UserPrincipalName = string.IsNullOrEmpty(userEntry.Properties["userPrincipalName"].Value?.ToString()) ? "" : userEntry.Properties["userPrincipalName"][0].ToString();
                                // The file lands in the application's "temp" folder as
                                // "<UPN>.jpg".
                                var tempFolder = Path.GetFullPath(HttpContext.Server.MapPath("temp"));
                                var profilePicturePath = Path.GetFullPath(Path.Combine(tempFolder, $@"{user.UserPrincipalName}.jpg"));
                                var tempFolderPrefix = tempFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                // The resolved path must start with the temp folder plus a
                                // separator, and its parent must be exactly that folder. A UPN
                                // holding ".." or separators that points elsewhere or into a
                                // subfolder makes the save skip, and ProfilePhotoPath stays unset.
                                if (profilePicturePath.StartsWith(tempFolderPrefix, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(Path.GetDirectoryName(profilePicturePath)?.TrimEnd(Path.DirectorySeparatorChar), tempFolder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                                {
                                    // The Bitmap type converter turns the attribute bytes into an
                                    // image. Only the bare file name is kept in ProfilePhotoPath.
                                    var converter = TypeDescriptor.GetConverter(typeof(Bitmap));
                                    var bitmap = (Bitmap)converter.ConvertFrom(user.ThumbnailPhoto);
                                    bitmap.Save(profilePicturePath);
                                    user.ProfilePhotoPath = $@"{user.UserPrincipalName}.jpg";
                                }
                            }
                            user.Country = string.IsNullOrEmpty(userEntry.Properties["co"].Value?.ToString()) ? "" : userEntry.Properties["co"][0].ToString();
                            user.TelephoneNumber = string.IsNullOrEmpty(userEntry.Properties["telephoneNumber"].Value?.ToString()) ? "" : userEntry.Properties["telephoneNumber"][0].ToString();
                            // The UPN is read again here, so it is set even when there was no
                            // photo.
                            user.UserPrincipalName = string.IsNullOrEmpty(userEntry.Properties["userPrincipalName"].Value?.ToString()) ? "" : userEntry.Properties["userPrincipalName"][0].ToString();
                            user.sAMAccountName = string.IsNullOrEmpty(userEntry.Properties["sAMAccountName"].Value?.ToString()) ? "" : userEntry.Properties["sAMAccountName"][0].ToString();
                            user.Guid = userEntry.Guid.ToString();
                            user.DisplayName = string.IsNullOrEmpty(userEntry.Properties["displayName"].Value?.ToString()) ? "" : userEntry.Properties["displayName"][0].ToString();
                            user.IsSuccess = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MethodBase m = System.Reflection.MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller, string.Format("{0}.{1}: {2}", m.ReflectedType.Name, m.Name, ex.Message));
            }
            #endregion
            return user;
        }

        /// <summary>
        /// Action for admin logout and redirect to admin login page
        /// </summary>
        /// <returns>Admin Login page</returns>
        [ADSelfServicePortal.Helper.ActionSessionState(System.Web.SessionState.SessionStateBehavior.Default)]
        [HttpGet]
        public ActionResult AdminLogout()
        {
            // Clears the admin session values with Dispose(true). The next request to a protected
            // action then has no admin username.
            ADSelfServicePortal.Helper.AdminSessionHelper.Dispose(true);
            return RedirectToAction("AdminLogin");
        }

        /// <summary>
        /// Get dashboard page for domain controllers data
        /// </summary>
        /// <param name="errorCode">string error message</param>
        /// <returns>View dashboard page</returns>
        [HttpGet]
        public ActionResult Dashboard(string errorCode = null)
        {
            // The error code arrives from the login redirect. A code ending in "Denied", such as
            // "AdminLoginDenied", sets invalidLoginAccess, while "LoginSuccess" leaves it false.
            ADSelfServicePortal.Models.DashboardViewModel vs_Res = new ADSelfServicePortal.Models.DashboardViewModel();
            bool invalidLoginAccess = false;
            string loginMsg = "";
            if (!string.IsNullOrWhiteSpace(errorCode))
            {
                loginMsg = LDAPAuth.Helper.LanguageManager.GetErrorDesc(errorCode);
                invalidLoginAccess = errorCode.EndsWith("Denied");
                // An Ajax caller gets only the flag and the translated message as JSON and never
                // reaches the licence steps.
                if (Request.IsAjaxRequest())
                {
                    var resultMessage = new { invalidLoginAccess, errorCode = loginMsg };
                    return Json(resultMessage, JsonRequestBehavior.AllowGet);
                }
                vs_Res.IsLoginSuccess = invalidLoginAccess;
                vs_Res.LoginMsg = loginMsg;
            }

            List<LDAPAuth.Models.DomainControllerModel> domainControllerList = _dcBL.GetDomainControllersList();
            vs_Res.DomainControllerList = domainControllerList;
            // The domain controller tab is opened when no controllers are configured yet.
            vs_Res.DcTabActive = !domainControllerList.Any();
            string key = string.Empty;
            ElvoTra.Licensing instance = null;

            // This fixed class ID selects the licensing COM component.
            // DomainControllerLicenseStats uses the same ID.
            var guidValue = new Guid("270673B2-7DB1-2dD2-8C37-E273FE7BBC84");
            vs_Res.AdminConfiguration = _dcBL.GetAdminConfig();

            // Licensing runs only when a configuration exists and FirstLogin is 1. Otherwise the
            // dashboard is returned at once.
            if (vs_Res.AdminConfiguration != null)
            {
                if (vs_Res.AdminConfiguration.FirstLogin == 1)
                {
                    // Resolves the COM type from its class ID and creates it, then checks and
                    // fetches the licence key for this server's GUID. Both calls use the same
                    // server GUID.
                    var type = ElvoTra.LicensingClass.FromClsid(guidValue);
                    instance = (ElvoTra.Licensing)Activator.CreateInstance(type);
                    instance.CheckLicenseKey(_licenseBL.GetServerGuid());
                    key = instance.GetLicenseKey(_licenseBL.GetServerGuid());
                }
                else
                {
                    return View(vs_Res);
                }
            }
            else
            {
                return View(vs_Res);
            }

            // A non-blank key means a licence is already in place. A blank key leads on to the
            // demo activation below.
            if (!string.IsNullOrWhiteSpace(key))
            {
                return View(vs_Res);
            }

            // Activation is requested with a fixed old key pattern and empty contact details.
            ADSelfServicePortal.Models.LicenseActivation l = new ADSelfServicePortal.Models.LicenseActivation();
            l.OldLicenseKey = "XXXX-XXXX-XXXX-XXXX";
            l.ContactName = "";
            l.Company = "";
            l.EmailAddress = "";
            l.PhoneNo = "";
            _licenseBL.ActivateLicence(l);

            var auditLogs = new ADSelfServicePortal.Models.AuditLogs();
            auditLogs.Action = ADSelfServicePortal.Models.AuditAction.ActivateDemo;
            // The audit entry records the component's ErrorReason as its description. Its user
            // values come from SessionWrapper, not from AdminSessionHelper.
            auditLogs.Description = instance.ErrorReason;
            auditLogs.Username = ADSelfServicePortal.Helper.SessionWrapper.UserName;
            auditLogs.UserDistinguishName = ADSelfServicePortal.Helper.SessionWrapper.UserDistinguishName;
            auditLogs.IPAddress = _generalHelper.GetIpAddress();
            _auditLogBL.SaveLogs(auditLogs);

            return View(vs_Res);
        }

        #region Ajax Calls
        [HttpGet]
        public ActionResult DashboardPartialView()
        {
            ADSelfServicePortal.Models.DashboardViewModel data = new ADSelfServicePortal.Models.DashboardViewModel();

            // GetUsersAccesses is called with 0 here, while the statistics endpoint passes a real
            // dcId.
            data.UserAccessesList = _userBL.GetUsersAccesses(0);
            data.DomainControllerList = _dcBL.GetDomainControllersList();
            return PartialView(data);
        }

        [HttpPost]
        public JsonResult DomainControllerDashboardStats(int dcId)
        {
            List<LDAPAuth.Models.UserAccess> usersAccesses;

            #region Creating Dashboard Data
            // The seven labels run from six days ago at index 0 to now at index 6. They use the
            // "G" format, the current culture's short date plus long time, and every count list
            // below keeps the same order.
            usersAccesses = _userBL.GetUsersAccesses(dcId);

            var LastDateRanges = new List<string>();
            LastDateRanges.Add(DateTime.Now.AddDays(-6).ToString("G"));
            LastDateRanges.Add(DateTime.Now.AddDays(-5).ToString("G"));
            LastDateRanges.Add(DateTime.Now.AddDays(-4).ToString("G"));
            LastDateRanges.Add(DateTime.Now.AddDays(-3).ToString("G"));
            LastDateRanges.Add(DateTime.Now.AddDays(-2).ToString("G"));
            LastDateRanges.Add(DateTime.Now.AddDays(-1).ToString("G"));
            LastDateRanges.Add(DateTime.Now.ToString("G"));

            // Each list counts one access type per calendar day by comparing Timestamp.Date with
            // the matching day. A count of [0,0,0,0,0,2,5] means two actions yesterday and five
            // today.
            List<int> ProfileDataList = new List<int>()
            {
                usersAccesses.Count(it => ((it.AccessId == ADSelfServicePortal.Models.AccessType.ProfileUpdate) && (it.Timestamp.Date == DateTime.Now.AddDays(-6).Date))),
                usersAccesses.Count(it => ((it.AccessId == ADSelfServicePortal.Models.AccessType.ProfileUpdate) && (it.Timestamp.Date == DateTime.Now.AddDays(-5).Date))),
                usersAccesses.Count(it => ((it.AccessId == ADSelfServicePortal.Models.AccessType.ProfileUpdate) && (it.Timestamp.Date == DateTime.Now.AddDays(-4).Date))),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ProfileUpdate) && (it.Timestamp.Date == DateTime.Now.AddDays(-3).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ProfileUpdate) && (it.Timestamp.Date == DateTime.Now.AddDays(-2).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ProfileUpdate) && (it.Timestamp.Date == DateTime.Now.AddDays(-1).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ProfileUpdate) && (it.Timestamp.Date == DateTime.Now.Date))
            };

            List<int> ResetDataList = new List<int>()
            {
                usersAccesses.Count(it => ((it.AccessId == ADSelfServicePortal.Models.AccessType.ResetPassword) && (it.Timestamp.Date == DateTime.Now.AddDays(-6).Date))),
                usersAccesses.Count(it => ((it.AccessId == ADSelfServicePortal.Models.AccessType.ResetPassword) && (it.Timestamp.Date == DateTime.Now.AddDays(-5).Date))),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ResetPassword && (it.Timestamp.Date == DateTime.Now.AddDays(-4).Date))),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ResetPassword) && (it.Timestamp.Date == DateTime.Now.AddDays(-3).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ResetPassword) && (it.Timestamp.Date == DateTime.Now.AddDays(-2).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ResetPassword) && (it.Timestamp.Date == DateTime.Now.AddDays(-1).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ResetPassword) && (it.Timestamp.Date == DateTime.Now.Date))
            };

            List<int> UnlockDataList = new List<int>()
            {
                usersAccesses.Count(it => ((it.AccessId == ADSelfServicePortal.Models.AccessType.AccountUnlock) && (it.Timestamp.Date == DateTime.Now.AddDays(-6).Date))),
                usersAccesses.Count(it => ((it.AccessId == ADSelfServicePortal.Models.AccessType.AccountUnlock) && (it.Timestamp.Date == DateTime.Now.AddDays(-5).Date))),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.AccountUnlock && (it.Timestamp.Date == DateTime.Now.AddDays(-4).Date))),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.AccountUnlock) && (it.Timestamp.Date == DateTime.Now.AddDays(-3).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.AccountUnlock) && (it.Timestamp.Date == DateTime.Now.AddDays(-2).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.AccountUnlock) && (it.Timestamp.Date == DateTime.Now.AddDays(-1).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.AccountUnlock) && (it.Timestamp.Date == DateTime.Now.Date))
            };

            List<int> ChangeDataList = new List<int>()
            {
                usersAccesses.Count(it => ((it.AccessId == ADSelfServicePortal.Models.AccessType.ChangePassword) && (it.Timestamp.Date == DateTime.Now.AddDays(-6).Date))),
                usersAccesses.Count(it => ((it.AccessId == ADSelfServicePortal.Models.AccessType.ChangePassword) && (it.Timestamp.Date == DateTime.Now.AddDays(-5).Date))),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ChangePassword && (it.Timestamp.Date == DateTime.Now.AddDays(-4).Date))),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ChangePassword) && (it.Timestamp.Date == DateTime.Now.AddDays(-3).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ChangePassword) && (it.Timestamp.Date == DateTime.Now.AddDays(-2).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ChangePassword) && (it.Timestamp.Date == DateTime.Now.AddDays(-1).Date)),
                usersAccesses.Count(it => (it.AccessId == ADSelfServicePortal.Models.AccessType.ChangePassword) && (it.Timestamp.Date == DateTime.Now.Date))
            };
            #endregion

            // userAccesses is the total of all returned records, not only those in the seven-day
            // window.
            var result = new { DateList = LastDateRanges, ProfileData = ProfileDataList, UnlockData = UnlockDataList, ResetData = ResetDataList, ChangeData = ChangeDataList, userAccesses = usersAccesses.Count };
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public JsonResult DomainControllerLicenseStats(int dcId)
        {
            // dcId only filters the dashboardUsers count. The licence figures apply to the whole
            // installation.
            var allAdUsers = _userBL.GetAllUsers(0, false);

            int rec_no2 = 0;
            int rec_no1 = 0;
            try
            {
                var type = ElvoTra.LicensingClass.FromClsid(new Guid("270673B2-7DB1-2dD2-8C37-E273FE7BBC84"));
                var instance = (ElvoTra.Licensing)Activator.CreateInstance(type);
                var licensingBL = new ADSelfServicePortal.BusinessLayer.LicencingBusinessLayer();
                instance.CheckLicenseKey(licensingBL.GetServerGuid());

                // The key is upper-cased before it is compared with "DEMO", so any casing of it
                // picks the demo branch.
                if (instance.GetLicenseKey(licensingBL.GetServerGuid()).ToUpper() != "DEMO")
                {
                    var licenseDetail = licensingBL.GetLicenseDetails();
                    string[] domainStatus = licenseDetail.DomainStatus.Split(' ');
                    string[] consumedDomains = licenseDetail.ConsumedDomains.Split(' ');
                    // Only the first space-separated token of each stored string is parsed, so a
                    // value starting with "25 " gives 25. A non-numeric first token throws, and
                    // both counts stay 0.
                    rec_no1 = Convert.ToInt32(consumedDomains[0]);
                    rec_no2 = Convert.ToInt32(domainStatus[0]);
                }
                else
                {
                    var demoDetails = licensingBL.GetLicensingDemoDetails();
                    string[] availableLimit = demoDetails.AvailableLimit.Split(' ');
                    string[] consumedLimit = demoDetails.ConsumedLimit.Split(' ');
                    rec_no1 = Convert.ToInt32(consumedLimit[0]);
                    rec_no2 = Convert.ToInt32(availableLimit[0]);
                }
            }
            catch (Exception ex)
            {
                MethodBase m = System.Reflection.MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller, string.Format("{0}.{1}: {2}", m.ReflectedType.Name, m.Name, ex.Message));
            }

            // OrgUsers carries the consumed count and Office365Users the available or status
            // count, from whichever branch ran.
            var result = new {
                dashboardUsers =  allAdUsers.Count(a => a.DCid == dcId),
                OrgUsers = rec_no1,
                Office365Users = rec_no2
            };
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public JsonResult DomainControllerADUserStats(int dcId)
        {
            // The user count is filtered by DCid in memory from the full list.
            var allAdUsers = _userBL.GetAllUsers(0, false);
            var dcModel = _dcBL.GetDomain(dcId);

            int office365UsersCount = 0;
            try
            {
                // A local controller is counted over LDAP, and an Office 365 tenant through the
                // Office365 helper using the stored credentials and domain. Any other type throws.
                switch (dcModel.ControllerType)
                {
                    case LDAPAuth.Models.DomainControllerType.LocalDc:
                        office365UsersCount = GetADUsersCount(dcId);
                        break;
                    case LDAPAuth.Models.DomainControllerType.Office365:
                        {
                            int usersCount = 0;
                            bool isSuccess;
                            using (SyriNor.Controllers.Office365 office365 = new SyriNor.Controllers.Office365(dcModel.UserName, dcModel.Password))
                                isSuccess = office365.GetOffice365UsersCount(dcModel.Domain, ref usersCount);
                            // A failed Office 365 count is turned into an exception so that it
                            // takes the same logging and null JSON path as every other failure.
                            if (!isSuccess)
                                throw new ActiveDirectoryObjectNotFoundException();
                            office365UsersCount = usersCount;
                            break;
                        }
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                MethodBase m = System.Reflection.MethodInfo.GetCurrentMethod();
                // The controller type is added to the log line. dcModel?. keeps the logging itself
                // from failing when no model was loaded.
                _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller, string.Format("{0}.{1}: {2} ({3})", m.ReflectedType.Name, m.Name, ex.Message, dcModel?.ControllerType));
                return Json(null, JsonRequestBehavior.AllowGet);
            }

            var result = new
            {
                dashboardUsers = allAdUsers.Count(a => a.DCid == dcId),
                Office365Users = office365UsersCount
            };
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Counts the accounts under the controller's root that match the filter. This bind uses
        /// the DirectoryEntry constructor without an authentication type, unlike the login lookups.
        /// </summary>
        private int GetADUsersCount(int dcId)
        {
            var dcModel = _dcBL.GetDomain(dcId);
            string ldapConnectionString = string.Format("LDAP://{0}", dcModel.DCName);

            using (var directoryEntry = new DirectoryEntry(ldapConnectionString, dcModel.UserName, dcModel.Password))
            using (var directorySearcher = new DirectorySearcher(directoryEntry))
            {
                // This uses the LDAP bitwise-AND matching rule, so an account matches when the 512
                // bit is set in userAccountControl, whatever else is set. Values 514 (512+2) and
                // 66048 (65536+512) both match, while 2 does not.
                directorySearcher.Filter = "(&(UserAccountControl:1.2.840.113556.1.4.803:=512))";
                // A page size makes the search return every account, not just the server's size limit.
                directorySearcher.PageSize = 1000;

                using (var SearchCollection = directorySearcher.FindAll())
                {
                    // Count walks through every page of results, so it holds the full number of
                    // matches.
                    return SearchCollection.Count;
                }
            }
        }
        #endregion
    }
}
