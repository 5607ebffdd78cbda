/*
 * Drives the admin area end to end through Browser sessions, asserting on response bodies and on
 * redirect Locations. Where a reply carries no id, the tests read ids back through the
 * business-layer classes, and Portal.Request is called before each such direct call. Anything
 * created gets a name from Portal.Unique, so lookups by display name with Single match exactly one
 * row on every run. Tests that change a setting shared by all (allowed addresses, captcha, admin
 * password, group authentication, date format) restore it in a finally block. The tests themselves
 * show that a leftover value makes later admin sign-ins fail.
 */
using System.IO;
using System.Linq;
using LDAPAuth.BusinessLayer;
using Xunit;

namespace LDAPAuth.Tests
{
    /// <summary>
    /// The admin area over HTTP, signed in as the seeded admin.
    /// </summary>
    public class AdminTests
    {
        /// <summary>
        /// The enrolled count is read from the business layer just before the posts, so the
        /// dashboard figure is compared with the database's current number rather than a fixed one
        /// that other tests would change.
        /// </summary>
        [Fact]
        public void TheDashboardCountsTheEnrolledUsersAndTheDirectorysUsers()
        {
            Portal.Enrol("carol@corp.local");
            Portal.Request();
            // The argument 1 is the same domain controller id that the stats posts below send as
            // dcId.
            int enrolled = new ADSelfServicePortal.BusinessLayer.UserBusinessLayer().GetAllUsers(1).Count;
            using (var admin = new Browser())
            {
                admin.SignInAsAdmin();
                string dashboard = admin.Get("/Admin/Admin/Dashboard").Body;
                Assert.Contains("<td>Corp</td>", dashboard);
                foreach (string page in new[] { "/Admin/Domain/Index", "/Admin/Configuration/Index", "/Admin/AdminConfig/Index", "/Admin/Reports/Index" })
                    Assert.Contains("href=\"" + page + "\"", dashboard);
                Assert.Contains("<form class=\"json\" method=\"post\" action=\"/Admin/Admin/DomainControllerDashboardStats\">", dashboard);
                // Equal pins the whole reply, so no extra fields may appear. The second count is a
                // fixed 5, unlike the first, which follows the enrolments.
                Assert.Equal("{\"dashboardUsers\":" + enrolled + ",\"Office365Users\":5}", admin.Post("/Admin/Admin/DomainControllerADUserStats", ("dcId", "1")).Body);
                // Only the start of this reply is pinned because more fields follow. The trailing
                // comma keeps a prefix match out: with enrolled at 1, "\"dashboardUsers\":1," does
                // not match a body holding "\"dashboardUsers\":12,".
                Assert.Contains("\"dashboardUsers\":" + enrolled + ",", admin.Post("/Admin/Admin/DomainControllerLicenseStats", ("dcId", "1")).Body);
                // Only the presence of the DateList array is checked, not its entries.
                Assert.Contains("\"DateList\":[", admin.Post("/Admin/Admin/DomainControllerDashboardStats", ("dcId", "1")).Body);
            }
        }

