using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using LDAPAuth.Models;

namespace LDAPAuth.Helper
{
    /// <summary>
    /// The captcha the portal draws itself.
    /// </summary>
    public static class CaptchaHelper
    {
        public static string GetRandomText(int length, bool alphanumeric = false)
        {
            string characters = alphanumeric ? "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789" : "0123456789";
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            var text = new char[length];
            for (int i = 0; i < length; i++)
            {
                text[i] = characters[bytes[i] % characters.Length];
            }
            return new string(text);
        }

        /// <summary>The text drawn as a PNG, as a data URL for an img element.</summary>
        public static string GetCaptchaImage(string text)
        {
            using (var bitmap = new Bitmap(24 * text.Length + 20, 50))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericMonospace, 24, FontStyle.Bold))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.WhiteSmoke);
                var random = new Random();
                for (int i = 0; i < 8; i++)
                {
                    graphics.DrawLine(Pens.Silver, random.Next(bitmap.Width), random.Next(bitmap.Height), random.Next(bitmap.Width), random.Next(bitmap.Height));
                }
                graphics.DrawString(text, font, Brushes.DarkSlateBlue, 10, 8);
                bitmap.Save(stream, ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
            }
        }
    }

    /// <summary>
    /// Message keys and checks of the reset, unlock and language actions.
    /// </summary>
    public static class Utility
    {
        public const string ExceptionMsg = "VerificationExpired";
        public const string UserAccountUnlockOverDC = "AccountUnlocked";
        public const string UnlockAccountError = "UnlockAccountError";
        public const string UnlockAccountConfigError = "UnlockAccountConfigError";
        public const string LanguageUpdate = "LanguageUpdated";
        public const string NetCoreCookieAppLanguage = "AppLanguage";

        /// <summary>Whether the identity check of the user is still within its time.</summary>
        public static bool IsValidDateExpire(User user) => user != null && (user.ExpireDate == null || user.ExpireDate > DateTime.Now);

        public static string DecryptString(string cipherText) => SecurePassword.Decrypt(cipherText);
    }

    /// <summary>
    /// Session keys of the answers a user gives in the reset and unlock steps.
    /// </summary>
    public static class SessionKey
    {
        public const string RequiredAnswers = "RequiredAnswers";
        public const string Question = "Question";
        public const string AttributeQuestion = "AttributeQuestion";
        public const string AttributeAnswer = "AttributeAnswer";
        public const string AuthenticatorCode = "AuthenticatorCode";
        public const string Otp = "Otp";
    }

    public static class QueryStringDomain
    {
        public const string UnlockAccount = "~/Home/UnlockAccount?q=lua";
    }

    /// <summary>lua: unlock knowing the password; lnua: unlock without it.</summary>
    public enum DomainQueryString
    {
        lua,
        lnua
    }

    /// <summary>
    /// The levels profile attributes are read in, one per section of the profile page.
    /// </summary>
    public static class CommonValue
    {
        public const int KEY_BasicLevel = 0;
        public const int KEY_IntermediateLevel = 1;
        public const int KEY_AdvancedLevel = 2;
        public const int KEY_MappingLevel = 3;
        public const string KEY_GUID = "objectGUID";
    }

    public static class LanguageLabels
    {
        public const string CaptionBussinessLogic = "CaptionBussinessLogic";
        public const string ErrorUserProfileNotFound = "ErrorUserProfileNotFound";
    }

    public static class MessageResources
    {
        public static string Error_NotEnrolled => LanguageManager.GetCaption("Error_NotEnrolled", "", true);
        public static string Common_Error => LanguageManager.GetCaption("Common_Error", "", true);
        public static string Error_SignIn => LanguageManager.GetCaption("Error_SignIn", "", true);
    }

    public static class ServerResources
    {
        /// <summary>The message of the key, with its placeholders filled.</summary>
        public static string GetMessageResource(string key, object[] values)
        {
            string format = LanguageManager.GetCaption(key, "", true);
            return format == key ? string.Join(" ", values) : string.Format(format, values);
        }
    }

    public static class Cookies
    {
        /// <summary>Expires the language cookie, as a new sign-in starts over.</summary>
        public static void RemoveCookie()
        {
            var cookie = new HttpCookie(Utility.NetCoreCookieAppLanguage) { Expires = DateTime.Now.AddDays(-1) };
            HttpContext.Current.Response.Cookies.Add(cookie);
        }
    }

    public static class LogHelper
    {
        public static string GetExceptionDetails(Exception exception) => exception.GetType().Name + ": " + exception.Message;
    }

    public static class DomainHelper
    {
        /// <summary>The domain controller chosen on the unlock page (its "dc" parameter); empty where none is chosen.</summary>
        public static string GetSelectedDomain() => HttpContext.Current.Request.QueryString["dc"] ?? string.Empty;
    }

    public static class FilterDescHelper
    {
        /// <summary>The admin-facing text of a message number.</summary>
        public static string Admin(int code) => LanguageManager.GetErrorDesc(code.ToString());
    }

    public static class XMLConst
    {
        public const string LanguageFileName = "caption.xml";
        public const string DefaultLanguageFileName = "English\\caption.xml";
    }
}
