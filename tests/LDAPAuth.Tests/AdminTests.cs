using System.IO;
using System.Linq;
using LDAPAuth.BusinessLayer;
using Xunit;

namespace LDAPAuth.Tests
{
    /// <summary>
    /// The admin area over HTTP, signed in as the seeded admin. Apart from the settings tests,
    /// as both add domain controllers and SMTP settings.
    /// </summary>
    [Collection("Settings")]
    public class AdminTests
    {
        [Fact]
        public void ADomainControllerIsAddedConfiguredMadeDefaultAndDeleted()
        {
            string name = Portal.Unique("DC "), domain = Portal.Unique("dc") + ".local";
            (string, string)[] fields = { ("Domain", domain), ("DCName", "localhost"), ("UserName", "portal"), ("Password", "Service#Pass1"), ("SecurityType", "SECURE"), ("ControllerType", "1") };
            using (var browser = new Browser())
            {
                browser.SignInAsAdmin();
                Assert.Contains("\"IsSuccess\":true", browser.Post("/Admin/Domain/AddDomain", fields.Concat(new[] { ("DisplayName", name) }).ToArray()).Body);
                Assert.Contains("\"IsSuccess\":false", browser.Post("/Admin/Domain/AddDomain", fields.Concat(new[] { ("DisplayName", name + " again") }).ToArray()).Body);
                Assert.Contains("\"dcExist\":true", browser.Post("/Admin/Domain/CheckDomainDisplayName", ("DisplayName", name), ("Id", "0")).Body);
                Portal.Request();
                string id = new DomainControllerBusinessLayer().GetDomainControllersList().Single(dc => dc.DisplayName == name).Id.ToString();

                Assert.Contains("\"isSuccess\":true", browser.Post("/Admin/Configuration/UpdateBasicPolicy", ("dcId", id), ("basicPolicy.ProfileUpdate", "true"),
                    ("basicPolicy.ChangePassword", "false"), ("basicPolicy.ForgotPassword", "true"), ("basicPolicy.UnlockAccount", "false")).Body);
                Assert.Contains("\"BasicPolicy\":{\"ProfileUpdate\":true,\"ChangePassword\":false,\"ForgotPassword\":true,\"UnlockAccount\":false}",
                    browser.Post("/Admin/Domain/DomainControllerConfiguration", ("dcId", id)).Body);

                Assert.Contains("\"success\":true", browser.Post("/Admin/Domain/ChangeDefaultDC", ("dcId", id)).Body);
                Assert.Contains("\"success\":true", browser.Post("/Admin/Domain/ChangeDefaultDC", ("dcId", "1")).Body);
                Assert.Contains("\"success\":true", browser.Post("/Admin/Domain/DeleteDomain", ("dcId", id)).Body);
                Assert.DoesNotContain(name, browser.Get("/Admin/Admin/Dashboard").Body);
            }
        }

        [Fact]
        public void OuPermissionsDecideWhoSignsInAndTheirSubOusCountOnlyWhenIncluded()
        {
            string name = Portal.Unique("Loop ");
            using (var admin = new Browser())
            {
                admin.SignInAsAdmin();
                admin.Post("/Admin/Domain/AddDomain", ("Domain", "127.0.0.1"), ("DCName", "127.0.0.1"), ("UserName", "portal"), ("Password", "Service#Pass1"), ("SecurityType", "SECURE"), ("ControllerType", "1"), ("DisplayName", name));
                Portal.Request();
                var domainControllers = new DomainControllerBusinessLayer();
                int id = domainControllers.GetDomainControllersList().Single(dc => dc.DisplayName == name).Id;
                try
                {
                    Assert.Contains("\"text\":\"Sales\"", admin.Get("/Admin/Domain/GetOUTree?DcId=" + id + "&Id=%23").Body);
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/Domain/SaveOUPermission", ("DcId", id.ToString()), ("OuName", "Sales"),
                        ("OuDistinguishName", "ou=Sales,dc=corp,dc=local"), ("IncludeChildOus", "false")).Body);
                    using (var user = new Browser())
                    {
                        Assert.Contains("\"invalid\":\"ou_not_matching\"", user.SignInAsUser("carol", "Carol#Pass1", id).Body);
                        Assert.Equal("/Home/Index", user.SignInAsUser("alice", "Alice#Pass1", id).Location);
                    }

                    Portal.Request();
                    int permission = domainControllers.GetAllSelectedOusDetails(id, new DAT.Common.Models.PaginationDto { PageSize = 10, SortField = "OuName" }).Single().Id;
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/Domain/IncludeSubOus", ("ouPermissionId", permission.ToString()), ("includeSubOUs", "true")).Body);
                    using (var user = new Browser())
                        Assert.Equal("/Home/Index", user.SignInAsUser("carol", "Carol#Pass1", id).Location);
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/Domain/DeleteOUPermission", ("ouPermissionId", permission.ToString())).Body);
                }
                finally
                {
                    admin.Post("/Admin/Domain/DeleteDomain", ("dcId", id.ToString()));
                }
            }
        }

        [Fact]
        public void TheSmtpSettingsAreSavedAndATestMailReachesTheCatcher()
        {
            string target = Portal.Unique("test-") + "@corp.local";
            using (var browser = new Browser())
            {
                browser.SignInAsAdmin();
                (string, string)[] smtp = { ("Server", "localhost"), ("Port", "2525"), ("Email", "portal@corp.local"), ("Password", "Mail#Pass1"), ("IsSSL", "true") };
                Assert.Contains("\"IsSuccess\":true", browser.Post("/Admin/AdminConfig/AddSmtpSettings", smtp).Body);
                Assert.Contains("\"IsSuccess\":true", browser.Post("/Admin/AdminConfig/SendTestEmail", smtp.Concat(new[] { ("TargetEmail", target) }).ToArray()).Body);
            }
            Assert.Contains(Directory.GetFiles(Path.Combine(Portal.WebRoot, "..", "..", "..", "run", "mail")), f => File.ReadAllText(f).Contains("To: " + target));
        }

        [Fact]
        public void TheLicenceRefusesActivationAndTheActivationPageShowsTheDemo()
        {
            using (var browser = new Browser())
            {
                browser.SignInAsAdmin();
                Assert.Matches("<p id=\"licenceState\">Demo: [0-9]+ Users / 0 Users</p>", browser.Get("/Admin/AdminConfig/LicenseSettings").Body);
                Browser.Page refused = browser.Post("/Admin/AdminConfig/ActivateLicense", ("NewLicenseKey", "AAAA-BBBB-CCCC-DDDD"));
                Assert.Contains("<p id=\"licenceError\">", refused.Body);
                Assert.Equal("/Admin/AdminConfig/Activation", browser.Get("/Admin/AdminConfig/ActivatedLicense").Location);
                Assert.Contains("License Not Activated", browser.Get("/Admin/AdminConfig/Activation").Body);
            }
        }
    }
}
