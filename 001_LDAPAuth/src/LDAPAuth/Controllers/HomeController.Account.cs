/*
 * Account actions of the portal controller: logging out, editing the profile, changing the profile
 * image, and preparing the forgot-password and user-account pages. Each profile action picks its
 * update path from the domain type (local domain controller or otherwise Office 365), then writes
 * an audit entry and returns a JSON status. The session, through SessionHelper, holds the logout
 * state, the cached mobile number, the captcha text and the captcha expiry window. Errors are
 * logged through _eLogsBL together with the name of the failing method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Mvc;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;
using SecurityConfiguration = LDAPAuth.Models.SecurityConfiguration;

namespace LDAPAuth.Controllers
{
    [Helper.Client]
    public partial class HomeController : ADSelfServicePortal.Helper.ClientControllerBase
    {
        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so MethodBase.GetCurrentMethod in
        /// the catch block reports Logout. When accountReset is true, no logout audit entry is
        /// written. Any exception then returns the timeout view without being logged. In every case
        /// the result is the UserSessionTimeOut view.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [AllowAnonymous]
        public ActionResult Logout(bool accountReset = false)
        {
            try
            {
                // The audit entry is written before LogOffUser and SessionHelper.Dispose clear the
                // session.
                if (!accountReset)
                    AddUserLogs(ADSelfServicePortal.Models.UserAuditAction.UserLogout, "Logged-Out", true, null, "");
                LogOffUser();
                SessionHelper.Dispose(true);
            }
            catch (Exception exception)
            {
                if (accountReset)
                    return View("UserSessionTimeOut");
                var methodBase = MethodBase.GetCurrentMethod();
                _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller, string.Format("Method : {0}.{1}, Exception : {2}", methodBase.DeclaringType.Name, methodBase.Name, LogHelper.GetExceptionDetails(exception)));
            }
            return View("UserSessionTimeOut");
        }

        /// <summary>
        /// LoadUserData and CheckMSOffice365UserSync both take the user by ref and may change it.
        /// The failure response reads Status, HasPassed and ErrorList from that changed user, not
        /// from the posted values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost]
        public JsonResult EditProfile(User user)
        {
            bool isUpdated;
            // Only LocalDc takes the local path; every other domain type goes through the Office
            // 365 sync check.
            if (user.DomainType == DomainControllerType.LocalDc)
                isUpdated = LoadUserData(ref user);
            else
                isUpdated = CheckMSOffice365UserSync(ref user);

            if (!isUpdated)
            {
                AddUserLogs(ADSelfServicePortal.Models.UserAuditAction.EditProfile, "Profile-update-not-allowed", false, user, "");
                ADSelfServicePortal.Models.StatusModel statusModel1;
                statusModel1 = new ADSelfServicePortal.Models.StatusModel();
                statusModel1.Status = user.Status;
                statusModel1.Message = LanguageManager.GetCaption("Profile-update-not-allowed", "", true);
                statusModel1.HasPassed = user.HasPassed;
                statusModel1.ErrorList = user.ErrorList;
                return Json(statusModel1, JsonRequestBehavior.AllowGet);
            }

            // The mobile number is cached in the session only for non-Office 365 users, and only
            // after the update succeeded.
            if (!string.IsNullOrEmpty(user.MobileNumber) && user.DomainType != DomainControllerType.Office365)
            {
                SessionHelper.MobileNumber = user.MobileNumber;
            }

            AddUserLogs(ADSelfServicePortal.Models.UserAuditAction.EditProfile, "User-Details-Updated-Successfully", true, user, "");
            // A success also records a ProfileUpdate access entry with the client IP, in addition
            // to the audit log.
            _userLogsBL.AddUserAccessLogs(GetCurrentSessionUserId(), (int)ADSelfServicePortal.Models.AccessType.ProfileUpdate, _generalHelper.GetClientIPAddress());
            var statusModel = new ADSelfServicePortal.Models.StatusModel();
            statusModel.Status = true;
            statusModel.Message = LanguageManager.GetCaption("User-Details-Updated-Successfully", "", true);
            return Json(statusModel, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The domain type here comes from the controller's own DomainType, not from the request.
        /// The error string is passed by ref. On success it is sent back as data, even though it is
        /// not an error then.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost]
        public ActionResult UpdateProfileImage()
        {
            var files = Request.Files;
            string error = string.Empty;
            bool isUpdated;
            if (DomainType == DomainControllerType.LocalDc)
                isUpdated = ImageUpload(files, ref error);
            else
                isUpdated = GetProfilePhoto(files, ref error);

            if (!isUpdated)
            {
                AddUserLogs(ADSelfServicePortal.Models.UserAuditAction.UpdateProfileImage, "Profile-Image-update-not-allowed-kindly-contact-your-admin.", false, null, "");
                return Json(new ADSelfServicePortal.Models.StatusModel
                {
                    Status = false,
                    Message = LanguageManager.GetCaption("Profile-Image-update-not-allowed-kindly-contact-your-admin.", "", true)
                }, JsonRequestBehavior.AllowGet);
            }

            _userLogsBL.AddUserAccessLogs(GetCurrentSessionUserId(), (int)ADSelfServicePortal.Models.AccessType.ProfileUpdate, _generalHelper.GetClientIPAddress());
            AddUserLogs(ADSelfServicePortal.Models.UserAuditAction.UpdateProfileImage, "Profile-Image-Updated-Successfully", true, null, "");
            // The success reply is an anonymous object with lower-case names (status, message,
            // data, o365), while the failure reply uses StatusModel. Clients must handle both
            // shapes.
            return Json(new
            {
                status = true,
                message = LanguageManager.GetCaption("Profile-Image-Updated-Successfully", "", true),
                data = error,
                o365 = (DomainType == DomainControllerType.Office365)
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Captcha settings are read only when an admin configuration exists, its Status is 1 and
        /// SecuritySettings is not empty. The domain controller list and the isError flag are set
        /// for the view in every case.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [AllowAnonymous]
        public ActionResult ForgotPassword(bool isError = false)
        {
            List<DomainControllerModel> list;
            var text = string.Empty;
            Captcha captcha;
            var adminConfiguration = _dcBL.GetAdminConfig();
            if (adminConfiguration != null && adminConfiguration.Status == 1 && !string.IsNullOrEmpty(adminConfiguration.SecuritySettings))
            {
                try
                {
                    var securityConfiguration = (SecurityConfiguration)JsonConvert.DeserializeObject(adminConfiguration.SecuritySettings, typeof(SecurityConfiguration));
                    if (securityConfiguration != null)
                    {
                        // Only the first captcha entry decides the mode. When it is enabled, an
                        // 8-character text is kept in the session for later checking, and its
                        // image goes to the view.
                        if (securityConfiguration.SecurityCaptcha.Captcha[0].IsEnabled)
                        {
                            text = CaptchaHelper.GetRandomText(8, true);
                            SessionHelper.CaptchaText = text;
                            ViewBag.RandomString = CaptchaHelper.GetCaptchaImage(text);
                        }
                        else
                        {
                            // Otherwise the view gets the name of the first entry whose Type is
                            // "3". Any exception here, including from deserialization, is logged,
                            // and the page still renders.
                            captcha = (from item in securityConfiguration.SecurityCaptcha.Captcha
                                       where item.Type == "3"
                                       select item).FirstOrDefault();
                            ViewBag.Captcha = captcha.Name;
                        }
                    }
                }
                catch (Exception exception)
                {
                    var methodBase = MethodBase.GetCurrentMethod();
                    _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller, string.Format("Method : {0}.{1}, Exception : {2}", methodBase.DeclaringType.Name, methodBase.Name, LogHelper.GetExceptionDetails(exception)));
                }
            }
            list = _dcBL.GetDomainControllersList();
            ViewBag.DomainControllers = list;
            ViewBag.IsError = isError;
            return View(Constants.VIEW_FORGOTPASSWORD);
        }

        /// <summary>
        /// A new 3-minute captcha window starts when none is stored, or after an expired one has
        /// led to SessionHelper.Dispose. For example, a first request at 10:00 stores 10:03 as the
        /// expiry. A request at 10:04 finds it passed and disposes the session.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [AllowAnonymous]
        public ActionResult UserAccount(string q)
        {
            if (!string.IsNullOrEmpty(SessionHelper.CaptchaExpiryTime))
            {
                var expiryTime = Convert.ToDateTime(SessionHelper.CaptchaExpiryTime);
                if (expiryTime < DateTime.Now)
                    SessionHelper.Dispose(true);
            }
            if (string.IsNullOrEmpty(SessionHelper.CaptchaExpiryTime))
            {
                var dtCaptchaRenderedTime = DateTime.Now;
                var dateTime = dtCaptchaRenderedTime.AddMinutes(3.0);
                // DateTime.Now is read again here, so the rendered time can be slightly later than
                // the instant the expiry was computed from.
                dtCaptchaRenderedTime = DateTime.Now;
                SessionHelper.CaptchaRenderedTime = dtCaptchaRenderedTime.ToString(Constants.DATETIMEFORMAT);
                SessionHelper.CaptchaExpiryTime = dateTime.ToString(Constants.DATETIMEFORMAT);
            }
            ViewBag.Query = q;
            return View();
        }
    }
}
