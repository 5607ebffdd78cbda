/*
 * A Windows service that, once a day at a configured time, reads SMTP and password-expiry settings
 * through DatabaseHelper. It then emails each enrolled user whose password expires within the
 * configured number of days. OnStart calls ScheduleService, which arms a one-shot Timer. When the
 * timer fires, SchedulerCallback does the mailing and then calls ScheduleService again, so each
 * run schedules the next. An exception while scheduling or mailing is logged, and the service
 * stops itself through a ServiceController.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using EmailService.Model;
using System.Collections.Generic;
using Newtonsoft.Json;
using EmailService.Helper;

namespace EmailService
{
    public class Service1 : ServiceBase
    {
        #region Variable Declarations

        /// <summary>
        /// A new instance is assigned on every ScheduleService call, and OnStop disposes whichever
        /// instance is current at that moment.
        /// </summary>
        Timer serviceTimer;
        /// <summary>
        /// Rebuilt for each run from that run's SMTP settings and disposed at the end of the run.
        /// </summary>
        EmailHelper emailHelper;

        private readonly DatabaseHelper dbHelper;

        private System.ComponentModel.IContainer components = null;

        #endregion Variable Declarations

        #region Constructor and other overrides

        public Service1()
        {
            InitializeComponent();
            dbHelper = new DatabaseHelper();
        }

        protected override void OnStart(string[] args)
        {
            FileLogger.WriteToFile("======Service on start method called =====");
            // Returns once the timer is armed; the mailing itself runs later, on the timer's
            // callback.
            ScheduleService();
        }

        protected override void OnStop()
        {
            FileLogger.WriteToFile("=====OnStop() function called of the Service===");
            serviceTimer.Dispose();
        }

        public void ScheduleService()
        {
            try
            {
                // Created without a due time, so it cannot fire until Change below arms it.
                serviceTimer = new Timer(new TimerCallback(SchedulerCallback));
                string scheduleTime = ConfigurationManager.AppSettings["ScheduledTime"].ToUpper();
                DateTime nextRunTime = DateTime.MinValue;
                if (scheduleTime == "NOW")
                {
                    // The value NOW takes the run time from the PlaceHolder setting instead of
                    // ScheduledTime.
                    nextRunTime = DateTime.Parse(ConfigurationManager.AppSettings["PlaceHolder"]);
                }
                else
                {
                    // Any other value is itself the time of day of the run, e.g. 02:00.
                    nextRunTime = DateTime.Parse(scheduleTime);
                }
                // A parsed time of day lands on today's date, so a time already past moves to
                // tomorrow. For example, with 02:00 configured and the clock at 10:30, the run is
                // set for 02:00 tomorrow, 15 h 30 min away.
                if (DateTime.Now > nextRunTime)
                    nextRunTime = nextRunTime.AddDays(1);

                TimeSpan timeSpan = nextRunTime.Subtract(DateTime.Now);
                string schedule = string.Format("{0} days {1} hours {2} minutes {3} seconds", timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);

                FileLogger.WriteToFile("The Next Scheduled time is " + schedule);

                // Continuing the example, 15 h 30 min becomes 55,800,000 ms. A period of
                // Timeout.Infinite makes the timer fire once, and SchedulerCallback re-arms it.
                int dueTime = Convert.ToInt32(timeSpan.TotalMilliseconds);
                serviceTimer.Change(dueTime, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                System.Reflection.MethodBase methodBase = System.Reflection.MethodInfo.GetCurrentMethod();

                FileLogger.WriteToFile(string.Format("{0}.{1} threw exception: {2}", methodBase.ReflectedType, methodBase.Name, ex.Message));
                // Without a schedule the service would do nothing, so it stops its own service by
                // name.
                using (ServiceController serviceController = new ServiceController(ServiceName))
                {
                    serviceController.Stop();
                }
            }
        }

        private void SchedulerCallback(object state)
        {
            FileLogger.WriteToFile("======Call back method executed====");

            #region SMTP settings Validation
            SmtpSettings smtpSettings = dbHelper.GetSmtpSettings();
            // When the SMTP lookup is unsuccessful, nothing is mailed and only a log line is
            // written; the next run is still scheduled at the end.
            if (smtpSettings.IsSuccess)
            {
                var passwordExpiryConfig = dbHelper.GetPasswordExpiryConfig();

                if (passwordExpiryConfig.IsEnabled)
                {
                    // The expiry configuration's subject replaces the one in SmtpSettings before
                    // EmailHelper is built from them.
                    smtpSettings.EmailSubject = passwordExpiryConfig.Subject;

                    //Sets SMTP Setting configuration
                    emailHelper = new EmailHelper(smtpSettings);

                    //Email for password expiry
                    List<EnrolledUsers> enrolledUsers = dbHelper.GetEnrolledUserList().EnrolledUsers.Where(u => u.PasswordExpiredDate.HasValue).ToList();
                    // A single timestamp taken before the loop, so every user's remaining time is
                    // measured from the same instant.
                    var lastUpdatedExpiredDate = DateTime.Now;
                    string body = string.Empty;
                    try
                    {
                        foreach (EnrolledUsers user in enrolledUsers)
                        {
                            TimeSpan? remainingExpiryDays;
                            DateTime lastExpireDate = lastUpdatedExpiredDate;
                            TimeSpan reminderDiff;
                            int remainingDays;
                            //Skip passwords that have already expired
                            if (true == user.PasswordExpiredDate.HasValue && lastExpireDate > user.PasswordExpiredDate.GetValueOrDefault())
                            {
                                continue;
                            }

                            //Reminder of password expiry
                            remainingExpiryDays =
                                user.PasswordExpiredDate.HasValue ? user.PasswordExpiredDate.GetValueOrDefault() - lastExpireDate : null;
                            if (remainingExpiryDays.HasValue)
                            {
                                reminderDiff = (TimeSpan)remainingExpiryDays;
                                // Days counts whole days only: an expiry 5 days 3 hours away gives
                                // 5, and one 23 hours away gives 0.
                                remainingDays = reminderDiff.Days;
                                // With SetDays set to 7, a user with 5 days left is mailed and one
                                // with 8 days left is skipped.
                                if (remainingDays > passwordExpiryConfig.SetDays)
                                {
                                    continue;
                                }
                                // Less than one full day remaining gives 0, and that user gets no
                                // mail.
                                if (remainingDays == 0)
                                {
                                    continue;
                                }
                                // Only 1 can reach the singular form, since 0 and already-expired
                                // dates were skipped above.
                                string dayOrDays = remainingDays <= 1 ? "Day" : "Days";
                                // The literal word Subject in the template is the token replaced,
                                // e.g. by "5 Days".
                                body = passwordExpiryConfig.EmailBeforePasswordExpire.Replace("Subject", string.Format("{0} {1}",
                                    remainingDays, dayOrDays));
                            }
                            // A failed send writes nothing to the log, and the loop moves on to
                            // the next user.
                            if (emailHelper.SendEmail(user, body).IsSuccess)
                            {
                                //Email Notification
                                FileLogger.WriteToFile("Email send successfully to " + user.Email);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception ends mailing for the remaining users and stops the service,
                        // yet the Dispose and ScheduleService lines after this block still
                        // execute.
                        System.Reflection.MethodBase methodBase = System.Reflection.MethodInfo.GetCurrentMethod();

                        FileLogger.WriteToFile(string.Format("{0}.{1} threw exception: {2}", methodBase.ReflectedType, methodBase.Name, ex.Message));
                        using (ServiceController serviceController = new ServiceController(ServiceName))
                        {
                            serviceController.Stop();
                        }
                    }
                    //To clear disposable resource
                    emailHelper.Dispose();
                }
                else
                {
                    // Reminders are disabled, so nothing is sent, but the next run is still
                    // scheduled below.
                    FileLogger.WriteToFile("===End of service type===");
                }
            }
            else
            {
                FileLogger.WriteToFile("Services stopped due to failure of database call");
            }
            #endregion SMTP settings Validation

            // Re-arms the timer for the next run; it is reached after each of the branches above.
            ScheduleService();
        }

        #region  Metohd to overwrite

        /// <summary>
        /// Releases the component container created by InitializeComponent before the base class
        /// disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion Metohd to overwrite

        #endregion Constructor and other overrides

        #region Methods service intialized

        /// <summary>
        /// Service component for EVBENIA Portal
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "TestService";
        }

        #endregion
    }
}
