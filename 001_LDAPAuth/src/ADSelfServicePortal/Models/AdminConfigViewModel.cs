/*
 * Groups admin settings for a view: login attributes, domain controllers and languages as lists,
 * plus the admin and captcha configuration objects and the enabled captcha type.
 */
using LDAPAuth.Models;
using System.Collections.Generic;
using System.Web;

namespace ADSelfServicePortal.Models
{
    public class AdminConfigViewModel
    {
        /// <summary>
        /// The three lists start empty, so they are never null on a new instance; the other members
        /// stay null until assigned.
        /// </summary>
        public AdminConfigViewModel()
        {
            LoginAttributes = new List<LoginAttribute>();
            DomainControllerList = new List<DomainControllerModel>();
            Languages = new List<AdLanguage>();
        }
        public List<LoginAttribute> LoginAttributes { get; set; }
        public AdminConfiguration AdminConfiguration { get; set; }
        public CaptchaConfiguration CaptchaKeyConfiguration { get; set; }
        public string EnabledCaptchaType { get; set; }
        public List<DomainControllerModel> DomainControllerList { get; set; }
        public List<AdLanguage> Languages { get; set; }


    }
}
