using System;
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

        /// <summary>
        /// Writes one audit entry. An empty userName falls back to the session user, and the
        /// Administrator default stands for "use the session role", so an explicit Administrator
        /// role can never be recorded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void AddUserLogs(string action, string errorKey, bool status,
            object inputParams = null, string userName = "",
            UserRole userRole = UserRole.Administrator)
        {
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

        private AuthenticationTypes _authenticationTypes;
        /// <summary>
        /// Holds whatever the most recent SetSecureFlags call chose; it is the default enum value
        /// until then.
        /// </summary>
        protected AuthenticationTypes OAuthType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _authenticationTypes; }
        }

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
                // DCId of zero means no domain is chosen in the session yet, so the temporary id
                // is used instead.
                var domainId = SessionHelper.DCId == 0 ? SessionHelper.TempDCId : SessionHelper.DCId;
                var selectedController = _dcBL.GetDomain(domainId);

                // This must run before the DirectoryEntry is built, because OAuthType is read from
                // the fields it sets; the upper-casing makes the match case-insensitive.
                SetSecureFlags(selectedController.SecurityType.ToUpper());

                var setSiteUrl = string.Format("LDAP://{0}/{1}", selectedController.DCName, SessionHelper.Guid);

                if (dirEntry == null)
                    dirEntry = new DirectoryEntry(setSiteUrl, selectedController.UserName, selectedController.Password, OAuthType);

                // Disposing agentEntry also disposes dirEntry, including one passed in by the
                // caller, so callers must not use their entry after this returns.
                using (var agentEntry = dirEntry)
                {
                    var passwordNeverExpire = PasswordHelper.PasswordNeverExpire(dirEntry);
                    if (!passwordNeverExpire)
                    {
                        // The native ADSI object is needed because the password expiry date is not
                        // exposed as a plain directory property.
                        IADsUser adsUser = (IADsUser)dirEntry.NativeObject;
                        user.PasswordExpiresOn = adsUser.PasswordExpirationDate;
                    }
                    else
                    {
                        // When the password never expires, only the session value is cleared;
                        // user.PasswordExpiresOn keeps its default.
                        DateTime? dt = null;
                        SessionHelper.PasswordExpiresOn = dt;
                    }

                    // Each string attribute falls back to an empty string when it is absent or
                    // empty, so the returned profile never holds null for these fields.
                    user.FirstName = string.IsNullOrEmpty(dirEntry.Properties["givenName"]?.Value?.ToString()) ? "" : dirEntry.Properties["givenName"][0].ToString();
                    user.LastName = string.IsNullOrEmpty(dirEntry.Properties["sn"]?.Value?.ToString()) ? "" : dirEntry.Properties["sn"][0].ToString();
                    user.Email = string.IsNullOrEmpty(dirEntry.Properties["mail"]?.Value?.ToString()) ? "" : dirEntry.Properties["mail"][0].ToString();
                    // Unlike its neighbours this reads index zero directly, with no empty check.
                    user.DistinguishedName = dirEntry.Properties["distinguishedName"][0]?.ToString();
                    user.ThumbnailPhoto = dirEntry.Properties["thumbnailPhoto"]?.Value as byte[];
                    user.UserPrincipalName = string.IsNullOrEmpty(dirEntry.Properties["userPrincipalName"]?.Value?.ToString()) ? "" : dirEntry.Properties["userPrincipalName"][0].ToString();

                    if (user.ThumbnailPhoto != null)
                    {
                        // The file name is built from the user principal name, so the photo for
                        // one account is overwritten on each profile load rather than
                        // accumulating.
                        string filepath = HttpContext.Server.MapPath(@"~App/Resources/ProfileImages/") + user.UserPrincipalName + "_profile.jpg";
                        byte[] dateImg = (byte[])user.ThumbnailPhoto;
                        // The Bitmap converter decodes the raw attribute bytes; Save with no
                        // format argument chooses the encoding itself, independent of the .jpg
                        // extension.
                        TypeConverter tc = TypeDescriptor.GetConverter(typeof(Bitmap));
                        Bitmap b2 = (Bitmap)tc.ConvertFrom(dateImg);
                        b2.Save(filepath);
                        user.ProfilePhotoPath = user.UserPrincipalName + "_profile.jpg";
                    }

                    user.Country = string.IsNullOrEmpty(dirEntry.Properties["co"]?.Value?.ToString()) ? "" : dirEntry.Properties["co"][0].ToString();
                    user.TelephoneNumber = string.IsNullOrEmpty(dirEntry.Properties["telephoneNumber"]?.Value?.ToString()) ? "" : dirEntry.Properties["telephoneNumber"][0].ToString();
                    user.sAMAccountName = string.IsNullOrEmpty(dirEntry.Properties["sAMAccountName"]?.Value?.ToString()) ? "" : dirEntry.Properties["sAMAccountName"][0].ToString();
                    user.Guid = dirEntry.Guid.ToString();
                }

                user.IsSuccess = true;
                return user;
            }
            catch (Exception ex)
            {
                var method = MethodBase.GetCurrentMethod();
                _eLogsBL.AddError("EWT4023", string.Format("{0}.{1}: {2}", method.ReflectedType.Name, method.Name, ex.Message));
                user.ErrorReason = ex.Message;
                return user;
            }
        }

        /// <summary>
        /// Maps the configured security type to bind flags and a password encoding. TLS and SSL use
        /// an encrypted socket; SECURE and any other value use signing and sealing with clear
        /// password encoding.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SetSecureFlags(string securityType)
        {
            switch (securityType)
            {
                case "TLS":
                    // This changes a process-wide setting, affecting every outgoing connection in
                    // the application, not only this controller.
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
    }
}
