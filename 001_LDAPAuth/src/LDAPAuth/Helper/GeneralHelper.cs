/*
 * Converts loosely typed values to strings, ints and bools with fallbacks, and reads settings from
 * the machine's registry. GetDbPath calls GetInstallationPath, appends the settings file path, and
 * builds a SQL connection string from its XML nodes. GetLogPath and GetOffice365LogPath repeat the
 * registry read themselves and create their subfolder when it is missing. Registry and request
 * failures are swallowed, so callers get an empty string instead of an exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.XPath;
using Microsoft.Win32;

namespace LDAPAuth.Helper
{
    public class GeneralHelper
    {
        public static string TryStringParse(object obj)
        {
            return obj != null ? obj.ToString() : "";
        }

        public static int TryIntParse(object obj)
        {
            try
            {
                // A null argument parses as zero, and a non-numeric or out-of-range string throws
                // inside the try and also ends in 0, e.g. "12x" gives 0.
                return int.Parse(obj == null ? "0" : obj.ToString());
            }
            catch (Exception)
            {
            }

            return 0;
        }

        public static bool TryBoolParse(object obj)
        {
            try
            {
                bool result;
                // True only when the text parses and its value is true: "True" gives true, while
                // "1", "yes" or null give false.
                return (obj != null && bool.TryParse(obj.ToString(), out result) && result);
            }
            catch (Exception)
            {
            }

            return false;
        }

        public string GetDbPath()
        {
            string installationPath = GetInstallationPath();
            // The installation path is concatenated without a separator, so the registry value
            // must end with a backslash for the file to be found.
            XPathDocument xpathDocument = new XPathDocument(installationPath + Constant.DB.AppDb);
            XPathNavigator xpathNavigator = xpathDocument.CreateNavigator();
            // SelectSingleNode returns null for a missing node, so reading InnerXml then throws a
            // NullReferenceException out of this method.
            string server = xpathNavigator.SelectSingleNode("ArrayOfSettings/Developer/Server").InnerXml;
            string user = xpathNavigator.SelectSingleNode("ArrayOfSettings/Developer/User").InnerXml;
            string database = xpathNavigator.SelectSingleNode("ArrayOfSettings/Developer/Database").InnerXml;
            string password = SecurePassword.Decrypt(xpathNavigator.SelectSingleNode("ArrayOfSettings/Developer/Password").InnerXml);

            return $"Data Source={server};User Id={user};Initial Catalog={database};Password={password};";
        }

        public string GetInstallationPath()
        {
            string value = string.Empty;
            try
            {
                RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                // A missing subkey or value leaves subKey or GetValue null, which throws; the
                // catch then returns an empty string and skips the Close call.
                using (RegistryKey subKey = localMachineKey.OpenSubKey(Constant.AppReg))
                    value = subKey.GetValue("InstallationPath").ToString();

                localMachineKey.Close();
            }
            catch
            {
            }

            return value;
        }

        public string GetIpAddress()
        {
            string text = "";
            try
            {
                // The forwarded-for header is preferred and returned as sent, so it may hold
                // several comma-separated addresses; REMOTE_ADDR is used only when it is absent or
                // empty.
                text = HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                if (string.IsNullOrEmpty(text))
                {
                    text = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
                }
            }
            catch (Exception)
            {
            }

            return text;
        }

        public static string GetLogPath()
        {
            string value = string.Empty;
            try
            {
                RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                using (RegistryKey subKey = localMachineKey.OpenSubKey(Constant.AppReg))
                    value = subKey.GetValue("InstallationPath").ToString();

                // Reached only after the registry read succeeded, so a failure returns an empty
                // string rather than a bare "\Log" path.
                value += "\\Log";
                if (!Directory.Exists(value))
                {
                    Directory.CreateDirectory(value);
                }

                localMachineKey.Close();
            }
            catch (Exception)
            {
            }

            return value;
        }

        public static string GetOffice365LogPath()
        {
            string value = string.Empty;
            try
            {
                RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                using (RegistryKey subKey = localMachineKey.OpenSubKey(Constant.AppReg))
                    value = subKey.GetValue("InstallationPath").ToString();
                value += "\\OfflineOffice365";
                if (!Directory.Exists(value))
                {
                    Directory.CreateDirectory(value);
                }

                localMachineKey.Close();
            }
            catch (Exception)
            {
            }

            return value;
        }

    
        /// <summary>
        /// Returns the same header-or-remote-address value as GetIpAddress.
        /// </summary>
        public string GetClientIPAddress() => GetIpAddress();

        /// <summary>The role a domain user signs in with.</summary>
        public int GetDefaultRole() => (int)ADSelfServicePortal.Models.UserRole.Client;
}
}
