/*
 * Central string constants: stored-procedure names for failed-login and error-log data access, a
 * message format, a date format, a view name, and session or property keys that must be spelled
 * identically wherever they are written and read.
 */
namespace LDAPAuth
{
    /// <summary>
    /// Procedure names, formats and session keys shared by the data layer and the controllers.
    /// </summary>
    public static class Constants
    {
        public const string AddFailedLogin = "spAddFailedLogin";
        public const string DeleteFailedLogin = "spDeleteFailedLogins";
        public const string GetFailedLogins = "spGetFailedLogins";
        public const string AddErrorLog = "spAddErrorLog";
        public const string GetErrorAuditLogs = "spGetErrorAuditLogs";
        /// <summary>
        /// String.Format template filled with class name, method name and message, for example
        /// "Method: UserLogsManager.GetAuditLogs, Message: timeout".
        /// </summary>
        public const string SQLExceptionErrorMsg = "Method: {0}.{1}, Message: {2}";
        /// <summary>
        /// Four-digit year, 24-hour clock, no fractional seconds and no zone.
        /// </summary>
        public const string DATETIMEFORMAT = "yyyy-MM-dd HH:mm:ss";
        public const string VIEW_FORGOTPASSWORD = "ForgotPassword";
        public const string ENROLLMENTKEY_PROFILE = "Profile";
        public const string IndexOfDomainUserLoggedIn = "IndexOfDomainUserLoggedIn";
        public const string IsEnableShowUserPhotoProperty = "IsEnableShowUserPhoto";

        public static class ExceptionMessages
        {
            /// <summary>
            /// An alias of SQLExceptionErrorMsg, so both names always yield the same text.
            /// </summary>
            public const string SqlExceptionMessage = SQLExceptionErrorMsg;
        }
    }
}
