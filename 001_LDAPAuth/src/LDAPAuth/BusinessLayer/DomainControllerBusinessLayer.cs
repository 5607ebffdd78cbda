/*
 * Forwards every domain-controller, admin-configuration, MFA-question, AD-attribute, OU-permission
 * and accepted-domain request to one DomainControllerManager and returns its result as is. Each
 * object builds its own manager in the constructor, and every method goes through that single
 * field, so construction is the only call that must come first. No method checks arguments,
 * catches exceptions or changes results. Nulls, failures and status values come straight from the
 * manager.
 */
using System.Collections.Generic;
using LDAPAuth.DAL;
using LDAPAuth.Models;
using ADSelfServicePortal.Models;
using DAT.Common.Models;

namespace LDAPAuth.BusinessLayer
{
    /// <summary>
    /// This class adds no logic of its own, so any change to how data is read, checked or stored
    /// belongs in DomainControllerManager rather than here.
    /// </summary>
    public class DomainControllerBusinessLayer
    {
        /// <summary>
        /// Only the constructor assigns this field, and every method reads it, so all calls on one
        /// business-layer object share a single manager.
        /// </summary>
        private DomainControllerManager _dbLayerInstance;
        /// <summary>
        /// The manager is created here rather than passed in, so each instance always works with a
        /// new DomainControllerManager of its own.
        /// </summary>
        public DomainControllerBusinessLayer()
        {
            _dbLayerInstance = new DomainControllerManager();
        }

        public DomainControllerModel GetDomain(int dcId)
        {
            return _dbLayerInstance.GetDomainControllerDetails(dcId);
        }

        public List<Countries> GetCountries()
        {
            return _dbLayerInstance.GetCountries();
        }

        public List<DomainControllerModel> GetDomainControllersList()
        {
            return _dbLayerInstance.GetDomainControllersList();
        }

        public AdminConfiguration GetAdminConfig()
        {
            return _dbLayerInstance.GetAdminConfig();
        }

        /// <summary>
        /// The bool comes straight from the manager, and this layer adds no retry or logging when
        /// it is false.
        /// </summary>
        public bool UpdateLastLoginIP(int adminId, string ipAddress)
        {
            return _dbLayerInstance.UpdateLastLoginIP(adminId, ipAddress);
        }

        public DomainControllerModel AddDcRecord(DomainControllerModel dcData)
        {
            return _dbLayerInstance.AddDcRecord(dcData);
        }

        public StatusModel DeleteDcRecord(int dcId)
        {
            return _dbLayerInstance.DeleteDcRecord(dcId);
        }

        public DomainControllerModel EditDomain(DomainControllerModel dcData)
        {
            return _dbLayerInstance.EditDomain(dcData);
        }

        public bool IsNoDCAvailable()
        {
            return _dbLayerInstance.IsNoDCAvailable();
        }

        public StatusModel ChangeDefaultDC(int dcId)
        {
            return _dbLayerInstance.ChangeDefaultDC(dcId);
        }

        public AdminConfiguration ChangePassword(AdminConfiguration adminConfiguration)
        {
            return _dbLayerInstance.ChangePassword(adminConfiguration);
        }

        public AdminConfiguration ChangeRestrictAccessSettings(AdminConfiguration adminConfiguration)
        {
            return _dbLayerInstance.ChangeRestrictAccessSettings(adminConfiguration);
        }

        public StatusModel ChangeDateFormat(int adminId, string dateFormat)
        {
            return _dbLayerInstance.ChangeDateFormat(adminId, dateFormat);
        }

        /// <summary>
        /// onLogin and onReset are plain ints passed through unchanged, so their meaning and
        /// allowed values are decided by the manager.
        /// </summary>
        public StatusModel ChangeCaptchaSettings(int adminId, int onLogin, int onReset, string captchaConfiguration)
        {
            return _dbLayerInstance.ChangeCaptchaSettings(adminId, onLogin, onReset, captchaConfiguration);
        }

        public StatusModel SaveAdminAuthSettings(AdminAuthSettings adminAuthSettings)
        {
            return _dbLayerInstance.SaveAdminAuthSettings(adminAuthSettings);
        }

        public List<LoginAttribute> GetAllLoginAttributes()
        {
            return _dbLayerInstance.GetAllLoginAttributes();
        }

        public List<MFAQuestion> GetAllQuestions()
        {
            return _dbLayerInstance.GetAllQuestions();
        }

        public List<MFAQuestionAttribute> GetAllQuestionsAttributes(DomainControllerType dcType)
        {
            return _dbLayerInstance.GetAllQuestionsAttributes(dcType);
        }