        [Fact]
        public void ADomainControllerIsAddedConfiguredMadeDefaultAndDeleted()
        {
            // A unique display name and a unique domain let the lookup at 424 find exactly one
            // controller.
            string name = Portal.Unique("DC "), domain = Portal.Unique("dc") + ".local";
            (string, string)[] fields = { ("Domain", domain), ("DCName", "localhost"), ("UserName", "portal"), ("Password", "Service#Pass1"), ("SecurityType", "SECURE"), ("ControllerType", "1") };
            using (var browser = new Browser())
            {
                browser.SignInAsAdmin();
                Assert.Contains("\"IsSuccess\":true", browser.Post("/Admin/Domain/AddDomain", fields.Concat(new[] { ("DisplayName", name) }).ToArray()).Body);
                // Only DisplayName differs from the first add, so this refusal comes from the
                // repeated remaining fields, not from the name.
                Assert.Contains("\"IsSuccess\":false", browser.Post("/Admin/Domain/AddDomain", fields.Concat(new[] { ("DisplayName", name + " again") }).ToArray()).Body);
                Assert.Contains("\"dcExist\":true", browser.Post("/Admin/Domain/CheckDomainDisplayName", ("DisplayName", name), ("Id", "0")).Body);
                Portal.Request();
                // Single throws when no controller, or more than one, has the name, which fails
                // the test if the add did not store it.
                string id = new DomainControllerBusinessLayer().GetDomainControllersList().Single(dc => dc.DisplayName == name).Id.ToString();

                // These replies spell the flag "isSuccess" while others use "IsSuccess".
                // Assert.Contains is case-sensitive, so each endpoint's exact casing is pinned.
                Assert.Contains("\"isSuccess\":true", browser.Post("/Admin/Configuration/UpdateBasicPolicy", ("dcId", id), ("basicPolicy.ProfileUpdate", "true"),
                    ("basicPolicy.ChangePassword", "false"), ("basicPolicy.ForgotPassword", "true"), ("basicPolicy.UnlockAccount", "false")).Body);
                // Reading the configuration back shows the four flags stored exactly as posted,
                // true and false alternating.
                Assert.Contains("\"BasicPolicy\":{\"ProfileUpdate\":true,\"ChangePassword\":false,\"ForgotPassword\":true,\"UnlockAccount\":false}",
                    browser.Post("/Admin/Domain/DomainControllerConfiguration", ("dcId", id)).Body);

                // The default moves to the new controller and then back to controller 1. The one
                // being deleted is then no longer the default, and controller 1, which other tests
                // post as dcId, is the default again.
                Assert.Contains("\"success\":true", browser.Post("/Admin/Domain/ChangeDefaultDC", ("dcId", id)).Body);
                Assert.Contains("\"success\":true", browser.Post("/Admin/Domain/ChangeDefaultDC", ("dcId", "1")).Body);
                Assert.Contains("\"success\":true", browser.Post("/Admin/Domain/DeleteDomain", ("dcId", id)).Body);
                Assert.DoesNotContain(name, browser.Get("/Admin/Admin/Dashboard").Body);
            }
        }

