/*
 * Tests the scheduled password-expiry mail end to end. The test stores SMTP and expiry settings,
 * then enrols users through the business layer with chosen expiry offsets. It runs the real
 * service once through RunService and reads two things: the mail files the catcher wrote, and the
 * part of the day's service log this run appended. Enrol and RunService are static helpers, and
 * the mail and log folders are found from Root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ADSelfServicePortal.BusinessLayer;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Models;
using Xunit;

namespace LDAPAuth.Tests
{
    /// <summary>
    /// The e-mail service, started by mono-service as the README starts it, against the portal's
    /// database and the SMTP catcher that scripts/setup.sh started.
    /// </summary>
    public class EmailServiceTests
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(Portal.WebRoot, "..", "..", ".."));

        [Fact]
        public void ARunMailsOnlyTheUsersWhosePasswordExpiresWithinTheSetDays()
        {
            Portal.Request();
            string subject = Portal.Unique("Password expiry ");
            var settings = new UserBusinessLayer();
            settings.AddSMTPConfig(new MFASMTP { Server = "localhost", Port = 2525, Email = "portal@corp.local", Password = "Mail#Pass1", IsSSL = true });
            using (var admin = new Browser())
            {
                admin.SignInAsAdmin();
                // SetDays 7 sets the window. The word Subject in the body is replaced by the day
                // count, which the 3.1-day user's mail shows as 3 Days, with the fraction dropped.
                Assert.Contains("\"IsSuccess\":true", admin.Post("/Admin/AdminConfig/SavePasswordExpiryConfig", ("adminId", "1"), ("config.IsEnabled", "true"), ("config.SetDays", "7"),
                    ("config.Subject", subject), ("config.EmailBeforePasswordExpire", "Your password expires in Subject.")).Body);
            }
            Portal.Enrol(Portal.Unique("no-expiry-") + "@corp.local");
            // Offsets around the 7-day window: 3.1 days is inside it, 20 days is beyond it, -1 day
            // is already past, and 12 hours must not be mailed either. The address enrolled above
            // has no expiry at all.
            string soon = Enrol(TimeSpan.FromDays(3.1)), later = Enrol(TimeSpan.FromDays(20)), expired = Enrol(TimeSpan.FromDays(-1)), lastDay = Enrol(TimeSpan.FromHours(12));

            string log = RunService();

            // Only mails carrying this run's unique subject count, so files left by earlier runs
            // are ignored.
            string[] mails = Directory.GetFiles(Path.Combine(Root, "run", "mail")).Select(File.ReadAllText).Where(m => m.Contains("Subject: " + subject)).ToArray();
            // Among the four offset users exactly one mail may exist, to the 3.1-day user. A
            // duplicate mail, or one to any other user, fails the equality.
            Assert.Equal(new[] { soon }, mails.Select(m => Regex.Match(m, "^To: (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim()).Where(to => new[] { soon, later, expired, lastDay }.Contains(to)));
            Assert.Contains("Your password expires in 3 Days.", mails.Single(m => m.Contains(soon)));
            Assert.Contains("Email send successfully to " + soon, log);
            Assert.DoesNotContain("Email send successfully to " + later, log);
            Assert.Contains("=====OnStop() function called of the Service===", log);

            string next = Enrol(TimeSpan.FromDays(2.1));
            Assert.Contains("Email send successfully to " + next, RunService("ScheduledTime"));
        }

        static string Enrol(TimeSpan expiresIn)
        {
            string email = Portal.Unique("user-") + "@corp.local";
            new EnrollmentBuisnessLayer().AddEnrollment(new User { UserPrincipalName = email, Email = email, DCid = 1, IpAddress = "127.0.0.1", MFAType = ADSelfServicePortal.Models.MfaTypes.SystemDefinedQuestion, PasswordExpiresOn = DateTime.Now + expiresIn });
            return email;
        }

        /// <summary>
        /// Starts the service with its run a few seconds ahead, given by the named setting, waits for the run, stops it and returns its log.
        /// </summary>
        static string RunService(string setting = "PlaceHolder")
        {
            // Copying the binaries to a fresh temporary folder keeps the config edit away from the
            // build output and gives each run its own lock file.
            string bin = Path.Combine(Root, "002_EmailService", "src", "ServiceLauncher", "bin");
            string dir = Path.Combine(Path.GetTempPath(), Portal.Unique("service-"));
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(bin))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string config = Path.Combine(dir, "ServiceLauncher.exe.config");
            // Sets only the named key's value to the clock time five seconds ahead, e.g. 14:05:01
            // when called at 14:04:56.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "key=\"" + setting + "\" value=\"[^\"]*\"", "key=\"" + setting + "\" value=\"" + DateTime.Now.AddSeconds(5).ToString("HH:mm:ss") + "\""));
            string logFile = Path.Combine(Root, "run", "service\\PortalService logs\\MailService_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt");
            // The length of the day's log before the run, so only the text this run appends is
            // polled and returned.
            int before = File.Exists(logFile) ? File.ReadAllText(logFile).Length : 0;

            var service = Process.Start(new ProcessStartInfo("mono-service", $"--debug -d:{dir} -l:{dir}/service.lock ServiceLauncher.exe") { UseShellExecute = false, WorkingDirectory = dir });
            // Polls up to 60 times every 500 ms, about 30 seconds, for a next run reported some 23
            // hours away, which marks the scheduled run as over. On timeout it falls through to
            // the assertions.
            for (int i = 0; i < 60 && !(File.Exists(logFile) && File.ReadAllText(logFile).Substring(before).Contains("The Next Scheduled time is 0 days 23")); i++)
                Thread.Sleep(500);
            // SIGTERM lets the service stop normally, which writes the OnStop line the test
            // asserts; the service then has 20 seconds to exit.
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(20000));
            Directory.Delete(dir, true);
            return File.ReadAllText(logFile).Substring(before);
        }
    }
}
