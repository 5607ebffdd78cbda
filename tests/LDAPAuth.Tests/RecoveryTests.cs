/*
 * Every recovery flow runs in one anonymous Browser, and the order matters: account page,
 * ValidateUser, then VerifyAdQuestions. Only after a true result may ForgetADPassword or
 * UnlockADAccount succeed. EnrolWithAnswers stores the answers straight through the business
 * layer, and a fresh Browser then proves the effect by signing in. Policy changes made as admin
 * are put back in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Models;
using Xunit;

namespace LDAPAuth.Tests
{
    /// <summary>
    /// What an enrolled user who cannot sign in does, anonymously over HTTP: reset a forgotten
    /// password, within the resets the policy allows, and unlock a locked account.
    /// </summary>
    public class RecoveryTests
    {
        /// <summary>Enrols the user with two answered security questions.</summary>
        static void EnrolWithAnswers(string userPrincipalName)
        {
            Portal.Enrol(userPrincipalName);
            int id = new EnrollmentBuisnessLayer().GetEnrollmentDetailsByUserName(userPrincipalName, 1).Id;
            // Stores answers to questions 3 and 1, which the verification posts below send as
            // Question3 and Question1.
            new SecurityQuestionBuisnessLayer().AddUserSecurityQuestions(new EnrollmentDto { UserId = id, SecurityQuestions = new List<SecurityQuestion>
                { new SecurityQuestion { Id = 3, Answer = "Riverside" }, new SecurityQuestion { Id = 1, Answer = "Rex" } } });
        }

        [Fact]
        public void AForgottenPasswordIsResetOnceTheSecurityAnswersAreRight()
        {
            EnrolWithAnswers("bob@corp.local");
            string newPassword = Portal.Unique("Bob#");
            using (var browser = new Browser())
            {
                // An update with an empty answer is refused, and the earlier answers stay.
                browser.SignInAsUser("bob", "Bob#Pass1");
                Assert.Contains("\"IsSuccess\":false", browser.Post("/Enrollment/EnrollUser", ("IsEnrolled", "True"), ("UpdateMFA", "True"), ("EnabledMFAType", "1"), ("UpdateSecurityQuestion", "true"),
                    ("SecurityQuestions[0].Id", "3"), ("SecurityQuestions[0].Answer", ""), ("SecurityQuestions[1].Id", "1"), ("SecurityQuestions[1].Answer", "Fido")).Body);
            }

            using (var browser = new Browser())
            {
                browser.Get("/Home/ForgotPassword");
                // q=fp with dc=1 chooses the password-reset flow on domain 1 and shows the
                // account-name field.
                Assert.Contains("name=\"EnrolleeSAMAccountName\"", browser.Get("/Home/UserAccount?q=fp&dc=1").Body);
                Assert.Contains("\"Validated\":true", browser.Post("/Home/ValidateUser", ("EnrolleeSAMAccountName", "bob"), ("DomainControllerId", "1"), ("isPwdReset", "true")).Body);
                Assert.Contains("name=\"Question3\"", browser.Get("/Home/VerifyQuestions?q=fp").Body);

                Assert.Contains("\"Result\":false", browser.Post("/Home/VerifyAdQuestions", ("Question3", "Hillside"), ("Question1", "Fido")).Body);
                // A reset right after wrong answers is refused, because the session holds no
                // successful verification.
                Assert.Contains("\"isSuccess\":false", browser.Post("/Password/ForgetADPassword", ("NewPassword", newPassword)).Body);
                // These answers passing also shows that the refused update above left the stored
                // answers intact.
                Assert.Contains("\"Result\":true", browser.Post("/Home/VerifyAdQuestions", ("Question3", "Riverside"), ("Question1", "Rex")).Body);
                Assert.Contains("\"isSuccess\":true", browser.Post("/Password/ForgetADPassword", ("NewPassword", newPassword)).Body);
            }
            using (var browser = new Browser())
            {
                // A null Location means no redirect, so the old password no longer signs in.
                Assert.Null(browser.SignInAsUser("bob", "Bob#Pass1").Location);
                Assert.Equal("/Home/Index", browser.SignInAsUser("bob", newPassword).Location);
            }
            using (var admin = new Browser())
            using (var browser = new Browser())
            {
                admin.SignInAsAdmin();
                (string, string)[] policy = { ("dcId", "1"), ("advancedPolicy.FailedAttempts.IsEnable", "true"), ("advancedPolicy.FailedAttempts.MaxFailedAttempts", "5"), ("advancedPolicy.FailedAttempts.WithinTime", "15"),
                    ("advancedPolicy.FailedAttempts.UnblockAccountAfter", "30"), ("advancedPolicy.ResetPassword.IsEnable", "true"), ("advancedPolicy.UnlockAccount.IsEnable", "true"), ("advancedPolicy.UnlockAccount.AllowedAttempts", "5") };
                // Only the reset allowance differs between the two posts. With 1 allowed reset,
                // the reset made above has already used it.
                admin.Post("/Admin/Configuration/UpdateAdvancedPolicy", policy.Concat(new[] { ("advancedPolicy.ResetPassword.AllowedAttempts", "1") }).ToArray());
                try
                {
                    // ValidateUser now refuses the user before any questions are asked.
                    Assert.Contains("Reset Code verification Exhausted", browser.Post("/Home/ValidateUser", ("EnrolleeSAMAccountName", "bob"), ("DomainControllerId", "1"), ("isPwdReset", "true")).Body);
                }
                finally
                {
                    // Restores an allowance of 5 even when the assertion fails.
                    admin.Post("/Admin/Configuration/UpdateAdvancedPolicy", policy.Concat(new[] { ("advancedPolicy.ResetPassword.AllowedAttempts", "5") }).ToArray());
                }
            }
        }

        [Fact]
        public void ALockedAccountIsUnlockedOnceTheSecurityAnswersAreRight()
        {
            EnrolWithAnswers("dave@corp.local");
            using (var browser = new Browser())
            {
                // Unlocking before any verification is refused as expired.
                Assert.Contains("Your verification has expired.", browser.Post("/Home/UnlockADAccount").Body);
                // The account starts out unable to sign in, which the unlock below changes.
                Assert.Null(browser.SignInAsUser("dave", "Dave#Pass1").Location);

                Assert.Contains("<option value=\"1\">Corp</option>", browser.Get("/Home/UnlockAccount?q=lua").Body);
                // Without dc, the page sends the browser back to the domain choice.
                Assert.Equal("/Home/UnlockAccount?q=lua", browser.Get("/Home/UnlockADUserAccount?q=lnua").Location);
                Assert.Contains("name=\"EnrolleeSAMAccountName\"", browser.Get("/Home/UnlockADUserAccount?q=lnua&dc=1").Body);
                // isPwdReset false selects the unlock flow rather than the reset flow.
                Assert.Contains("\"Validated\":true", browser.Post("/Home/ValidateUser", ("EnrolleeSAMAccountName", "dave"), ("DomainControllerId", "1"), ("isPwdReset", "false")).Body);
                // In the lnua flow the question page targets UnlockADAccount.
                Assert.Contains("/Home/UnlockADAccount", browser.Get("/Home/VerifyQuestions?q=lnua").Body);
                Assert.Contains("\"Result\":false", browser.Post("/Home/VerifyAdQuestions", ("Question3", "Hillside"), ("Question1", "Fido")).Body);
                Assert.Contains("\"Result\":true", browser.Post("/Home/VerifyAdQuestions", ("Question3", "Riverside"), ("Question1", "Rex")).Body);
                Assert.Contains("\"Success\":true", browser.Post("/Home/UnlockADAccount").Body);
            }
            using (var browser = new Browser())
            {
                // A fresh Browser signs in with the unchanged password, which proves the unlock
                // took effect.
                Assert.Equal("/Home/Index", browser.SignInAsUser("dave", "Dave#Pass1").Location);
            }
        }
    }
}
