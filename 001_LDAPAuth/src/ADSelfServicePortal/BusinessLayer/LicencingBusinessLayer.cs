/*
 * Reads and writes license state through a licensing object created at runtime from a fixed class
 * id. Every license call is keyed by a per-server GUID that GetServerGuid keeps in the 64-bit
 * LocalMachine registry. Activation, demo status and license details each build a fresh licensing
 * object, call GetServerGuid, and copy the results into view models. Each public method catches
 * any exception, logs it as a License error, and returns a fallback value instead of throwing.
 */
using ElvoTra;
using System;
using System.Linq;
using System.Web;

namespace ADSelfServicePortal.BusinessLayer
{
    public class LicencingBusinessLayer
    {
        /// <summary>
        /// Shared by every catch block in this class to record failures with the class and method
        /// name.
        /// </summary>
        private LDAPAuth.BusinessLayer.ErrorLogsBusinessLayer _errorLogsBusinessLayer;
        public LicencingBusinessLayer()
        {
            _errorLogsBusinessLayer = new LDAPAuth.BusinessLayer.ErrorLogsBusinessLayer();
        }

        /// <summary>
        /// Returns the stored GUID string, or creates, stores and returns a new one on first use.
        /// It returns null after logging if the registry cannot be opened or written.
        /// </summary>
        public string GetServerGuid() 
        {
           
            try
            {            
                // The 64-bit view makes 32-bit and 64-bit processes resolve the same LocalMachine
                // key.
                Microsoft.Win32.RegistryKey localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                Microsoft.Win32.RegistryKey key;
                //CreatAsSubKey - if the parent is not exist it should be created .
                key = localKey.OpenSubKey(Models.ADSelfService.AppRegistryParentKeyPath, true);
                // OpenSubKey returns null when the key is absent; CreateSubKey then builds it and
                // any missing parent keys.
                if (key == null)
                {
                    key = localKey.CreateSubKey(Models.ADSelfService.AppRegistryParentKeyPath);
                }
                // GetValue returns null when "ServerGuid" has never been written, which is what
                // triggers generation below.
                var guid = key.GetValue("ServerGuid");
                if (guid == null)
                {
                    var guidvalue = Guid.NewGuid();
                    // Stored as the default hyphenated form, for example 8-4-4-4-12 hex digits, so
                    // later calls return the identical string.
                    key.SetValue("ServerGuid", guidvalue.ToString());
                    return guidvalue.ToString();
                }
                else
                {
                    return guid.ToString();
                }           
             
            }
            catch (Exception ex)
            {
                // The doubled braces emit literal braces, giving "Error in
                // {LicencingBusinessLayer.GetServerGuid} : " followed by the exception message.
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _errorLogsBusinessLayer.AddError(Models.ExceptionType.License.ToString(), string.Format("Error in {{{0}.{1}}} : {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            // Reached only after an exception, so callers receive null and pass it on to the
            // licensing calls.
            return null;
        }

        public Models.StatusModel ActivateLicence(Models.LicenseActivation licenseActivation)
        {            
            // If anything before SetLicenseKey throws, status is returned with its error fields
            // unset.
            Licensing licensing;            
            Models.StatusModel status = new Models.StatusModel();
            try
            {
                LDAPAuth.Helper.GeneralHelper generalHelper = new LDAPAuth.Helper.GeneralHelper();
                string newLicenseKeyOnDemoTempUpdateIP = generalHelper.GetIpAddress();

                var type1 = ElvoTra.LicensingClass.FromClsid(new Guid(Models.HCAdminLicenseClassId.LicensingGuidClassId));
                licensing = (Licensing)Activator.CreateInstance(type1);

                licensing.Company = licenseActivation.Company;
                licensing.Email = licenseActivation.EmailAddress;
                licensing.Phone = licenseActivation.PhoneNo;

                // The second argument is a constant prefix with the caller's IP address appended.
                licensing.SetLicenseKey(GetServerGuid(), (Models.HCAdminLicenseClassId.NewLicenseKeyOnDemoTempUpdate + newLicenseKeyOnDemoTempUpdateIP), licenseActivation.OldLicenseKey, "");
                // The outcome is reported only through these copied fields and is not checked
                // here.
                status.ErrorReason = licensing.ErrorReason;
                status.ErrorCode = licensing.ErrorCode;
            }
            catch (Exception ex)
            {
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _errorLogsBusinessLayer.AddError(Models.ExceptionType.License.ToString(), string.Format("Error in {{{0}.{1}}} : {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            return status;
        }

        public Models.LicenseActivation GetLicensingDemoDetails()
        {
            var licensing = new Models.LicenseActivation();           
            try
            {
                UserBusinessLayer userBusinessLayer = new UserBusinessLayer();
                var type = ElvoTra.LicensingClass.FromClsid(new Guid(Models.HCAdminLicenseClassId.LicensingGuidClassId));
                var licensing1 = (Licensing)Activator.CreateInstance(type);

                // Each GetServerGuid call reads the registry again; after the first call creates
                // the value, both calls return the same GUID.
                licensing.OldLicenseKey = licensing1.GetLicenseKey(GetServerGuid());
                licensing1.CheckLicenseKey(GetServerGuid());
                int noOfADObjects = licensing1.ADObjects;
                // Every user returned is counted as consumed, and ADObjects is shown as the
                // available limit.
                int noofusers = userBusinessLayer.GetAllUsers(0,false,null).Count;

                // A licensing object whose IsDemoLicense is not 1 reports "License Not Activated".
                // A demo with 12 days left gives "Demo Version Remaining days:12 Days".
                if (licensing1.IsDemoLicense != 1)
                {
                    licensing.LicenseStatus = "License Not Activated";
                }
                else if (licensing1.IsDemoExpired != 1)
                {
                    licensing.LicenseStatus = ("Demo Version Remaining days:" + licensing1.DemoExpiredRemainingDays.ToString() + " Days");
                }
                else
                {
                    licensing.LicenseStatus = "Demo License Expired";
                }

                licensing.AvailableLimit = (noOfADObjects.ToString() + " Users");
                licensing.ConsumedLimit = (noofusers.ToString() + " Users");
                licensing.ErrorReason = licensing1.ErrorReason;
                licensing.ErrorCode = licensing1.ErrorCode;
            }
            catch (Exception ex)
            {
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _errorLogsBusinessLayer.AddError(Models.ExceptionType.License.ToString(), string.Format("Error in {{{0}.{1}}} : {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
                // Any partly filled model is discarded, so callers get an empty one on error.
                return new Models.LicenseActivation();
            }
            return licensing;
        }

        public Models.LicenseDetail GetLicenseDetails()
        {
            Models.LicenseDetail licenseDetails = new Models.LicenseDetail();
            try
            {
                UserBusinessLayer userBusinessLayer = new UserBusinessLayer();
                var type = ElvoTra.LicensingClass.FromClsid(new Guid(Models.HCAdminLicenseClassId.LicensingGuidClassId));
                Licensing licensing = (Licensing)Activator.CreateInstance(type);

                // Details are filled only when the check returns 1. Otherwise only ErrorReason is
                // copied and IsSuccess is left unset.
                if(licensing.CheckLicenseKey(GetServerGuid())== 1)
                {
                    licenseDetails.LicenseKey = licensing.GetLicenseKey(GetServerGuid());
                    licenseDetails.ActivationStatus =licensing.IsLocallyActivated == 1? "Activated":"Demo Version";
                    // Rental takes precedence over virtual; when neither flag is 1 the type is an
                    // empty string.
                    licenseDetails.LicenseType = licensing.IsRentalLicense == 1 ? "Rental License" : licensing.IsVirtualLicense == 1 ? "Virtual License" : "";
                    licenseDetails.LicenseStatus = "Active";
                    licenseDetails.DomainStatus = (licensing.ADObjects.ToString() + " Users");
                }
                else
                {
                    licenseDetails.ErrorReason = licensing.ErrorReason;
                    return licenseDetails;
                }
                // The user count runs only on the success path, just before IsSuccess is set.
                licenseDetails.ConsumedDomains = (userBusinessLayer.GetAllUsers(0, false, null).Count().ToString() + " Users");
                licenseDetails.IsSuccess = true;
            }
            catch (Exception ex)
            {
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _errorLogsBusinessLayer.AddError(Models.ExceptionType.License.ToString(), string.Format("Error in {{{0}.{1}}} : {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }
            // After an exception this may hold fields set before the failure, while IsSuccess
            // stays unset.
            return licenseDetails;
        }
    }
}
