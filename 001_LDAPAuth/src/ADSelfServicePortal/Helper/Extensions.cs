using System;
using System.Text.RegularExpressions;

namespace ADSelfServicePortal.Helper
{
    public static class Extensions
    {
        private static readonly Regex ReplaceWhitespace = new Regex(@"\s+");

        /// <summary>
        /// Convert date to given date format
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static string ToCustomDateString(this DateTime date, bool showTime = false)
        {
            string format = "dd/MM/yyyy";
            // DateTime.MinValue is treated as no date and yields null, while the nullable overload
            // returns an empty string for null.
            if (date == DateTime.MinValue)
            {
                return null;
            }

            // A missing or empty session format keeps the dd/MM/yyyy default.
            if (!string.IsNullOrEmpty(AdminSessionHelper.DateFormat))
            {
                format = AdminSessionHelper.DateFormat;
            }

            if (showTime)
            {
                if (!format.ToLower().Contains("h")) // and no time info
                {
                    // hh is the 12-hour clock with no AM/PM marker, so 13:05 prints as 01:05.
                    format += " hh:mm:ss"; // add time info
                }
            }

            return date.ToString(format);
        }


        /// <summary>
        /// Convert date to given date format
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static string ToCustomDateString(this DateTime? date, bool showTime = false)
        {
            if (date != null)
            {
                DateTime _date = date.Value;
                if (_date == DateTime.MinValue)
                {
                    return null;
                }

                string format = "dd/MM/yyyy";
                // This overload reads the format from LDAPAuth.Helper.SessionHelper rather than
                // AdminSessionHelper, so the two overloads can render the same date differently.
                if (!string.IsNullOrEmpty(LDAPAuth.Helper.SessionHelper.DateFormat))
                {
                    format = LDAPAuth.Helper.SessionHelper.DateFormat;
                }
                if (showTime && !format.ToLower().Contains("h")) // and no time info
                {
                    format += " hh:mm:ss"; // add time info
                }

                return _date.ToString(format);
            }
            // A null date gives an empty string, while a MinValue date gives null.
            return "";
        }

        /// <summary>
        /// Remove all whitespaces from string
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string RemoveAllWhiteSpaces(this string value)
        {
            try
            {
                // Regex.Replace throws on a null value; the catch turns that into an empty string.
                return ReplaceWhitespace.Replace(value, "");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    
        /// <summary>The characters as a string.</summary>
        public static string ArrayToString(this char[] characters)
        {
            return new string(characters);
        }
    }
}
