/*
 * Serves the signed-in user's home page and profile partial view for an MVC site, and sets how
 * outgoing TLS server certificates are checked. Index works out whether the profile photo is
 * shown. It reads this from the domain's DCConfigurations entry when the session user is enrolled,
 * and from a session flag otherwise. UserProfileView loads an enrolled user's profile from a local
 * domain controller or from Office 365, then reads attribute values over LDAP and splits them into
 * general, address, telephone and other sections. Both actions catch every exception and log it:
 * Index falls back to a blank model, UserProfileView to an Error partial view.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Mvc;
using ADSelfServicePortal.Controllers;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using SyriNor.Controllers;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;

namespace LDAPAuth.Controllers
{
    /// <summary>
    /// This is the main controller class
    /// </summary>
    [Client]
    public partial class HomeController : ClientControllerBase
    {
        /// <summary>
        /// A static constructor runs once per app domain, before the class is first used, so the
        /// callback is attached a single time rather than once per request.
        /// </summary>
        static HomeController()
        {
            #region Server certificate validation at .net level

            // This handler is added once, to the process-wide ServicePointManager, so it governs
            // every outgoing TLS connection in the app domain, not only the ones made by this
            // controller.
            ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ValidateRemoteCertificate);

            #endregion
        }

        #region public actions

        /// <summary>
        /// Get the home page of the application
        /// </summary>
        [OutputCache(NoStore = true, Duration = 1)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ActionResult Index()
        {
            // The model is created before the try block so the catch can replace it and the lines
            // after it still have a model to finish.
            UserProfileViewModel userProfile = new UserProfileViewModel();
            try
            {
                // Only a positive session user id counts as signed in; for zero or less the view
                // gets a default model with only ReloadPage set.
                if (GetCurrentSessionUserId() > 0)
                {
                    var userEnrollment = _enrollmentBL.GetEnrollmentDetailsByUserName(GetCurrentSessionUserName(), GetDomainId());
                    var domainController = _dcBL.GetDomain(GetDomainId());
                    if (userEnrollment != null)
                    {
                        var dcIndex = 0;
                        if (Session[Constants.IndexOfDomainUserLoggedIn] != null)
                        {
                            dcIndex = int.Parse(Session[Constants.IndexOfDomainUserLoggedIn].ToString());
                        }

                        // First throws when no config entry resolves to the DCConfigurations type.
                        // Names that Type.GetType cannot resolve give null and never match. The
                        // throw lands in the catch below and yields a blank model.
                        var dcConfigurations = domainController.DCConfigObject.First(x => Type.GetType(x.ConfigAssemblyQualifiedName) == typeof(DCConfigurations));
                        userProfile.EnableShowUserPhoto = dcConfigurations.DisplaySection.EnableShowUserPhotoInUserProfile;
                    }
                    else
                    {
                        // Unboxing throws if the session value is missing or not a bool, which
                        // also ends in the catch and a blank model.
                        userProfile.EnableShowUserPhoto = (bool) Session[Constants.IsEnableShowUserPhotoProperty];
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                // A fresh model ensures no values set before the failure reach the view.
                userProfile = new UserProfileViewModel();
            }

            // Set after the try/catch so the flag holds on both the success and the failure path.
            userProfile.ReloadPage = true;
            return View(userProfile);
        }

        /// <summary>
        /// Gets the user profile view(partial view)
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PartialViewResult UserProfileView()
        {
            UserProfileViewModel resultSet = null;

            try
            {
                var userEnrollment = _enrollmentBL.GetEnrollmentDetailsByUserName(GetCurrentSessionUserName(), GetDomainId());
                // Users with no enrollment get a NotFound error view before any domain or
                // directory lookup is made.
                if (userEnrollment == null)
                {
                    var errorState = new ErrorViewModel
                    {
                        ErrorCode = ErrorCodes.NotFound,
                        ErrorMessage = LanguageManager.GetCaption(LanguageLabels.CaptionBussinessLogic)
                    };
                    errorState.ErrorData = LanguageManager.GetCaption(LanguageLabels.ErrorUserProfileNotFound);
                    return PartialView("Error", errorState);
                }
                resultSet = new UserProfileViewModel();

                var domainController = _dcBL.GetDomain(GetDomainId());

                // Same lookup as in Index; when nothing matches, First throws and the catch
                // returns a ServerError view.
                var dcConfigurations = domainController.DCConfigObject.First(x => Type.GetType(x.ConfigAssemblyQualifiedName) == typeof(DCConfigurations));
                resultSet.EnableShowUserPhoto = dcConfigurations.DisplaySection.EnableShowUserPhotoInUserProfile;
                var dcType = domainController.ServerType;
                if (dcType == DomainControllerType.LocalDc)
                {
                    resultSet.UserProfileInfo = GetUserProfile();
                }
                else if (dcType == DomainControllerType.Office365)
                {
                    var office365 = new Office365(domainController.DomainUserName, domainController.DomainPassword);

                    var errorMessage = string.Empty;
                    var jsonValues = string.Empty;
                    var _objectGUID = string.Empty;
                    // GetUser fills jsonValues and _objectGUID through its ref parameters;
                    // jsonValues is only deserialized when the call reports success.
                    var success = office365.GetUser(domainController.DomainName, GetCurrentSessionUserName(), ref jsonValues, ref _objectGUID, true);
                    if (!success)
                    {
                        var errorState = new ErrorViewModel
                        {
                            ErrorCode = ErrorCodes.ServerError,
                            ErrorMessage = LanguageManager.GetCaption(LanguageLabels.CaptionBussinessLogic),
                            ErrorData = _objectGUID.ToArray().ArrayToString()
                        };
                        return PartialView("Error", errorState);
                    }
                    byte[] Photovalues = new byte[] { };
                    var GetUserThumbnailPhotoResult = office365.GetUserThumbnailPhoto(domainController.DomainName, GetCurrentSessionUserName(), ref Photovalues);

                    Office365Model Office365UserAttribute = Newtonsoft.Json.JsonConvert.DeserializeObject<Office365Model>(jsonValues);
                    // The photo bytes are kept only when the thumbnail call returned true;
                    // otherwise the model gets null.
                    Office365UserAttribute.ThumbnailPhoto = GetUserThumbnailPhotoResult ? Photovalues : null;
                    resultSet.Office365UserData = Office365UserAttribute;
                }
                else
                {
                    // Any other server type lands in the catch below and is shown as a ServerError
                    // view carrying the exception message.
                    throw new ArgumentOutOfRangeException();
                }

                // Attributes are fetched once and filtered into four lists. An entry appears only
                // if it is enabled, and then only in the list for its own section.
                var userProfile = _dcBL.GetAllADUserAttributes(GetDomainId(), ADSection.All, true);
                resultSet.EnabledGeneralAttributes = userProfile.Where(x => x.IsEnabled && x.ADSection == ADSection.General).ToList();
                resultSet.EnabledAddressAttributes = userProfile.Where(x => x.IsEnabled && x.ADSection == ADSection.Address).ToList();
                resultSet.EnabledTelephoneAttributes = userProfile.Where(x => x.IsEnabled && x.ADSection == ADSection.Telephones).ToList();
                resultSet.EnabledOtherAttributes = userProfile.Where(x => x.IsEnabled && x.ADSection == ADSection.Other).ToList();
                var errorMsg = string.Empty;
                var adUserprofile = GetAccountDetailsForDisplay(new System.DirectoryServices.DirectoryEntry(string.Format("LDAP://{0}/{1}", domainController.DCName, SessionHelper.Guid), domainController.UserName, domainController.Password, OAuthType));
                errorMsg = adUserprofile.Err;

                if (!string.IsNullOrEmpty(errorMsg))
                {
                    // Keeps at most the first 200 characters, so a 350-character message is cut to
                    // 200 before it reaches the view.
                    errorMsg = errorMsg.Take(200).ToArray().ArrayToString();
                    var errorState = new ErrorViewModel
                    {
                        ErrorCode = ErrorCodes.ServerError,
                        ErrorMessage = LanguageManager.GetCaption(LanguageLabels.CaptionBussinessLogic),
                        ErrorData = errorMsg
                    };
                    return PartialView("Error", errorState);
                }

                // AdUserProfile is indexed by the numeric value of each ADSection member, so those
                // values must match the positions GetAccountDetailsForDisplay fills.
                resultSet.GeneralSectionUserData = adUserprofile.AdUserProfile[Convert.ToInt32(ADSection.General)];
                resultSet.TelephoneSectionUserData = adUserprofile.AdUserProfile[Convert.ToInt32(ADSection.Telephones)];
                resultSet.AddressSectionUserData = adUserprofile.AdUserProfile[Convert.ToInt32(ADSection.Address)];
                resultSet.OtherSectionUserData = adUserprofile.AdUserProfile[Convert.ToInt32(ADSection.Other)];
            }
            catch (Exception ex)
            {
                LogException(ex);
                // The same 200-character cap applies to exception messages shown in the error
                // view.
                var errorMessage = ex.Message.Take(200).ToArray().ArrayToString();
                var errorState = new ErrorViewModel
                {
                    ErrorCode = ErrorCodes.ServerError,
                    ErrorMessage = LanguageManager.GetCaption(LanguageLabels.CaptionBussinessLogic),
                    ErrorData = errorMessage
                };
                return PartialView("Error", errorState);
            }

            return PartialView("UserProfile", resultSet);
        }

        #endregion

        /// <summary>
        /// A session without a language gets the cookie's, or the first one, before the action
        /// runs and again before its page is drawn (signing in starts a new session).
        /// </summary>
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (string.IsNullOrEmpty(SessionHelper.Language))
            {
                CheckLanguage();
            }
            base.OnActionExecuting(filterContext);
        }

        protected override void OnResultExecuting(ResultExecutingContext filterContext)
        {
            if (string.IsNullOrEmpty(SessionHelper.Language))
            {
                CheckLanguage();
            }
            base.OnResultExecuting(filterContext);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when there are no policy errors. A name mismatch, a chain
            // error or a missing certificate each make the connection fail.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
