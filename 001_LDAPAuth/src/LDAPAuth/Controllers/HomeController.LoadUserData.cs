/*
 * Writes a posted profile form back to the signed-in user's directory object. It binds to the
 * user's distinguished name from the session using the domain's bind account, then checks every
 * configured attribute against its profile rules before anything is written. Errors collect in the
 * caller's model, and any error stops the update. Otherwise non-blank values are copied section by
 * section and committed in one CommitChanges call. Exceptions are logged and reported only through
 * the false return value.
 */
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using LDAPAuth.Common;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Mvc;

namespace LDAPAuth.Controllers
{
    [Client]
    public partial class HomeController : ClientControllerBase
    {
        #region user data update
        /// <summary>
        /// The model is passed by ref so ErrorList, HasError and LastPasswordChange set here reach
        /// the caller. Returns true only once CommitChanges has succeeded.
        /// </summary>
        private bool LoadUserData(ref User userModel)
        {
            System.DirectoryServices.DirectoryEntry user = null;
            bool isSuccess = false;
            try
            {
                DomainControllerModel domain = _dcBL.GetDomain(GetDomainId());
                SetSecureFlags(domain.SslMode);
                
                String path = "LDAP://" + domain.DomainServer
                                + ":" + domain.DomainPort + "/" + SessionHelper.UserDistinguishName;

                // Binds with the stored bind account, not the user's own password, using the
                // authentication type held in OAuthType.
                user = new System.DirectoryServices.DirectoryEntry(path,domain.BDNUserName,domain.BDNPassword,OAuthType);
                
                var allADAttributes = _dcBL.GetAllADUserAttributes(GetDomainId(), ADSection.All, true);

                foreach (var attribute in allADAttributes)
                {
                    // Attributes with no profile settings are neither validated nor skipped later;
                    // only this check passes over them.
                    if (attribute.User_Profile_Attributes.Count == 0)
                        continue;

                    // Each field is read from the request under its mapped name, not under the
                    // directory attribute name.
                    string newValue = Request[attribute.MappedUserAttribute];
                    var profileAttribute = attribute.User_Profile_Attributes.First();

                    if (profileAttribute.IsReadOnly)
                    {
                        string existingADValue = profileAttribute.ADValue;
                        // With an empty directory value, a change means a non-blank post other
                        // than "NoDisplay". Otherwise any exact difference counts: stored "Sales"
                        // against posted "Sales " or a missing field is a change, and it is
                        // rejected for a read-only attribute.
                        bool isChanged = string.IsNullOrWhiteSpace(existingADValue)
                            ? !string.IsNullOrWhiteSpace(newValue) && newValue != "NoDisplay"
                            : existingADValue != newValue;
                        if (isChanged)
                        {
                            userModel.ErrorList.Add(LanguageManager.GetCaption("ImproperConfiguration", "", true) + " " + attribute.MappedUserAttribute);
                            continue;
                        }
                    }

                    // A mandatory field fails on null, empty or whitespace. "NoDisplay" passes
                    // this check, though the write loops below then skip it.
                    if (profileAttribute.IsMandatory && string.IsNullOrWhiteSpace(newValue))
                    {
                        userModel.ErrorList.Add(LanguageManager.GetCaption("RequiredField", "", true) + " " + attribute.MappedUserAttribute);
                    }
                }

                // Validation covers every attribute before this check, so the user sees all errors
                // at once and the directory stays untouched.
                if (userModel.ErrorList.Any())
                {
                    userModel.HasError = true;
                    return false;
                }

                // Each section loop skips blank and "NoDisplay" values, so this path never clears
                // an existing directory value.
                var profileList = allADAttributes.Where(x => x.Section == ADSection.General).ToList();

                if (profileList.Any())
                {
                    foreach (var attribute in profileList)
                    {
                        string value = Request[attribute.MappedUserAttribute];
                        if (value == "NoDisplay" || string.IsNullOrWhiteSpace(value))
                            continue;

                        user.Properties[attribute.ADAttribute].Value = value;
                    }

                    // Reads pwdLastSet from the bound entry before the commit and copies its
                    // string form into the model.
                    if (user.Properties.Contains("pwdLastSet"))
                    {
                        userModel.LastPasswordChange = user.Properties["pwdLastSet"][0].ToString();
                    }
                }

                var addressList = allADAttributes.Where(x => x.Section == ADSection.Address).ToList();
                if (addressList.Any())
                {
                    foreach (var attribute in addressList)
                    {
                        string value = Request[attribute.MappedUserAttribute];
                        if (value == "NoDisplay" || string.IsNullOrWhiteSpace(value))
                            continue;

                        user.Properties[attribute.ADAttribute].Value = value;

                        // Only the "co" attribute goes on to the lookup below; every other address
                        // attribute is done.
                        if (attribute.ADAttribute != "co")
                            continue;

                        var countries = _dcBL.GetCountries();
                        string userCountry = value;
                        var selectedCountry = countries.FirstOrDefault(x => x.Name == userCountry);
                        // The country's name from "co" is matched against the stored countries,
                        // and the match's id is written to the "c" attribute as well.
                        user.Properties["c"].Value = selectedCountry.id;
                    }
                }

                var organizationList = allADAttributes.Where(x => x.Section == ADSection.Organization).ToList();
                if (organizationList.Any())
                {
                    foreach (var attribute in organizationList)
                    {
                        string value = Request[attribute.MappedUserAttribute];
                        if (value == "NoDisplay" || string.IsNullOrWhiteSpace(value))
                            continue;

                        user.Properties[attribute.ADAttribute].Value = value;
                    }
                }

                var contactList = allADAttributes.Where(x => x.Section == ADSection.Contact).ToList();
                if (contactList.Any())
                {
                    foreach (var attribute in contactList)
                    {
                        string value = Request[attribute.MappedUserAttribute];
                        if (value == "NoDisplay" || string.IsNullOrWhiteSpace(value))
                            continue;

                        user.Properties[attribute.ADAttribute].Value = value;
                    }
                }

                System.Diagnostics.Trace.TraceInformation("User attributes updated");
                // All property changes made above go to the directory in this single call. Any
                // failure jumps to the catch, and isSuccess stays false.
                user.CommitChanges();
                isSuccess = true;
                // The cache is refreshed and the entry disposed on success here and again in the
                // catch, since no finally block covers both paths.
                if (user != null)
                {
                    user.RefreshCache();
                }
                if (user != null)
                {
                    user.Dispose();
                }
            }
            catch (Exception ex)
            {
                if (user != null)
                {
                    user.RefreshCache();
                }
                if (user != null)
                {
                    user.Dispose();
                }
                MethodBase methodReference = MethodBase.GetCurrentMethod();
                // The exception is logged with class and method names and not rethrown, so the
                // caller sees only the false result.
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("Method failed in {0}.{1}: {2}", methodReference.DeclaringType.Name, methodReference.Name, ex.Message));
            }
            return isSuccess;
        }
        #endregion
    }
}
