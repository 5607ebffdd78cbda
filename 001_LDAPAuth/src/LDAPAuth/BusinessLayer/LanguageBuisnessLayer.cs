/*
 * Passes language requests to a LanguageManager created once per instance. It covers lookups of
 * one language or all of them, adds and deletes that report a StatusModel, and reads of Office 365
 * language records.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using LDAPAuth.Models;
using LDAPAuth.DAL;
using ADSelfServicePortal.Models;

namespace LDAPAuth.BusinessLayer
{
    public class LanguageBuisnessLayer
    {
        LanguageManager manager;

        public LanguageBuisnessLayer()
        {
            manager = new LanguageManager();
        }

        public AdLanguage GetLanguageDetails(int langId)
        {
            return manager.GetLanguageDetails(langId);
        }

        public List<AdLanguage> GetAllLanguage()
        {
            return manager.GetAllLanguage();
        }

        /// <summary>
        /// The outcome comes back as the manager's StatusModel, not a bool as in the other business
        /// layers.
        /// </summary>
        public StatusModel AddLanguage(AdLanguage language)
        {
            return manager.AddLanguage(language);
        }

        public StatusModel DeleteLanguage(int languageId)
        {
            return manager.DeleteLanguage(languageId);
        }

        /// <summary>
        /// Get records from office 365 language table
        /// </summary>
        /// <param name="lang">Short code if any, e.g: en, hi, gu etc</param>
        /// <returns></returns>
        public List<Office365Language> GetAllOffice365Language(string lang="")
        {
            // The default empty lang is passed on as is, and the manager decides how it narrows
            // the records.
            return manager.GetOffice365Languages(lang);
        }
    }
}
