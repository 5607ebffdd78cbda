/*
 * Gives static, typed access to the admin's login values in the current request's ASP.NET session,
 * each property reading and writing one SessionNames key. Any access needs HttpContext.Current and
 * its session to exist, and Dispose empties the values on logout or reset.
 */
using LDAPAuth.Helper;
using LDAPAuth.Models;

#pragma warning disable 1591

namespace ADSelfServicePortal.Helper
{
    public class AdminSessionHelper
    {
        public AdminSessionHelper()
        {
        }

        public static string AdminUsername
        {
            get => GeneralHelper.TryStringParse(System.Web.HttpContext.Current.Session[SessionNames.Username]);
            set => System.Web.HttpContext.Current.Session[SessionNames.Username] = value;
        }

        public static string AdminDistinguishName
        {
            // An unset name reads as an empty string rather than null, while a stored non-string
            // value would make the cast throw.
            get => (string)System.Web.HttpContext.Current.Session[SessionNames.Name] ?? "";
            set => System.Web.HttpContext.Current.Session[SessionNames.Name] = value;
        }

        public static Models.UserRole AdminRole
        {
            // The stored object is unboxed directly, so the role must already be set in this
            // session before it is read.
            get => (Models.UserRole)System.Web.HttpContext.Current.Session[SessionNames.UserRole];
            set => System.Web.HttpContext.Current.Session[SessionNames.UserRole] = value;
        }

        public static string AdminPassword
        {
            get => GeneralHelper.TryStringParse(System.Web.HttpContext.Current.Session[SessionNames.Password]);
            set => System.Web.HttpContext.Current.Session[SessionNames.Password] = value;
        }

        public static int DCId
        {
            get => GeneralHelper.TryIntParse(System.Web.HttpContext.Current.Session[SessionNames.DCId]);
            set => System.Web.HttpContext.Current.Session[SessionNames.DCId] = value;
        }

        public static string CaptchaText
        {
            // A missing captcha text stays null here instead of becoming an empty string.
            get => System.Web.HttpContext.Current.Session[SessionNames.CaptchaText]?.ToString();
            set => System.Web.HttpContext.Current.Session[SessionNames.CaptchaText] = value;
        }

        public static string DateFormat
        {
            get => System.Web.HttpContext.Current.Session[SessionNames.DateFormat]?.ToString();
            set => System.Web.HttpContext.Current.Session[SessionNames.DateFormat] = value;
        }

        public static void Dispose(bool logout = false)
        {
            // Abandon ends the session only after the request finishes, so Clear still runs to
            // empty the values for the rest of this request; without logout the session itself is
            // kept.
            if (logout)
            {
                System.Web.HttpContext.Current.Session.Abandon();
            }

            System.Web.HttpContext.Current.Session.Clear();
        }
    }
}
