/*
 * Signs in as enrolled users and checks what they change against the page and the directory:
 * profile fields, a photo upload and a password change. Unique values make each run's changes
 * distinguishable from those left by earlier runs. The profile edit is also read back over LDAP
 * with a service account, and the password test changes the password back at the end.
 */
using System.Linq;
using Xunit;

namespace LDAPAuth.Tests
{
    /// <summary>
    /// What an enrolled domain user does once signed in, over HTTP against the running portal.
    /// </summary>
    public class UserSideTests
    {
        [Fact]
        public void TheProfileShowsTheUsersDirectoryAttributesAndAnEditIsWrittenBack()
        {
            Portal.Enrol("carol@corp.local");
            using (var browser = new Browser())
            {
                browser.SignInAsUser("carol", "Carol#Pass1");
                string profile = browser.Get("/Home/UserProfileView").Body;
                Assert.Contains("<dd id=\"mail\">carol@corp.local</dd>", profile);
                Assert.Contains("<dd id=\"country\">Norway</dd>", profile);
                Assert.Contains("<dd id=\"telephone\">+47 22 00 00 03</dd>", profile);

                // The whole form as the page posts it, with a new first name, street, telephone and department.
                string department = Portal.Unique("Purchasing ");
                var changes = new System.Collections.Generic.Dictionary<string, string> { ["givenName"] = "Caroline", ["streetAddress"] = "Storgata 7", ["telephoneNumber"] = "+47 22 00 00 33", ["department"] = department };
                // Every input on the page is posted back, with values HTML-decoded as a browser
                // would send them; only the four keys in changes are replaced.
                var form = System.Text.RegularExpressions.Regex.Matches(profile, "<input name=\"([^\"]+)\" value=\"([^\"]*)\"").Cast<System.Text.RegularExpressions.Match>()
                    .Select(m => (m.Groups[1].Value, changes.TryGetValue(m.Groups[1].Value, out string value) ? value : System.Net.WebUtility.HtmlDecode(m.Groups[2].Value))).ToList();
                // The country input holds the name, while the directory check below expects the
                // two-letter c value.
                Assert.Contains(form, f => f.Item1 == "co" && f.Item2 == "Norway");
                Assert.Contains("\"Status\":true", browser.Post("/Home/EditProfile", form.Prepend(("DomainType", "1")).ToArray()).Body);

                profile = browser.Get("/Home/UserProfileView").Body;
                // The displayed name joins the new given name with the unchanged surname.
                Assert.Contains("<dd id=\"name\">Caroline Clark</dd>", profile);
                foreach (var change in changes) Assert.Contains("name=\"" + change.Key + "\" value=\"" + change.Value + "\"", profile);
                // Reads the entry from the directory itself, so the edit is checked there and not
                // just on the page.
                using (var entry = new System.DirectoryServices.DirectoryEntry("LDAP://localhost/cn=Carol Clark,ou=Oslo,ou=Sales,dc=corp,dc=local", "portal", "Service#Pass1", System.DirectoryServices.AuthenticationTypes.Secure))
                {
                    Assert.Equal(department, entry.Properties["department"].Value);
                    Assert.Equal("NO", entry.Properties["c"].Value);
                }
                // Puts back only the given name and telephone; street and department keep this
                // run's values.
                browser.Post("/Home/EditProfile", ("DomainType", "1"), ("givenName", "Carol"), ("telephoneNumber", "+47 22 00 00 03"));
            }
        }

        [Fact]
        public void ANewPhotoIsStoredInTheDirectoryAndShown()
        {
            Portal.Enrol("alice@corp.local");
            byte[] photo;
            using (var bitmap = new System.Drawing.Bitmap(4, 4))
            using (var stream = new System.IO.MemoryStream())
            {
                // The pixel's colour comes from the low 24 bits of TickCount with alpha forced to
                // 0xFF, so each run uploads an image that differs from the one already stored.
                bitmap.SetPixel(1, 2, System.Drawing.Color.FromArgb(System.Environment.TickCount & 0xFFFFFF | unchecked((int)0xFF000000)));
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                photo = stream.ToArray();
            }
            using (var browser = new Browser())
            {
                browser.SignInAsUser("alice", "Alice#Pass1");
                Assert.Contains("\"status\":true", browser.PostFile("/Home/UpdateProfileImage", "file", "me.jpg", photo).Body);
                // The page must show the exact uploaded bytes, so the stored photo is not
                // re-encoded.
                Assert.Contains("data:image/jpeg;base64," + System.Convert.ToBase64String(photo), browser.Get("/Home/UserProfileView").Body);
            }
        }

        [Fact]
        public void AfterAPasswordChangeOnlyTheNewPasswordSignsIn()
        {
            Portal.Enrol("alice@corp.local");
            string newPassword;
            using (var browser = new Browser())
            {
                browser.SignInAsUser("alice", "Alice#Pass1");
                // Asks the portal for a 10-character password with the posted count for each
                // character class.
                newPassword = System.Text.RegularExpressions.Regex.Match(browser.Post("/Password/GeneratePassword", ("PasswordLength", "10"), ("AlphaCharacters", "2"),
                    ("NumericCharacters", "2"), ("SpecialCharacters", "1"), ("UpperAlphaCharacters", "1")).Body, "\"result\":\"([^\"]+)\"").Groups[1].Value;
                Assert.Equal(10, newPassword.Length);
                // The success key differs in case between the refusal and the success reply, and
                // the string checks are case-sensitive.
                Assert.Contains("\"isSuccess\":false", browser.Post("/Password/ChangePassword", ("DomainControllerType", "1"), ("OldPassword", "not-hers"), ("NewPassword", newPassword)).Body);
                Assert.Contains("\"IsSuccess\":true", browser.Post("/Password/ChangePassword", ("DomainControllerType", "1"), ("OldPassword", "Alice#Pass1"), ("NewPassword", newPassword)).Body);
            }
            using (var browser = new Browser())
            {
                Assert.Null(browser.SignInAsUser("alice", "Alice#Pass1").Location);
                Assert.Equal("/Home/Index", browser.SignInAsUser("alice", newPassword).Location);
                // Changing back to the original password keeps the account usable by the other
                // tests that sign in with it.
                Assert.Contains("\"IsSuccess\":true", browser.Post("/Password/ChangePassword", ("DomainControllerType", "1"), ("OldPassword", newPassword), ("NewPassword", "Alice#Pass1")).Body);
            }
        }
    }
}
