/*
 * Base MVC controller that gives derived controllers shared business-layer objects, audit logging,
 * and access to the signed-in or verifying user's session and Active Directory entry. Values kept
 * in SessionHelper (domain controller id, temporary id, user GUID, validated profile) decide which
 * domain controller and entry each directory call uses. SetSecureFlags has to run before a
 * DirectoryEntry is built, because it sets the authentication flags that OAuthType returns.
 * GetUserProfile reads the user's entry by GUID, writes any thumbnail to disk and reports the
 * outcome through IsSuccess or ErrorReason. The session setters record login name, distinguished
 * name, role and domain controller, and the getters and directory helpers read them back.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.Mvc;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using ActiveDs;
using System.Net;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Models;
using ADSelfServicePortal.Models;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using ADSelfServicePortal.BusinessLayer;
using LDAPAuth.Helper;
using System.Reflection;
using System.Runtime.CompilerServices;
using LDAPAuth;
using System.Net.NetworkInformation;
using System.Net.Mail;

namespace ADSelfServicePortal.Helper
{
    public class ClientControllerBase : Controller
    {

        #region Protected Fields

        /// <summary>
        /// Each controller instance creates its own set of these business-layer objects when it is
        /// constructed.
        /// </summary>
        protected readonly DomainControllerBusinessLayer _dcBL = new DomainControllerBusinessLayer();
        protected readonly ErrorLogsBusinessLayer _eLogsBL = new ErrorLogsBusinessLayer();
        protected readonly LanguageBuisnessLayer _eLangBL = new LanguageBuisnessLayer();
        protected readonly UserBusinessLayer _userBL = new UserBusinessLayer();
        protected readonly EnrollmentBuisnessLayer _enrollmentBL = new EnrollmentBuisnessLayer();
        protected readonly UserLogsBuisnessLayer _userLogsBL = new UserLogsBuisnessLayer();
        protected readonly LicencingBusinessLayer _licenseBL = new LicencingBusinessLayer();
        protected readonly SecurityQuestionBuisnessLayer _securityQueBL = new SecurityQuestionBuisnessLayer();
        protected readonly FailedLoginBusinessLayer _failedLoginBL = new FailedLoginBusinessLayer();
        protected readonly AuditLogBusinessLayer _auditLogBL = new AuditLogBusinessLayer();
        protected readonly LicencingBusinessLayer _licenseBusinessLayer = new LicencingBusinessLayer();
        protected readonly GeneralHelper _generalHelper = new GeneralHelper();

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void AddUserLogs(string action, string errorKey, bool status,
            object inputParams = null, string userName = "",
            UserRole userRole = UserRole.Administrator)
        {
            // Blank userName falls back to the session user name. userRole of Administrator, the
            // default or passed explicitly, is replaced by the session role, so
            // AddUserLogs("Reset", key, true, null, "", UserRole.Client) logs Client while passing
            // Administrator logs whatever role the session holds.
            _auditLogBL.SaveLogs(new AuditLogs
            {
                Action = action,
                Description = LanguageManager.GetCaption(errorKey, "Success", true),
                Username = string.IsNullOrWhiteSpace(userName) ? SessionWrapper.UserName : userName,
                LogType = status ? LogType.Success : LogType.Failed,
                InputParams = inputParams,
                UserRole = userRole == UserRole.Administrator ? SessionWrapper.UserRole : userRole,
                UserDistinguishName = SessionWrapper.UserDistinguishName,
                IPAddress = _generalHelper.GetIpAddress()
            });
        }

        /// <summary>
        /// Written only by SetSecureFlags; until that runs on this instance it holds the enum's
        /// zero value, AuthenticationTypes.None.
        /// </summary>
        private AuthenticationTypes _authenticationTypes;
        protected AuthenticationTypes OAuthType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _authenticationTypes; }
        }

        /// <summary>
        /// Written only by SetSecureFlags, alongside the authentication flags, so the two always
        /// come from the same security type.
        /// </summary>
        private PasswordEncodingMethod _passwordEncodingMethod;
        protected PasswordEncodingMethod PasswordEncodingMethod
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _passwordEncodingMethod; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected User GetUserProfile(DirectoryEntry dirEntry = null)
        {
            var user = new User { };
            try
            {
                // DCId is 0 until a domain controller is chosen at sign-in, so a reset or unlock
                // in progress uses TempDCId instead, the same rule as GetDirectoryId.
                var domainId = SessionHelper.DCId == 0 ? SessionHelper.TempDCId : SessionHelper.DCId;
                var selectedController = _dcBL.GetDomain(domainId);

                // Must come before the DirectoryEntry below, which reads OAuthType when it binds.
                SetSecureFlags(selectedController.SecurityType.ToUpper());

                var setSiteUrl = string.Format("LDAP://{0}/{1}", selectedController.DCName, SessionHelper.Guid);

                if (dirEntry == null)
                    dirEntry = new DirectoryEntry(setSiteUrl, selectedController.UserName, selectedController.Password, OAuthType);

                // The using disposes dirEntry, including one the caller passed in, so callers
                // cannot reuse it afterwards.
                using (var agentEntry = dirEntry)
                {
                    // For a password that never expires, PasswordExpiresOn on the returned user
                    // stays null and the session value is cleared too.
                    var passwordNeverExpire = PasswordHelper.PasswordNeverExpire(dirEntry);
                    if (!passwordNeverExpire)
                    {
                        // The expiry date comes from the ADSI IADsUser interface behind the
                        // entry's native object.
                        IADsUser adsUser = (IADsUser)dirEntry.NativeObject;
                        user.PasswordExpiresOn = adsUser.PasswordExpirationDate;
                    }
                    else
                    {
                        DateTime? dt = null;
                        SessionHelper.PasswordExpiresOn = dt;
                    }

                    // Each of these reads yields "" when the attribute is missing or empty, and
                    // otherwise its first value as a string.
                    user.FirstName = string.IsNullOrEmpty(dirEntry.Properties["givenName"]?.Value?.ToString()) ? "" : dirEntry.Properties["givenName"][0].ToString();
                    user.LastName = string.IsNullOrEmpty(dirEntry.Properties["sn"]?.Value?.ToString()) ? "" : dirEntry.Properties["sn"][0].ToString();
                    user.Email = string.IsNullOrEmpty(dirEntry.Properties["mail"]?.Value?.ToString()) ? "" : dirEntry.Properties["mail"][0].ToString();
                    user.DistinguishedName = dirEntry.Properties["distinguishedName"][0]?.ToString();
                    // Null when the entry has no photo or the value is not a byte array, which
                    // skips the file write below.
                    user.ThumbnailPhoto = dirEntry.Properties["thumbnailPhoto"]?.Value as byte[];
                    user.UserPrincipalName = string.IsNullOrEmpty(dirEntry.Properties["userPrincipalName"]?.Value?.ToString()) ? "" : dirEntry.Properties["userPrincipalName"][0].ToString();

                    if (user.ThumbnailPhoto != null)
                    {
                        // The image is written under ProfileImages, named after the user principal
                        // name plus "_profile.jpg", so each call rewrites the same user's file.
                        string filepath = HttpContext.Server.MapPath(@"~/App/Resources/ProfileImages/") + user.UserPrincipalName + "_profile.jpg";
                        byte[] dateImg = user.ThumbnailPhoto;
                        // The Bitmap type converter turns the raw byte array from the directory
                        // into an image that can be saved.
                        TypeConverter tc = TypeDescriptor.GetConverter(typeof(Bitmap));
                        using (Bitmap b2 = (Bitmap)tc.ConvertFrom(dateImg))
                            b2.Save(filepath);
                        // Only the file name is stored; views combine it with the ProfileImages
                        // folder.
                        user.ProfilePhotoPath = user.UserPrincipalName + "_profile.jpg";
                    }

                    user.Country = string.IsNullOrEmpty(dirEntry.Properties["co"]?.Value?.ToString()) ? "" : dirEntry.Properties["co"][0].ToString();
                    user.TelephoneNumber = string.IsNullOrEmpty(dirEntry.Properties["telephoneNumber"]?.Value?.ToString()) ? "" : dirEntry.Properties["telephoneNumber"][0].ToString();
                    user.sAMAccountName = string.IsNullOrEmpty(dirEntry.Properties["sAMAccountName"]?.Value?.ToString()) ? "" : dirEntry.Properties["sAMAccountName"][0].ToString();
                    user.Guid = dirEntry.Guid.ToString();
                }

                // IsSuccess is set only here. On failure the caller gets the fields filled before
                // the exception plus ErrorReason.
                user.IsSuccess = true;
                return user;
            }
            catch (Exception ex)
            {
                var method = MethodBase.GetCurrentMethod();
                // The logged text has the form "ClientControllerBase.GetUserProfile: <exception
                // message>" under code EWT4023.
                _eLogsBL.AddError("EWT4023", string.Format("{0}.{1}: {2}", method.ReflectedType.Name, method.Name, ex.Message));
                user.ErrorReason = ex.Message;
                return user;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SetSecureFlags(string securityType)
        {
            // Callers upper-case the value first, so matching ignores case. TLS and SSL give the
            // same settings, and "SECURE", null or any unknown value gets signing and sealing with
            // clear password encoding.
            switch (securityType)
            {
                case "TLS":
                    // ServicePointManager.SecurityProtocol is process-wide, so this affects every
                    // outgoing request in the application, not just this controller.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                    _authenticationTypes = AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer;
                    _passwordEncodingMethod = PasswordEncodingMethod.PasswordEncodingSsl;
                    break;
                case "SSL":
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                    _authenticationTypes = AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer;
                    _passwordEncodingMethod = PasswordEncodingMethod.PasswordEncodingSsl;
                    break;
                case "SECURE":
                    _authenticationTypes = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                    _passwordEncodingMethod = PasswordEncodingMethod.PasswordEncodingClear;
                    break;
                default:
                    _authenticationTypes = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                    _passwordEncodingMethod = PasswordEncodingMethod.PasswordEncodingClear;
                    break;
            }
        }
    
        #region The signed-in user's session and directory, as the controllers use them

        protected const string PrincipalLoginName = "userPrincipalName";
        protected const string ObjectClassUser = "user";
        protected const string SAMAccountName = "sAMAccountName";
        protected const string LdapPath = "LDAP://{0}/{1}";
        protected readonly string _ldapPrefix = "LDAP://";
        protected readonly string _softwareRegistryPath = Constant.AppReg;

        /// <summary>The user a reset or unlock has validated.</summary>
        protected User _userDetails => SessionHelper.UserProfile;

        /// <summary>Sign-in restrictions are checked against the directory by this controller.</summary>
        protected ClientControllerBase _loginBL => this;

        protected int GetCurrentSessionUserId() => SessionHelper.UserId;

        protected string GetCurrentSessionUserName() => SessionHelper.UserPrincipalName;

        /// <summary>
        /// Unlike GetDirectoryId this gives 0 before sign-in, with no TempDCId fallback.
        /// </summary>
        protected int GetDomainId() => SessionHelper.DCId;

        /// <summary>The signed-in user's domain controller, or the one a reset or unlock started on.</summary>
        protected int GetDirectoryId() => SessionHelper.DCId == 0 ? SessionHelper.TempDCId : SessionHelper.DCId;

        protected int GetUserDomain() => GetDirectoryId();

        /// <summary>
        /// Returns the Id of the first controller flagged IsDefault == 1, or 0 when none is
        /// flagged.
        /// </summary>
        protected int GetDefaultDomainOfComputer() => _dcBL.GetDomainControllersList().FirstOrDefault(dc => dc.IsDefault == 1)?.Id ?? 0;

        /// <summary>The user principal name of the user being verified, or of the signed-in user.</summary>
        protected string GetUserName() => SessionHelper.UserProfile?.UserPrincipalName ?? SessionHelper.UserPrincipalName;

        protected string GetUserNameForClient() => GetUserName();

        protected string GetPrincipalNameForClient() => GetUserName();

        /// <summary>
        /// Uses the TempDCId fallback; DomainType below uses only DCId and so needs a signed-in
        /// user.
        /// </summary>
        protected DomainControllerType GetDomainControllerType() => _dcBL.GetDomain(GetDirectoryId()).ControllerType;

        protected DomainControllerType DomainType => _dcBL.GetDomain(GetDomainId()).ControllerType;

        protected string GetSessionExpiryTime() => SessionHelper.CaptchaExpiryTime;

        /// <summary>
        /// Null when no code has been stored; a non-string value in "MailCode" makes the cast
        /// throw.
        /// </summary>
        protected string GetEmailOtp() => (string)Session["MailCode"];

        /// <summary>A number the domain controller's policies set.</summary>
        protected int GetIntSetting(string name)
        {
            DCConfigurations configurations = _dcBL.GetDomain(GetDirectoryId()).EmailServer;
            // Only "MaxAttributeQuestions" is recognised: it returns MFA.ADQuestions when MFA
            // settings exist, and every other name, or missing MFA settings, returns 0.
            return name == "MaxAttributeQuestions" && configurations?.MFA != null ? configurations.MFA.ADQuestions : 0;
        }

        /// <summary>An attribute of the user being verified, read from the directory.</summary>
        protected string GetUserAttributeValue(string attribute)
        {
            DomainControllerModel dc = _dcBL.GetDomain(GetDirectoryId());
            SetSecureFlags(dc.SecurityType?.ToUpper());
            // Binds to the validated user's DN on the domain controller in use, so
            // SessionHelper.UserProfile must already be set.
            using (var entry = new DirectoryEntry(string.Format(LdapPath, dc.DCName, _userDetails.DistinguishedName), dc.UserName, dc.Password, OAuthType))
            {
                // Returns null when the attribute has no value on the entry.
                return entry.Properties[attribute]?.Value?.ToString();
            }
        }

        /// <summary>The domain controller's address already names its port.</summary>
        protected string GetLDAPPort() => string.Empty;

        protected static string GetSha256FromString(string value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Null hashes like "", and the result is always 64 lowercase hex characters.
                return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty)).Select(b => b.ToString("x2")));
            }
        }

        protected void LogException(Exception exception)
        {
            // Recorded under ExceptionType.Controller with the derived controller's type name, not
            // the base class's.
            _eLogsBL.AddError(ExceptionType.Controller, string.Format("{0}: {1}", GetType().Name, exception.Message));
        }

        /// <summary>
        /// Ends only the forms-authentication cookie; Session and SessionHelper values remain.
        /// </summary>
        protected void LogOffUser() => System.Web.Security.FormsAuthentication.SignOut();

        /// <summary>
        /// Exact, case-sensitive match: only "in" counts as enrolled.
        /// </summary>
        protected static bool IsEnrolled(string optInState) => optInState == "in";

        /// <summary>Where a user who is not enrolled yet enrols.</summary>
        protected string ADBrowserUrl(DomainControllerModel domainController) => Url.Action("Index", "Enrollment");

        /// <summary>A user of the domain gets the client role, on that domain controller.</summary>
        protected void SetRoleSession(DomainControllerBusinessLayer dcBL, string domainName, string accessGroup)
        {
            // Matches on the Domain field. With no match the session keeps its current controller
            // id, but the role is still set to Client.
            DomainControllerModel dc = dcBL.GetDomainControllersList().FirstOrDefault(d => d.Domain == domainName);
            if (dc != null)
            {
                SetDomainControllerIdInSession(dc.Id);
            }
            SetPublicVariablesByRoles(UserRole.Client);
        }

        protected void SetLoggedInInSession(string userName)
        {
            // LoggedIn and Username are both set, so code reading either sees the same name.
            SessionHelper.LoggedIn = userName;
            SetUserNameInSession(userName);
        }

        protected void SetUserNameInSession(string userName)
        {
            SessionHelper.Username = userName;
            // Kept both in SessionHelper and in the raw Session under SessionNames.Username so the
            // two stay in step.
            Session[SessionNames.Username] = userName;
        }

        protected void SetAdminPasswordInSession(string password) => SessionHelper.Password = password;

        /// <summary>When the signed-in user's password expires, read from the directory once the
        /// user's entry is known.</summary>
        protected void SetPasswordExpiresOnInSession(string password)
        {
            // GetUserProfile binds by GUID, so without one nothing is read and the stored expiry
            // stays as it was. The call also rewrites the profile photo file when one exists.
            if (!string.IsNullOrEmpty(SessionHelper.Guid))
            {
                SessionHelper.PasswordExpiresOn = GetUserProfile().PasswordExpiresOn;
            }
        }

        protected void SetUserPasswordExpiresOnInSession(DateTime? passwordExpiresOn) => SessionHelper.PasswordExpiresOn = passwordExpiresOn;

        protected void SetSessionVariablesForLogIn(string distinguishedName, string userName, string password)
        {
            // Order: distinguished name first, then login name through SetLoggedInInSession, then
            // the password.
            SessionHelper.UserDistinguishName = distinguishedName;
            Session[SessionNames.Name] = distinguishedName;
            SetLoggedInInSession(userName);
            SetAdminPasswordInSession(password);
        }

        protected void SetPublicVariablesByRoles(UserRole role, UserRole defaultRole = UserRole.Client)
        {
            // UserRole.None is replaced by defaultRole, e.g. (None) gives Client and (None,
            // Administrator) gives Administrator.
            SessionHelper.UserRole = role == UserRole.None ? defaultRole : role;
            Session[SessionNames.UserRole] = SessionHelper.UserRole;
        }

        protected void SetDomainControllerIdInSession(int domainControllerId)
        {
            SessionHelper.DCId = domainControllerId;
            // The controller type is looked up from the configured domain controllers for this id
            // and cached beside it.
            SessionHelper.DCType = _dcBL.GetDomain(domainControllerId).ControllerType;
        }

        /// <summary>A domain controller that is not configured can't be used.</summary>
        protected void ValidateTheDomainConnection(DomainControllerModel domainController)
        {
            // A null controller or one with Id 0 throws ArgumentException, so callers stop before
            // any directory bind.
            if (domainController == null || domainController.Id == 0)
            {
                throw new ArgumentException("The domain controller is not configured.");
            }
        }

        /// <summary>Whether the directory has the account disabled.</summary>
        public bool IsUserLoginRestricted(string samAccountName)
        {
            DomainControllerModel dc = _dcBL.GetDomain(GetDomainId());
            // Binds to the root of DCName with the flags SetSecureFlags last set on this instance,
            // then looks the account up by sAMAccountName.
            using (var entry = new DirectoryEntry(_ldapPrefix + dc.DCName, dc.UserName, dc.Password, OAuthType))
            using (var search = new DirectorySearcher(entry) { Filter = "(sAMAccountName=" + samAccountName + ")" })
            {
                object control = search.FindOne()?.GetDirectoryEntry().Properties["userAccountControl"].Value;
                // Bit 0x2 of userAccountControl is ACCOUNTDISABLE: 514 (512|2) gives true and 512
                // gives false. No match or no value also gives false.
                return control != null && (Convert.ToInt32(control) & 0x2) != 0;
            }
        }

        /// <summary>Unlocks the validated user's account in the directory.</summary>
        protected bool AccountUnlockInLocalDc(ref string userName, ref bool isError)
        {
            DomainControllerModel dc = _dcBL.GetDomain(GetDirectoryId());
            SetSecureFlags(dc.SecurityType?.ToUpper());
            using (var entry = new DirectoryEntry(string.Format(LdapPath, dc.DCName, _userDetails.DistinguishedName), dc.UserName, dc.Password, OAuthType))
            {
                // Writing 0 to lockoutTime clears the lockout once CommitChanges sends it to the
                // directory.
                entry.Properties["lockoutTime"].Value = 0;
                entry.CommitChanges();
            }
            // userName is handed back as the validated user's principal name. Any directory
            // failure surfaces as an exception, so the method only ever returns true.
            userName = _userDetails.UserPrincipalName;
            return true;
        }

        #endregion
}
}
