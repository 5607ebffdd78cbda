using SyriNor.Controllers;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace LDAPAuth.Controllers
{
    public partial class HomeController : ClientControllerBase
    {
        public HomeController()
        {
        }

        /// <summary>
        /// To get the profilePhoto
        /// </summary>
        bool GetProfilePhoto(HttpFileCollectionBase files, ref string errorDescription)
        {
            byte[] profilePhoto = new byte[0];
            try
            {
                // Only the first posted file is used. An empty collection throws here, which is
                // logged below and returns false.
                HttpPostedFileBase filebase = files[0];
                //Get the stream content
                using (var fileStream = filebase.InputStream)
                {
                    //Convert it into memory stream
                    MemoryStream memStreamFile = fileStream as MemoryStream;
                    // The upload stream may already be a MemoryStream, so it is reused; any other
                    // stream is copied into a new one. ToArray returns the whole buffer whatever
                    // the stream position.
                    if (memStreamFile == null)
                    {
                        memStreamFile = new MemoryStream();
                        fileStream.CopyTo(memStreamFile);
                    }
                    profilePhoto = memStreamFile.ToArray();
                }

                //Upload profie photo
                var objDomainController = (DomainControllerModel)_dcBL.GetDomain(SessionHelper.DCId);
                var objOffice365 = new Office365(objDomainController.UserName, objDomainController.Password);
                var isSuccess = objOffice365.UploadImage(objDomainController.Domain, SessionHelper.UserPrincipalName, profilePhoto);
                objOffice365.Dispose();
                errorDescription = FilterDescHelper.Admin(49070) + Convert.ToString(profilePhoto);
                return isSuccess;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as false; errorDescription keeps the caller's
                // value.
                MethodBase mb = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, String.Format(@"928) <<STACKTRACE>> Class: {0} Method: {1} Exception: {2}", mb.ReflectedType, mb.Name, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Allow user to change password
        /// </summary>
        bool ChangePasswordSelf(ref string errorDescription, ref bool isPasswordChanged)
        {
            // Starts as true so that only a failed CheckUserPassword result reports false; an
            // exception later still leaves it true.
            isPasswordChanged = true;
            try
            {
                //Domain detail
                var domainId = SessionHelper.DCId > 0 ? SessionHelper.DCId : GetDefaultDomainId();
                var objDomainController = (DomainControllerModel)_dcBL.GetDomain(domainId);
                // Set before the PrincipalContext is opened so the protocol flags apply to its
                // connection.
                SetSecureFlags(objDomainController.Protocol);

                //Domain context
                using (var domainCtx = new PrincipalContext(ContextType.Domain, objDomainController.ADHost, objDomainController.UserName, objDomainController.Password))
                {
                    //Get the user
                    using (var user = UserPrincipal.FindByIdentity(domainCtx, IdentityType.UserPrincipalName, SessionHelper.Username))
                    {
                        isPasswordChanged = CheckUserPassword(user);
                        if (!isPasswordChanged)
                        {
                            // Returns before anything is committed, so the directory is left
                            // unchanged.
                            return false;
                        }
                        UpdateUserPrincipal(user);
                    }
                    // Commits only after the user principal has been updated and disposed.
                    CommitContext(domainCtx);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Only this path sets errorDescription; a failed password check leaves it as
                // passed in.
                errorDescription = FilterDescHelper.Admin(47920);
                MethodBase mb = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, String.Format(@"1467) <<STACKTRACE>> Class: {0} Method: {1} Exception: {2}", mb.ReflectedType, mb.Name, ex.Message));
                return false;
            }
        }
    }
}
