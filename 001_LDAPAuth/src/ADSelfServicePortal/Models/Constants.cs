using System.Web;

namespace ADSelfServicePortal.Models
{
    public static class CaptchaTypes
    {
        /// <summary>
        /// These values are compared as exact strings, so changing one breaks matching against
        /// stored or posted values.
        /// </summary>
        public static readonly string SystemCaptcha = "SystemCaptcha";

        public static readonly string GoogleCaptcha = "GoogleCaptcha";
    }

    public static class LogType
    {
        public static readonly string Success = "Success";

        public static readonly string Failed = "Failed";
    }

    public static class ExceptionType
    {
        /// <summary>
        /// Labels are stored or compared as text, so keep their spelling stable.
        /// </summary>
        public static readonly string SQL = "SQLError";

        public static readonly string License = "LicenseValidationError";

        public static readonly string Controller = "ControllerError";

    }

    public static class ErrorCodes
    {
        /// <summary>
        /// Codes are kept as strings, not integers.
        /// </summary>
        public static readonly string ServerError = "500";

        public static readonly string NotFound = "404";
    }
}

namespace ADSelfServicePortal.Models
{
    /// <summary>
    /// The licensing component's class id and the prefix of the server details it is given.
    /// </summary>
    public static class HCAdminLicenseClassId
    {
        public static readonly string LicensingGuidClassId = "ACB954F0-D2F2-42B3-B3C0-3FF2D0A29E19";

        public static readonly string NewLicenseKeyOnDemoTempUpdate = "Self Service Portal ";
    }

    public static class ADSelfService
    {
        /// <summary>
        /// The registry key below HKLM where the portal keeps its installation values.
        /// </summary>
        public static readonly string AppRegistryParentKeyPath = LDAPAuth.Helper.Constant.AppReg;
    }
}
