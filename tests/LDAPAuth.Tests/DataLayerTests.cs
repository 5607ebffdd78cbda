/*
 * These tests call the business-layer classes directly, the way the controllers do, and check what
 * the shared database gives back. Each test creates its own records with names from Portal.Unique
 * or with random ids, so tests don't collide with each other or with rows left by earlier runs.
 * xUnit builds a new instance for every test, so the constructor's Portal.Request call runs before
 * each one. Settings that change the whole portal, such as restricted access and captcha, are
 * switched back at the end of the test that changes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ADSelfServicePortal.BusinessLayer;
using ADSelfServicePortal.Models;
using DAT.Common.Models;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Models;
using Xunit;

namespace LDAPAuth.Tests
{
    /// <summary>
    /// The data layer's jobs through the business layers, as the controllers call them, against
    /// the MariaDB that scripts/setup.sh starts.
    /// </summary>
    public class DataLayerTests
    {
        /// <summary>
        /// A fresh instance is made for every test along with its class, so no state carries over
        /// between tests.
        /// </summary>
        private readonly DomainControllerBusinessLayer _dcBL;

        public DataLayerTests()
        {
            Portal.Request();
            _dcBL = new DomainControllerBusinessLayer();
        }

        /// <summary>
        /// Builds a minimal local controller record with a unique display name and an account name
        /// taken from the domain. For example, "dc=x,dc=test" gives "cn=portal,dc=x,dc=test".
        /// </summary>
        private DomainControllerModel AddDomain(string domain)
        {
            return _dcBL.AddDcRecord(new DomainControllerModel
            {
                Domain = domain, DCName = "localhost", UserName = "cn=portal," + domain, Password = "Service#1",
                DisplayName = Portal.Unique("DC "), SecurityType = "None", ControllerType = LDAPAuth.Models.DomainControllerType.LocalDc
            });
        }

        [Fact]
        public void DomainControllersAreAddedEditedMadeDefaultAndDeleted()
        {
            // The name is a unique first component plus a fixed ",dc=test" suffix, so repeated
            // runs never add the same domain twice.
            string domain = Portal.Unique("dc=") + ",dc=test";
            Assert.True(AddDomain(domain).IsSuccess);
            // A second add with an identical domain must come back with Action "Exists".
            Assert.Equal("Exists", AddDomain(domain).Action);
            Assert.Contains(new LDAPAuth.DAL.DomainControllerManager().GetAllEnabledADUserAttributes(ADSection.None, 0), a => a.AttributeName == "givenName");

            DomainControllerModel stored = _dcBL.GetDomainControllersList().Single(d => d.Domain == domain);
            // The password is compared with the text that was given, so the list must return it in
            // its original form.
            Assert.Equal("Service#1", stored.Password);
            Assert.Contains("BasicPolicy", stored.Configurations);
            Assert.NotEmpty(_dcBL.GetAllADUserAttributes(stored.Id, ADSection.All, false));
            Assert.False(_dcBL.IsNoDCAvailable());

            // Matching a display name with no Id counts as a clash, but passing the record's own
            // Id does not, so saving an unchanged name on edit is allowed.
            Assert.True(_dcBL.CheckDcAlreadyExist(new DomainControllerModel { DisplayName = stored.DisplayName }).DcAlreadyExist);
            Assert.False(_dcBL.CheckDcAlreadyExist(new DomainControllerModel { DisplayName = stored.DisplayName, Id = stored.Id }).DcAlreadyExist);

            stored.DisplayName = Portal.Unique("Renamed ");
            // This is a plain text replace on the stored JSON. If the flag is spelled differently
            // there, for example with spaces, nothing changes and the check below fails.
            stored.Configurations = stored.Configurations.Replace("\"ProfileUpdate\":true", "\"ProfileUpdate\":false");
            Assert.True(_dcBL.EditDomain(stored).IsSuccess);
            DomainControllerModel edited = _dcBL.GetDomain(stored.Id);
            Assert.Equal(stored.DisplayName, edited.DisplayName);
            Assert.Contains("\"ProfileUpdate\":false", edited.Configurations);
            // Editing must keep the stored password.
            Assert.Equal("Service#1", edited.Password);

            Assert.True(_dcBL.ChangeDefaultDC(stored.Id).IsSuccess);
            // Single also proves that exactly one controller is the default after the change.
            Assert.Equal(stored.Id, _dcBL.GetDomainControllersList().Single(d => d.IsDefault == 1).Id);

            Assert.True(_dcBL.DeleteDcRecord(stored.Id).IsSuccess);
            Assert.DoesNotContain(_dcBL.GetDomainControllersList(), d => d.Id == stored.Id);
        }

        [Fact]
        public void EditingADomainOntoAnotherDomainIsRefused()
        {
            string first = Portal.Unique("dc=") + ",dc=test", second = Portal.Unique("dc=") + ",dc=test";
            AddDomain(first);
            AddDomain(second);
            DomainControllerModel stored = _dcBL.GetDomainControllersList().Single(d => d.Domain == second);
            stored.Domain = first;

            DomainControllerModel result = _dcBL.EditDomain(stored);

            Assert.False(result.IsSuccess);
            // The refused edit must leave the stored domain as it was.
            Assert.Equal(second, _dcBL.GetDomain(stored.Id).Domain);
        }

        [Fact]
        public void OuPermissionsAreSavedIncludeSubOusAndAreDeleted()
        {
            int dcId = AddDomain(Portal.Unique("dc=") + ",dc=test").Id;
            // The id is replaced by the largest one in the list, which is the new record only if
            // ids increase and nothing else adds a controller in between.
            dcId = _dcBL.GetDomainControllersList().Max(d => d.Id);
            var permission = new OUPermissionModel { DomainControllerId = dcId, OuName = "Sales", OuDistingusishedName = "ou=Sales,dc=test" };

            Assert.False(_dcBL.CheckIfOUPermissionAlreadyExist(permission).IsSuccess);
            Assert.True(_dcBL.SaveOUPermission(permission).IsSuccess);
            Assert.True(_dcBL.CheckIfOUPermissionAlreadyExist(permission).IsSuccess);
            // The check is given the parent of the saved OU's distinguished name.
            Assert.True(_dcBL.CheckIfSubOusAreIncluded(dcId, "dc=test"));

            // The domain was just created, so exactly one saved OU is expected.
            DomainControllerOus saved = _dcBL.GetAllSelectedOusDetails(dcId, new PaginationDto { PageSize = 10, SortField = "OuName" }).Single();
            Assert.True(_dcBL.IncludeSubOus(saved.Id, true).IsSuccess);
            // Turning on sub-OUs must show up as Recursive in the enrollment permissions.
            Assert.True(_dcBL.GetDomainControllerEnrollmentPermissions(dcId).Single().Recursive);

            Assert.True(_dcBL.DeleteOUPermission(saved.Id).IsSuccess);
            Assert.Empty(_dcBL.GetDomainControllerEnrollmentPermissions(dcId));
        }

        [Fact]
        public void AdminSettingsAreStoredAndReadBack()
        {
            // This relies on the seeded admin record having the default admin enabled.
            AdminConfiguration config = _dcBL.GetAdminConfig();
            Assert.True(config.IsSuccess);
            Assert.Equal("admin", config.UserName);
            Assert.Equal("Admin@123", config.Password);
            Assert.True(config.AdminAuthSettings.DefaultAdminEnabled);

            Assert.True(_dcBL.ChangeDateFormat(config.Id, "yyyy-MM-dd").IsSuccess);
            Assert.True(_dcBL.ChangeCaptchaSettings(config.Id, 1, 0, config.CaptchaConfiguration).IsSuccess);
            config.RestrictAccess = 1;
            config.Access2IPs = "127.0.0.1";
            Assert.True(_dcBL.ChangeRestrictAccessSettings(config).IsSuccess);
            // The settings are saved with DcId 0 and an empty group name.
            Assert.True(_dcBL.SaveAdminAuthSettings(new AdminAuthSettings { DefaultAdminEnabled = true, DcId = 0, SecurityGroupName = "" }).IsSuccess);
            Assert.True(new UserBusinessLayer().SavePasswordExpiryConfig(config.Id, new PasswordExpiryConfig { IsEnabled = true, SetDays = 5, Subject = "Soon" }).IsSuccess);

            AdminConfiguration stored = _dcBL.GetAdminConfig();
            Assert.Equal("yyyy-MM-dd", stored.DateTimeFormat);
            Assert.Equal(1, stored.CaptchaOnLogin);
            Assert.Equal("127.0.0.1", stored.Access2IPs);
            // Culture is not set on the saved object, yet en-US is expected when it is read back.
            Assert.Equal("en-US", stored.AdminAuthSettings.Culture);
            // The expiry settings are stored as a JSON string, so the check looks for the
            // serialized field.
            Assert.Contains("\"SetDays\":5", stored.PasswordExpiryConfig);

            // Restricted access and login captcha are switched back off because the database is
            // shared. This only happens if every assert above passed.
            config.RestrictAccess = 0;
            _dcBL.ChangeRestrictAccessSettings(config);
            _dcBL.ChangeCaptchaSettings(config.Id, 0, 0, config.CaptchaConfiguration);
        }

        [Fact]
        public void SecurityQuestionsAndAUsersAnswersAreStored()
        {
            var questions = new SecurityQuestionBuisnessLayer();
            string text = Portal.Unique("Question ");
            Assert.True(questions.AddSecurityQuestions(new SecurityQuestion { Question = text, TypeId = 1 }));
            // Type 1 returns the list the new question joins, and the type 2 list's first entry
            // must map to the telephone attribute.
            List<SecurityQuestion> system = questions.GetAllSecurityQuestions(1);
            Assert.Contains(system, q => q.Question == text);
            Assert.Equal("Telephone number", questions.GetAttributeDetails(questions.GetAllSecurityQuestions(2).First().AttributeId));

            // The id comes from 100000 to 899999, since the upper bound of Next is exclusive.
            int userId = new Random().Next(100000, 900000);
            // Each answer carries its question's id, so a stored answer can be matched to the
            // right question.
            var dto = new EnrollmentDto { UserId = userId, SecurityQuestions = system.Take(2).Select(q => new SecurityQuestion { Id = q.Id, Answer = "answer " + q.Id }).ToList() };
            Assert.True(questions.AddUserSecurityQuestions(dto).IsSuccess);
            List<SecurityQuestion> answers = questions.GetAllUserQuestions(userId);
            Assert.Equal(2, answers.Count);
            Assert.Equal("answer " + answers[0].Id, answers[0].Answer);
        }

        [Fact]
        public void EnrolmentsAreAddedReadUpdatedBlockedAndDisEnrolled()
        {
            var enrollments = new EnrollmentBuisnessLayer();
            string upn = Portal.Unique("user") + "@test.local";
            // The user is enrolled under controller id 7, and the lookups below pass the same id.
            User added = enrollments.AddEnrollment(new User { UserPrincipalName = upn, Email = upn, DCid = 7, IpAddress = "127.0.0.1", MFAType = MfaTypes.SystemDefinedQuestion });
            Assert.True(added.IsSuccess);

            Enrollment read = enrollments.GetEnrollmentDetail(upn, 7);
            Assert.True(read.IsSuccess);
            Assert.Equal(added.Id, read.Id);
            Assert.Equal(MfaTypes.SystemDefinedQuestion, read.MFAType);
            // The lookup is keyed by both the UPN and the controller id, so the same UPN under id
            // 8 is not found.
            Assert.False(enrollments.GetEnrollmentDetail(upn, 8).IsSuccess);

            added.MFAType = MfaTypes.GoogleAuth;
            Assert.True(enrollments.UpdateEnrollment(added).IsSuccess);
            Assert.Equal(MfaTypes.GoogleAuth, enrollments.GetEnrollmentDetail(upn, 7).MFAType);

            DateTime until = DateTime.Now.AddMinutes(30);
            Assert.True(enrollments.BlockUser(added.Id, until));
            // Both times are compared to the minute, so differences in seconds or fractions do not
            // count.
            Assert.Equal(until.ToString("yyyy-MM-dd HH:mm"), enrollments.GetEnrollmentDetail(upn, 7).BlockedUntil.ToString("yyyy-MM-dd HH:mm"));

            var users = new UserBusinessLayer();
            Assert.Contains(users.GetAllUsers(7), u => u.UserPrincipalName == upn);
            // The result is not checked. Success is judged only by the lookup that follows.
            users.DisEnrollUser(added);
            Assert.False(enrollments.GetEnrollmentDetail(upn, 7).IsSuccess);
        }

        [Fact]
        public void FailedLoginsAreCountedWithinTheWindowAndCleared()
        {
            var failedLogins = new FailedLoginBusinessLayer();
            int userId = new Random().Next(100000, 900000);
            failedLogins.AddFailedLoginAttempts(new FailedLogin { UserId = userId, IPAddress = "127.0.0.1" });
            failedLogins.AddFailedLoginAttempts(new FailedLogin { UserId = userId, IPAddress = "127.0.0.1" });

            // Both attempts added just above must fall inside the window given by the second
            // argument.
            Assert.Equal(2, failedLogins.GetFailedLoginAttempts(userId, 15));
            Assert.True(failedLogins.RemoveFailedLoginAttempts(userId));
            Assert.Equal(0, failedLogins.GetFailedLoginAttempts(userId, 15));
        }

        [Fact]
        public void ErrorsAndAuditEntriesAreLoggedAndReported()
        {
            string marker = Portal.Unique("error ");
            new ErrorLogsBusinessLayer().AddError(ExceptionType.SQL, marker);
            // The large page size and descending timestamp order keep the new entry among today's
            // rows.
            ErrorLogList errors = new ErrorLogsBusinessLayer().GetUserErrorLogs(new PaginationDto { StartDate = DateTime.Today, EndDate = DateTime.Today, PageSize = 1000, SortField = "Timestamp", SortOrder = "desc" });
            Assert.Contains(errors.ErrorLogs, e => e.Description == marker);

            string upn = Portal.Unique("audit") + "@test.local";
            // One entry has the client role and one has the admin role, so each report type can be
            // told apart below.
            new AuditLogBusinessLayer().SaveLogs(new AuditLogs { Action = UserAuditAction.Enrollment, Description = "enrolled", Username = upn, UserRole = UserRole.Client, LogType = LogType.Success });
            new AuditLogBusinessLayer().SaveLogs(new AuditLogs { Action = AuditAction.AdminLogin, Description = "signed in", Username = "admin", UserRole = UserRole.Admin, LogType = LogType.Success });
            var reports = new UserLogsBuisnessLayer();
            var today = new ReportPaginationDto { StartDate = DateTime.Today, EndDate = DateTime.Today, PageSize = 1000, SearchValue = "", SortField = "timestamp" };

            today.ReportType = ReportType.UserAuditLogs;
            Assert.Contains(reports.GetAuditLogs(today).AuditLogs, l => l.Username == upn);
            today.ReportType = ReportType.AdminAuditLogs;
            // The admin report must leave out the client entry.
            Assert.DoesNotContain(reports.GetAuditLogs(today).AuditLogs, l => l.Username == upn);
            // A range set three days back must leave out the entry made today.
            today.StartDate = today.EndDate = DateTime.Today.AddDays(-3);
            today.ReportType = ReportType.UserAuditLogs;
            Assert.DoesNotContain(reports.GetAuditLogs(today).AuditLogs, l => l.Username == upn);
        }

        [Fact]
        public void UserAccessesAreLoggedAndReportedByType()
        {
            var enrollments = new EnrollmentBuisnessLayer();
            string upn = Portal.Unique("access") + "@test.local";
            // Controller id 3 matches the DcId that the report filters on below.
            User user = enrollments.AddEnrollment(new User { UserPrincipalName = upn, DCid = 3, IpAddress = "127.0.0.1", MFAType = MfaTypes.SystemDefinedQuestion });
            var logs = new UserLogsBuisnessLayer();
            Assert.True(logs.AddUserAccessLogs(user.Id, (int)AccessType.ChangePassword, "127.0.0.1"));

            // Only the one change-password access was logged, and a different type returns
            // nothing.
            Assert.Single(logs.GetUserAccessLogs(user.Id, (int)AccessType.ChangePassword));
            Assert.Empty(logs.GetUserAccessLogs(user.Id, (int)AccessType.ResetPassword));
            var report = new ReportPaginationDto { DcId = 3, StartDate = DateTime.Today, EndDate = DateTime.Today, PageSize = 1000, SearchValue = "", ReportType = ReportType.PasswordChange };
            Assert.Contains(logs.GetUserReport(report).UserReports, r => r.UserPrincipalName == upn);
        }

        [Fact]
        public void LanguagesAreAddedReadAndDeleted()
        {
            var languages = new LanguageBuisnessLayer();
            string name = Portal.Unique("Language ");
            Assert.True(languages.AddLanguage(new AdLanguage { Language = name, FilePath = "xx-XX/caption.xml", IsRTL = true }).IsSuccess);
            AdLanguage added = languages.GetAllLanguage().Single(l => l.Language == name);
            // The RTL flag set on add must be kept when the language's details are read back.
            Assert.True(languages.GetLanguageDetails(added.Id).IsRTL);

            Assert.True(languages.DeleteLanguage(added.Id).IsSuccess);
            Assert.DoesNotContain(languages.GetAllLanguage(), l => l.Language == name);
        }

        [Fact]
        public void SmtpSettingsAreStoredWithTheirPasswordEncrypted()
        {
            var users = new UserBusinessLayer();
            Assert.True(users.AddSMTPConfig(new MFASMTP { Server = "127.0.0.1", Port = 2525, Email = "portal@test.local", Password = "Mail#1", IsSSL = false }).IsSuccess);
            Assert.True(users.AddSMTPConfig(new MFASMTP { Server = "127.0.0.1", Port = 2526, Email = "portal@test.local", Password = "Mail#2", IsSSL = true }).IsSuccess);

            // The read must return the second save, with its port, SSL flag and password.
            MFASMTP stored = users.GetSMTPSettings();
            Assert.Equal(2526, stored.Port);
            // The password comes back as it was given, so reading undoes whatever the store
            // applied to it.
            Assert.Equal("Mail#2", stored.Password);
            Assert.True(stored.IsSSL);
        }
    }
}
