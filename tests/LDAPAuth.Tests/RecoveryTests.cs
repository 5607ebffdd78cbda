using System.Collections.Generic;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Models;
using Xunit;

namespace LDAPAuth.Tests
{
    /// <summary>
    /// What an enrolled user who cannot sign in does, anonymously over HTTP: reset a forgotten
    /// password. Apart from the sign-in tests, which count bob's failed logins.
    /// </summary>
    [Collection("Bob")]
    public class RecoveryTests
    {
        [Fact]
        public void AForgottenPasswordIsResetOnceTheSecurityAnswersAreRight()
        {
            Portal.Enrol("bob@corp.local");
            int bob = new EnrollmentBuisnessLayer().GetEnrollmentDetailsByUserName("bob@corp.local", 1).Id;
            new SecurityQuestionBuisnessLayer().AddUserSecurityQuestions(new EnrollmentDto { UserId = bob, SecurityQuestions = new List<SecurityQuestion>
                { new SecurityQuestion { Id = 3, Answer = "Riverside" }, new SecurityQuestion { Id = 1, Answer = "Rex" } } });
            string newPassword = Portal.Unique("Bob#");

            using (var browser = new Browser())
            {
                browser.Get("/Home/ForgotPassword");
                Assert.Contains("name=\"EnrolleeSAMAccountName\"", browser.Get("/Home/UserAccount?q=fp&dc=1").Body);
                Assert.Contains("\"Validated\":true", browser.Post("/Home/ValidateUser", ("EnrolleeSAMAccountName", "bob"), ("DomainControllerId", "1"), ("isPwdReset", "true")).Body);
                Assert.Contains("name=\"Question3\"", browser.Get("/Home/VerifyQuestions?q=fp").Body);

                Assert.Contains("\"Result\":false", browser.Post("/Home/VerifyAdQuestions", ("Question3", "Hillside"), ("Question1", "Fido")).Body);
                Assert.Contains("\"isSuccess\":false", browser.Post("/Password/ForgetADPassword", ("NewPassword", newPassword)).Body);
                Assert.Contains("\"Result\":true", browser.Post("/Home/VerifyAdQuestions", ("Question3", "Riverside"), ("Question1", "Rex")).Body);
                Assert.Contains("\"isSuccess\":true", browser.Post("/Password/ForgetADPassword", ("NewPassword", newPassword)).Body);
            }
            using (var browser = new Browser())
            {
                Assert.Null(browser.SignInAsUser("bob", "Bob#Pass1").Location);
                Assert.Equal("/Home/Index", browser.SignInAsUser("bob", newPassword).Location);
            }
        }
    }
}
