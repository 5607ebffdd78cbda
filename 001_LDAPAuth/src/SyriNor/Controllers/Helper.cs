/*
 * Reads the local machine registry to find which Exchange Server generation is installed and
 * where, and converts plain strings to SecureString. GetExchangeVersion returns one of the labels
 * "Exchange2007", "Exchange2010" or "Exchange2016", or an empty string;
 * GetExchangeInstallationPath compares its argument against "Exchange2016" to choose which Setup
 * key to read. Both registry methods catch every exception, store its message in the shared static
 * ErrorMsg and return an empty string instead.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Drawing.Imaging;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Win32;
using System.Security;
using System.Security.AccessControl;
using Newtonsoft.Json;

namespace SyriNor.Controllers
{
    public class Helper
    {
        /// <summary>
        /// Holds the message of the most recent exception caught by either registry method; it is
        /// overwritten on each failure and never cleared on success, so an old message can remain
        /// after a later call succeeds.
        /// </summary>
        public static string ErrorMsg = "";        

        /// <summary>
        /// Appends each character in order to a new SecureString; the result is not made read-only,
        /// and a null str throws on ToCharArray.
        /// </summary>
        public static SecureString stringToSecureString(string str)
        {
            SecureString secureString = new SecureString();
            foreach (char c in str.ToCharArray()) secureString.AppendChar(c);
            return secureString;
        }

        // Exchange Management Framework Helpers

        public static string GetExchangeInstallationPath(string szVersion)
        {
            string szRegKey;
            string szPath;

            // Any argument other than exactly "Exchange2016" (case-sensitive), including
            // "Exchange2010" or an empty string, keeps the older Setup key.
            szRegKey = "SOFTWARE\\Microsoft\\Exchange\\Setup";
            if (szVersion == "Exchange2016")
            {
                szRegKey = "SOFTWARE\\Microsoft\\ExchangeServer\\v15\\Setup";
            }

            szPath = "";

            try
            {
                RegistryKey Key1 = Registry.LocalMachine;
                RegistryKey Key2 = Key1.OpenSubKey(szRegKey);
                // A missing key makes OpenSubKey return null, and a key lacking MsiInstallPath
                // makes GetValue return null; either way the dereference throws and the catch
                // returns an empty path. A key with no values at all also yields an empty path.
                if (Key2.ValueCount != 0)
                {
                    szPath = Key2.GetValue("MsiInstallPath").ToString();
                }
                Key2.Close();
                Key1.Close();
            }
            catch (Exception err)
            {
                szPath = "";
                ErrorMsg = err.Message;
            }
            return szPath;
        }

        public static string GetExchangeVersion()
        {
            string szE2010RegKey;
            string szE2007RegKey;
            string szE2016RegKey;
            szE2007RegKey = "Software\\Microsoft\\Exchange\\v8.0\\Powershell";
            szE2010RegKey = "Software\\Microsoft\\ExchangeServer\\v14\\Powershell";
            szE2016RegKey = "SOFTWARE\\Microsoft\\ExchangeServer\\v15\\Setup";
            string szExchange = "";

            try
            {
                using (RegistryKey Key1 = Registry.LocalMachine)
                {
                    RegistryKey Key2;

                    // Probes 2007, then 2010, then 2016, and each later probe runs only while
                    // szExchange is still empty, so the first match wins; a machine with both v14
                    // and v15 keys is reported as "Exchange2010".
                    Key2 = Key1.OpenSubKey(szE2007RegKey);
                    if (Key2 != null)
                    {
                        // The 2007 key counts only if it has subkeys, while the 2010 and 2016 keys
                        // count if they have either values or subkeys.
                        if (Key2.SubKeyCount != 0)
                        {
                            szExchange = "Exchange2007";
                        }
                        Key2.Close();
                    }

                    if (szExchange == string.Empty)
                    {
                        Key2 = Key1.OpenSubKey(szE2010RegKey);
                        if (Key2 != null)
                        {
                            if (Key2.ValueCount != 0 || Key2.SubKeyCount != 0)
                            {
                                szExchange = "Exchange2010";
                            }
                            Key2.Close();
                        }
                        Key1.Close();
                    }

                    if (szExchange == string.Empty)
                    {
                        Key2 = Key1.OpenSubKey(szE2016RegKey);
                        if (Key2 != null)
                        {
                            if (Key2.ValueCount != 0 || Key2.SubKeyCount != 0)
                            {
                                szExchange = "Exchange2016";
                            }
                            Key2.Close();
                        }
                    }

                    Key1.Close();
                }
            }
            catch (Exception err)
            {
                ErrorMsg = err.Message;
            }

            // Empty both when no key matched and when an exception was caught; only ErrorMsg tells
            // these apart.
            return szExchange;
        }
    }
}
