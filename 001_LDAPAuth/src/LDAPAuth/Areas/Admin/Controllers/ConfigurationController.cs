/*
 * Serves the admin configuration screens for a domain controller. Each domain controller keeps its
 * policies as one JSON string in Configurations. The GET actions load that string, deserialize it
 * into DCConfigurations and pass it to a partial view. The policy POST actions read, change and
 * write it back: they load the domain, deserialize the whole string, replace one section,
 * re-serialize, tag an AuditAction and call EditDomain. Attribute and question actions hand their
 * work straight to the business layer and turn its status code into a localized message through
 * LanguageManager.GetErrorDesc.
 */
using ADSelfServicePortal.Models;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace LDAPAuth.Areas.Admin.Controllers
{
    /// <summary>
    /// The Admin attribute is applied at class level, so it covers every action here; _dcBL and
    /// _userBL are not declared in this class body and come from the base type.
    /// </summary>
    [Admin]
    public class ConfigurationController : ControllerBase
    {
        ///<summary>
        /// Used to insert optional AuthenticationTypes values into the DirectoryEntry 
        /// constructor during LDAP service bind operations.
        ///</summary>
        AuthenticationTypes _authTypes = AuthenticationTypes.Secure | AuthenticationTypes.Sealing | AuthenticationTypes.Signing | AuthenticationTypes.ServerBind;

        ///<summary>
        /// Used to insert optional PasswordEncodingMethod values into the DirectoryEntry
        /// constructor during LDAP service bind operations for the purpose of using the 
        /// DirectoryEntry.Password method to set a password.
        ///</summary>
        PasswordEncodingMethod _passwordEncoding = PasswordEncodingMethod.PasswordEncodingSsl;

        [HttpGet]
        public ActionResult Index()
        {

            //GETING CONFIGURATIONS DATA
            List<DomainControllerModel> dcs = _dcBL.GetDomainControllersList();
            // Only the list of domain controllers is loaded here; their per-controller
            // configurations are fetched later by the policy actions, keyed on dcId.
            ConfigurationViewModel configurationViewModel = new ConfigurationViewModel() { DomainControllerList = dcs };
            // PartialView with only a model picks the view named after the action, so each action
            // here renders its own partial.
            return PartialView(configurationViewModel);

        }

        /// <summary>
        /// Basic policy configurations
        /// </summary>
        /// <param name="dcId"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult BasicPolicy(int dcId)
        {

            // GETING BASIC POLICY CONFIGURATIONS DATA
            DomainControllerModel domainController = _dcBL.GetDomain(dcId);
            // The whole configuration is deserialized even though this screen shows only the basic
            // policy, so the view chooses which section to read.
            ConfigurationViewModel configurationViewModel = new ConfigurationViewModel
            {
                DcConfigurations = JsonConvert.DeserializeObject<DCConfigurations>(domainController.Configurations)
            };
            return PartialView(configurationViewModel);
        }

        /// <summary>
        /// Advance policy configurations
        /// </summary>
        /// <param name="dcId"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult AdvancePolicy(int dcId)
        {
            //GETING CONFIGURATIONS DATA
            DomainControllerModel domainController = _dcBL.GetDomain(dcId);
            // Same loading as BasicPolicy; only the rendered view differs, chosen by the action
            // name.
            ConfigurationViewModel configurationViewModel = new ConfigurationViewModel
            {
                DcConfigurations = JsonConvert.DeserializeObject<DCConfigurations>(domainController.Configurations)
            };
            return PartialView(configurationViewModel);
        }

        /// <summary>
        /// Password policy configurations
        /// </summary>
        /// <param name="dcId"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult PasswordPolicy(int dcId)
        {
            //GETING PASSWORD POLIVY CONFIGURATIONS DATA
            DomainControllerModel domainController = _dcBL.GetDomain(dcId);
            // Same loading as BasicPolicy; the password complexity section is read from the full
            // configuration by the PasswordPolicy view.
            ConfigurationViewModel configurationViewModel = new ConfigurationViewModel
            {
                DcConfigurations = JsonConvert.DeserializeObject<DCConfigurations>(domainController.Configurations)
            };
            return PartialView(configurationViewModel);
        }

        /// <summary>
        /// To get User profile view
        /// </summary>
        /// <param name="dcId"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult UserProfilePolicy(int dcId)
        {
            // All sections are fetched in one call and then split in memory by SectionId, rather
            // than making one call per section.
            List<UserProfile> AllAttributes = _dcBL.GetAllADUserAttributes(dcId, ADSection.All, false);

            // Only General, Address, Telephone and Other are split out; an attribute with any
            // other SectionId lands in no list and is not shown.
            ConfigurationViewModel configurationViewModel = new ConfigurationViewModel()
            {
                GeneralAttributes = AllAttributes.Where(c => c.SectionId == ADSection.General).ToList(),
                AddressAttributes = AllAttributes.Where(c => c.SectionId == ADSection.Address).ToList(),
                TelephoneAttributes = AllAttributes.Where(c => c.SectionId == ADSection.Telephone).ToList(),
                OtherAttributes = AllAttributes.Where(c => c.SectionId == ADSection.Other).ToList(),
            };
            return PartialView(configurationViewModel);
        }

        /// <summary>
        /// To open layout for add custom attribute
        /// </summary>
        /// <param name="dcId"></param>
        /// <param name="attributeId"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult AddCustomAttribute(int dcId, int attributeId = 0)
        {
            // An attributeId of 0 (the default) means a new attribute, so nothing is loaded from
            // the store.
            if (attributeId == 0)
            {
                // A blank profile still carries DcId and IsCustomAttribute = true, so the posted
                // form already holds them when it is saved.
                return PartialView(new UserProfile { DcId = dcId, IsCustomAttribute = true });
            }
            // A non-zero attributeId loads the stored attribute so the same popup can edit it.
            UserProfile userProfile = _dcBL.GetADAttributeDetails(dcId, attributeId);
            return PartialView(userProfile);
        }

        /// <summary>
        /// To insert and update custom attribute
        /// </summary>
        /// <param name="userProfile"></param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult AddCustomAttribute(UserProfile userProfile)
        {
            // CHECK WHETHER IS CUSTOM ATTRIBUTE FROM CUSTOM POPUP
            StatusModel adProfileResponse = userProfile.Id != 0 ? _dcBL.UpdateADAttributeDetails(userProfile) : _dcBL.AddCustomADAttribute(userProfile);

            // The POST picks add or update from userProfile.Id: Id 0 calls AddCustomADAttribute,
            // any other Id calls UpdateADAttributeDetails. The reply returns the raw ErrorCode and
            // also its localized text in ErrorReason.
            return Json(new StatusModel { IsSuccess = adProfileResponse.IsSuccess, ErrorCode = adProfileResponse.ErrorCode, ErrorReason = LanguageManager.GetErrorDesc(adProfileResponse.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// To get multi-factor auth view
        /// </summary>
        /// <param name="dcId"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult MultiFactorAuthentication(int dcId)
        {
            //GETING CONFIGURATIONS DATA
            DomainControllerModel domainController = _dcBL.GetDomain(dcId);
            //MFA SMTP SETTINGS
            MFASMTP sMTPSettings = _userBL.GetSMTPSettings();
            // The MFA screen combines the stored configuration with lookup data: MFA types, SMTP
            // settings (read without a dcId), all questions, and question attributes filtered by
            // this controller's ControllerType.
            ConfigurationViewModel configurationViewModel = new ConfigurationViewModel
            {
                DcConfigurations = JsonConvert.DeserializeObject<DCConfigurations>(domainController.Configurations),
                MFATypeList = _dcBL.GetMFATypes(),
                SmtpSettings = sMTPSettings,
                DomainControllerDetails = domainController,
                MfaQuestions = _dcBL.GetAllQuestions(),
                MfaQuestionAttributes = _dcBL.GetAllQuestionsAttributes(domainController.ControllerType),
            };

            return PartialView(configurationViewModel);
        }

        /// <summary>
        /// To delete custom attribute
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult DeleteUserAttribute(int id)
        {
            // Deletion is by attribute id alone; no dcId is passed.
            StatusModel statusModel = _dcBL.DeleteAdAttribute(id);
            // In this reply the ErrorCode field holds the localized description rather than the
            // raw code, unlike the AddCustomAttribute reply.
            return Json(new { isSuccess = statusModel.IsSuccess, ErrorCode = LanguageManager.GetErrorDesc(statusModel.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// To edit a basic policy configurations
        /// </summary>
        /// <param name="dcId"></param>
        /// <param name="basicPolicy"></param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult UpdateBasicPolicy(int dcId, BasicPolicy basicPolicy)
        {
            //To get existing configurations
            DomainControllerModel domain = _dcBL.GetDomain(dcId);
            // Loading and deserializing the stored configuration first keeps the other sections
            // unchanged; only BasicPolicy is replaced below.
            DCConfigurations dCConfigurations = JsonConvert.DeserializeObject<DCConfigurations>(domain.Configurations);
            //Assigning updated basic policy to existing configurations
            dCConfigurations.BasicPolicy = basicPolicy;
            // The changed object is serialized back over the same Configurations string that
            // EditDomain saves.
            domain.Configurations = JsonConvert.SerializeObject(dCConfigurations);
            // AuditAction must be set before EditDomain so the edit is recorded as a basic policy
            // change.
            domain.AuditAction = AuditAction.UpdateBasicPolicy;
            //To edit DC Configurations and update basic policy
            DomainControllerModel EditedDomain = _dcBL.EditDomain(domain);
            // The message key depends only on IsSuccess, so a true result maps to
            // "LangDCUpdateSuccess" and a false one to "LangDCUpdateFailed".
            return Json(new
            {
                isSuccess = EditedDomain.IsSuccess,
                ErrorCode = LanguageManager.GetErrorDesc(EditedDomain.IsSuccess ? "LangDCUpdateSuccess" : "LangDCUpdateFailed")
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// To edit a advance policy configurations
        /// </summary>
        /// <param name="dcId"></param>
        /// <param name="advancedPolicy"></param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult UpdateAdvancedPolicy(int dcId, AdvancedPolicy advancedPolicy)
        {
            // Same read, change and write steps as UpdateBasicPolicy, applied to the advanced
            // policy section.
            DomainControllerModel domainController = _dcBL.GetDomain(dcId);
            DCConfigurations dCConfigurations = JsonConvert.DeserializeObject<DCConfigurations>(domainController.Configurations);
            // Only AdvancedPolicy is replaced; BasicPolicy, PasswordComplexity and MFA keep their
            // stored values.
            dCConfigurations.AdvancedPolicy = advancedPolicy;
            domainController.Configurations = JsonConvert.SerializeObject(dCConfigurations);
            // The audit tag marks this edit as an advanced policy change, set before EditDomain as
            // in the other updates.
            domainController.AuditAction = AuditAction.UpdateAdvancePolicy;
            DomainControllerModel EditedDomain = _dcBL.EditDomain(domainController);
            return Json(new
            {
                isSuccess = EditedDomain.IsSuccess,
                ErrorCode = LanguageManager.GetErrorDesc(EditedDomain.IsSuccess ? "LangDCUpdateSuccess" : "LangDCUpdateFailed")
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// To edit password policy
        /// </summary>
        /// <param name="dcId"></param>
        /// <param name="passwordComplexity"></param>
        /// <returns></returns>        
        [HttpPost]
        public JsonResult UpdatePasswordPolicy(int dcId, PasswordComplexity passwordComplexity)
        {
            // Same read, change and write steps as UpdateBasicPolicy, applied to the password
            // complexity section.
            DomainControllerModel domain = _dcBL.GetDomain(dcId);
            DCConfigurations dCConfigurations = JsonConvert.DeserializeObject<DCConfigurations>(domain.Configurations);
            // The posted PasswordComplexity replaces the stored one in full, so any field the form
            // does not post comes back at its default.
            dCConfigurations.PasswordComplexity = passwordComplexity;
            domain.Configurations = JsonConvert.SerializeObject(dCConfigurations);
            // The audit tag marks this edit as a password policy change.
            domain.AuditAction = AuditAction.UpdatePasswordPolicy;
            DomainControllerModel EditedDomain = _dcBL.EditDomain(domain);
            return Json(new
            {
                isSuccess = EditedDomain.IsSuccess,
                ErrorCode = LanguageManager.GetErrorDesc(EditedDomain.IsSuccess ? "LangDCUpdateSuccess" : "LangDCUpdateFailed")
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// To edit user attribute
        /// </summary>
        /// <param name="id"></param>
        /// <param name="isEnabled"></param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult EditUserAttribute(int id, bool isEnabled)
        {
            // Toggles one attribute's enabled flag by its id, with no dcId or configuration
            // reload.
            StatusModel statusModel = _dcBL.UpdateAdUserAttributes(id, isEnabled);
            return Json(new { isSuccess = statusModel.IsSuccess, ErrorCode = LanguageManager.GetErrorDesc(statusModel.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// To update mfa policy
        /// </summary>
        /// <param name="multiFactorSettings"></param>
        /// <param name="dcId"></param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult UpdateMFAPolicy(MFA multiFactorSettings, int dcId)
        {
            DomainControllerModel domainController = _dcBL.GetDomain(dcId);
            // The stored configuration is needed here to keep the question settings of MFA types
            // that are not the enabled one.
            DCConfigurations configurations = JsonConvert.DeserializeObject<DCConfigurations>(domainController.Configurations);
            // ADQuestions comes from the post only when the enabled type is AdQuestion, otherwise
            // from storage. For example, with EnabledMfaTypeId = SystemDefinedQuestion the stored
            // ADQuestions are kept.
            multiFactorSettings.ADQuestions = multiFactorSettings.EnabledMfaTypeId == ADSelfServicePortal.Models.MfaTypes.AdQuestion ? multiFactorSettings.ADQuestions : configurations.MFA.ADQuestions;
            // The same rule applies to SystemQuestionVerificationCriteria, which is taken from the
            // post only when SystemDefinedQuestion is the enabled type.
            multiFactorSettings.SystemQuestionVerificationCriteria = multiFactorSettings.EnabledMfaTypeId == ADSelfServicePortal.Models.MfaTypes.SystemDefinedQuestion ? multiFactorSettings.SystemQuestionVerificationCriteria : configurations.MFA.SystemQuestionVerificationCriteria;
            // Every other MFA field comes wholesale from the posted object, replacing the stored
            // MFA section.
            configurations.MFA = multiFactorSettings;
            domainController.Configurations = JsonConvert.SerializeObject(configurations);
            // Of the update actions shown, only this one sets UpdateMFAPolicy before calling
            // EditDomain, together with the UpdateMFA audit action.
            domainController.UpdateMFAPolicy = true;
            domainController.AuditAction = AuditAction.UpdateMFA;
            DomainControllerModel updatedDomain = _dcBL.EditDomain(domainController);
            return Json(new
            {
                isSuccess = updatedDomain.IsSuccess,
                ErrorCode = LanguageManager.GetErrorDesc(updatedDomain.IsSuccess ? "LangDCUpdateSuccess" : "LangDCUpdateFailed")
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// To edit question and question attributes.
        /// </summary>
        /// <param name="questionObj"></param>
        /// <param name="dcType"></param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult EditQuestion(MFAQuestion questionObj, DomainControllerType dcType)
        {
            // Questions are updated by controller type rather than by dcId, matching how
            // MultiFactorAuthentication loads question attributes by ControllerType.
            StatusModel statusModel = _dcBL.UpdateQuestion(questionObj, dcType);
            return Json(new { isSuccess = statusModel.IsSuccess, ErrorCode = LanguageManager.GetErrorDesc(statusModel.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }
    }
}
