/*
 * Checks a user's profile form against configured attribute rules and sends the accepted values to
 * Office 365; separately, it replaces the user's directory thumbnail photo with an uploaded image.
 * Both helpers load the current domain's settings from _dcBL and act on the signed-in user named
 * in SessionHelper. The sync path checks every attribute that has validations and collects all
 * messages in model.ErrorList, stopping before any remote call if there are errors. Otherwise it
 * gathers non-empty values from four sections into key/value pairs for Office365.SetUserProfile.
 * The upload path writes each posted file to the directory entry, then reads the stored bytes back
 * into a local image. Both catch exceptions, log them through _eLogsBL and return their status
 * flag instead of rethrowing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using ADSelfServicePortal.BusinessLayer;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using Google.Authenticator;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;

using System.Security.Cryptography;
using SyriNor.Controllers;
using System.Text.RegularExpressions;

namespace LDAPAuth.Controllers
{
    public partial class HomeController : ADSelfServicePortal.Helper.ClientControllerBase
    {
        #region MSOffice365UserSync
        /// <summary>
        /// Returns true only when validation passes and SetUserProfile reports success. Validation
        /// errors set model.IsError and return false before Office 365 is contacted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckMSOffice365UserSync(ref LDAPAuth.Models.User model)
        {
            // Scratch values are declared once and overwritten on each loop pass, so each one only
            // holds the current field's data.
            string fieldValue = "", requiredErrMsg = "", pattern = "", formatErrMsg = "", multiValue = "";
            bool isMultiValued = false;
            string[] arrayValues = null;
            // Starts false, so a thrown exception makes the method return false.
            bool syncStatus = false;
            try
            {
                #region Field Validation

                List<LDAPAuth.Models.UserProfile> lstProfile = _dcBL.GetAllADUserAttributes(GetDomainId(),
                    ADSelfServicePortal.Models.ADSection.All, true);
                foreach (var item in lstProfile)
                {
                    // Fields with no rules are never checked here, but they are still sent later
                    // if they belong to a synced section.
                    if (item.Validations.Count == 0)
                        continue;

                    fieldValue = Request[item.FieldName];
                    // Only the first validation entry is consulted; any further entries for the
                    // same field are ignored.
                    if (item.Validations.First().IsRegex)
                    {
                        pattern = item.Validations.First().Pattern;
                        // An empty pattern skips the format check. A format failure adds one
                        // message and then moves on, skipping the required check, so each field
                        // gets at most one error.
                        if (!string.IsNullOrEmpty(pattern) && !Regex.IsMatch(fieldValue, pattern))
                        {
                            formatErrMsg = string.Concat(LanguageManager.GetCaption(LanguageManager.ContentKeys.AutoProvision_Error_Country, "", true),
                                                         " : ", item.FieldName);
                            model.ErrorList.Add(formatErrMsg);
                            continue;
                        }
                    }

                    if (!item.Validations.First().IsRequired)
                        continue;

                    // For example, a required field posted as "abc" passes. If the field is empty
                    // or missing from the request, the required message is added.
                    if (!string.IsNullOrEmpty(fieldValue))
                        continue;

                    requiredErrMsg = string.Concat(LanguageManager.GetCaption(LanguageManager.ContentKeys.AutoProvision_Error_CountryRequired, "", true),
                                                   " : ", item.FieldName);
                    model.ErrorList.Add(requiredErrMsg);
                }

                // All fields are checked before this test, so every error is reported together
                // rather than stopping at the first one.
                if (model.ErrorList.Any())
                {
                    model.IsError = true;
                    return false;
                }

                #endregion

                #region Prepare Attributes

                // Only the General, Address, Telephones and Organization sections are sent.
                // Attributes in other sections are validated above but not synced.
                var lstGeneral = lstProfile.Where(n => n.Section == ADSelfServicePortal.Models.ADSection.General).ToList();
                ArrayList userAttributes = new ArrayList();
                if (lstGeneral.Any())
                {
                    foreach (var item in lstGeneral)
                    {
                        string attributeValue = Request[item.FieldName];
                        // A value equal to "--Select--" is dropped just like an empty one, so it
                        // is never added to the attribute list.
                        if (string.IsNullOrEmpty(attributeValue) || attributeValue == "--Select--")
                            continue;

                        // Only this attribute is split on commas. For example, "a,b" is sent as
                        // the array ["a","b"], while "a" stays a plain string. Commas in any other
                        // attribute are sent unchanged.
                        if (item.AttributeName == "SyncOnPremADUsersOnly")
                        {
                            multiValue = attributeValue;
                            isMultiValued = multiValue.Contains(",");
                            if (isMultiValued)
                            {
                                arrayValues = multiValue.Split(',');
                                userAttributes.Add(new KeyValuePair<string, object>(item.AttributeName, arrayValues));
                                continue;
                            }
                        }

                        userAttributes.Add(new KeyValuePair<string, object>(item.AttributeName, attributeValue));
                    }
                }

                // The Address, Telephones and Organization sections below use the same empty and
                // placeholder filtering, without any splitting.
                var lstAddress = lstProfile.Where(n => n.Section == ADSelfServicePortal.Models.ADSection.Address).ToList();
                if (lstAddress.Any())
                {
                    foreach (var item in lstAddress)
                    {
                        string attributeValue = Request[item.FieldName];
                        if (string.IsNullOrEmpty(attributeValue) || attributeValue == "--Select--")
                            continue;

                        userAttributes.Add(new KeyValuePair<string, object>(item.AttributeName, attributeValue));
                    }
                }

                var lstTelephones = lstProfile.Where(n => n.Section == ADSelfServicePortal.Models.ADSection.Telephones).ToList();
                if (lstTelephones.Any())
                {
                    foreach (var item in lstTelephones)
                    {
                        string attributeValue = Request[item.FieldName];
                        if (string.IsNullOrEmpty(attributeValue) || attributeValue == "--Select--")
                            continue;

                        userAttributes.Add(new KeyValuePair<string, object>(item.AttributeName, attributeValue));
                    }
                }

                var lstOrganization = lstProfile.Where(n => n.Section == ADSelfServicePortal.Models.ADSection.Organization).ToList();
                if (lstOrganization.Any())
                {
                    foreach (var item in lstOrganization)
                    {
                        string attributeValue = Request[item.FieldName];
                        if (string.IsNullOrEmpty(attributeValue) || attributeValue == "--Select--")
                            continue;

                        userAttributes.Add(new KeyValuePair<string, object>(item.AttributeName, attributeValue));
                    }
                }

                #endregion

                LDAPAuth.Models.DomainControllerModel domainController = _dcBL.GetDomain(GetDomainId());

                // Connects with the domain's configured account credentials rather than the
                // signed-in user's credentials.
                Office365 office365 = new Office365(domainController.AccountUsername,
                                                  domainController.AccountPassword);
                // Updates the profile of SessionHelper.Username under the domain's root domain.
                // The returned flag becomes this method's result.
                syncStatus = office365.SetUserProfile(domainController.RootDomain,
                                                              SessionHelper.Username,
                                                              userAttributes);
                office365.Dispose();
            }
            catch (Exception ex)
            {
                // The log entry records the declaring class, the method name and the full
                // exception text.
                MethodBase m = MethodBase.GetCurrentMethod();
                _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller,
                    string.Format("Exception - {0}({1}) , {2}", m.DeclaringType.Name, m.Name, ex.ToString()));
            }
            return syncStatus;
        }

        /// <summary>
        /// Returns true once at least one posted file has been written to thumbnailPhoto. result
        /// receives the local name, username plus ".jpg". Every file targets the same entry and
        /// file name, so when several files are posted the last one wins.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ImageUpload(HttpFileCollectionBase files, ref string result)
        {
            DirectoryEntry entry = null;
            bool status = false;
            try
            {
                LDAPAuth.Models.User model = new LDAPAuth.Models.User();
                int fCounter = 0;
                while (fCounter < files.Count)
                {
                    HttpPostedFileBase photoFile = files[fCounter];
                    // Domain settings are reloaded and a new DirectoryEntry is bound for each
                    // file. It points at the signed-in user's distinguished name on the configured
                    // domain controller.
                    LDAPAuth.Models.DomainControllerModel domainController = _dcBL.GetDomain(GetDomainId());
                    SetSecureFlags(domainController.LdapPort.ToString());
                    var userDC = "LDAP://" + domainController.DomainController + "/" + SessionHelper.UserDistinguishName;
                    entry = new DirectoryEntry(userDC, domainController.AccountUsername, domainController.AccountPassword, OAuthType);

                    if (entry != null && files.Count != 0)
                    {
                        // The existing photo is removed and committed before the new one is
                        // written.
                        model.UserPhoto = entry.Properties["thumbnailPhoto"].Value as byte[];
                        if (model.UserPhoto != null)
                        {
                            entry.Properties["thumbnailPhoto"].Remove(model.UserPhoto);
                            entry.CommitChanges();
                        }

                        // The upload is staged on disk under a fixed name built from the username,
                        // not from the uploaded file's name, so its bytes can be read back.
                        string fileName = HttpContext.Server.MapPath("~/Photo/") + SessionHelper.Username + ".jpg";
                        photoFile.SaveAs(fileName);
                        model.PhotoFileName = SessionHelper.Username + ".jpg";

                        string uploadedPath = HttpContext.Server.MapPath("~/Photo/") + model.PhotoFileName;
                        model.UserPhoto = System.IO.File.ReadAllBytes(uploadedPath);
                        // Clearing before adding leaves exactly one value in thumbnailPhoto.
                        entry.Properties["thumbnailPhoto"].Clear();
                        entry.Properties["thumbnailPhoto"].Add(model.UserPhoto);
                        entry.CommitChanges();

                        // The staged copy is deleted once its bytes have been committed to the
                        // directory.
                        if (System.IO.File.Exists(uploadedPath))
                        {
                            System.IO.File.Delete(uploadedPath);
                        }

                        // Reads back what the directory now holds and decodes it through the
                        // Bitmap type converter. The image is saved to the same local path, so the
                        // file left on disk reflects the stored value rather than the raw upload.
                        model.UserPhoto = entry.Properties["thumbnailPhoto"].Value as byte[];
                        if (model.UserPhoto != null)
                        {
                            string photoPath = HttpContext.Server.MapPath("~/Photo/") + SessionHelper.Username + ".jpg";
                            byte[] imageBytes = model.UserPhoto;
                            TypeConverter tc = TypeDescriptor.GetConverter(typeof(Bitmap));
                            using (Bitmap bitmapData = (Bitmap)tc.ConvertFrom(imageBytes))
                                bitmapData.Save(photoPath);
                            model.PhotoFileName = SessionHelper.Username + ".jpg";
                        }

                        string browser = Request.Browser.Browser.ToString();
                        // For this browser, only the last backslash-separated segment of the
                        // client-supplied file name is kept in fileName.
                        if (browser == "IE" || browser == "InternetExplorer")
                        {
                            string[] fileParts = photoFile.FileName.Split(new char[]
                            {
                                '\\'
                            });
                            fileName = fileParts[fileParts.Length - 1];
                        }

                        result = model.PhotoFileName;
                        status = true;
                    }

                    // Each iteration closes and disposes its entry, so the next file binds a fresh
                    // one.
                    if (entry != null)
                    {
                        entry.Close();
                    }
                    if (entry != null)
                    {
                        entry.Dispose();
                    }
                    fCounter++;
                }
            }
            catch (Exception ex)
            {
                // On an exception, only the current entry is released before logging. The status
                // from files completed earlier is still returned.
                if (entry != null)
                {
                    entry.Close();
                }
                if (entry != null)
                {
                    entry.Dispose();
                }
                MethodBase m = MethodBase.GetCurrentMethod();
                _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller,
                    string.Format("Exception - {0}({1}) , {2}", m.DeclaringType.Name, m.Name, ex.ToString()));
            }
            return status;
        }
        #endregion
    }
}
