/*
 * Builds the view data for the anonymous login page before rendering it. It reads the LDAP server
 * name and port from the 64-bit local-machine registry and logs any failure there instead of
 * throwing. It then loads the languages, the domain controllers and, when login captcha is
 * enabled, an eight-character captcha text from the admin configuration. Last, it either shows the
 * blocked state or, when no error code is given, calls the session and cookie helpers before
 * returning the view.
 */
using System;
using ADSelfServicePortal.Models;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using Microsoft.Win32;
using System.Reflection;
using System.Web.Security;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Captcha = LDAPAuth.Models.Captcha;
using LDAPAuth.Models;
using LDAPAuth.Helper;
using ADSelfServicePortal.Helper;

namespace LDAPAuth.Controllers
{
    public partial class HomeController : ClientControllerBase
    {
        /// <summary>
        /// The login page will open by calling this action.
        /// This action will prepare the open login
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ActionResult Login(string userName = "", string dcName = "", string errorCode = "", bool isBlocked = false)
        {
            List<AdLanguage> allLanguages = null;
            List<DomainControllerModel> domainControllerList = null;
            AdminConfiguration adminConfiguration = null;
            dynamic domainName = null, ldapPort = null;
            string captcha;
            Captcha adCaptcha;
            try
            {
                using (RegistryKey registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // CreateSubKey opens the key writable and creates it when absent, so a missing
                    // key yields an empty key rather than an error.
                    RegistryKey getRegistry = registry.CreateSubKey(_softwareRegistryPath, true);
                    if (getRegistry != null)
                    {
                        domainName = getRegistry.GetValue("LdapServerName");
                        // GetValue returns null when the value is absent, leaving ADName null for
                        // the view.
                        ViewBag.ADName = domainName != null ? domainName.ToString() : null;
                        ldapPort = getRegistry.GetValue("LdapPort");
                    }
                    getRegistry?.Dispose();
                    // LdapPort is set only when the registry holds it, so the view must cope with
                    // it being unset.
                    if (ldapPort != null)
                    {
                        ViewBag.LdapPort = ldapPort;
                    }
                }
            }
            catch (Exception ex)
            {
                // A registry failure is logged and the page still renders without server name or
                // port.
                MethodBase methodName = MethodBase.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, $"Error: {methodName?.DeclaringType}, Method Name: {methodName}, " +
                                                                  $"Exception Message:{ex.Message}");
            }

            allLanguages = _eLangBL.GetAllLanguage();
            ViewBag.LoadLanguages = allLanguages;

            adminConfiguration = _dcBL.GetAdminConfig();
            if (adminConfiguration != null)
            {
                // The domain controller list is loaded only when the configured DomainController
                // value is non-empty.
                if (adminConfiguration.DomainController.Length > 0)
                {                  
                        domainControllerList = _dcBL.GetDomainControllersList();
                        ViewBag.SelectSingleDomain = domainControllerList;               
                }

                SecurityConfiguration result = adminConfiguration.Security;
                if (result != null)
                {
                    captcha = string.Empty;
                    if (result.IsLoginCaptcha)
                    {
                        // The first active captcha picks the style: Numeric uses GetRandomText(8),
                        // and any other setting, or no active entry, uses GetRandomText(8, true).
                        adCaptcha = result.SecurityCaptcha.Captcha.FirstOrDefault(value => value.IsActive);
                        if (adCaptcha != null && adCaptcha.SetCaptcha == Captcha.Numeric)
                        {
                            captcha = CaptchaHelper.GetRandomText(8);
                        }
                        else
                        {
                            captcha = CaptchaHelper.GetRandomText(8, true);
                        }
                        ViewBag.Captcha = captcha;
                    }
                }
            }

            // Blocked requests return early, skipping the session and cookie calls below.
            if (isBlocked)
            {
                ViewBag.SessionExpired = false;
                ViewBag.ISLoginBlocked = isBlocked;
                return View();
            }
            // Only a request without an error code disposes the session and removes the cookie.
            if (string.IsNullOrWhiteSpace(errorCode))
            {
                LDAPAuth.Helper.SessionHelper.Dispose(true);
                Cookies.RemoveCookie();
            }
            ViewBag.SessionExpired = false;
            return View();
        }
    }
}
