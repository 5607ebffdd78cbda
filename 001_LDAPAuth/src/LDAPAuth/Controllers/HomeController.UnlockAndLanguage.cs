/*
 * Handles anonymous POSTs that unlock a user's directory account or change the interface language.
 * UnlockADAccount checks the validated user in _userDetails, records the access, then picks a
 * local-DC or Office 365 helper based on the user's managing domain. The helpers report failures
 * back through two ref values, which the action turns into a caption key for both the JSON reply
 * and the audit log. ManageLanguage applies a chosen language and saves its id in a cookie;
 * CheckLanguage reads that cookie on later requests and falls back to the first configured
 * language.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.Mvc;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;

namespace LDAPAuth.Controllers
{
    public partial class HomeController : ClientControllerBase
    {
        /// <summary>
        /// Every path ends with an audit log entry and a JSON object holding Success and a
        /// translated Message, and no exception reaches the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [AllowAnonymous]
        [HttpPost]
        public JsonResult UnlockADAccount()
        {
            string userName = string.Empty;
            var isError = false;

            try
            {
                // The request is refused with the generic exception caption when there is no
                // validated user or its validity has expired.
                if (!Utility.IsValidDateExpire(_userDetails))
                {
                    AddUserLogs(UserAuditAction.AccountUnlock, Utility.ExceptionMsg, false);
                    return Json(new
                    {
                        Success = false,
                        Message = LanguageManager.GetCaption(Utility.ExceptionMsg)
                    }, JsonRequestBehavior.AllowGet);
                }

                // The helpers only overwrite these two values on failure, so they start as empty
                // and true; userName ends up holding a caption key, not a user name.
                userName = string.Empty;
                isError = true;
                _userLogsBL.AddUserAccessLogs(SessionHelper.EnrollmentData.Id, (int)AccessType.AccountUnlock, _generalHelper.GetClientIPAddress());

                // Any controller type other than the two handled here throws, and the catch below
                // turns that into the config-error reply.
                var dcType = _dcBL.GetDomain(_userDetails.ManagedByDC).ControllerType;
                bool isResetOk;
                switch (dcType)
                {
                    case DomainControllerType.LocalDc:
                        isResetOk = AccountUnlockInLocalDc(ref userName, ref isError);
                        break;
                    case DomainControllerType.Office365:
                        isResetOk = AccountUnlockWithOffice365(ref userName, ref isError);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                if (isResetOk)
                {
                    AddUserLogs(UserAuditAction.AccountUnlock, Utility.UserAccountUnlockOverDC, true);

                    return Json(new
                    {
                        Success = true,
                        Message = LanguageManager.GetCaption(Utility.UserAccountUnlockOverDC)
                    });
                }

                // If isError is true, the helper has left a specific caption key in userName; if
                // it is false, the generic UnlockAccountError key is used instead.
                userName = isError ? userName : Utility.UnlockAccountError;
                AddUserLogs(UserAuditAction.AccountUnlock, userName, false);
                return Json(new
                {
                    Success = false,
                    Message = LanguageManager.GetCaption(userName)
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // The tuple holds the declaring type and method names, so the error log reads as
                // HomeController.UnlockADAccount() followed by the exception message.
                var methodName = (MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name);
                _eLogsBL.AddError(ExceptionType.Controller, $"{methodName.Item1}.{methodName.Item2}() {ex.Message}");
            }

            // This point is reached only after an exception is caught, because every normal path
            // returns earlier.
            AddUserLogs(UserAuditAction.AccountUnlock, Utility.UnlockAccountConfigError, false);
            return Json(new
            {
                Success = false,
                Message = LanguageManager.GetCaption(Utility.UnlockAccountConfigError)
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns true only when the user lookup succeeds, its JSON reports no error and the
        /// unlock call succeeds. The client is built from the domain's stored account name and
        /// decrypted password, and it is disposed before each return.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AccountUnlockWithOffice365(ref string userName, ref bool isError)
        {
            var dcModel = _dcBL.GetDomain(_userDetails.ManagedByDC);
            var o365API = new SyriNor.Controllers.Office365(dcModel.DomainName, dcModel.UserName);
            var response = string.Empty;
            var errorMessage = string.Empty;
            // GetUser fills response with the user's JSON through a ref parameter; errorMessage is
            // not read afterwards.
            var isValidUser = o365API.GetUser(_userDetails.UserPrincipalName, Utility.DecryptString(dcModel.EncPassword), ref response, ref errorMessage, false);

            if (!isValidUser)
            {
                o365API.Dispose();
                // isError is still true from the caller, so the reply becomes the config-error
                // caption.
                userName = Utility.UnlockAccountConfigError;
                return false;
            }

            var o365Response = JsonConvert.DeserializeObject<Office365Model>(response);
            if (o365Response.HasError)
            {
                o365API.Dispose();
                // HasError is true at this point, so isError becomes false and the caller reports
                // UnlockAccountError.
                isError = !o365Response.HasError;
                return false;
            }

            var isResetOk = o365API.UnlockUserAccount(dcModel.DomainName, _userDetails.UserPrincipalName);
            o365API.Dispose();
            if (!isResetOk)
            {
                isError = true;
                userName = Utility.UnlockAccountConfigError;
                return false;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [AllowAnonymous]
        [HttpPost]
        public JsonResult UpdateLanguage(int languageId)
        {
            // An id of zero or below is ignored, but the update is still logged and success is
            // still returned.
            if (languageId > 0)
            {
                ManageLanguage(languageId);
            }
            AddUserLogs(UserAuditAction.LanguageUpdate, Utility.LanguageUpdate, true, new { languageId });
            return Json(new { success = true });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckLanguage()
        {
            try
            {
                if (Request.Cookies[Utility.NetCoreCookieAppLanguage] != null)
                {
                    var languageCookie = Request.Cookies[Utility.NetCoreCookieAppLanguage].Value;
                    // A null cookie value converts to 0, which ManageLanguage ignores; a
                    // non-numeric value throws and falls into the catch, which applies the first
                    // configured language.
                    ManageLanguage(Convert.ToInt32(languageCookie));
                }
                else
                {
                    // With no cookie, the first listed language becomes the default; a null or
                    // empty list leaves the language as it was.
                    var ldapLanguages = _eLangBL.GetAllLanguage();
                    if (ldapLanguages != null && ldapLanguages.Count > 0)
                    {
                        ManageLanguage(ldapLanguages[0].LanguageId);
                    }
                }
            }
            catch
            {
                var ldapLanguages = _eLangBL.GetAllLanguage();
                if (ldapLanguages != null && ldapLanguages.Count > 0)
                {
                    ManageLanguage(ldapLanguages[0].LanguageId);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ManageLanguage(int languageId)
        {
            try
            {
                if (languageId > 0)
                {
                    // Copies the language's code, file path and text direction into
                    // LanguageManager and the view, then saves the id in an HttpOnly cookie so
                    // CheckLanguage can restore it on the next request.
                    var ldapLanguage = _eLangBL.GetLanguageDetails(languageId);
                    LanguageManager.LanguageCode = ldapLanguage.NetCode;
                    LanguageManager.LanguageName = ldapLanguage.FilePath;
                    LanguageManager.IsRtL = ldapLanguage.Flow.ToString();
                    ViewBag.Language = ldapLanguage.NetCode;

                    var cookie = new System.Web.HttpCookie(Utility.NetCoreCookieAppLanguage, languageId.ToString());
                    cookie.HttpOnly = true;
                    HttpContext.Response.SetCookie(cookie);
                }
            }
            catch(Exception ex)
            {
                // Failures are logged and swallowed so that callers carry on, which means
                // UpdateLanguage still answers with success.
                var methodName = (MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name);
                _eLogsBL.AddError(ExceptionType.Controller, $"{methodName.Item1}.{methodName.Item2}() {ex.Message}");
            }
        }
    }
}
