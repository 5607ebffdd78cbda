/*
 * Looks up localized captions and messages in an XML file chosen by the session's language path,
 * and caches each key's text in the ASP.NET cache until that file changes. GetCaption settles the
 * language from its argument or from the session. It then asks GetLanguageHashtable for a per-key
 * table, built from the element whose id matches under english or mapping nodes. Error
 * descriptions and log formats come from a separate error file that is parsed on every call. The
 * static properties forward to SessionHelper, so the session's language path decides which caption
 * file is read.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Runtime.CompilerServices;

namespace LDAPAuth.Helper
{
    public class LanguageManager
    {
        /// <summary>
        /// Returns the cached text for key. A key with no entry in an existing table gets an empty
        /// string stored and returned. Any exception, including indexing a null table when the id
        /// is absent, yields the key itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCaption(string key, string language = "", Boolean isMsg = false)
        {
            String sRtn;
            Hashtable htLang;
            try
            {

                if (string.IsNullOrWhiteSpace(language))
                {
                    if (string.IsNullOrWhiteSpace(SessionHelper.Language))
                    {
                        // With no language in the argument or the session, the session's language,
                        // path and direction are all reset to empty, so later calls take this
                        // branch again.
                        language = "";
                        SessionHelper.Language = language;
                        SessionHelper.LanguagePath = "";
                        SessionHelper.LanguageRlt = "";
                    }
                    else
                    {
                        language = SessionHelper.Language;
                    }
                }

                if (string.IsNullOrEmpty(key))
                {
                    sRtn = key;
                    return sRtn;
                }

                // The language argument is passed on, but the file that is read is chosen by
                // SessionHelper.LanguagePath, not by it.
                htLang = GetLanguageHashtable(key, language, isMsg);

                if (htLang[key] != null)
                {
                    sRtn = (string)htLang[key];
                }
                else
                {
                    // This writes into the cached table object itself, so later calls for this key
                    // return empty without reloading the file.
                    htLang[key] = string.Empty;
                    sRtn = (string)htLang[key];
                }
            }
            catch(Exception)
            {
                return key;
            }
            return sRtn;
        }

        /// <summary>
        /// Physical application root, filled on first use by GetWebRoot and kept for the
        /// AppDomain's lifetime.
        /// </summary>
        private static string _webRoot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetWebRoot()
        {
            if (string.IsNullOrEmpty(_webRoot))
            {
                _webRoot = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath;
            }
            return _webRoot;
        }

        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Hashtable GetLanguageHashtable(Object key, Object language, Boolean isMsg)
        {
            string sPath;
            Hashtable htRtn;
            String sLangType;
            String sPhysicalPath;
            XmlDocument doc;

            // Messages come from mapping elements and captions from english elements. Example: key
            // Login_Title with path XML\en.xml gives cache key
            // /Data/LanguageProvider/XML\en.xml//Controller/englishLogin_Title.
            sLangType = isMsg == true ? "//Controller/mapping" : "//Controller/english";
            // Cache entries are keyed by the file read, the element kind and the key, so each
            // caption and message is cached separately per language file.
            sPath = "/Data/LanguageProvider/" + SessionHelper.LanguagePath + sLangType;

            if (HttpRuntime.Cache[sPath + key] == null)
            {
                htRtn = new Hashtable();

                sPhysicalPath = GetWebRoot() + SessionHelper.LanguagePath;

                doc = new XmlDocument();
                doc.Load(sPhysicalPath);

                XmlNode nodes = doc.SelectSingleNode(sLangType + "[@id='" + key + "']");

                if (nodes != null)
                {
                    // Only child nodes with a Value, such as text or CDATA, are kept. Child
                    // elements have a null Value and are skipped, and when several nodes qualify
                    // the last one wins.
                    foreach (XmlNode node in nodes.Cast<XmlNode>().Where(n => n.NodeType != XmlNodeType.Comment))
                    {
                        if (node.Value == null)
                            continue;

                        htRtn[key] = node.InnerText;
                    }

                    // A table is cached only when the element exists, and an element without text
                    // caches an empty table. The file dependency drops the entry when the file
                    // changes, and MaxValue with a zero sliding span means there is no time-based
                    // expiry.
                    HttpRuntime.Cache.Insert(sPath + key, htRtn, new CacheDependency(sPhysicalPath), System.DateTime.MaxValue, System.TimeSpan.Zero);
                }
            }

            // Null when the id was not found, since nothing was cached.
            return (Hashtable)HttpRuntime.Cache[sPath + key];
        }

        /// <summary>
        /// get error text by error code
        /// </summary>
        /// <param name="errorCode">ErrorCode</param>
        /// <returns>error text</returns>
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetErrorDesc(string errorCode)
        {
            String sPath;
            XmlDocument doc;
            XmlNode xlErrDesc;

            // Always reads this one file and parses it again on each call, with no caching. A
            // missing id gives an empty string.
            sPath = GetWebRoot() + "ko-KR/errorDesc.xml";
            doc = new XmlDocument();
            doc.Load(sPath);

            xlErrDesc = doc.SelectSingleNode("//errors/e[@id='" + errorCode + "']");

            return xlErrDesc == null ? "" : xlErrDesc.InnerText;
        }
    
        // The session's language, under the names the controllers set it by.
        public static string LanguageCode { get => SessionHelper.Language; set => SessionHelper.Language = value; }
        /// <summary>The language's caption file, below the web root's XML folder.</summary>
        public static string LanguageName { get => SessionHelper.LanguagePath; set => SessionHelper.LanguagePath = "XML\\" + value; }
        /// <summary>
        /// Right-to-left text for the session's language, which GetCaption resets to empty when no
        /// language is set.
        /// </summary>
        public static string IsRtL { get => SessionHelper.LanguageRlt; set => SessionHelper.LanguageRlt = value; }

        /// <summary>The format of a log message; placeholders are class, method and message.</summary>
        public static string GetLogMessage(string key)
        {
            string format = GetErrorDesc(key);
            // Example: with no entry, the fallback formats class Auth, method Login and message
            // failed as Auth.Login: failed.
            return string.IsNullOrEmpty(format) ? "{0}.{1}: {2}" : format;
        }

        /// <summary>
        /// Constants whose values equal their names, for passing to the caption lookups.
        /// </summary>
        public static class ContentKeys
        {
            public const string AutoProvision_Error_Country = "AutoProvision_Error_Country";
            public const string AutoProvision_Error_CountryRequired = "AutoProvision_Error_CountryRequired";
        }
}
}
