/*
 * Exposes LanguageManager lookups to MVC views and other code, as T and E helpers and as
 * delegates, always taking the language from the session. When a lookup throws, captions fall back
 * to an empty string and errors fall back to the code itself.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Runtime.CompilerServices;

namespace LDAPAuth.Helper
{
    public static class Localizer
    {
        /// <summary>
        /// Delegate shapes that match the private lookups, so callers can hold a lookup without
        /// naming this class.
        /// </summary>
        public delegate String CaptionDelegate(string key, Boolean isMsg);
        public delegate String ErrorDelegate(string errorCode);

        /// <summary>
        /// Each read converts the method group into a new delegate instance.
        /// </summary>
        public static CaptionDelegate CaptionInstance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return LocalizeCaption; }
        }

        public static ErrorDelegate ErrorInstance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return LocalizeError; }
        }

        // get error text
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static String LocalizeError(string errorCode)
        {
            String sLr;
            string language;
            try
            {
                language = SessionHelper.Language;
                // Passing isMsg as true makes the lookup read mapping elements rather than english
                // ones.
                sLr = LanguageManager.GetCaption(errorCode, language, true);
            }
            catch (Exception)
            {
                return errorCode;
            }

            return sLr;
        }

        // get caption
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static String LocalizeCaption(string key, Boolean isMsg = false)
        {
            String sLr;
            string language;
            try
            {
                language = SessionHelper.Language;
                sLr = LanguageManager.GetCaption(key, language, isMsg);
            }
            catch (Exception)
            {
                // GetCaption already returns the key on its own failures, so this empty result
                // applies only when something else in this method throws.
                return "";
            }

            return sLr;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string T(this HtmlHelper helper, string key, Boolean isMsg = false)
        {
            // Wrapping in MvcHtmlString and calling ToString returns a plain string, so Razor
            // still HTML-encodes the caption when it is written out.
            return new MvcHtmlString(LocalizeCaption(key, isMsg)).ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string T(String key)
        {
            return new MvcHtmlString(LocalizeCaption(key)).ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string E(string errorCode)
        {
            // Unlike T, there is no MvcHtmlString round trip, and the text comes from the mapping
            // elements of the session's language file.
            return LocalizeError(errorCode);
        }
    }
}
