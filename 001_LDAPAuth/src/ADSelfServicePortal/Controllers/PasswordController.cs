/*
 * Password self-service actions for client users: showing the password page, changing a known
 * password, resetting a forgotten one and generating random passwords. ChangePassword and
 * ForgetADPassword choose between the directory path (ChangeADPassword) and the Office 365 path
 * (ChangeUser365Password) from the session's domain type. Both helpers report failure through a
 * ref message key that the callers turn into captions with LanguageManager.GetCaption. All paths
 * read the signed-in user, domain ids and temporary reset state from SessionHelper. Before any
 * audit entry is written, both password fields of the posted user are passed through
 * PasswordHelper.SecurePasswordString.
 */
namespace ADSelfServicePortal.Controllers
{
    using System;
    using System.DirectoryServices;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Web.Mvc;

    using LDAPAuth.Helper;
    using LDAPAuth.Models;

    using Newtonsoft.Json;

    using ADSelfServicePortal.Helper;
    using ADSelfServicePortal.Models;

    using SyriNor.Controllers;

    using System.Reflection;

    [Client]
    public class PasswordController : ClientControllerBase
    {
        [HttpGet]
        public ActionResult Index()
        {
            // The domain record keeps its policy as a JSON string in Configurations, and that
            // string is deserialized on every request to fill the view model.
            var domainController = this._dcBL.GetDomain(SessionHelper.DCId);
            var password = JsonConvert.DeserializeObject<DCConfigurations>(domainController.Configurations);

            var passwordViewModel = new PasswordViewModel
                                        {
                                            AllowImageUpdate =
                                                password.BasicPolicy.ProfileUpdate,
                                            AllowPasswordChange =
                                                password.BasicPolicy.ChangePassword,
                                            PasswordComplexity = password.PasswordComplexity,
                                            DomainControllerType =
                                                SessionHelper.DCType,
                                        };

            return this.PartialView(passwordViewModel);
        }

