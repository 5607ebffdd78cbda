/*
 * Plain data holder for one license's key, status, type, activation and domain state, beside
 * StatusModel's members.
 */
namespace ADSelfServicePortal.Models
{
    public class LicenseDetail : StatusModel
    {
        public string LicenseKey { get; set; }
        public string LicenseStatus { get; set; }
        public string LicenseType { get; set; }
        public string ActivationStatus { get; set; }
        public string DomainStatus { get; set; }
        /// <summary>
        /// Kept as text, not a count.
        /// </summary>
        public string ConsumedDomains { get; set; }
    }
}
