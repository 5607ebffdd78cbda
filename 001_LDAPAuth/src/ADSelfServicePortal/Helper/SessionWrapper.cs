using ADSelfServicePortal.Models;
using System.Web;

namespace ADSelfServicePortal.Helper
{
    /// <summary>
    /// Each property needs HttpContext.Current and a session, and throws outside a request. Missing
    /// keys fall back to an empty string or UserRole.None.
    /// </summary>
    public static class SessionWrapper
    {
        /// <summary>
        /// Get logged in username from session
        /// </summary>
        public static string UserName => (string)HttpContext.Current.Session["username"] ?? "";

        /// <summary>
        /// Get logged in user distinct name from session
        /// </summary>
        public static string UserDistinguishName => (string)HttpContext.Current.Session["Username_Distinguished_name"] ?? "";

        /// <summary>
        /// Get logged in user role from session
        /// </summary>
        public static UserRole UserRole => (UserRole?)HttpContext.Current.Session["UserRole"] ?? UserRole.None;
    }
}
