/*
 * Drives the enrolment endpoints as a signed-in user and checks which codes an MFA update accepts.
 * Enrol posts one code into both the authenticator and e-mail fields, so the posted type decides
 * which one is checked. The real authenticator key is read from the QR image through Base32Text,
 * and mailed codes are read from the catcher's files through MailedCode. Policy changes are undone
 * in finally blocks so later tests see the question policy again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ADSelfServicePortal.BusinessLayer;
using Google.Authenticator;
using LDAPAuth.Models;
using Xunit;
using ZXing;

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

        /// <summary>
        /// IsEnrolled and UpdateMFA carry the same flag, so false posts a new enrolment and true
        /// posts an update of an existing one.
        /// </summary>
        static Browser.Page Enrol(Browser browser, bool isEnrolled, string mfaType, string code) =>
            browser.Post("/Enrollment/EnrollUser", ("IsEnrolled", isEnrolled.ToString()), ("UpdateMFA", isEnrolled.ToString()), ("EnabledMFAType", mfaType), ("QRCode", code), ("EmailOTP", code));

        [Fact]
        public void ANewEnrolmentIsRefusedByTheLicence()
        {
            using (Browser browser = SignedInCarol())
            {
                // A new enrolment gets the licence message, not a code error.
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
                // After the update, the page marks questions 3 and 1 as the selected options.
                Assert.Contains("<option value=\"3\" selected>", page);
                Assert.Contains("<option value=\"1\" selected>", page);
            }
        }

        [Fact]
        public void AnAuthenticatorTakesOnlyTheCurrentCodeOfTheKeyItsEnrolmentGave()
        {
            using (Browser browser = SignedInCarol())
            using (var admin = new Browser())
            {
                admin.SignInAsAdmin();
                try
                {
                    // Switches the domain's policy to type 3 so the enrolment page shows an
                    // authenticator QR code; the finally block restores type 1.
                    admin.Post("/Admin/Configuration/UpdateMFAPolicy", ("dcId", "1"), ("multiFactorSettings.IsEnable", "true"), ("multiFactorSettings.EnabledMfaTypeId", "3"), ("multiFactorSettings.SystemQuestions", "2"));
                    string qrCode = Regex.Match(browser.Get("/Enrollment/Index").Body, "id=\"qrCode\" alt=\"\" src=\"data:image/png;base64,([^\"]+)\"").Groups[1].Value;
                    string key;
                    using (var image = new Bitmap(new MemoryStream(Convert.FromBase64String(qrCode))))
                        key = Base32Text(Regex.Match(new BarcodeReader().Decode(image).Text, "secret=([A-Z2-7]+)").Groups[1].Value);
                    var authenticator = new TwoFactorAuthenticator();

                    Assert.Contains("\"ErrorReason\":\"The authenticator code is wrong.\"", Enrol(browser, true, "3", "000000").Body);
                    // A PIN made from the user's own address is refused, so only the key the
                    // enrolment issued is accepted.
                    Assert.Contains("\"ErrorReason\":\"The authenticator code is wrong.\"", Enrol(browser, true, "3", authenticator.GetCurrentPIN("carol@corp.local")).Body);
                    Assert.Contains("\"IsSuccess\":true", Enrol(browser, true, "3", authenticator.GetCurrentPIN(key)).Body);
                    using (var reset = new Browser())
                    {
                        Assert.Contains("\"Validated\":true", reset.Post("/Home/ValidateUser", ("EnrolleeSAMAccountName", "carol"), ("DomainControllerId", "1"), ("isPwdReset", "true")).Body);
                        // The same key also governs the anonymous reset path: after ValidateUser,
                        // only the PIN from the issued key verifies.
                        Assert.Contains("\"Result\":false", reset.Post("/Home/VerifyAdQuestions", ("AuthenticatorCode", authenticator.GetCurrentPIN("carol@corp.local"))).Body);
                        Assert.Contains("\"Result\":true", reset.Post("/Home/VerifyAdQuestions", ("AuthenticatorCode", authenticator.GetCurrentPIN(key))).Body);
                    }
                }
                finally
                {
                    admin.Post("/Admin/Configuration/UpdateMFAPolicy", ("dcId", "1"), ("multiFactorSettings.IsEnable", "true"), ("multiFactorSettings.EnabledMfaTypeId", "1"), ("multiFactorSettings.SystemQuestions", "2"),
                        ("multiFactorSettings.SystemQuestionVerificationCriteria", "2"));
                }
            }
        }

        /// <summary>The text whose UTF-8 bytes a Base32 secret holds.</summary>
        static string Base32Text(string base32)
        {
            // Five bits per character, rounded down to whole bytes: a 16-character secret gives 10
            // bytes, or 80 bits.
            var bytes = new byte[base32.Length * 5 / 8];
            // Bit n lies in character n/5 at shift 4 - n%5, and is set in byte n/8 counting from
            // the high end. For n = 7 that is character 1, shift 2, and mask 0x01 in byte 0.
            for (int bit = 0; bit < bytes.Length * 8; bit++)
                if ((("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(base32[bit / 5]) >> (4 - bit % 5)) & 1) == 1)
                    bytes[bit / 8] |= (byte)(0x80 >> (bit % 8));
            // GetCurrentPIN is given the key as a string, so the bytes are turned back into the
            // text they hold.
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        [Fact]
        public void TheMailedCodeReachesTheUserAndOnlyItIsTaken()
        {
            Portal.Request();
            new UserBusinessLayer().AddSMTPConfig(new MFASMTP { Server = "localhost", Port = 2525, Email = "portal@corp.local", Password = "Mail#Pass1", IsSSL = true });
            using (Browser browser = SignedInCarol())
            {
                string code = MailedCode(browser);
                // A six-digit code that is sure to differ from the mailed one.
                Assert.Contains("\"ErrorReason\":\"The e-mail code is wrong.\"", Enrol(browser, true, "5", code == "000000" ? "111111" : "000000").Body);
                // After one wrong try the mailed code itself is refused, so a wrong attempt spends
                // it and a fresh code must be mailed.
                Assert.Contains("\"ErrorReason\":\"The e-mail code is wrong.\"", Enrol(browser, true, "5", code).Body);

                code = MailedCode(browser);
                Assert.Contains("\"IsSuccess\":true", Enrol(browser, true, "5", code).Body);
                // A code that has been accepted cannot be used a second time.
                Assert.Contains("\"ErrorReason\":\"The e-mail code is wrong.\"", Enrol(browser, true, "5", code).Body);
            }
        }

        static string MailedCode(Browser browser)
        {
            Assert.Contains("\"IsSuccess\":true", browser.Post("/Enrollment/SendEmailOTP").Body);
            // Takes the newest catcher file addressed to the user, by write time, since earlier
            // runs leave their mails in the folder.
            string mail = new DirectoryInfo(Path.Combine(Portal.WebRoot, "..", "..", "..", "run", "mail")).GetFiles().OrderBy(f => f.LastWriteTimeUtc)
                .Select(f => File.ReadAllText(f.FullName)).Last(m => m.Contains("To: carol@corp.local"));
            return Regex.Match(mail, @"Reset Password is: (\d{6})").Groups[1].Value;
        }
    }
}
