/*
 * Serves the admin reports area. Page actions return partial views, and the JSON actions answer a
 * server-side data grid: they pass its paging, sorting, search, domain-controller, date-range and
 * user filters to _userLogsBL and return the total count with one page of rows. ManageReports
 * builds a report inside the controller. It loads the users of a domain controller, keeps each
 * user's enrolment, block, access or failed-login timestamps that fall in the requested whole-day
 * range, and saves an audit entry for the request. DisEnrollUser passes a user to _userBL and
 * turns the result's error code into a localized message. The business-layer fields used here come
 * from the base class.
 */
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using DAT.Common.Models;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace LDAPAuth.Areas.Admin.Controllers
{
    [Admin]
    public class ReportsController : ControllerBase
    {
        public ActionResult Index()
        {
            // The domain controller list is the view's model.
            List<DomainControllerModel> domainControllers = _dcBL.GetDomainControllersList();
            return PartialView(domainControllers);
        }

        public ActionResult EnrolledUser()
        {
            return PartialView();
        }

        [HttpPost]
        public JsonResult GetUserReports(ReportDataTableParams model)
        {
            // Draw is echoed back unchanged so the grid can match this response to the request
            // that caused it.
            int Draw = model.Draw;
            int Length = model.Length;
            int Start = model.Start;
            // This default is always overwritten two lines below by the column the grid asked to
            // sort on.
            string OrderBy = "UserPrincipalName";
            string OrderDir = string.Empty;
            string SearchValue = string.Empty;
            UserReportList userReports = null;
            int qurryRecordCount;

            // Expects at least one order entry whose column index is inside Columns. For example,
            // an order entry with Column 2 sorts by the Name of Columns[2].
            var OrderByColumnIndex = model.Order.FirstOrDefault().Column;
            OrderBy = model.Columns[OrderByColumnIndex].Name;

            var Order = model.Order.FirstOrDefault();
            // When no direction is sent, OrderDir stays an empty string and is passed on that way.
            if (Order != null && Order.Dir != null)
            {
                OrderDir = Order.Dir;
            }

            SearchValue = model.Search.Value;

            // Start and Length go on unchanged as StartPage and PageSize. DateTime.Parse throws on
            // a string it cannot read, so a bad date fails the request before any query runs.
            // .Date drops the time so both ends compare as whole days.
            userReports = _userLogsBL.GetUserReport(new ReportPaginationDto
            {
                PageSize = Length,
                StartPage = Start,
                SortField = OrderBy,
                SortOrder = OrderDir,
                SearchValue = SearchValue,
                DcId = model.DcId,
                StartDate = DateTime.Parse(model.StartDate).Date,
                EndDate = DateTime.Parse(model.EndDate).Date,
                Username = model.Username,
                ReportType = model.ReportType
            });

            // Both counts are all the matching rows, not just this page's.
            qurryRecordCount = userReports.TotalRecords;

            // The field names draw, recordsFiltered, recordsTotal and data follow the DataTables
            // server-side format. AllowGet lets the JSON also be returned to a GET request.
            return Json(new
            {
                draw = Draw,
                recordsFiltered = qurryRecordCount,
                recordsTotal = qurryRecordCount,
                data = userReports.UserReports
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Follows the same steps as GetUserReports, with Timestamp as the nominal default sort and
        /// audit log rows as the data.
        /// </summary>
        public JsonResult GetAuditLogs(ReportDataTableParams model)
        {
            int Draw = model.Draw;
            int Length = model.Length;
            int Start = model.Start;
            string OrderBy = "Timestamp";
            string OrderDir = string.Empty;
            string SearchValue = string.Empty;
            AuditLogList userReports = null;
            int qurryRecordCount;

            var OrderByColumnIndex = model.Order.FirstOrDefault().Column;
            OrderBy = model.Columns[OrderByColumnIndex].Name;

            var Order = model.Order.FirstOrDefault();
            if (Order != null && Order.Dir != null)
            {
                OrderDir = Order.Dir;
            }

            SearchValue = model.Search.Value;

            userReports = _userLogsBL.GetAuditLogs(new ReportPaginationDto
            {
                PageSize = Length,
                StartPage = Start,
                SortField = OrderBy,
                SortOrder = OrderDir,
                SearchValue = SearchValue,
                DcId = model.DcId,
                StartDate = DateTime.Parse(model.StartDate).Date,
                EndDate = DateTime.Parse(model.EndDate).Date,
                Username = model.Username,
                ReportType = model.ReportType
            });

            // The filtered and total counts are both set to the full number of matching rows.
            qurryRecordCount = userReports.TotalRecords;

            return Json(new
            {
                draw = Draw,
                recordsFiltered = qurryRecordCount,
                recordsTotal = qurryRecordCount,
                data = userReports.AuditLogs
            }, JsonRequestBehavior.AllowGet);
        }

        public JsonResult DisEnrollUser(User user)
        {
            var result = _userBL.DisEnrollUser(user);
            // ErrorReason is looked up from ErrorCode whatever IsSuccess is, so the client gets
            // both fields in every response.
            return Json(new StatusModel { IsSuccess = result.IsSuccess, ErrorReason = LanguageManager.GetErrorDesc(result.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult ProfileUpdate()
        {
            // Each of these report pages renders its partial view with no model.
            return PartialView();
        }

        public ActionResult ChangePassword()
        {
            return PartialView();
        }

        public ActionResult UnlockAccount()
        {
            return PartialView();
        }

        public ActionResult ResetPassword()
        {
            return PartialView();
        }

        public ActionResult FailedLoginAttempts()
        {
            return PartialView();
        }

        public ActionResult BlockedUsers()
        {
            return PartialView();
        }

        public ActionResult UserAuditLogs()
        {
            return PartialView();
        }

        public ActionResult AdminAuditLogs()
        {
            return PartialView();
        }

        /// <summary>
        /// Builds a report in memory for one ReportType. Table reports collect UserReports rows
        /// plus a date column label and render the default view. The two audit-log types render
        /// their own views. Each path except the default case saves one audit entry describing the
        /// request.
        /// </summary>
        public PartialViewResult ManageReports(UserReports userReportDetails)
        {
            var dateColumnLabel = string.Empty;
            // Both bounds are whole dates and every case below tests them inclusively.
            // DateTime.Parse throws on unreadable input, before anything is logged.
            var fromDate = DateTime.Parse(userReportDetails.StartDate).Date;
            var toDate = DateTime.Parse(userReportDetails.EndDate).Date;

            // The audit entry is built before the users are loaded so the empty-result path can
            // save it too. Its description starts as the localized "PleaseWait" text, and each
            // case replaces a {ReportType} placeholder in it with the case's name.
            var auditLogs = new AuditLogs();
            auditLogs.Action = AuditAction.GetReport;
            auditLogs.Description = LanguageManager.GetErrorDesc("PleaseWait");
            auditLogs.Username = SessionWrapper.UserName;
            // Wrapping in an anonymous object makes the logged input carry the property name
            // userReportDetails.
            auditLogs.InputParams = new { userReportDetails };
            auditLogs.LogType = LogType.Success;
            auditLogs.UserDistinguishName = SessionWrapper.UserDistinguishName;
            auditLogs.IPAddress = _generalHelper.GetIpAddress();
            var reportViewModel = new UserReportViewModel { PageNo = userReportDetails.PageNo };
            var users = _userBL.GetAllUsers(userReportDetails.DcId, true, userReportDetails.Username);

            // With no users, the entry is saved with its description not yet filled in, and the
            // view gets a model holding only PageNo.
            if (users.Count <= 0)
            {
                _auditLogBL.SaveLogs(auditLogs);
                return PartialView(reportViewModel);
            }

            var tableData = new List<UserReports>();

            // Each table case loops over every loaded user. Users are filtered by date only, so
            // any user with a qualifying timestamp produces rows.
            switch (userReportDetails.ReportType)
            {
                case ReportType.EnrolledUser:
                    // The label tells the view what the timestamp column means for this report
                    // type.
                    dateColumnLabel = "EnrolledOn";
                    auditLogs.Description = auditLogs.Description.Replace("{ReportType}", ReportType.EnrolledUser.ToString());
                    users.ForEach((user) =>
                    {
                        var timeStamp = user.EnrolledOn;
                        // Users with no enrolment timestamp are skipped. With fromDate and toDate
                        // on the same day, an enrolment at 23:59 that day is kept because only its
                        // date part is compared.
                        if (timeStamp != null && timeStamp.HasValue)
                        {
                            var dateWithoutTime = timeStamp.Value.Date;
                            if (dateWithoutTime >= fromDate && dateWithoutTime <= toDate)
                            {
                                var userReport = new UserReports();
                                userReport.UserPrincipalName = user.UserPrincipalName;
                                // The cast succeeds because HasValue was checked above.
                                userReport.Timestamp = (DateTime)user.EnrolledOn;
                                userReport.IpAddress = user.IpAddress;
                                tableData.Add(userReport);
                            }
                        }
                    });
                    break;

                case ReportType.BlockedUser:
                    // The range is tested against BlockedUntil, so a row is kept when the block
                    // ends inside the range, whenever it began.
                    dateColumnLabel = "BlockedUntil";
                    auditLogs.Description = auditLogs.Description.Replace("{ReportType}", ReportType.BlockedUser.ToString());
                    users.ForEach((user) =>
                    {
                        var timeStamp = user.BlockedUntil;
                        if (timeStamp != null && timeStamp.HasValue)
                        {

                            var dateWithoutTime = timeStamp.Value.Date;
                            if (dateWithoutTime >= fromDate && dateWithoutTime <= toDate)
                            {
                                var userReport = new UserReports();
                                userReport.UserPrincipalName = user.UserPrincipalName;
                                userReport.Timestamp = (DateTime)user.BlockedUntil;
                                userReport.IpAddress = user.IpAddress;
                                tableData.Add(userReport);
                            }
                        }
                    });
                    break;

                case ReportType.ProfileUpdate:
                    dateColumnLabel = "AccessedOn";
                    auditLogs.Description = auditLogs.Description.Replace("{ReportType}", ReportType.ProfileUpdate.ToString());
                    users.ForEach((user) =>
                    {
                        // Makes one GetUsersAccesses call per user. Each access in range adds its
                        // own row, so a user with three profile updates in range appears three
                        // times.
                        var accessedOns = _userBL.GetUsersAccesses(user.Id, AccessType.ProfileUpdate);
                        accessedOns.ForEach((accessedOn) =>
                        {
                            var timeStamp = accessedOn.Timestamp;
                            var dateWithoutTime = timeStamp.Date;
                            if (dateWithoutTime >= fromDate && dateWithoutTime <= toDate)
                            {
                                var userReport = new UserReports();
                                userReport.UserPrincipalName = user.UserPrincipalName;
                                userReport.Timestamp = accessedOn.Timestamp;
                                // The IP address comes from the user record, not from the access
                                // entry, so every row for a user shows the same address.
                                userReport.IpAddress = user.IpAddress;
                                tableData.Add(userReport);
                            }
                        });
                    });
                    break;

                case ReportType.PasswordChange:
                    // Same per-access pattern as ProfileUpdate, reading ChangePassword accesses.
                    dateColumnLabel = "AccessedOn";
                    auditLogs.Description = auditLogs.Description.Replace("{ReportType}", ReportType.PasswordChange.ToString());
                    users.ForEach((user) =>
                    {
                        var accessedOns = _userBL.GetUsersAccesses(user.Id, AccessType.ChangePassword);
                        accessedOns.ForEach((accessedOn) =>
                        {
                            var timeStamp = accessedOn.Timestamp;
                            var dateWithoutTime = timeStamp.Date;
                            if (dateWithoutTime >= fromDate && dateWithoutTime <= toDate)
                            {
                                var userReport = new UserReports();
                                userReport.UserPrincipalName = user.UserPrincipalName;
                                userReport.Timestamp = accessedOn.Timestamp;
                                userReport.IpAddress = user.IpAddress;
                                tableData.Add(userReport);
                            }
                        });
                    });
                    break;

                case ReportType.UnlockAccount:
                    // Same per-access pattern, reading AccountUnlock accesses.
                    dateColumnLabel = "AccessedOn";
                    auditLogs.Description = auditLogs.Description.Replace("{ReportType}", ReportType.UnlockAccount.ToString());
                    users.ForEach((user) =>
                    {
                        var accessedOns = _userBL.GetUsersAccesses(user.Id, AccessType.AccountUnlock);
                        accessedOns.ForEach((accessedOn) =>
                        {
                            var timeStamp = accessedOn.Timestamp;
                            var dateWithoutTime = timeStamp.Date;
                            if (dateWithoutTime >= fromDate && dateWithoutTime <= toDate)
                            {
                                var userReport = new UserReports();
                                userReport.UserPrincipalName = user.UserPrincipalName;
                                userReport.Timestamp = accessedOn.Timestamp;
                                userReport.IpAddress = user.IpAddress;
                                tableData.Add(userReport);
                            }
                        });
                    });
                    break;

                case ReportType.PasswordReset:
                    // Same per-access pattern, reading ResetPassword accesses.
                    dateColumnLabel = "AccessedOn";
                    auditLogs.Description = auditLogs.Description.Replace("{ReportType}", ReportType.PasswordReset.ToString());
                    users.ForEach((user) =>
                    {
                        var accessedOns = _userBL.GetUsersAccesses(user.Id, AccessType.ResetPassword);
                        accessedOns.ForEach((accessedOn) =>
                        {
                            var timeStamp = accessedOn.Timestamp;
                            var dateWithoutTime = timeStamp.Date;
                            if (dateWithoutTime >= fromDate && dateWithoutTime <= toDate)
                            {
                                var userReport = new UserReports();
                                userReport.UserPrincipalName = user.UserPrincipalName;
                                userReport.Timestamp = accessedOn.Timestamp;
                                userReport.IpAddress = user.IpAddress;
                                tableData.Add(userReport);
                            }
                        });
                    });
                    break;

                case ReportType.FailedLoginAttempts:
                    dateColumnLabel = "AttemptedOn";
                    auditLogs.Description = auditLogs.Description.Replace("{ReportType}", ReportType.FailedLoginAttempts.ToString());
                    users.ForEach((user) =>
                    {
                        // Failed attempts are fetched one user at a time. Each attempt in range
                        // becomes a row with the user's own IP address.
                        var failedLogins = _userBL.GetUserFailedAttempts(user.Id);
                        failedLogins.ForEach((failedLogin) =>
                        {
                            var timeStamp = failedLogin.Timestamp;
                            var dateWithoutTime = timeStamp.Date;
                            if (dateWithoutTime >= fromDate && dateWithoutTime <= toDate)
                            {
                                var userReport = new UserReports();
                                userReport.UserPrincipalName = user.UserPrincipalName;
                                userReport.Timestamp = failedLogin.Timestamp;
                                userReport.IpAddress = user.IpAddress;
                                tableData.Add(userReport);
                            }
                        });
                    });

                    break;

                case ReportType.UserAuditLogs:
                    // This case saves the audit entry before building rows. It fills
                    // reportViewModel.UserLogsList instead of tableData and returns its own view,
                    // so the steps after the switch do not run.
                    auditLogs.Description = auditLogs.Description.Replace("{ReportType}", ReportType.UserAuditLogs.ToString());
                    _auditLogBL.SaveLogs(auditLogs);
                    var enrollment = _enrollmentBL.GetEnrollmentDetail(userReportDetails.Username, userReportDetails.DcId);
                    var enrollmentId = enrollment.Id;
                    var userAuditLogs = new List<UserLogs>();
                    userAuditLogs.ForEach((logs) =>
                    {
                        var timeStamp = logs.Timestamp;
                        var dateWithoutTime = timeStamp.Date;
                        if (dateWithoutTime >= fromDate && dateWithoutTime <= toDate)
                        {
                            // Copies the selected fields into a new UserLogs object instead of
                            // adding the source object.
                            var userLog = new UserLogs();
                            userLog.Action = logs.Action;
                            userLog.Description = logs.Description;
                            userLog.Timestamp = logs.Timestamp;
                            userLog.LogType = logs.LogType;
                            userLog.IPAddress = logs.IPAddress;
                            reportViewModel.UserLogsList.Add(userLog);
                        }
                    });
                    return PartialView("UserAuditLogsReport", reportViewModel);

                case ReportType.AdminAuditLogs:
                    // Like the user audit case, the entry is saved first. Rows go into
                    // reportViewModel.AdminAuditLogs and the AdminAuditLogsReport view is returned
                    // straight away.
                    auditLogs.Description = auditLogs.Description.Replace("{ReportType}", ReportType.AdminAuditLogs.ToString());
                    _auditLogBL.SaveLogs(auditLogs);
                    var adminAuditLogs = new AuditLogList();
                    adminAuditLogs.AuditLogs.ForEach((logs) =>
                    {
                        var timeStamp = logs.Timestamp;
                        var dateWithoutTime = timeStamp.Date;
                        if (dateWithoutTime >= fromDate && dateWithoutTime <= toDate)
                        {
                            var adminLog = new AuditLogs();
                            adminLog.Action = logs.Action;
                            adminLog.UserDistinguishName = logs.UserDistinguishName;
                            adminLog.Username = logs.Username;
                            adminLog.InputParams = logs.InputParams;
                            adminLog.Description = logs.Description;
                            adminLog.Timestamp = logs.Timestamp;
                            adminLog.LogType = logs.LogType;
                            adminLog.IPAddress = logs.IPAddress;
                            reportViewModel.AdminAuditLogs.AuditLogs.Add(adminLog);
                        }
                    });
                    return PartialView("AdminAuditLogsReport", reportViewModel);

                // An unrecognised report type returns the near-empty model and saves no audit
                // entry.
                default:
                    return PartialView(reportViewModel);
            }

            // Only the seven table cases reach this point. They hand over their rows and date
            // label together.
            reportViewModel.UserReportList = tableData;
            reportViewModel.DateColumnLabel = dateColumnLabel;
            // The entry is saved after the rows are built, with the description the case
            // completed.
            _auditLogBL.SaveLogs(auditLogs);

            return PartialView(reportViewModel);
        }
    }
}
