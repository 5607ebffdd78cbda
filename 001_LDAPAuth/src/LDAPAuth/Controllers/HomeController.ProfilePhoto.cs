/*
 * Reads the first uploaded file into a byte array and sets it as the signed-in user's thumbnail
 * photo. It looks up the session's domain controller, uses its stored credentials to open an
 * Office365 helper, and passes it the domain, the user principal name and the bytes. Failures
 * return false and are either reported through errorDescription or logged.
 */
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

        /// <summary>
        /// To get the profilePhoto
        /// </summary>
        bool GetProfilePhoto(HttpFileCollectionBase files, ref string errorDescription)
        {
            byte[] profilePhoto = new byte[0];
            try
            {
                // Only the first posted file is read, and any others are ignored.
                HttpPostedFileBase filebase = files[0];
                //Get the stream content
                using (var fileStream = filebase.InputStream)
                {
                    //Convert it into memory stream
                    MemoryStream memStreamFile = fileStream as MemoryStream;
                    // A stream that is already a MemoryStream is used as is; any other stream is
                    // copied into a new one so ToArray can return its full contents.
                    if (memStreamFile == null)
                    {
                        memStreamFile = new MemoryStream();
                        fileStream.CopyTo(memStreamFile);
                    }
                    profilePhoto = memStreamFile.ToArray();
                }

                //Upload profie photo
                var objDomainController = _dcBL.GetDomain(SessionHelper.DCId);
                var objOffice365 = new Office365(objDomainController.UserName, objDomainController.Password);
                var isSuccess = objOffice365.SetUserThumbnailPhoto(objDomainController.Domain, SessionHelper.UserPrincipalName, profilePhoto);
                objOffice365.Dispose();
                // On success the caller's errorDescription is left unchanged; on failure it
                // becomes the admin text for 49070 followed by the helper's error.
                errorDescription = isSuccess ? errorDescription : FilterDescHelper.Admin(49070) + objOffice365.GetError();
                return isSuccess;
            }
            catch (Exception ex)
            {
                MethodBase mb = MethodInfo.GetCurrentMethod();
                // The exception is logged and swallowed, so the caller sees only false and
                // errorDescription keeps its incoming value.
                _eLogsBL.AddError(ExceptionType.Controller, String.Format(@"928) <<STACKTRACE>> Class: {0} Method: {1} Exception: {2}", mb.ReflectedType, mb.Name, ex.Message));
                return false;
            }
        }
    }
}
