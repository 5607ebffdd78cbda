/*
 * Carries domain-controller setup data for a view: the controller list and the selected
 * controller's details, DC configurations, MFA types, questions and question attributes, and SMTP
 * settings. User profile attributes are split into general, address, telephone and other groups.
 */
using LDAPAuth.Models;
using System.Collections.Generic;
using System.Web;


namespace ADSelfServicePortal.Models
{
    public class ConfigurationViewModel
    {
        /// <summary>
        /// Every list starts empty, so none is null on a new instance; DomainControllerDetails,
        /// DcConfigurations and SmtpSettings stay null until assigned.
        /// </summary>
        public ConfigurationViewModel()
        {
            DomainControllerList = new List<DomainControllerModel>();
            MFATypeList = new List<MFATypes>();
            GeneralAttributes = new List<UserProfile>();
            OtherAttributes = new List<UserProfile>();
            AddressAttributes = new List<UserProfile>();
            TelephoneAttributes = new List<UserProfile>();
            MfaQuestions = new List<MFAQuestion>();
            MfaQuestionAttributes = new List<MFAQuestionAttribute>();
        }
        public List<DomainControllerModel> DomainControllerList { get; set; }
        public List<MFATypes> MFATypeList { get; set; }
        public DomainControllerModel DomainControllerDetails { get; set; }
        public DCConfigurations DcConfigurations { get; set; }
        public List<UserProfile> GeneralAttributes { get; set; }
        public List<UserProfile> AddressAttributes { get; set; }
        public List<UserProfile> TelephoneAttributes { get; set; }
        public List<UserProfile> OtherAttributes { get; set; }
        public MFASMTP SmtpSettings { get; set; }
        public List<MFAQuestion> MfaQuestions { get; set; }
        public List<MFAQuestionAttribute> MfaQuestionAttributes { get; set; }
    }
}