        [HttpPost]
        public ActionResult ChangePassword(User user)
        {
            try
            {
                // Starts empty and is filled by the helper only on failure, so it is the caption
                // key shown to the user.
                var message = string.Empty;
                bool changePasswordStatus;
                // Any domain type other than LocalDc is sent down the Office 365 path. The last
                // argument is false, so the current password is always checked first.
                if (user.DomainControllerType == DomainControllerType.LocalDc)
                {
                    changePasswordStatus = this.ChangeADPassword(user, ref message, false);
                }
                else
                {
                    changePasswordStatus = this.ChangeUser365Password(user, ref message, false);
                }

                if (!changePasswordStatus)
                {
                    // Both fields are overwritten before AddUserLogs gets the user object, and the
                    // same happens on every other exit of this method.
                    user.NewPassword = PasswordHelper.SecurePasswordString(user.NewPassword);
                    user.OldPassword = PasswordHelper.SecurePasswordString(user.OldPassword);

                    this.AddUserLogs(
                        UserAuditAction.ChangePassword,
                        message,
                        false,
                        user,
                        "",
                        UserRole.Client);

                    return this.Json(new { isSuccess = false, message = LanguageManager.GetCaption(message, "", true) }, JsonRequestBehavior.AllowGet);
                }

                // Session ids are used here rather than anything posted, so these records always
                // belong to the signed-in user.
                this._enrollmentBL.UpdateEnrollmentEx(SessionHelper.UserId, "Reset Password");

                this._userLogsBL.AddUserAccessLogs(
                    SessionHelper.UserId,
                    4,
                    this._generalHelper.GetIpAddress());

                // The session keeps the new password as posted. This must stay above the next two
                // lines, which replace user.NewPassword.
                SessionHelper.Password = user.NewPassword;

                user.NewPassword = PasswordHelper.SecurePasswordString(user.NewPassword);
                user.OldPassword = PasswordHelper.SecurePasswordString(user.OldPassword);

                this.AddUserLogs(UserAuditAction.ChangePassword, "PasswordResetSuccessfully", true, user, "", UserRole.Client);

                // The success reply is a StatusModel, but the failure reply above is an anonymous
                // object with isSuccess and message, so the JSON has a different shape on each
                // path.
                return this.Json(
                    new StatusModel
                        {
                            IsSuccess = true,
                            ErrorReason = LanguageManager.GetCaption("PasswordResetSuccessfully", "", true)
                        },
                    JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                var methodBase = MethodBase.GetCurrentMethod();

                this._eLogsBL.AddError(
                    ExceptionType.Controller,
                    string.Format("User id : {0}, Class : {1}, Function: {2}",
                                methodBase.ReflectedType.Name,
                                methodBase.Name,
                                ex.Message));
            }

            // Reached only after an exception was caught, so the reply is always the generic error
            // caption.
            user.NewPassword = PasswordHelper.SecurePasswordString(user.NewPassword);
            user.OldPassword = PasswordHelper.SecurePasswordString(user.OldPassword);

            this.AddUserLogs(
                      UserAuditAction.ChangePassword,
                      "SomeErroroccureplztryagain",
                      false,
                      user,
                      "",
                      UserRole.Client);

            return this.Json(
                new StatusModel
                    {
                        IsSuccess = false,
                        ErrorReason = LanguageManager.GetCaption("SomeErroroccureplztryagain", "", true)
                    },
                JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Runs without authentication and works only from the temporary session values set earlier
        /// in the reset flow (TempDCType, TempUserId, TempDCId).
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        public JsonResult ForgetADPassword(User user)
        {
            try
            {
                // If CounterTimeEnd is empty or whitespace the time check is skipped. A value that
                // DateTime.Parse cannot read throws, and the catch below turns that into the
                // generic error.
                if (!string.IsNullOrWhiteSpace(SessionHelper.CounterTimeEnd))
                {
                    string counterTimeEnd = SessionHelper.CounterTimeEnd;
                    DateTime parsedDateTime = DateTime.Parse(counterTimeEnd);

                    // The request is refused when the stored time is earlier than now. For
                    // example, a stored value one minute in the past blocks the reset and returns
                    // the locked caption.
                    bool popErrorMessage = parsedDateTime < DateTime.Now;

                    if (popErrorMessage)
                    {
                        user.NewPassword = PasswordHelper.SecurePasswordString(user.NewPassword);
                        user.OldPassword = PasswordHelper.SecurePasswordString(user.OldPassword);

                        this.AddUserLogs(
                                    UserAuditAction.ResetPassword,
                                    "Yourrequesthasbeenlockedplzcontactyouradministrator!",
                                    false,
                                    user,
                                    "",
                                    UserRole.Client);

                        return this.Json(
                        new
                        {
                            isSuccess = false,
                            message =
                                LanguageManager.GetCaption(
                                    "Yourrequesthasbeenlockedplzcontactyouradministrator!", "", true)
                        },
                        JsonRequestBehavior.AllowGet);
                    }
                }

                string message = string.Empty;
                bool status;
                // The domain type comes from the temporary session value, not
                // SessionHelper.DCType, because no user is signed in on this path.
                DomainControllerType prevDomainType = SessionHelper.TempDCType;
                if (prevDomainType == DomainControllerType.LocalDc)
                {
                    status = this.ChangeADPassword(user, ref message, true);
                }
                else if (prevDomainType == DomainControllerType.Office365)
                {
                    // The Office 365 bypass path reads only NewPassword, so a new User is built
                    // that carries just that field.
                    User newUser = new User();
                    newUser.NewPassword = user.NewPassword;

                    status = this.ChangeUser365Password(newUser, ref message, true);
                }
                else
                {
                    // Any other domain type ends up in the catch block and gets the generic error
                    // reply.
                    throw new ArgumentOutOfRangeException();
                }

                if (status)
                {
                    this._userLogsBL.AddUserAccessLogs(
                        SessionHelper.TempUserId,
                        2,
                        this._generalHelper.GetIpAddress());

                    this._enrollmentBL.UpdateEnrollmentEx(SessionHelper.TempUserId, "Reset Password");

                    user.NewPassword = PasswordHelper.SecurePasswordString(user.NewPassword);
                    user.OldPassword = PasswordHelper.SecurePasswordString(user.OldPassword);

                    this.AddUserLogs(UserAuditAction.ResetPassword, "PasswordResetSuccessfully", true, user, "", UserRole.Client);

                    return this.Json(new { isSuccess = true, message = LanguageManager.GetCaption("PasswordResetSuccessfully", "", true) }, JsonRequestBehavior.AllowGet);
                }

                user.NewPassword = PasswordHelper.SecurePasswordString(user.NewPassword);
                user.OldPassword = PasswordHelper.SecurePasswordString(user.OldPassword);

                this.AddUserLogs(UserAuditAction.ResetPassword, message, false, user, "", UserRole.Client);
                return this.Json(new { isSuccess = false, message = LanguageManager.GetCaption(message, "", true) }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                var methodBase = MethodBase.GetCurrentMethod();

                this._eLogsBL.AddError(
                        ExceptionType.Controller,
                        string.Format("User id : {0}, Class : {1}, Function: {2}",
                                    methodBase.ReflectedType.Name,
                                    methodBase.Name,
                                    ex.Message));
            }

            user.NewPassword = PasswordHelper.SecurePasswordString(user.NewPassword);
            user.OldPassword = PasswordHelper.SecurePasswordString(user.OldPassword);

            this.AddUserLogs(
                        UserAuditAction.ResetPassword,
                        "SomeErroroccureplztryagain",
                        false,
                        user,
                        "",
                        UserRole.Client);

            return this.Json(new { isSuccess = false, message = LanguageManager.GetCaption("SomeErroroccureplztryagain", "", true) }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Sets the new password on the directory user given by SessionHelper.Guid, using the
        /// domain's service account. When bypass is false, the session user's current password must
        /// first pass ValidateCredentials. Returns true once the change is committed, and otherwise
        /// sets message to a caption key.
        /// </summary>
        private bool ChangeADPassword(User user, ref string message, bool bypass = false)
        {
            DirectoryEntry directoryEntry = null;

            var status = false;

            try
            {
                // When no domain is signed in (DCId is zero or less), the reset flow's TempDCId is
                // used.
                var dcId = SessionHelper.DCId > 0 ? SessionHelper.DCId : SessionHelper.TempDCId;
                var domainController = this._dcBL.GetDomain(dcId);

                // Called before the DirectoryEntry is created below, which reads this.OAuthType
                // and this.PasswordEncodingMethod.
                this.SetSecureFlags(domainController.SecurityType.ToUpper());


                bool isValidUser;

                if (bypass)
                {
                    isValidUser = true;
                }
                else
                {
                    using (PrincipalContext principal = new PrincipalContext(ContextType.Domain, domainController.DCName))
                    {

                        isValidUser = principal.ValidateCredentials(
                        SessionHelper.Username,
                        user.OldPassword);
                    }
                        
                }

                if (isValidUser)
                {
                    // LdapPath is formatted with the domain controller name and the user's Guid,
                    // so the bind goes to that single object.
                    string path = string.Format(LdapPath, domainController.DCName, SessionHelper.Guid);

                    directoryEntry = new DirectoryEntry(path, domainController.UserName, domainController.Password, this.OAuthType);

                    directoryEntry.Options.PasswordEncoding = this.PasswordEncodingMethod;

                    // SetPassword is invoked with the service account's rights, so the user's old
                    // password is not needed here.
                    directoryEntry.Invoke("SetPassword", new object[] { user.NewPassword });

                    directoryEntry.CommitChanges();

                    // Set before the expiry lookup, so an exception while reading the expiry still
                    // returns true while message holds the error key.
                    status = true;

                    var neverExpire = PasswordHelper.PasswordNeverExpire(directoryEntry);

                    if (!neverExpire)
                    {
                        // The expiry date is read only when the account's password can expire.
                        // Otherwise the session value is cleared to null.
                        var user2 = (ActiveDs.IADsUser)directoryEntry.NativeObject;
                        SessionHelper.PasswordExpiresOn = user2.PasswordExpirationDate;
                    }
                    else
                    {
                        SessionHelper.PasswordExpiresOn = null;
                    }
                }
                else
                {
                    message = "IncorrectCurrentPassword";
                }
            }
            catch (Exception ex)
            {
                var methodBase = MethodBase.GetCurrentMethod();

                this._eLogsBL.AddError(
                    ExceptionType.Controller,
                    string.Format("User id : {0}, Class : {1}, Function: {2}",
                                methodBase.ReflectedType.Name,
                                methodBase.Name,
                                ex.Message));

                message = "SomeErroroccureplztryagain";
            }
            finally
            {
                // Runs on every path. The entry is still null if validation failed or an exception
                // came before it was created.
                directoryEntry?.Close();
                directoryEntry?.Dispose();
            }

            return status;
        }

        /// <summary>
        /// Changes an Office 365 user's password through the SyriNor Office365 wrapper. The user
        /// named by SessionHelper.UserPrincipalName is always the target, even when the call comes
        /// from the reset flow.
        /// </summary>
        private bool ChangeUser365Password(User user, ref string message, bool bypass = false)
        {
            SyriNor.Controllers.Office365 office365;

            if (!bypass)
            {
                // The signed-in domain (DCId) is used here, while the bypass branch below uses
                // TempDCId.
                var domainController = this._dcBL.GetDomain(SessionHelper.DCId);

                bool isvalid = false;
                string validationMessage = string.Empty;

                // The first client signs in as the user with the old password, only to prove it.
                // The actual change below is made with the domain's admin credentials.
                using (office365 = new SyriNor.Controllers.Office365(SessionHelper.UserPrincipalName, user.OldPassword))
                {
                    isvalid = office365.ValidateCredentials(domainController.Domain, ref validationMessage);
                }

                if (!isvalid)
                {
                    message = "IncorrectCurrentPassword";

                    return false;
                }

                using (office365 = new SyriNor.Controllers.Office365(
                    domainController.UserName,
                    domainController.Password))
                {
                    // On a failed update message is not set, so the caller receives whatever
                    // message it passed in.
                    return office365.UpdateUserPassword(
                        domainController.Domain,
                        SessionHelper.UserPrincipalName,
                        user.NewPassword);
                }
            }
            else
            {
                var domainController = this._dcBL.GetDomain(SessionHelper.TempDCId);

                bool status;
                using (office365 = new SyriNor.Controllers.Office365(
                    domainController.UserName,
                    domainController.Password))
                {
                    status = office365.UpdateUserPassword(
                        domainController.Domain,
                        SessionHelper.UserPrincipalName,
                        user.NewPassword);
                }

                // Only the bypass path sets a message on success as well as on failure.
                message = status ? "PasswordResetSuccessfully" : "SomeErroroccureplztryagain";

                return status;
            }
        }

        /// <summary>
        /// Builds a random password from the counts in PasswordModel. Each count selects that many
        /// characters from its set, and a count of zero adds nothing.
        /// </summary>
        [HttpPost]
        public JsonResult GeneratePassword(PasswordModel passwordDto)
        {
            // One cryptographic generator is shared by every NextIndex call below and is disposed
            // when the method returns.
            using (var r = RandomNumberGenerator.Create())
            {
                // Get password based on the variables passed.
                const string UpperAlphaChars = "BCDEFGHJKLMNPQRSTWXYZ";
                const string AlphaChars = "abcdefghjkmnpqrstwxyz";

                // GetPasswordLength sets how many extra digits are added at the end. A negative
                // result, like a negative count in any field, makes Enumerable.Repeat throw.
                var numLength = passwordDto.GetPasswordLength();

                const string NumChars = "0123456789";
                const string ExcludeChars = "@#$_-";

                var num = new string(
                    Enumerable.Repeat(NumChars, numLength).Select(s => s[NextIndex(r, s.Length)]).ToArray());

                var upperAlpha = new string(
                    Enumerable.Repeat(UpperAlphaChars, passwordDto.UpperAlphaCharacters)
                        .Select(s => s[NextIndex(r, s.Length)])
                        .ToArray());

                var alpha = new string(
                    Enumerable.Repeat(AlphaChars, passwordDto.AlphaCharacters)
                        .Select(s => s[NextIndex(r, s.Length)])
                        .ToArray());

                var numeric = new string(
                    Enumerable.Repeat(NumChars, passwordDto.NumericCharacters)
                        .Select(s => s[NextIndex(r, s.Length)])
                        .ToArray());

                var excludeChar = new string(
                    Enumerable.Repeat(ExcludeChars, passwordDto.SpecialCharacters)
                        .Select(s => s[NextIndex(r, s.Length)])
                        .ToArray());

                // The groups are joined in this fixed order without shuffling. For example, 1
                // special, 2 upper, 2 lower and 1 numeric with a length of 0 gives a shape like
                // "#KPmr7".
                var final = excludeChar + upperAlpha + alpha + numeric + num;

                return this.Json(new { result = final });
            }
        }

        /// <summary>
        /// Returns a uniform index in [0, maxExclusive) by rejection sampling 32-bit values from
        /// the generator. maxExclusive must be positive, since zero would divide by zero. Every
        /// caller passes a constant set length of 5, 10 or 21.
        /// </summary>
        private static int NextIndex(RandomNumberGenerator generator, int maxExclusive)
        {
            var bytes = new byte[4];
            // limit is the largest multiple of maxExclusive that fits in a uint. For maxExclusive
            // 10, 4294967295 % 10 is 5, so limit is 4294967290.
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxExclusive);
            uint value;
            do
            {
                generator.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            }
            while (value >= limit);

            return (int)(value % (uint)maxExclusive);
        }
    }
}