        /// <summary>
        /// onlyEnable is forwarded as given, so any filtering down to enabled attributes happens in
        /// the manager.
        /// </summary>
        public List<UserProfile> GetAllADUserAttributes(int dcId, ADSection adSection, bool onlyEnable)
        {
            return _dbLayerInstance.GetAllADUserAttributes(dcId, adSection, onlyEnable);
        }
        public UserProfile GetADAttributeDetails(int dcId, int attrId)
        {
            return _dbLayerInstance.GetADAttributeDetails(dcId, attrId);
        }


        /// <summary>
        /// This calls the manager's GetDomainControllerOus, and the pagination details are handed
        /// over untouched, so page size and offset are applied, if at all, below this layer.
        /// </summary>
        public List<DomainControllerOus> GetAllSelectedOusDetails(int dcId, PaginationDto pgDetails)
        {
            return _dbLayerInstance.GetDomainControllerOus(dcId, pgDetails);
        }

        /// <summary>
        /// This calls the manager's CheckIfDcAlreadyExist and returns a DomainControllerModel
        /// rather than a bool, so callers must read the result from the model that comes back.
        /// </summary>
        public DomainControllerModel CheckDcAlreadyExist(DomainControllerModel dcDetail)
        {
            return _dbLayerInstance.CheckIfDcAlreadyExist(dcDetail);
        }

        public List<UserProfileSection> GetUserProfileSection()
        {
            return _dbLayerInstance.GetUserProfileSection();
        }

        public StatusModel UpdateQuestion(MFAQuestion question, DomainControllerType dcType)
        {
            return _dbLayerInstance.UpdateQuestion(question, dcType);
        }

        public List<MFATypes> GetMFATypes()
        {
            return _dbLayerInstance.GetMFATypes();
        }

        public StatusModel UpdateAdUserAttributes(int id, bool isEnabled)
        {
            return _dbLayerInstance.UpdateAdUserAttributes(id, isEnabled);
        }

        public StatusModel AddCustomADAttribute(UserProfile userProfile)
        {
            return _dbLayerInstance.AddCustomADAttribute(userProfile);
        }

        public StatusModel UpdateADAttributeDetails(UserProfile userProfile)
        {
            return _dbLayerInstance.UpdateADAttributeDetails(userProfile);
        }

        /// <summary>
        /// This maps to the manager's IfSubOusAreSelected, and the OU distinguished name is passed
        /// exactly as given, with no trimming or case change here.
        /// </summary>
        public bool CheckIfSubOusAreIncluded(int dcId, string ouDN)
        {
            return _dbLayerInstance.IfSubOusAreSelected(dcId, ouDN);
        }

        public StatusModel DeleteAdAttribute(int id)
        {
            return _dbLayerInstance.DeleteAdAttribute(id);
        }

        public StatusModel SaveOUPermission(OUPermissionModel ouPermission)
        {
            return _dbLayerInstance.SaveOUPermission(ouPermission);
        }

        public StatusModel CheckIfOUPermissionAlreadyExist(OUPermissionModel ouPermission)
        {
            return _dbLayerInstance.CheckIfOUPermissionAlreadyExist(ouPermission);
        }

        public StatusModel DeleteOUPermission(int ouPermissionId)
        {
            return _dbLayerInstance.DeleteOUPermission(ouPermissionId);
        }

        public StatusModel IncludeSubOus(int ouPermissionId, bool includeSubOUs)
        {
            return _dbLayerInstance.IncludeSubOus(ouPermissionId, includeSubOUs);
        }

        /// <summary>
        /// Despite the enrollment wording in the name, this returns the manager's
        /// GetDomainControllerOUPermissions list for the given dcId.
        /// </summary>
        public List<OUPermissionModel> GetDomainControllerEnrollmentPermissions(int dcId)
        {
            return _dbLayerInstance.GetDomainControllerOUPermissions(dcId);
        }

        public List<AcceptedDomains> GetAllAcceptedDomains(int dcId)
        {
            return _dbLayerInstance.GetAllAcceptedDomains(dcId);
        }

        /// <summary>
        /// No duplicate check is made here before saving. CheckIfOUPermissionAlreadyExist exists
        /// for OU permissions, but nothing similar is called for domains.
        /// </summary>
        public StatusModel SaveAcceptedDomain(AcceptedDomains domain)
        {
            return _dbLayerInstance.SaveAcceptedDomain(domain);
        }
    }
}
