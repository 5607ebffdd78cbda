using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ADSelfServicePortal.BusinessLayer;
using Google.Authenticator;
using LDAPAuth.Models;
using Xunit;

namespace LDAPAuth.Tests
{
    /// <summary>
    /// MFA enrolment over HTTP: the licence check in front of a new enrolment, and the codes an
    /// update is checked with.
    /// </summary>
    public class EnrolmentTests
    {
        static Browser SignedInCarol()
        {
            Portal.Enrol("carol@corp.local");
            var browser = new Browser();
            browser.SignInAsUser("carol", "Carol#Pass1");
            return browser;
        }

        static Browser.Page Enrol(Browser browser, bool isEnrolled, string mfaType, string code) =>
            browser.Post("/Enrollment/EnrollUser", ("IsEnrolled", isEnrolled.ToString()), ("UpdateMFA", isEnrolled.ToString()), ("EnabledMFAType", mfaType), ("QRCode", code), ("EmailOTP", code));

        [Fact]
        public void ANewEnrolmentIsRefusedByTheLicence()
        {
            using (Browser browser = SignedInCarol())
            {
                Assert.Contains("\"ErrorReason\":\"You have used up your enrolment attempts.\"", Enrol(browser, false, "3", new TwoFactorAuthenticator().GetCurrentPIN("carol@corp.local")).Body);
            }
        }

        [Fact]
        public void ASecondVisitShowsTheEnrolmentAndUpdatesTheSecurityQuestions()
        {
            using (Browser browser = SignedInCarol())
            {
                Assert.Contains("Enrolled:", browser.Get("/Enrollment/Index").Body);
                Assert.Contains("\"IsSuccess\":true", browser.Post("/Enrollment/EnrollUser", ("IsEnrolled", "True"), ("UpdateMFA", "True"), ("EnabledMFAType", "1"), ("UpdateSecurityQuestion", "true"),
                    ("SecurityQuestions[0].Id", "3"), ("SecurityQuestions[0].Answer", "Oslo Cathedral School"), ("SecurityQuestions[1].Id", "1"), ("SecurityQuestions[1].Answer", "Rex")).Body);
                string page = browser.Get("/Enrollment/Index").Body;
                Assert.Contains("<option value=\"3\" selected>", page);
                Assert.Contains("<option value=\"1\" selected>", page);
            }
        }

        [Fact]
        public void AnAuthenticatorUpdateTakesOnlyTheCurrentCode()
        {
            using (Browser browser = SignedInCarol())
            {
                Assert.Contains("\"ErrorReason\":\"The authenticator code is wrong.\"", Enrol(browser, true, "3", "000000").Body);
                Assert.Contains("\"IsSuccess\":true", Enrol(browser, true, "3", new TwoFactorAuthenticator().GetCurrentPIN("carol@corp.local")).Body);
            }
        }

        [Fact]
        public void TheMailedCodeReachesTheUserAndOnlyItIsTaken()
        {
            Portal.Request();
            new UserBusinessLayer().AddSMTPConfig(new MFASMTP { Server = "localhost", Port = 2525, Email = "portal@corp.local", Password = "Mail#Pass1", IsSSL = true });
            using (Browser browser = SignedInCarol())
            {
                Assert.Contains("\"IsSuccess\":true", browser.Post("/Enrollment/SendEmailOTP").Body);
                string mail = new DirectoryInfo(Path.Combine(Portal.WebRoot, "..", "..", "..", "run", "mail")).GetFiles().OrderBy(f => f.LastWriteTimeUtc)
                    .Select(f => File.ReadAllText(f.FullName)).Last(m => m.Contains("To: carol@corp.local"));
                string code = Regex.Match(mail, @"Reset Password is: (\d{6})").Groups[1].Value;

                Assert.Contains("\"ErrorReason\":\"The e-mail code is wrong.\"", Enrol(browser, true, "5", code == "000000" ? "111111" : "000000").Body);
                Assert.Contains("\"IsSuccess\":true", Enrol(browser, true, "5", code).Body);
            }
        }
    }
}
