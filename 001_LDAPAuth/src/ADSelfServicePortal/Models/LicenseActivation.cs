/*
 * Plain data holder with no logic: old and new license keys, server and contact details, and
 * license status and limits, beside StatusModel's members.
 */
namespace ADSelfServicePortal.Models
{
    public class LicenseActivation : StatusModel
    {
        public string OldLicenseKey { get; set; }
        public string NewLicenseKey { get; set; }
        public string ServerName { get; set; }
        public string ContactName { get; set; }
        public string Company { get; set; }
        public string EmailAddress { get; set; }
        public string PhoneNo { get; set; }
        public string LicenseStatus { get; set; }
        /// <summary>
        /// Limits are strings, so callers must parse them before comparing.
        /// </summary>
        public string AvailableLimit { get; set; }
        public string ConsumedLimit { get; set; }
        public bool IsDemoLicense { get; set; }
    }
}
