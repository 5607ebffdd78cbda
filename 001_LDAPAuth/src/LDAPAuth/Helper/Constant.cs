/*
 * Holds the LocalMachine registry subkey and the settings file path joined to the installation
 * directory.
 */
using System.Xml.Serialization;
using Microsoft.Win32;

namespace LDAPAuth.Helper
{
    public static class Constant
    {
        public static string AppReg = "Software\\Venom\\VenomMFA";

        public static class DB
        {
            public static string AppDb = "Database\\Venom.luci";
        }
    }
}
