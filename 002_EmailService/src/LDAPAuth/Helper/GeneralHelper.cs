/*
 * Turns loosely typed values into strings, ints and bools, returning defaults instead of throwing.
 * It also finds the install folder through the HKLM subkey named in Constant. GetDbPath uses that
 * folder to read the server, database, user name and encrypted password from Config\appConfig.xml,
 * then joins them into a SQL Server connection string. If the registry lookup fails, the error is
 * logged and an empty path is returned.
 */
using System.Reflection;
using System;
using System.Xml.XPath;
using Microsoft.Win32;
using EmailService.Helper;

namespace LDAPAuth.Helper
{
    public class GeneralHelper
    {
        public static string TryStringParse(object obj)
        {
            if (obj != null)
                return obj.ToString();
            return "";
        }

        public static int TryIntParse(object obj)
        {
            try
            {
                // Null gives 0. Text that is not a whole number within int range, such as "4.5" or
                // "99999999999", throws here and also gives 0.
                return obj == null ? 0 : int.Parse(obj.ToString());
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
                bool result = false;
                // Returns the parsed value; text that does not parse, such as "yes", gives false.
                return obj != null && bool.TryParse(obj.ToString(), out result) && result;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public string GetDbPath()
        {
            // If the install path lookup failed, the path is just "\Config\appConfig.xml", which
            // points to the root of the current drive.
            var navigator = new XPathDocument(GetInstallPath() + @"\Config\appConfig.xml").CreateNavigator();

            // If an element is missing, SelectSingleNode returns null and reading InnerXml throws.
            string server = navigator.SelectSingleNode("/AppSettings/DBServer").InnerXml;
            string database = navigator.SelectSingleNode("/AppSettings/Database").InnerXml;
            string username = navigator.SelectSingleNode("/AppSettings/DBUsername").InnerXml;
            string password = SecurePassword.Decrypt(navigator.SelectSingleNode("/AppSettings/DBPassword").InnerXml);

            return $"Server=" + server + ";Database=" + database + ";User Id=" + username + ";Password = " + password + ";";
        }

        private string GetInstallPath()
        {
            string Value = string.Empty;
            try
            {
                // Opens the registry view that matches the OS bitness, whatever the bitness of the
                // running process.
                RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, (Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32));
                RegistryKey subKey = localMachineKey.OpenSubKey(Constant.AppReg);
                // If the subkey or the InstallPath value is missing, this throws. The catch logs
                // the error and an empty string is returned.
                Value = subKey.GetValue("InstallPath").ToString();

                subKey.Close();
                localMachineKey.Close();
            }
            catch (System.Exception ex)
            {
                var methodAccessed = MethodBase.GetCurrentMethod();
                FileLogger.WriteToFile(string.Format("{0}.{1}:{2}", methodAccessed.ReflectedType, methodAccessed.Name, ex.Message));
            }
            return Value;
        }

        public static string GetServiceLogPath()
        {
            string Value = string.Empty;
            try
            {
                RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, (Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32));
                RegistryKey subKey = localMachineKey.OpenSubKey(Constant.AppReg);
                // Appends the log folder name straight to the install path. If the lookup fails,
                // only an empty string comes back.
                Value = subKey.GetValue("InstallPath").ToString() + "\\PortalService logs";

                subKey.Close();
                localMachineKey.Close();
            }
            catch (System.Exception ex)
            {
                var methodAccessed = MethodBase.GetCurrentMethod();
                FileLogger.WriteToFile(string.Format("{0}.{1}:{2}", methodAccessed.ReflectedType, methodAccessed.Name, ex.Message));
            }
            return Value;
        }
    }
}
