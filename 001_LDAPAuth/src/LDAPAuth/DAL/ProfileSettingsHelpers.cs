using System;
using ADSelfServicePortal.BusinessLayer;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using LDAPAuth.BusinessLayer;
using Newtonsoft.Json;

namespace LDAPAuth.DAL
{
    /// <summary>
    /// Helpers of the profile settings methods (DomainControllerManager.ProfileSettings.cs).
    /// </summary>
    public enum ResultStatus
    {
        Success,
        Fail,
        DbError
    }

    public static class ExceptionLog
    {
        /// <summary>
        /// Writes the error to the error log and returns the error code to show.
        /// </summary>
        public static string LogError(Exception ex, string className, string methodName, DateTime time, string details = "")
        {
            new ErrorLogsBusinessLayer().AddError(ExceptionType.SQL, string.Format("{0} Method: {1}.{2}, Message: {3} {4}", time, className, methodName, ex.Message, details));
            return ExceptionType.SQL;
        }
    }

    public static class JsonHelper
    {
        public static object Deserialize(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type);
        }
    }

    public static class GlobalData
    {
        public static AdminSession AdminSession => new AdminSession { UserName = AdminSessionHelper.AdminUsername };
    }

    public class AdminSession
    {
        public string UserName { get; set; }
    }

    public static class MessageHelper
    {
        public const string AD_SOURCE_NEW_ATTRIBUTE_ADDITION = "{0} added the attribute {1} (id {2}, directory attribute {3}).";
    }
}
