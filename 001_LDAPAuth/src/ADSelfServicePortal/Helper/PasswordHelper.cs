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
            bool flag = false;
            int num;
            // The cast throws if userAccountControl has no value, and nothing here catches it.
            num = (int)directoryEntry.Properties["userAccountControl"].Value;
            // Only this one bit is tested; every other flag in userAccountControl is ignored.
            int num2 = 65536; //DONT_EXPIRE_PASSWORD 
            if (Convert.ToBoolean(num & num2))
            {
                flag = true;
            }
            else
            {
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Secure password string like *
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool PopulateApplyValidator(string applyValidator)
        {
            return applyValidator == "1" || string.Equals(applyValidator, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static string SecurePasswordString(string password)
        {
            int index;
            StringBuilder str = new StringBuilder();
            try
            {
                // Null, empty or whitespace-only input yields an empty string.
                if (!string.IsNullOrWhiteSpace(password))
                {
                    // Positions up to num stay visible, so with num at 0 only the first character
                    // shows: "secret" becomes "s*****".
                    int num = 0;
                    for (index = 0; index < password.Length; index++)
                    {
                        if (index > num)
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
            return str.ToString();
        }
    }
}
