using ADSelfServicePortal.Helper;
using LDAPAuth.Helper;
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
            Assert.Equal("s*****", PasswordHelper.SecurePasswordString("secret"));
            Assert.Equal(string.Empty, PasswordHelper.SecurePasswordString("  "));
        }
    }
}
