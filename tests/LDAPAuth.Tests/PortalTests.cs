/*
 * Each test opens its own Browser, which carries the sign-in between its requests. The tests check
 * status codes, redirect locations and key text in the body. The last test also prepares the
 * failed-login count through the business layer before it asserts on it.
 */
using System;
using System.Linq;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Models;
using Xunit;

namespace LDAPAuth.Tests
{
    /// <summary>
    /// Signing in and out, over HTTP against the running portal.
    /// </summary>
    public class PortalTests
    {
        [Fact]
        public void AdminSignsInReachesTheDashboardAndSignsOut()
        {
            using (var browser = new Browser())
            {
                Browser.Page signIn = browser.SignInAsAdmin();
                // Admin sign-in answers with a 302 redirect to the dashboard rather than a page.
                Assert.Equal(302, signIn.Status);
                Assert.Contains("/Admin/Admin/Dashboard", signIn.Location);

                Browser.Page dashboard = browser.Get(signIn.Location);
                Assert.Contains("Signed in as admin", dashboard.Body);
                Assert.Contains("Corp", dashboard.Body);

                browser.Get("/Admin/Admin/AdminLogout");
                // After logout the same browser is redirected to the admin sign-in page.
                Assert.Equal("/AdminLogin", browser.Get("/Admin/Admin/Dashboard").Location);
                using (var client = new System.Net.Http.HttpClient())
                {
                    // With no sign-in and the AJAX header set, the dashboard answers with a JSON
                    // redirectUrl instead of a redirect status.
                    client.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
                    Assert.Contains("\"redirectUrl\":\"/AdminLogin\"", client.GetAsync(Browser.Address + "/Admin/Admin/Dashboard").Result.Content.ReadAsStringAsync().Result);
                }
            }
        }

        [Fact]
        public void DomainUserSignsInLandsOnTheHomePageAndSignsOut()
        {
            using (var browser = new Browser())
            {
                Browser.Page signIn = browser.SignInAsUser("carol", "Carol#Pass1");
                Assert.Equal("/Home/Index", signIn.Location);
                Assert.Contains("Welcome carol", browser.Get("/Home/Index").Body);

                Assert.Contains("You are signed out.", browser.Get("/Home/Logout").Body);
                // After logout the profile page redirects to the user sign-in page.
                Assert.Equal("/Home/Login", browser.Get("/Home/UserProfileView").Location);
            }
        }

        [Fact]
        public void WrongPasswordsAreRefusedAndAnEnrolledUsersOnesAreCounted()
        {
            Portal.Request();
            var enrollments = new EnrollmentBuisnessLayer();
            // Reuses an existing enrolment's Id or adds a new enrolment, so the test runs on a
            // fresh or a used database alike.
            User bob = enrollments.GetEnrollmentDetailsByUserName("bob@corp.local", 1) is Enrollment known
                ? new User { Id = known.Id }
                : enrollments.AddEnrollment(new User { UserPrincipalName = "bob@corp.local", Email = "bob@corp.local", DCid = 1, IpAddress = "127.0.0.1", MFAType = ADSelfServicePortal.Models.MfaTypes.SystemDefinedQuestion });
            var failedLogins = new FailedLoginBusinessLayer();
            // Clearing earlier attempts makes the count after one wrong password exactly 1.
            failedLogins.RemoveFailedLoginAttempts(bob.Id);

            using (var browser = new Browser())
            {
                Browser.Page user = browser.SignInAsUser("bob", "not-his-password");
                Assert.Contains("\"invalid\":\"userName_password_null\"", user.Body);
                Assert.Equal(1, failedLogins.GetFailedLoginAttempts(bob.Id, 15));

                Assert.Contains("\"type\":\"error\"", browser.SignInAsUser("nobody", "x").Body);

                browser.Get("/AdminLogin");
                // A wrong admin password returns the page with status 200 and a message, not a
                // redirect.
                Browser.Page admin = browser.Post("/AdminLogin", ("UserName", "admin"), ("Password", "wrong"));
                Assert.Equal(200, admin.Status);
                Assert.Contains("The user name or password is wrong.", admin.Body);
            }
        }
    }
}
