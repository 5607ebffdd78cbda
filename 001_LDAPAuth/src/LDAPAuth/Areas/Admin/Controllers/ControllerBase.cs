/*
 * Gives admin controllers a shared base that creates their business-layer and helper objects,
 * writes audit entries, and turns a configured security-type string into directory authentication
 * flags and a password encoding method. SetSecureFlags must run before OAuthType or
 * PasswordEncodingMethod are read, because both only return fields it sets; until then they hold
 * their enum default values. AuditLogs fills any arguments left blank from the current session and
 * passes the entry to the audit-log business layer.
 */
using ADSelfServicePortal.BusinessLayer;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Helper;
using System.DirectoryServices;
using System.Net;
using System.Runtime.CompilerServices;
using System.Web.Mvc;

namespace LDAPAuth.Areas.Admin.Controllers
{
    public class ControllerBase : Controller
    {
        protected readonly DomainControllerBusinessLayer _dcBL;
        protected readonly ErrorLogsBusinessLayer _eLogsBL;
        protected readonly LanguageBuisnessLayer _eLangBL;
        protected readonly UserBusinessLayer _userBL;
        protected readonly EnrollmentBuisnessLayer _enrollmentBL;
        protected readonly UserLogsBuisnessLayer _userLogsBL;
        protected readonly LicencingBusinessLayer _licenseBL;
        protected readonly AuditLogBusinessLayer _auditLogBL;
        protected readonly GeneralHelper _generalHelper;
        /// <summary>
        /// Written only by SetSecureFlags, so each call replaces the values from the previous call.
        /// </summary>
        private AuthenticationTypes _oAuthType;
        private PasswordEncodingMethod _passwordEncodingMethod;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void AuditLogs(string action, string errorCode, bool status, object inputParams = null, string userName = "", UserRole userRole = UserRole.None)
        {
            // When no description is found, the empty result makes the raw error code be stored as
            // the description.
            string errorDesc = LanguageManager.GetErrorDesc(errorCode);
            // A blank or whitespace user name falls back to the session user, and UserRole.None
            // falls back to the session role; the distinguished name always comes from the
            // session.
            _auditLogBL.SaveLogs(new AuditLogs
            {
                Action = action,
                Description = errorDesc == "" ? errorCode : errorDesc,
                Username = string.IsNullOrWhiteSpace(userName) ? SessionWrapper.UserName : userName,
                LogType = (status ? LogType.Success : LogType.Failed),
                InputParams = inputParams,
                UserRole = userRole == UserRole.None ? SessionWrapper.UserRole : userRole,
                UserDistinguishName = SessionWrapper.UserDistinguishName,
                IPAddress = _generalHelper.GetIpAddress()
            });
        }

        protected AuthenticationTypes OAuthType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _oAuthType;
            }
        }

        protected PasswordEncodingMethod PasswordEncodingMethod
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _passwordEncodingMethod;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SetSecureFlags(string securityType)
        {
            bool LDAPSSecurityType;
            // "startTls" and any unrecognised value select signing and sealing with clear password
            // encoding; only the other two recognised values select encryption with SSL password
            // encoding.
            if (securityType == "startTls")
            {
                LDAPSSecurityType = false;
            }
            else if (securityType == "UNREADABLE_STRING_1")
            {
                // This process-wide setting lets the operating system choose the TLS version for
                // outgoing connections.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                LDAPSSecurityType = true;
            }
            else if (securityType == "UNREADABLE_STRING_2")
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                LDAPSSecurityType = true;
            }
            else
            {
                LDAPSSecurityType = false;
            }
            // For example, "startTls" gives Secure | Signing | Sealing with PasswordEncodingClear.
            _oAuthType = LDAPSSecurityType
                ? AuthenticationTypes.Secure | AuthenticationTypes.Encryption
                : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
            _passwordEncodingMethod = LDAPSSecurityType ? PasswordEncodingMethod.PasswordEncodingSsl : PasswordEncodingMethod.PasswordEncodingClear;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ControllerBase()
        {
            // Each controller instance builds its own business layers rather than sharing them.
            _dcBL = new DomainControllerBusinessLayer();
            _eLogsBL = new ErrorLogsBusinessLayer();
            _eLangBL = new LanguageBuisnessLayer();
            _userBL = new UserBusinessLayer();
            _enrollmentBL = new EnrollmentBuisnessLayer();
            _userLogsBL = new UserLogsBuisnessLayer();
            _licenseBL = new LicencingBusinessLayer();
            _auditLogBL = new AuditLogBusinessLayer();
            _generalHelper = new GeneralHelper();
        }
    }
}
