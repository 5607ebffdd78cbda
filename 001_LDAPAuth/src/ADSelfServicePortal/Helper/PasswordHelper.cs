/*
 * Static helpers for passwords. They read the never-expires flag from a directory entry's
 * userAccountControl, parse a validator switch from a string, and mask a password for display.
 * Each method works on its own and holds no state.
 */
using System;
using System.DirectoryServices;
using System.Text;

namespace ADSelfServicePortal.Helper
{
    public static class PasswordHelper
    {
        /// <summary>
        /// Check if password never expires
        /// </summary>
        /// <param name="directoryEntry"></param>
        /// <returns></returns>
        public static bool PasswordNeverExpire(DirectoryEntry directoryEntry)
        {
            bool neverExpires = false;
            int userAccountControl;
            // The cast assumes the attribute is present and holds an int. A missing or differently
            // typed value throws here, because nothing in this method catches it.
            userAccountControl = (int)directoryEntry.Properties["userAccountControl"].Value;
            int dontExpirePassword = 65536; //DONT_EXPIRE_PASSWORD 
            // The bitwise AND isolates the flag. For example, 66048 (512 + 65536) gives 65536,
            // which is nonzero, so the result is true. 512 alone gives 0, so the result is false.
            if (Convert.ToBoolean(userAccountControl & dontExpirePassword))
            {
                neverExpires = true;
            }
            else
            {
                neverExpires = false;
            }
            return neverExpires;
        }

        /// <summary>
        /// Secure password string like *
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool PopulateApplyValidator(string applyValidator)
        {
            // Only "1", or "true" in any letter case, counts as enabled. Null, empty and any other
            // text give false.
            return applyValidator == "1" || string.Equals(applyValidator, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static string SecurePasswordString(string password)
        {
            int index;
            StringBuilder str = new StringBuilder();
            try
            {
                // Null, empty or whitespace-only input leaves the builder empty, so an empty
                // string is returned.
                if (!string.IsNullOrWhiteSpace(password))
                {
                    // Positions up to lastVisibleIndex stay visible, so with it at 0 only the first character
                    // shows: "secret" becomes "s*****".
                    int lastVisibleIndex = 0;
                    for (index = 0; index < password.Length; index++)
                    {
                        if (index > lastVisibleIndex)
                        {
                            str.Append('*');
                        }
                        else
                        {
                            str.Append(password[index]);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // If anything in the loop throws, the empty catch lets the partly built mask be
            // returned.
            return str.ToString();
        }
    }
}
