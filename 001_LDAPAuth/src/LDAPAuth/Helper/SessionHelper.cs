/*
 * Gives typed static access to values kept in the current ASP.NET session, so controllers read and
 * write sign-in, password-reset, captcha and language state without handling keys themselves. The
 * earlier properties store under keys that SessionKey derives from a number, while the later group
 * stores under their own property names through Get and Set. Every member acts on
 * HttpContext.Current.Session, so it only works during a request with session state, and all
 * requests of one session see the same values. Dispose ends the flow: on logout it drops the whole
 * session, otherwise it wipes every value but the language path.
 */
using System;
using System.Web;
using LDAPAuth.Models;
using ADSelfServicePortal.Models;

namespace LDAPAuth.Helper
{
    public class SessionHelper
    {
        public static int UserId
        {
            // Reads through GeneralHelper.TryIntParse rather than a direct unbox, unlike UserRole,
            // DCType and TempDCType.
            get => GeneralHelper.TryIntParse(HttpContext.Current.Session[SessionKey(8840)]);
            set => HttpContext.Current.Session[SessionKey(8840)] = value;
        }

        public static string Username
        {
            get => GeneralHelper.TryStringParse(HttpContext.Current.Session[SessionKey(6996)]);
            set => HttpContext.Current.Session[SessionKey(6996)] = value;
        }

        public static UserRole UserRole
        {
            // A direct unboxing cast, so reading before a value is stored throws, since a null
            // entry cannot become an enum; DCType and TempDCType read the same way.
            get => (UserRole)HttpContext.Current.Session[SessionKey(7032)];
            set => HttpContext.Current.Session[SessionKey(7032)] = value;
        }

        public static string UserDistinguishName
        {
            // A missing entry reads as an empty string here rather than null, while a stored value
            // that is not a string makes the cast throw.
            get => (string)(HttpContext.Current.Session[SessionKey(7016)] ?? "");
            set => HttpContext.Current.Session[SessionKey(7016)] = value;
        }

        public static string Password
        {
            get => GeneralHelper.TryStringParse(HttpContext.Current.Session[SessionKey(10390)]);
            set => HttpContext.Current.Session[SessionKey(10390)] = value;
        }

        public static string Guid
        {
            get => GeneralHelper.TryStringParse(HttpContext.Current.Session[SessionKey(21528)]);
            set => HttpContext.Current.Session[SessionKey(21528)] = value;
        }
        
        public static string UserPrincipalName
        {
            get => GeneralHelper.TryStringParse(HttpContext.Current.Session[SessionKey(7352)]);
            set => HttpContext.Current.Session[SessionKey(7352)] = value;
        }

        public static int DCId
        {
            get => GeneralHelper.TryIntParse(HttpContext.Current.Session[SessionKey(7082)]);
            set => HttpContext.Current.Session[SessionKey(7082)] = value;
        }

        public static DomainControllerType DCType
        {
            get => (DomainControllerType)HttpContext.Current.Session[SessionKey(21540)];
            set => HttpContext.Current.Session[SessionKey(21540)] = value;
        }
        
        public static DateTime? PasswordExpiresOn
        {
            // The nullable cast lets an unset entry read as null instead of throwing.
            get => (DateTime?)HttpContext.Current.Session[SessionKey(21556)];
            set => HttpContext.Current.Session[SessionKey(21556)] = value;
        }
        
        public static string UserEmail
        {
            get => GeneralHelper.TryStringParse(HttpContext.Current.Session[SessionKey(21594)]);
            set => HttpContext.Current.Session[SessionKey(21594)] = value;
        }

        #region PasswordReset
        
        public static int TempDCId
        {
            get => GeneralHelper.TryIntParse(HttpContext.Current.Session[SessionKey(21616)]);
            set => HttpContext.Current.Session[SessionKey(21616)] = value;
        }

        /// <summary>
        /// The key is TempDCId's key followed by UserId's key, built again on every access.
        /// </summary>
        public static int TempUserId
        {
            // Its own key, apart from UserId's, so that a reset's user is not the signed-in one.
            get => GeneralHelper.TryIntParse(HttpContext.Current.Session[SessionKey(21616) + SessionKey(8840)]);
            set => HttpContext.Current.Session[SessionKey(21616) + SessionKey(8840)] = value;
        }

        public static string TempUserName
        {
            get => GeneralHelper.TryStringParse(HttpContext.Current.Session[SessionKey(21636)]);
            set => HttpContext.Current.Session[SessionKey(21636)] = value;
        }

        public static DomainControllerType TempDCType
        {
            get => (DomainControllerType)HttpContext.Current.Session[SessionKey(21656)];
            set => HttpContext.Current.Session[SessionKey(21656)] = value;
        }

        #endregion

        #region Captcha
        
        public static string CaptchaText
        {
            // With the null-conditional call a missing entry gives null and any stored object
            // gives its text; CounterTimeEnd, CounterTimeStart and DateFormat read the same way.
            get => HttpContext.Current.Session[SessionKey(7094)]?.ToString();
            set => HttpContext.Current.Session[SessionKey(7094)] = value;
        }

        public static string CounterTimeEnd
        {
            get => HttpContext.Current.Session[SessionKey(21680)]?.ToString();
            set => HttpContext.Current.Session[SessionKey(21680)] = value;
        }
        
