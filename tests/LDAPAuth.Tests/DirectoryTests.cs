/*
 * One test binds to two known directory entries with the service account and checks what
 * PasswordHelper.PasswordNeverExpire reports for each. The other signs in as admin through a
 * Browser and posts the connection check twice, with the correct service password and with a wrong
 * one, then reads each JSON body.
 */
using System.DirectoryServices;
using ADSelfServicePortal.Helper;
using Xunit;

namespace LDAPAuth.Tests
{
    /// <summary>
    /// The portal's own directory code against the slapd that scripts/setup.sh started.
    /// </summary>
    public class DirectoryTests
    {
        [Fact]
        public void OnlyTheUserWhoseAccountSaysSoHasAPasswordThatNeverExpires()
        {
            // Both entries bind with the same service account and secure authentication, so only
            // the accounts' own settings differ.
            using (var alice = new DirectoryEntry("LDAP://localhost/cn=Alice Adams,ou=Sales,dc=corp,dc=local", "portal", "Service#Pass1", AuthenticationTypes.Secure))
            using (var bob = new DirectoryEntry("LDAP://localhost/cn=Bob Brown,ou=Engineering,dc=corp,dc=local", "portal", "Service#Pass1", AuthenticationTypes.Secure))
            {
                Assert.False(PasswordHelper.PasswordNeverExpire(alice));
                Assert.True(PasswordHelper.PasswordNeverExpire(bob));
            }
        }

        [Fact]
        public void TheAdminsConnectionCheckAcceptsTheServicePasswordAndRefusesAWrongOne()
        {
            using (var browser = new Browser())
            {
                browser.SignInAsAdmin();
                // The post runs in the same Browser as the sign-in, so the admin's cookies go with
                // it. Only the body text is checked, not the status code.
                Browser.Page right = browser.Post("/Admin/Domain/CheckConnection", ("dcName", "localhost"), ("admin", "portal"), ("password", "Service#Pass1"), ("securityType", "SECURE"));
                Assert.Contains("\"success\":true", right.Body);
                Browser.Page wrong = browser.Post("/Admin/Domain/CheckConnection", ("dcName", "localhost"), ("admin", "portal"), ("password", "wrong"), ("securityType", "SECURE"));
                // A wrong password must return this error reason in the JSON body.
                Assert.Contains("\"errorReason\":\"Invalid Credentials\"", wrong.Body);
            }
        }
    }
}
