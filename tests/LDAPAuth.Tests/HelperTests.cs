/*
 * Calls helper methods directly, without HTTP: an encryption round trip, the masking and
 * formatting of strings, and the result label the file logger writes.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using ADSelfServicePortal.Helper;
using LDAPAuth.Helper;
using SyriNor.Controllers;
using Xunit;

namespace LDAPAuth.Tests
{
    public class HelperTests
    {
        [Fact]
        public void SecurePasswordDecryptsWhatItEncrypted()
        {
            string cipherText = SecurePassword.Encrypt("Pa55word!");

            Assert.NotEqual("Pa55word!", cipherText);
            Assert.Equal("Pa55word!", SecurePassword.Decrypt(cipherText));
        }

        [Fact]
        public void PasswordsAreMaskedBeforeTheyAreLogged()
        {
            // The first character stays and each later one becomes a star, so six characters in
            // gives six out. A blank input yields an empty string.
            Assert.Equal("s*****", PasswordHelper.SecurePasswordString("secret"));
            Assert.Equal(string.Empty, PasswordHelper.SecurePasswordString("  "));
        }

        [Fact]
        public void DatesShowTheirTimeWhenAskedAndWhiteSpaceIsRemoved()
        {
            Portal.Request();
            var date = new DateTime(2026, 3, 10, 14, 5, 6);
            // Day comes first, and 14:05 is shown in 12-hour form as 02:05 with no AM or PM
            // marker; the nullable overload gives the same text.
            Assert.Equal("10/03/2026 02:05:06", date.ToCustomDateString(true));
            Assert.Equal("10/03/2026 02:05:06", ((DateTime?)date).ToCustomDateString(true));
            Assert.Equal("abc", " a b\tc ".RemoveAllWhiteSpaces());
        }

        [Fact]
        public void AnInformationRecordIsNotLoggedAsAFailure()
        {
            string file = Path.Combine(Path.GetTempPath(), Portal.Unique("office365-") + ".log");
            var log = new Logging(file, Logging.logType.Success);
            log.Log(Logging.actType.SystemOps, "Get-AzureADDomain", "corp.local", Logging.resType.Information);
            // A detail text that mentions null must still not turn the record into a failure, and
            // both records carry the Information label.
            log.Log(Logging.actType.SystemOps, "Get-AzureADDomain", "corp.local", Logging.resType.Information, "Number returned was null");
            log.Close();
            string text = File.ReadAllText(file);
            File.Delete(file);
            Assert.DoesNotContain("Failed", text);
            Assert.Equal(2, Regex.Matches(text, "\\| Information").Count);
        }
    }
}