        public static string CounterTimeStart
        {
            get => HttpContext.Current.Session[SessionKey(21712)]?.ToString();
            set => HttpContext.Current.Session[SessionKey(21712)] = value;
        }

        public static string DateFormat
        {
            get => HttpContext.Current.Session[SessionKey(7120)]?.ToString();
            set => HttpContext.Current.Session[SessionKey(7120)] = value;
        }

        public static string RandomEmailNumber
        {
            get => GeneralHelper.TryStringParse(HttpContext.Current.Session[SessionKey(21748)]);
            set => HttpContext.Current.Session[SessionKey(21748)] = value;
        }
        
        public static string Language
        {
            get => GeneralHelper.TryStringParse(HttpContext.Current.Session[SessionKey(21786)]);
            set => HttpContext.Current.Session[SessionKey(21786)] = value;
        }
        
        public static string LanguagePath
        {
            get => GeneralHelper.TryStringParse(HttpContext.Current.Session[SessionKey(21806)]);
            set => HttpContext.Current.Session[SessionKey(21806)] = value;
        }

        public static string LanguageRlt
        {
            get => GeneralHelper.TryStringParse(HttpContext.Current.Session[SessionKey(21834)]);
            set => HttpContext.Current.Session[SessionKey(21834)] = value;
        }

        #endregion

        public static void Dispose(bool logout = false)
        {
            if (logout)
            {
                // Abandon takes effect once the request ends, so Clear is what empties the values
                // for the rest of this request.
                HttpContext.Current.Session.Abandon();
                HttpContext.Current.Session.Clear();
                return;
            }

            // Walks backward because Remove shifts later entries down, and a forward walk would
            // skip the entry after each removal. For keys A, L, B where L is the language-path
            // key: i=2 removes B, i=1 keeps L, i=0 removes A, leaving only L.
            for (int i = HttpContext.Current.Session.Contents.Count - 1; i >= 0; i--)
            {
                string key = HttpContext.Current.Session.Keys[i];
                // Only LanguagePath survives; Language, LanguageRlt and the name-keyed values
                // below are removed with the rest.
                if (key != SessionKey(21806))
                {
                    HttpContext.Current.Session.Remove(key);
                }
            }
        }

        private static string SessionKey(int id)
        {
            // Every numbered property gets its key only from this call, and Dispose finds the
            // language-path entry by calling it again with that property's number.
            return MZ81hTjVtkrSv8gpH1.TK0vAXbIJPkcP1MGpZ.K4QLMFOiCo(id);
        }
    
        // The sign-in and verification state the controllers keep.
        public static string UserName { get => Username; set => Username = value; }
        /// <summary>
        /// These store under their literal names through Get and Set; UserName above is only an
        /// alias sharing Username's entry.
        /// </summary>
        public static string LoggedIn { get => Get<string>("LoggedIn"); set => Set("LoggedIn", value); }
        public static UserRole RoleID { get => Get<UserRole>("RoleID"); set => Set("RoleID", value); }
        public static string CommonName { get => Get<string>("CommonName"); set => Set("CommonName", value); }
        public static string AarId { get => Get<string>("AarId"); set => Set("AarId", value); }
        public static string AdminUserName { get => Get<string>("AdminUserName"); set => Set("AdminUserName", value); }
        public static string MobileNumber { get => Get<string>("MobileNumber"); set => Set("MobileNumber", value); }
        public static string CaptchaExpiryTime { get => Get<string>("CaptchaExpiryTime"); set => Set("CaptchaExpiryTime", value); }
        public static string CaptchaRenderedTime { get => Get<string>("CaptchaRenderedTime"); set => Set("CaptchaRenderedTime", value); }
        /// <summary>
        /// Through Get, an unset entry or one that is not an int reads as 0, so a fresh session
        /// starts at zero attempts.
        /// </summary>
        public static int ValidationAttempts { get => Get<int>("ValidationAttempts"); set => Set("ValidationAttempts", value); }
        public static Enrollment EnrollmentData { get => Get<Enrollment>("EnrollmentData"); set => Set("EnrollmentData", value); }
        public static User UserProfile { get => Get<User>("UserProfile"); set => Set("UserProfile", value); }
        public static string AuthenticatorKey { get => Get<string>("AuthenticatorKey"); set => Set("AuthenticatorKey", value); }
        /// <summary>
        /// Static and getter-only, so one instance is built with the type and shared by all
        /// sessions.
        /// </summary>
        public static AppConfig _appConfig { get; } = new AppConfig();

        /// <summary>
        /// A pattern match rather than a cast: a missing entry or one of another type gives
        /// default(T), which is null for reference types, 0 for int and the zero value of UserRole,
        /// so these getters do not throw over the stored type.
        /// </summary>
        private static T Get<T>(string key) => HttpContext.Current.Session[key] is T value ? value : default(T);

        /// <summary>
        /// Stores the value boxed as object; storing null leaves an entry that Get then reads as
        /// default.
        /// </summary>
        private static void Set(string key, object value) => HttpContext.Current.Session[key] = value;
}

    /// <summary>
    /// Holds fixed settings; with only a getter and an initializer, FailedAttempts is always 3 on
    /// every instance.
    /// </summary>
    public class AppConfig
    {
        /// <summary>Failed identity checks after which a reset or unlock asks for a captcha.</summary>
        public int FailedAttempts { get; } = 3;
    }
}
