/*
 * Serves two anonymous pages of the account-unlock flow. UnlockAccount collects contact details
 * from the machine registry, captcha settings from the stored admin configuration, and the domain
 * controllers whose unlock settings allow the mode named by q. It then renders the unlock view
 * with all of these in ViewBag. UnlockADUserAccount reads the same registry contact details and
 * sends the user back to the unlock start page unless a domain has already been selected.
 * Otherwise it picks the with-password or without-password view from q.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.Mvc;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Web.UI.WebControls;
using System.DirectoryServices.ActiveDirectory;
using System.Management.Automation;
using Microsoft.Win32;
using Newtonsoft.Json;
using LDAPAuth.Models;
using LDAPAuth.Helper;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;

namespace LDAPAuth.Controllers
{
    public partial class HomeController : ClientControllerBase
    {
        #region "  Unlock AD Account  "

        /// <summary>
        /// Anonymous entry point. q selects which unlock mode's domain controllers are listed, and
        /// it is handed to the view so the next step keeps the same mode.
        /// </summary>
        [AllowAnonymous]
        public ActionResult UnlockAccount(string q)
        {
            // Loaded before the registry block so the captcha step below can use it. A null result
            // just skips captcha setup.
            AdminConfiguration adminConfigurations = _dcBL.GetAdminConfig();

            try
            {
                // Uses the 64-bit registry view explicitly, so a 32-bit process reads the same key
                // as a 64-bit one.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Opened writable so that a missing key can be created in place. A newly
                    // created key has no Email or Phone values, so the view gets neither.
                    RegistryKey homeKey = key.OpenSubKey("Windows", true);
                    if (homeKey == null)
                    {
                        homeKey = key.CreateSubKey("Windows");
                    }
                    var email = homeKey.GetValue("Email");
                    var phone = homeKey.GetValue("Phone");
                    if (email != null)
                    {
                        // Prefixed with mailto: so the view can use it directly as a link target.
                        ViewBag.Email = "mailto:" + email.ToString();
                    }
                    if (phone != null)
                    {
                        ViewBag.PhoneNumber = phone;
                    }
                    homeKey.Dispose();
                    key.Flush();
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                // A registry failure, such as lacking permission to create the key, is logged with
                // the controller and method name, and the page continues without contact details.
                System.Reflection.MethodBase methodInfo = System.Reflection.MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("{0}/{1} - Registry: {2}", methodInfo.DeclaringType.Name, methodInfo.Name, ex.Message));
            }

            // Captcha is set up only when ConfigurationSetup is 1 and a security JSON string is
            // stored.
            if (adminConfigurations != null && adminConfigurations.ConfigurationSetup == 1 && !string.IsNullOrEmpty(adminConfigurations.SetSecurityConfigurations))
            {
                try
                {
                    SecurityConfiguration securityConfigurations = (SecurityConfiguration)JsonConvert.DeserializeObject(adminConfigurations.SetSecurityConfigurations, typeof(SecurityConfiguration));
                    if (securityConfigurations != null)
                    {
                        var securityCaptchaSettings = securityConfigurations.SecurityCaptcha;
                        // The first captcha entry's flag decides the mode. When it is enabled, an
                        // 8-character verification code is generated; otherwise the site key of
                        // the first Image-type entry is exposed. If the list is empty or has no
                        // Image entry, the resulting exception is caught below and logged.
                        if (securityCaptchaSettings.Captcha[0].IsCaptchaEnable)
                        {
                            var verificationCode = CaptchaHelper.GetRandomText(8, true);
                            ViewBag.VerificationCode = verificationCode;
                        }
                        else
                        {
                            var securityCaptcha = securityCaptchaSettings.Captcha.FirstOrDefault(x => x.CaptchaType == CaptchaType.Image);
                            ViewBag.Captcha = securityCaptcha.SiteKey;
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Reflection.MethodBase methodInfo = System.Reflection.MethodInfo.GetCurrentMethod();
                    _eLogsBL.AddError(ExceptionType.Controller, string.Format("{0}/{1} - {2}", methodInfo.DeclaringType.Name, methodInfo.Name, ex.Message));
                }
            }

            // A controller is kept only if its JSON configuration carries unlock settings that
            // enable the mode in q. Controllers with an empty configuration string, or whose
            // settings deserialize to null, are skipped.
            var domainControllers = _dcBL.GetDomainControllersList();

            var dcName = new List<DomainControllerModel>();
            if (domainControllers != null)
            {
                foreach (var dc in domainControllers)
                {
                    if (string.IsNullOrEmpty(dc.SetDomainControllerConfigurations))
                    {
                        continue;
                    }

                    var dcConfigurations = (DCConfigurations)JsonConvert.DeserializeObject(dc.SetDomainControllerConfigurations, typeof(DCConfigurations));

                    if (dcConfigurations == null || dcConfigurations.AccountUnlockSettings == null)
                    {
                        continue;
                    }

                    // The two checks are independent, but q can equal at most one of the two
                    // names, so a controller is added at most once. Any other q leaves the list
                    // empty.
                    if (q == DomainQueryString.lua.ToString() && dcConfigurations.AccountUnlockSettings.EnableAccountUnlockPassword)
                    {
                        dcName.Add(dc);
                    }

                    if (q == DomainQueryString.lnua.ToString() && dcConfigurations.AccountUnlockSettings.EnableAccountUnlockWithoutPassword)
                    {
                        dcName.Add(dc);
                    }
                }
            }
            ViewBag.DomainControllers = dcName;

            // Set unconditionally, whatever the per-controller settings read above.
            ViewBag.IsUnlockPasswordEnabled = true;
            ViewBag.QueryString = q;
            return View(nameof(HomeController.UnlockAccount));
        }

        [AllowAnonymous]
        public ActionResult UnlockADUserAccount(string q)
        {
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    RegistryKey homeKey = key.OpenSubKey("Windows", true);
                    if (homeKey == null)
                    {
                        homeKey = key.CreateSubKey("Windows");
                    }
                    var email = homeKey.GetValue("Email");
                    var phone = homeKey.GetValue("Phone");
                    if (email != null)
                    {
                        ViewBag.Email = "mailto:" + email.ToString();
                    }
                    if (phone != null)
                    {
                        ViewBag.PhoneNumber = phone;
                    }
                    key.Flush();
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                System.Reflection.MethodBase methodInfo = System.Reflection.MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("{0}/{1} - Registry: {2}", methodInfo.DeclaringType.Name, methodInfo.Name, ex.Message));
            }

            // Handles a direct link: if no domain was chosen on the first page, the user is
            // redirected back to the unlock start page.
            if (string.IsNullOrEmpty(DomainHelper.GetSelectedDomain()))
            {
                return Redirect(QueryStringDomain.UnlockAccount);
            }

            // Only lnua selects the without-password view. Every other q, including null, falls
            // through to the with-password view.
            if (q == DomainQueryString.lnua.ToString())
            {
                return View("UnlockWithoutPassword");
            }
            return View("UnlockWithPassword");
        }

        #endregion
    }
}