        [Fact]
        public void OuPermissionsDecideWhoSignsInAndTheirSubOusCountOnlyWhenIncluded()
        {
            // The add below is not asserted. The Single lookup at 448 fails the test if it did not
            // succeed.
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
                    // %23 is the URL encoding of '#', so the character reaches the server as the
                    // Id value instead of starting a fragment. The root level must list the Sales
                    // OU.
                    Assert.Contains("\"text\":\"Sales\"", admin.Get("/Admin/Domain/GetOUTree?DcId=" + id + "&Id=%23").Body);
                    // Sales and Engineering are both saved with IncludeChildOus false, so only
                    // accounts directly in them should pass.
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/Domain/SaveOUPermission", ("DcId", id.ToString()), ("OuName", "Sales"),
                        ("OuDistinguishName", "ou=Sales,dc=corp,dc=local"), ("IncludeChildOus", "false")).Body);
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/Domain/SaveOUPermission", ("DcId", id.ToString()), ("OuName", "Engineering"),
                        ("OuDistinguishName", "ou=Engineering,dc=corp,dc=local"), ("IncludeChildOus", "false")).Body);
                    // A page Length of 1 still reports recordsTotal 2. The total counts every
                    // saved OU independently of the page size, which proves both saves landed.
                    Assert.Equal(2, RecordsTotal(admin.Post("/Admin/Domain/GetAllSelectedOus", ("dcId", id.ToString()), ("Start", "0"), ("Length", "1"), ("Order[0].Column", "0"), ("Order[0].Dir", "asc"), ("Columns[0].Name", "OuName"), ("Search.Value", "")).Body));
                    using (var user = new Browser())
                    {
                        Assert.Contains("\"invalid\":\"ou_not_matching\"", user.SignInAsUser("carol", "Carol#Pass1", id).Body);
                        Assert.Equal("/Home/Index", user.SignInAsUser("alice", "Alice#Pass1", id).Location);
                    }

                    Portal.Request();
                    // PageSize 10 is enough to hold both saved rows, so the Sales permission is
                    // found.
                    int permission = domainControllers.GetAllSelectedOusDetails(id, new DAT.Common.Models.PaginationDto { PageSize = 10, SortField = "OuName" }).Single(ou => ou.OuName == "Sales").Id;
                    // With sub-OUs now included for Sales, the account refused at 459 is accepted.
                    // A fresh Browser is used so no earlier session state carries over.
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/Domain/IncludeSubOus", ("ouPermissionId", permission.ToString()), ("includeSubOUs", "true")).Body);
                    using (var user = new Browser())
                        Assert.Equal("/Home/Index", user.SignInAsUser("carol", "Carol#Pass1", id).Location);
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/Domain/DeleteOUPermission", ("ouPermissionId", permission.ToString())).Body);
                }
                finally
                {
                    // The controller is deleted even when an assertion failed, so its display name
                    // and OU permissions do not linger for later runs.
                    admin.Post("/Admin/Domain/DeleteDomain", ("dcId", id.ToString()));
                }
            }
        }

        [Fact]
        public void ADomainControllersPoliciesProfileAttributesAndMfaSettingsAreSavedAndShownBack()
        {
            string name = Portal.Unique("Policies ");
            using (var admin = new Browser())
            {
                admin.SignInAsAdmin();
                // The add is not asserted here. The Single lookup below fails if it was not
                // stored.
                admin.Post("/Admin/Domain/AddDomain", ("Domain", Portal.Unique("p") + ".local"), ("DCName", "localhost"), ("UserName", "portal"), ("Password", "Service#Pass1"), ("SecurityType", "SECURE"), ("ControllerType", "1"), ("DisplayName", name));
                Portal.Request();
                string id = new DomainControllerBusinessLayer().GetDomainControllersList().Single(dc => dc.DisplayName == name).Id.ToString();
                try
                {
                    // Each policy is saved and then read back from its own page, so the stored
                    // value, not just the success flag, is checked. Here a limit of 3 failed
                    // attempts must reappear as the input's value.
                    Assert.Contains("\"isSuccess\":true", admin.Post("/Admin/Configuration/UpdateAdvancedPolicy", ("dcId", id), ("advancedPolicy.FailedAttempts.IsEnable", "true"),
                        ("advancedPolicy.FailedAttempts.MaxFailedAttempts", "3"), ("advancedPolicy.ResetPassword.IsEnable", "true"), ("advancedPolicy.UnlockAccount.IsEnable", "false")).Body);
                    Assert.Contains("name=\"advancedPolicy.FailedAttempts.MaxFailedAttempts\" value=\"3\"", admin.Get("/Admin/Configuration/AdvancePolicy?dcId=" + id).Body);
                    Assert.Contains("\"isSuccess\":true", admin.Post("/Admin/Configuration/UpdatePasswordPolicy", ("dcId", id), ("passwordComplexity.MinLength", "12")).Body);
                    Assert.Contains("name=\"passwordComplexity.MinLength\" value=\"12\"", admin.Get("/Admin/Configuration/PasswordPolicy?dcId=" + id).Body);
                    // MFA type 3 must come back as the option with value 3 marked selected.
                    Assert.Contains("\"isSuccess\":true", admin.Post("/Admin/Configuration/UpdateMFAPolicy", ("dcId", id), ("multiFactorSettings.IsEnable", "true"), ("multiFactorSettings.EnabledMfaTypeId", "3")).Body);
                    Assert.Contains("<option value=\"3\" selected>GoogleAuth</option>", admin.Get("/Admin/Configuration/MultiFactorAuthentication?dcId=" + id).Body);

                    // Id 0 is posted for a new attribute. Its real id is only read back from the
                    // page below.
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/Configuration/AddCustomAttribute", ("Id", "0"), ("DcId", id), ("IsCustomAttribute", "true"),
                        ("Caption", "Employee number"), ("AttributeName", "employeeNumber"), ("SectionId", "2"), ("IsEnable", "true")).Body);
                    // The attribute id is taken from the hidden input of the form in the cell
                    // after the "employeeNumber)" cell. If the markup differs, Groups[1].Value is
                    // empty and the edit and delete below post an empty id.
                    string attribute = System.Text.RegularExpressions.Regex.Match(admin.Get("/Admin/Configuration/UserProfilePolicy?dcId=" + id).Body,
                        "employeeNumber\\)</td>\\s*<td><form[^>]*><input type=\"hidden\" name=\"id\" value=\"(\\d+)\"").Groups[1].Value;
                    Assert.Contains("\"isSuccess\":true", admin.Post("/Admin/Configuration/EditUserAttribute", ("id", attribute), ("isEnabled", "false")).Body);
                    Assert.Contains("\"isSuccess\":true", admin.Post("/Admin/Configuration/DeleteUserAttribute", ("id", attribute)).Body);
                    Assert.DoesNotContain("employeeNumber", admin.Get("/Admin/Configuration/UserProfilePolicy?dcId=" + id).Body);

                    // This edit posts no dcId, so it is not tied to the controller created above.
                    // Only its success flag is checked.
                    Assert.Contains("\"isSuccess\":true", admin.Post("/Admin/Configuration/EditQuestion", ("questionObj.AttributeId", "1"), ("dcType", "1"), ("questionObj.Attribute", "telephoneNumber"), ("questionObj.IsActive", "true")).Body);
                }
                finally
                {
                    admin.Post("/Admin/Domain/DeleteDomain", ("dcId", id));
                }
            }
        }

        /// <summary>
        /// Takes the first recordsTotal number in a reply. When the field is missing, int.Parse
        /// gets an empty string and throws FormatException, failing the test.
        /// </summary>
        static int RecordsTotal(string json) => int.Parse(System.Text.RegularExpressions.Regex.Match(json, "\"recordsTotal\":(\\d+)").Groups[1].Value);

        /// <summary>
        /// Posts a paged, sorted report request for controller 1, sorting descending on one named
        /// column. Dates are sent as yyyy-MM-dd. The default Length of 1000 lets every row in a
        /// short range come back in one page. A caller passes 1 only when it wants recordsTotal
        /// rather than the rows.
        /// </summary>
        static Browser.Page Report(Browser admin, string action, int reportType, string sortColumn, System.DateTime from, System.DateTime to, int length = 1000) =>
            admin.Post("/Admin/Reports/" + action, ("DcId", "1"), ("ReportType", reportType.ToString()), ("Start", "0"), ("Length", length.ToString()), ("Order[0].Column", "0"), ("Order[0].Dir", "desc"),
                ("Columns[0].Name", sortColumn), ("Search.Value", ""), ("StartDate", from.ToString("yyyy-MM-dd")), ("EndDate", to.ToString("yyyy-MM-dd")));

        [Fact]
        public void ReportsShowWhatUsersDidWithinTheDatesAndAnEnrolmentIsRemoved()
        {
            // The enrolment, sign-in and profile edit give today's reports and audit log something
            // to show for this user.
            Portal.Enrol("carol@corp.local");
            using (var user = new Browser())
            {
                user.SignInAsUser("carol", "Carol#Pass1");
                user.Post("/Home/EditProfile", ("DomainType", "1"), ("givenName", "Carol"));
            }
            string leaver = Portal.Unique("leaver-") + "@corp.local";
            Portal.Enrol(leaver);
            Portal.Request();
            // The leaver's enrolment id is read from the business layer because DisEnrollUser
            // below needs it and no page here returns it.
            int leaverId = new EnrollmentBuisnessLayer().GetEnrollmentDetailsByUserName(leaver, 1).Id;
            System.DateTime today = System.DateTime.Today;
            using (var admin = new Browser())
            {
                admin.SignInAsAdmin();
                // A range from yesterday to today includes today's activity, while a range from
                // nine to two days back must leave it out. This shows the report filters on its
                // dates.
                Assert.Contains("\"UserPrincipalName\":\"carol@corp.local\"", Report(admin, "GetUserReports", 3, "UserPrincipalName", today.AddDays(-1), today).Body);
                Assert.DoesNotContain("carol@corp.local", Report(admin, "GetUserReports", 3, "UserPrincipalName", today.AddDays(-9), today.AddDays(-2)).Body);
                // ManageReports answers with an HTML table cell where GetUserReports answers with
                // JSON.
                Assert.Contains("<td>carol@corp.local</td>", Report(admin, "ManageReports", 3, "UserPrincipalName", today.AddDays(-1), today).Body);
                // Audit log types 8 and 9 must hold today's EditProfile from the session above and
                // the AdminLogin that SignInAsAdmin just made.
                Assert.Contains("\"Action\":\"EditProfile\"", Report(admin, "GetAuditLogs", 8, "Timestamp", today, today).Body);
                Assert.Contains("\"Action\":\"AdminLogin\"", Report(admin, "GetAuditLogs", 9, "Timestamp", today, today).Body);

                Assert.Contains(leaver, Report(admin, "GetUserReports", 1, "UserPrincipalName", today.AddDays(-1), today).Body);
                // A one-row page with recordsTotal above 1 shows more than one enrolment in the
                // range, so the removal check below cannot pass merely because the list was tiny.
                Assert.True(RecordsTotal(Report(admin, "GetUserReports", 1, "UserPrincipalName", today.AddDays(-1), today, 1).Body) > 1);
                Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/Reports/DisEnrollUser", ("Id", leaverId.ToString())).Body);
                Assert.DoesNotContain(leaver, Report(admin, "GetUserReports", 1, "UserPrincipalName", today.AddDays(-1), today).Body);

                // A connection check with a wrong password. Its reply is not checked; only today's
                // exception log, read next, is asserted.
                admin.Post("/Admin/Domain/CheckConnection", ("dcName", "localhost"), ("admin", "portal"), ("password", "wrong"), ("securityType", "SECURE"));
                // Each TimestampString must end in a space and an hh:mm:ss time. The date part
                // before it may take any form.
                Assert.Matches("\"TimestampString\":\"[^\"]+ \\d\\d:\\d\\d:\\d\\d\"", admin.Post("/Admin/AdminConfig/GetExceptionLogs", ("Start", "0"), ("Length", "1000"), ("Order[0].Column", "0"), ("Order[0].Dir", "desc"),
                    ("Columns[0].Name", "Timestamp"), ("Search.Value", ""), ("StartDate", today.ToString("yyyy-MM-dd")), ("EndDate", today.ToString("yyyy-MM-dd"))).Body);
            }
        }

        [Fact]
        public void TheAllowedAddressesDecideWhoReachesTheAdminSignIn()
        {
            using (var admin = new Browser())
            {
                admin.SignInAsAdmin();
                try
                {
                    // Only an unrelated address is allowed at first, so a fresh session is refused
                    // at sign-in. The already signed-in admin can still post the next change, as
                    // the successful sign-in at 567 proves.
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/AdminConfig/ChangeRestrictAccessSettings", ("Id", "1"), ("IsEnable", "true"), ("Access2IPs", "10.9.8.7")).Body);
                    using (var other = new Browser())
                        Assert.Contains("Access from this address is not allowed.", other.SignInAsAdmin().Body);
                    // Allowing the loopback address lets a new session reach the dashboard again.
                    admin.Post("/Admin/AdminConfig/ChangeRestrictAccessSettings", ("Id", "1"), ("IsEnable", "true"), ("Access2IPs", "127.0.0.1"));
                    using (var other = new Browser())
                        Assert.Contains("/Admin/Admin/Dashboard", other.SignInAsAdmin().Location);
                }
                finally
                {
                    // Turning the restriction off and clearing the list keeps every later test's
                    // admin sign-in working.
                    admin.Post("/Admin/AdminConfig/ChangeRestrictAccessSettings", ("Id", "1"), ("IsEnable", "false"), ("Access2IPs", ""));
                }
            }
        }

        [Fact]
        public void WithTheSystemCaptchaOnTheAdminSignInAsksForItAndRefusesAWrongAnswer()
        {
            using (var admin = new Browser())
            {
                admin.SignInAsAdmin();
                try
                {
                    // The system captcha is switched on for sign-in only (onLogin 1, onReset 0).
                    // The settings page must show that choice checked.
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/AdminConfig/ChangeCaptchaSettings", ("adminId", "1"), ("onLogin", "1"), ("onReset", "0"),
                        ("captchaConfiguration.CaptchaType", "SystemCaptcha")).Body);
                    Assert.Contains("value=\"SystemCaptcha\" checked", admin.Get("/Admin/AdminConfig/CaptchaSettings").Body);
                    using (var other = new Browser())
                    {
                        // A fresh session gets the captcha as an inline base64 PNG. A wrong answer
                        // in the adminLogin field redirects with errorCode=CaptchaNotVerified.
                        Assert.Contains("<img src=\"data:image/png;base64,", other.Get("/AdminLogin").Body);
                        Assert.Contains("errorCode=CaptchaNotVerified", other.Post("/AdminLogin", ("UserName", "admin"), ("Password", "Admin@123"), ("adminLogin", "wrong")).Location);
                    }
                }
                finally
                {
                    // The captcha is switched off for sign-in again, so later tests' SignInAsAdmin
                    // does not meet it.
                    admin.Post("/Admin/AdminConfig/ChangeCaptchaSettings", ("adminId", "1"), ("onLogin", "0"), ("onReset", "0"), ("captchaConfiguration.CaptchaType", "SystemCaptcha"));
                }
            }
        }

        [Fact]
        public void TheDefaultAdminChangesItsPasswordAndSignsInOnlyWithTheNewOne()
        {
            using (var admin = new Browser())
            {
                admin.SignInAsAdmin();
                try
                {
                    // The new password takes effect for new sessions. SignInAsAdmin in a fresh
                    // Browser is refused with no redirect Location, while a post with the new
                    // password reaches the dashboard.
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/AdminConfig/ChangePassword", ("Id", "1"), ("Password", "Changed#Pass1"), ("ConfirmPassword", "Changed#Pass1")).Body);
                    using (var again = new Browser())
                    {
                        Assert.Null(again.SignInAsAdmin().Location);
                        Assert.Contains("/Admin/Admin/Dashboard", again.Post("/AdminLogin", ("UserName", "admin"), ("Password", "Changed#Pass1")).Location);
                    }
                }
                finally
                {
                    // The seeded password is restored, since every other test signs in through
                    // SignInAsAdmin.
                    admin.Post("/Admin/AdminConfig/ChangePassword", ("Id", "1"), ("Password", "Admin@123"), ("ConfirmPassword", "Admin@123"));
                }
            }
        }

        [Fact]
        public void WithGroupAuthenticationAMemberOfTheAdminGroupSignsInAndChangesItsOwnPasswordAndOthersDoNot()
        {
            using (var admin = new Browser())
            {
                admin.SignInAsAdmin();
                try
                {
                    // A group name the directory cannot resolve is refused. Only the distinguished
                    // name of an existing group is saved, with the default admin turned off.
                    Assert.Contains("\"IsSuccess\":false", admin.Post("/Admin/AdminConfig/SaveAdminAuthSettings", ("DefaultAdminEnabled", "false"), ("DcId", "1"), ("SecurityGroupName", "No Such Group")).Body);
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/AdminConfig/SaveAdminAuthSettings", ("DefaultAdminEnabled", "false"), ("DcId", "1"),
                        ("SecurityGroupName", "cn=Portal Admins,ou=Groups,dc=corp,dc=local"), ("Culture", "en-US")).Body);
                    using (var member = new Browser())
                    {
                        member.Get("/AdminLogin");
                        // A directory account that belongs to the group signs in to the admin area
                        // with its own directory password.
                        Assert.Contains("/Admin/Admin/Dashboard", member.Post("/AdminLogin", ("UserName", "carol@corp.local"), ("Password", "Carol#Pass1")).Location);
                        string generated = System.Text.RegularExpressions.Regex.Match(member.Post("/Admin/AdminConfig/GeneratePassword").Body, "\"password\":\"([^\"]+)\"").Groups[1].Value;
                        // Matches only requires one letter or digit somewhere in the generated
                        // password, not that every character is one.
                        Assert.Matches("[A-Za-z0-9]", generated);
                        // A confirmation that differs is refused with PasswordMismatch before
                        // anything changes.
                        Assert.Contains("PasswordMismatch", member.Post("/Admin/AdminConfig/ChangePassword", ("Password", generated), ("ConfirmPassword", "other")).Body);
                        try
                        {
                            // No Id is posted, so the signed-in group member changes its own
                            // password. After that the old password is refused and the generated
                            // one accepted.
                            Assert.Contains("\"IsSuccess\":true", member.Post("/Admin/AdminConfig/ChangePassword", ("Password", generated), ("ConfirmPassword", generated)).Body);
                            using (var again = new Browser())
                            {
                                again.Get("/AdminLogin");
                                Assert.Null(again.Post("/AdminLogin", ("UserName", "carol@corp.local"), ("Password", "Carol#Pass1")).Location);
                                Assert.Contains("/Admin/Admin/Dashboard", again.Post("/AdminLogin", ("UserName", "carol@corp.local"), ("Password", generated)).Location);
                            }
                        }
                        finally
                        {
                            // The member's original password is set back, so later tests that sign
                            // in with it still succeed.
                            member.Post("/Admin/AdminConfig/ChangePassword", ("Password", "Carol#Pass1"), ("ConfirmPassword", "Carol#Pass1"));
                        }
                    }
                    using (var other = new Browser())
                    {
                        other.Get("/AdminLogin");
                        // An account outside the group is refused. The default admin is also
                        // refused while DefaultAdminEnabled is false.
                        Assert.Null(other.Post("/AdminLogin", ("UserName", "alice@corp.local"), ("Password", "Alice#Pass1")).Location);
                        Assert.Null(other.SignInAsAdmin().Location);
                    }
                }
                finally
                {
                    // The default admin is re-enabled and the group cleared, so later tests can
                    // sign in as the seeded admin.
                    admin.Post("/Admin/AdminConfig/SaveAdminAuthSettings", ("DefaultAdminEnabled", "true"), ("DcId", "1"), ("SecurityGroupName", ""), ("Culture", "en-US"));
                }
            }
        }

        [Fact]
        public void AnAddedLanguagesEditedCaptionShowsOnThePagesUntilTheLanguageIsDeleted()
        {
            // Two sessions run side by side: the admin edits the language while the user session
            // picks it and sees the change.
            string name = Portal.Unique("Lang");
            using (var admin = new Browser())
            using (var user = new Browser())
            {
                admin.SignInAsAdmin();
                string added = admin.Post("/Admin/AdminConfig/AddLanguage", ("languageName", name), ("isRtl", "false")).Body;
                Assert.Contains("\"IsSuccess\":true", added);
                // The new language's id is taken from the add reply, since every later call needs
                // it.
                string id = System.Text.RegularExpressions.Regex.Match(added, "\"LanguageId\":(\\d+)").Groups[1].Value;
                // A new language starts with the default caption for the SignIn key, which is then
                // replaced by a caption containing the unique name.
                Assert.Contains("SignIn <input name=\"newValue\" value=\"Sign in\" />", admin.Get("/Admin/AdminConfig/ManageLocalization?languageId=" + id).Body);
                Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/AdminConfig/EditTranslation", ("languageId", id), ("itemKey", "SignIn"), ("newValue", "Log on " + name)).Body);

                // The login page is loaded before UpdateLanguage so the user session exists when
                // the language is chosen. The next load must show the edited caption.
                user.Get("/Home/Login");
                Assert.Contains("\"success\":true", user.Post("/Home/UpdateLanguage", ("languageId", id)).Body);
                Assert.Contains("Log on " + name, user.Get("/Home/Login").Body);

                Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/AdminConfig/DeleteLanguage", ("languageId", id)).Body);
                // After deletion the unique name must not appear in the display settings at all.
                Assert.DoesNotContain(name, admin.Get("/Admin/AdminConfig/DisplaySettings").Body);
            }
        }

        [Fact]
        public void TheDateFormatIsSavedAndShownBack()
        {
            using (var admin = new Browser())
            {
                admin.SignInAsAdmin();
                try
                {
                    // The format must come back as the input's value. The finally block restores
                    // yyyy-MM-dd so other pages keep the format they expect.
                    Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/AdminConfig/ChangeDateFormat", ("adminId", "1"), ("dateFormat", "dd.MM.yyyy")).Body);
                    Assert.Contains("<input name=\"dateFormat\" value=\"dd.MM.yyyy\" />", admin.Get("/Admin/AdminConfig/DisplaySettings").Body);
                }
                finally
                {
                    admin.Post("/Admin/AdminConfig/ChangeDateFormat", ("adminId", "1"), ("dateFormat", "yyyy-MM-dd"));
                }
            }
        }

        [Fact]
        public void TheSmtpSettingsAreSavedAndATestMailReachesTheCatcher()
        {
            // A unique recipient lets the catcher's file for this message be told apart from mail
            // written by other tests.
            string target = Portal.Unique("test-") + "@corp.local";
            using (var browser = new Browser())
            {
                browser.SignInAsAdmin();
                (string, string)[] smtp = { ("Server", "localhost"), ("Port", "2525"), ("Email", "portal@corp.local"), ("Password", "Mail#Pass1"), ("IsSSL", "true") };
                // The same settings are saved and then used for the test mail, with TargetEmail
                // added to them.
                Assert.Contains("\"IsSuccess\":true", browser.Post("/Admin/AdminConfig/AddSmtpSettings", smtp).Body);
                Assert.Contains("\"IsSuccess\":true", browser.Post("/Admin/AdminConfig/SendTestEmail", smtp.Concat(new[] { ("TargetEmail", target) }).ToArray()).Body);
            }
            // The mail catcher writes its messages as files in a run/mail folder three levels
            // above the web root. Any file with a "To:" line for the unique recipient passes.
            Assert.Contains(Directory.GetFiles(Path.Combine(Portal.WebRoot, "..", "..", "..", "run", "mail")), f => File.ReadAllText(f).Contains("To: " + target));
        }

        [Fact]
        public void TheLicenceRefusesActivationAndTheActivationPageShowsTheDemo()
        {
            using (var browser = new Browser())
            {
                browser.SignInAsAdmin();
                // The licence page shows a demo state with any number of allowed users and 0 in
                // use.
                Assert.Matches("<p id=\"licenceState\">Demo: [0-9]+ Users / 0 Users</p>", browser.Get("/Admin/AdminConfig/LicenseSettings").Body);
                // A made-up key must be refused, and the page must render its licence error
                // paragraph.
                Browser.Page refused = browser.Post("/Admin/AdminConfig/ActivateLicense", ("NewLicenseKey", "AAAA-BBBB-CCCC-DDDD"));
                Assert.Contains("<p id=\"licenceError\">", refused.Body);
                // With no licence activated, the activated-licence page redirects to the
                // activation page, which states it is not activated.
                Assert.Equal("/Admin/AdminConfig/Activation", browser.Get("/Admin/AdminConfig/ActivatedLicense").Location);
                Assert.Contains("License Not Activated", browser.Get("/Admin/AdminConfig/Activation").Body);
            }
        }
    }
}
