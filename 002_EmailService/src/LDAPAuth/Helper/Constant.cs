/*
 * Holds names used to find settings: AppReg is the subkey under HKLM where the install path is
 * read from.
 */
namespace LDAPAuth.Helper
{
    public static class Constant
    {
        public static string AppReg = "Software\\AD Self Service Portal";

        public static class DB
        {
            public static string AppDb = "DB Directory";
        }
    }
}
