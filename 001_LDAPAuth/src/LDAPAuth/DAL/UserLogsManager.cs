/*
 * Writes user activity and access records through stored procedures, and builds paged lists of
 * user reports and audit logs. AddUserLogs, AddUserAccessLogs and GetUserAccessLogs each open
 * their own SqlConnection from _connectionString. The two private audit readers go through
 * DataAccess.GetDataReader with a Hashtable of parameters. GetUserReport loads users from
 * UserBusinessLayer, then per-user access or failed-attempt records, and filters them by date in
 * memory; GetAuditLogs hands the date range to one of the audit readers. Both public report
 * methods then optionally search, sort by timestamp and cut one page. Each method except
 * SafeSortOrder catches all exceptions, records them through _exceptionLogsBL as SQL errors, and
 * returns false or whatever it had collected so far.
 */
using ADSelfServicePortal.BusinessLayer;
using ADSelfServicePortal.DAL;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using DAT.Common.Models;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Dynamic.Core;
using ExceptionType = ADSelfServicePortal.Models.ExceptionType;

namespace LDAPAuth.DAL
{
    /// <summary>
    /// Data access and report assembly for user logs; the shared _connectionString,
    /// _exceptionLogsBL and DataAccess members are used by every query method here.
    /// </summary>
    public class UserLogsManager : BusinessManagerBase
    {
        /// <summary>
        /// One UserBusinessLayer per manager instance, reused by GetUserReport for the user list
        /// and the per-user access and failed-attempt lookups.
        /// </summary>
        private readonly UserBusinessLayer _userBusinessLayer = new UserBusinessLayer();

        /// <summary>
        /// Inserts one activity row and returns true on success; any exception is logged and
        /// reported as false rather than thrown.
        /// </summary>
        public bool AddUserLogs(UserLogs userLog)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SP_AddUserLogs";
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@userId", userLog.UserId);
                        command.Parameters.AddWithValue("@action", userLog.Action);
                        command.Parameters.AddWithValue("@description", userLog.Description);
                        // The timestamp is taken from the server's local clock at call time, not
                        // from userLog, and is sent as a formatted string, so the stored procedure
                        // receives text such as "yyyy-MM-dd HH:mm:ss" to convert.
                        command.Parameters.AddWithValue("@timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@logType", userLog.LogType);
                        command.Parameters.AddWithValue("@ipAddress", userLog.IPAddress);

                        connection.Open();

                        command.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Inside the catch, GetCurrentMethod still resolves to AddUserLogs, so the logged
                // message reads "UserLogsManager.AddUserLogs: <exception message>".
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL,
                    $"{currentMethod.ReflectedType.Name}.{currentMethod.Name}: {ex.Message}"
                );
            }

            // Reached only when the catch ran; success returns true inside the try.
            return false;
        }
        /// <summary>
        /// Records that a user used one access feature, identified by accessId, from the given IP;
        /// same success/false contract as AddUserLogs.
        /// </summary>
        public bool AddUserAccessLogs(int userId, int accessId, string ipAddress)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SP_AddUserAccessLogs";
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@accessId", accessId);
                        // As in AddUserLogs, the time is the local server time at the moment of
                        // the call, formatted as a string.
                        command.Parameters.AddWithValue("@timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@ipAddress", ipAddress);

                        connection.Open();

                        command.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL,
                    $"{currentMethod.ReflectedType.Name}.{currentMethod.Name}: {ex.Message}"
                );
            }

            return false;
        }

        /// <summary>
        /// Reads the access records for one user and access kind through SP_GetUserAccessLogs;
        /// returns an empty list when nothing matches or when the query fails before the first row.
        /// </summary>
        public List<UserAccess> GetUserAccessLogs(int userId, int accessId)
        {
            // Created before the try so that rows read before an exception are still returned.
            var accesses = new List<UserAccess>();
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    var query = "SP_GetUserAccessLogs";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@accessId", accessId);

                        connection.Open();
                        using (command)
                        {
                            using (var reader = command.ExecuteReader())
                            {
                                using (reader)
                                {
                                    while (reader.Read())
                                    {
                                        // Each row becomes one UserAccess; the accessId column is
                                        // unboxed straight into the AccessType enum, so it must
                                        // come back as the enum's underlying integer type or the
                                        // cast throws and the catch ends the read.
                                        accesses.Add(new UserAccess
                                        {
                                            UserId = Convert.ToInt32(reader["userId"]),
                                            AccessId = (ADSelfServicePortal.Models.AccessType)reader["accessId"],
                                            Timestamp = Convert.ToDateTime(reader["timestamp"])
                                        });
                                    }
                                }

                                reader.Close();
                            }

                            command.Dispose();
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL,
                    $"{currentMethod.ReflectedType.Name}.{currentMethod.Name}: {ex.Message}"
                );
            }

            return accesses;
        }

        /// <summary>
        /// Reads user audit rows filtered by user, DC and date range, all passed to
        /// SP_GetAuditLogs; GetAuditLogs calls it after it has already stretched EndDate to the end
        /// of the day.
        /// </summary>
        private List<AuditLogs> GetAuditLogsInternal(ReportPaginationDto paginationDto)
        {
            var auditLogs = new List<AuditLogs>();

            try
            {
                // Parameter names carry no "@" prefix here, unlike the SqlCommand methods above;
                // they are handed to DataAccess as given.
                var parameters = new Hashtable
                {
                    {"userId", paginationDto.UserId},
                    {"dcId", paginationDto.DcId},
                    {"startDate", paginationDto.StartDate},
                    {"endDate", paginationDto.EndDate}
                };

                var reader = DataAccess.GetDataReader("SP_GetAuditLogs", parameters);
                while (reader.Read())
                {
                    auditLogs.Add(new AuditLogs()
                    {
                        Action = reader["actionType"].ToString(),
                        Description = reader["description"].ToString(),
                        Timestamp = Convert.ToDateTime(reader["timestamp"]),
                        IPAddress = reader["ipAddress"].ToString(),
                        LogType = reader["logType"].ToString(),
                        UserDistinguishName = reader["userDistinguishName"].ToString(),
                        InputParams = reader["inputParams"].ToString(),
                        Username = reader["userPrincipalName"].ToString(),
                        TimestampString = ((DateTime)reader["timestamp"]).ToCustomDateString()
                    });
                }

                reader.Close();
            }
            catch (Exception ex)
            {
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL,
                    $"{currentMethod.ReflectedType.Name}.{currentMethod.Name}: {ex.Message}"
                );
            }

            return auditLogs;
        }

        /// <summary>
        /// Reads admin audit rows for the date range only; unlike GetAuditLogsInternal, no user or
        /// DC filter is sent to SP_GetAdminAuditLogs.
        /// </summary>
        private AuditLogList GetAdminAuditLogs(ReportPaginationDto paginationDto)
        {
            var auditLogList = new AuditLogList();

            try
            {
                var parameters = new Hashtable
                {
                    {"startDate", paginationDto.StartDate},
                    {"endDate", paginationDto.EndDate}
                };

                var reader = DataAccess.GetDataReader("SP_GetAdminAuditLogs", parameters);

                // The using disposes the reader whether the loop finishes or throws.
                using (reader)
                {
                    while (reader.Read())
                    {
                        auditLogList.AuditLogs.Add(new AuditLogs()
                        {
                            Action = reader["actionType"].ToString(),
                            Description = reader["description"].ToString(),
                            UserDistinguishName = reader["userDistinguishName"].ToString(),
                            Username = reader["userPrincipalName"].ToString(),
                            Timestamp = Convert.ToDateTime(reader["timestamp"]),
                            LogType = reader["logType"].ToString(),
                            IPAddress = reader["ipAddress"].ToString(),
                            InputParams = reader["inputParams"].ToString(),
                            TimestampString = ((DateTime)reader["timestamp"]).ToCustomDateString()
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL,
                    $"{currentMethod.ReflectedType.Name}.{currentMethod.Name}: {ex.Message}"
                );
            }

            // On failure this is the empty list, or the rows read before the exception.
            return auditLogList;
        }

        /// <summary>
        /// Builds one report type for the users returned by GetAllUsers, then sorts and pages it;
        /// TotalRecords holds the count before paging so a pager can show the full size.
        /// </summary>
        public UserReportList GetUserReport(ReportPaginationDto paginationDto)
        {
            var reportList = new UserReportList();

            try
            {
                // Username narrows the user list here, and for EnrolledUser it also switches off
                // the date filter below.
                var users = _userBusinessLayer.GetAllUsers(paginationDto.DcId, true, paginationDto.Username);

                // Makes the end date inclusive: an EndDate at midnight becomes 23:59:59 of the
                // same day. The change is written back into paginationDto itself, so the caller
                // sees the extended value.
                paginationDto.EndDate = paginationDto.EndDate.Add(new TimeSpan(23, 59, 59));
                switch (paginationDto.ReportType)
                {
                    case ReportType.EnrolledUser:
                        // Without a username, only users whose EnrolledOn falls in the range are
                        // listed; a null EnrolledOn fails both lifted comparisons and is skipped.
                        if (string.IsNullOrWhiteSpace(paginationDto.Username))
                        {
                            users.ForEach(a =>
                            {
                                if (a.EnrolledOn >= paginationDto.StartDate && a.EnrolledOn <= paginationDto.EndDate)
                                {
                                    reportList.UserReports.Add(new UserReports()
                                    {
                                        UserPrincipalName = a.UserPrincipalName,
                                        Timestamp = a.EnrolledOn.Value,
                                        IpAddress = a.IpAddress,
                                        DateString = a.EnrolledOn?.ToCustomDateString(),
                                        UserId = a.Id
                                    });
                                }
                            });
                        }
                        else
                        {
                            // With a username, every returned user is listed regardless of the
                            // date range.
                            foreach (var user in users)
                            {
                                reportList.UserReports.Add(new UserReports()
                                {
                                    UserPrincipalName = user.UserPrincipalName,
                                    Timestamp = user.EnrolledOn.Value,
                                    IpAddress = user.IpAddress,
                                    DateString = user.EnrolledOn?.ToCustomDateString(),
                                    UserId = user.Id
                                });
                            }
                        }

                        reportList.TotalRecords = reportList.UserReports.Count;

                        break;
                    // ProfileUpdate, PasswordChange, UnlockAccount and PasswordReset share one
                    // pattern: one GetUsersAccesses call per user for that AccessType, keeping
                    // records inside the date range. Each kept record becomes one row, so one user
                    // can appear many times.
                    case ReportType.ProfileUpdate:
                        users.ForEach(user =>
                        {
                            var accesses =
                                _userBusinessLayer.GetUsersAccesses(user.Id, ADSelfServicePortal.Models.AccessType.ProfileUpdate);
                            accesses.ForEach(a =>
                            {
                                if (a.Timestamp >= paginationDto.StartDate && a.Timestamp <= paginationDto.EndDate)
                                {
                                    // Time and DateString come from the access record, but
                                    // IpAddress comes from the user, and UserId is left unset in
                                    // these rows.
                                    reportList.UserReports.Add(new UserReports()
                                    {
                                        UserPrincipalName = user.UserPrincipalName,
                                        Timestamp = a.Timestamp,
                                        IpAddress = user.IpAddress,
                                        DateString = a.Timestamp.ToCustomDateString(),
                                    });
                                }
                            });
                        });

                        reportList.TotalRecords = reportList.UserReports.Count;
                        break;
                    case ReportType.PasswordChange:
                        users.ForEach(user =>
                        {
                            var accesses =
                                _userBusinessLayer.GetUsersAccesses(user.Id, ADSelfServicePortal.Models.AccessType.ChangePassword);
                            accesses.ForEach(a =>
                            {
                                if (a.Timestamp >= paginationDto.StartDate && a.Timestamp <= paginationDto.EndDate)
                                {
                                    reportList.UserReports.Add(new UserReports()
                                    {
                                        UserPrincipalName = user.UserPrincipalName,
                                        Timestamp = a.Timestamp,
                                        IpAddress = user.IpAddress,
                                        DateString = a.Timestamp.ToCustomDateString(),
                                    });
                                }
                            });
                        });

                        reportList.TotalRecords = reportList.UserReports.Count;
                        break;
                    case ReportType.UnlockAccount:
                        users.ForEach(user =>
                        {
                            var accesses =
                                _userBusinessLayer.GetUsersAccesses(user.Id, ADSelfServicePortal.Models.AccessType.AccountUnlock);
                            accesses.ForEach(a =>
                            {
                                if (a.Timestamp >= paginationDto.StartDate && a.Timestamp <= paginationDto.EndDate)
                                {
                                    reportList.UserReports.Add(new UserReports()
                                    {
                                        UserPrincipalName = user.UserPrincipalName,
                                        Timestamp = a.Timestamp,
                                        IpAddress = user.IpAddress,
                                        DateString = a.Timestamp.ToCustomDateString(),
                                    });
                                }
                            });
                        });

                        reportList.TotalRecords = reportList.UserReports.Count;
                        break;
                    case ReportType.PasswordReset:
                        users.ForEach(user =>
                        {
                            var accesses =
                                _userBusinessLayer.GetUsersAccesses(user.Id, ADSelfServicePortal.Models.AccessType.ResetPassword);
                            accesses.ForEach(a =>
                            {
                                if (a.Timestamp >= paginationDto.StartDate && a.Timestamp <= paginationDto.EndDate)
                                {
                                    reportList.UserReports.Add(new UserReports()
                                    {
                                        UserPrincipalName = user.UserPrincipalName,
                                        Timestamp = a.Timestamp,
                                        IpAddress = user.IpAddress,
                                        DateString = a.Timestamp.ToCustomDateString(),
                                    });
                                }
                            });
                        });

                        reportList.TotalRecords = reportList.UserReports.Count;
                        break;
                    // Same per-user pattern, but the records come from GetUserFailedAttempts
                    // instead of an access type.
                    case ReportType.FailedLoginAttempts:
                        users.ForEach(user =>
                        {
                            var failedAttempts = _userBusinessLayer.GetUserFailedAttempts(user.Id);
                            failedAttempts.ForEach(a =>
                            {
                                if (a.Timestamp >= paginationDto.StartDate && a.Timestamp <= paginationDto.EndDate)
                                {
                                    reportList.UserReports.Add(new UserReports()
                                    {
                                        UserPrincipalName = user.UserPrincipalName,
                                        Timestamp = a.Timestamp,
                                        IpAddress = user.IpAddress,
                                        DateString = a.Timestamp.ToCustomDateString(),
                                    });
                                }
                            });
                        });

                        reportList.TotalRecords = reportList.UserReports.Count;
                        break;
                    // A user is listed when the BlockedUntil value itself lies in the range; these
                    // rows get no DateString.
                    case ReportType.BlockedUser:
                        users.ForEach(a =>
                        {
                            if (a.BlockedUntil != null &&
                                a.BlockedUntil >= paginationDto.StartDate &&
                                a.BlockedUntil <= paginationDto.EndDate)
                            {
                                reportList.UserReports.Add(new UserReports()
                                {
                                    UserPrincipalName = a.UserPrincipalName,
                                    Timestamp = a.BlockedUntil.Value,
                                    IpAddress = a.IpAddress,
                                });
                            }
                        });

                        reportList.TotalRecords = reportList.UserReports.Count;
                        break;
                    default:
                        // An unknown report type throws, the catch logs it, and the method returns
                        // an empty list with TotalRecords 0.
                        throw new ArgumentOutOfRangeException();
                }

                // Only the exact value "timestamp" triggers sorting; any other field leaves rows
                // in the order the loops added them.
                var sortField = paginationDto.SortField;
                if (sortField == "timestamp")
                {
                    // The Dynamic LINQ string is built only from the fixed "Timestamp" and
                    // SafeSortOrder's "asc" or "desc", so SortOrder text never reaches the
                    // expression as given.
                    reportList.UserReports =
                        reportList.UserReports.AsQueryable().OrderBy("Timestamp " + SafeSortOrder(paginationDto.SortOrder))
                            .ToList();
                }

                // StartPage is used as the number of rows to skip, not as a page index: StartPage
                // 20 with PageSize 10 returns rows 21 to 30, and PageSize 0 returns none.
                reportList.UserReports =
                    reportList.UserReports.Skip(paginationDto.StartPage).Take(paginationDto.PageSize).ToList();
            }
            catch (Exception ex)
            {
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL,
                    $"{currentMethod.ReflectedType.Name}.{currentMethod.Name}: {ex.Message}"
                );
            }

            return reportList;
        }

        /// <summary>
        /// Returns one page of admin or user audit logs, with optional Username search and
        /// timestamp sort, in the same shape as GetUserReport.
        /// </summary>
        public AuditLogList GetAuditLogs(ReportPaginationDto paginationDto)
        {
            var auditLogList = new AuditLogList();

            try
            {
                // Stretches EndDate to 23:59:59 before either reader runs, so the stored
                // procedures receive an inclusive last day; like GetUserReport, this also changes
                // the caller's dto.
                paginationDto.EndDate = paginationDto.EndDate.Add(new TimeSpan(23, 59, 59));

                switch (paginationDto.ReportType)
                {
                    case ReportType.AdminAuditLogs:
                        var adminAuditLogs = GetAdminAuditLogs(paginationDto);
                        auditLogList.AuditLogs = adminAuditLogs.AuditLogs;
                        // TotalRecords is taken here, before the search filter and paging below,
                        // so it counts every row the stored procedure returned.
                        auditLogList.TotalRecords = adminAuditLogs.AuditLogs.Count;
                        break;
                    case ReportType.UserAuditLogs:
                        var userAuditLogs = GetAuditLogsInternal(paginationDto);
                        auditLogList.AuditLogs = userAuditLogs;
                        auditLogList.TotalRecords = auditLogList.AuditLogs.Count;
                        break;
                    default:
                        // Any other report type is logged by the catch and yields an empty
                        // AuditLogList.
                        throw new ArgumentOutOfRangeException();
                }

                // Case-insensitive substring match on Username only: SearchValue "ADM" keeps
                // "admin@x" and "sysadmin"; an empty or null SearchValue keeps all rows.
                if (!string.IsNullOrEmpty(paginationDto.SearchValue))
                {
                    auditLogList.AuditLogs = auditLogList.AuditLogs.Where((a) =>
                        a.Username.ToLower().Contains(paginationDto.SearchValue.ToLower())).ToList();
                }

                if (paginationDto.SortField == "timestamp")
                {
                    auditLogList.AuditLogs = auditLogList.AuditLogs
                        .AsQueryable().OrderBy("Timestamp " + SafeSortOrder(paginationDto.SortOrder)).ToList();
                }

                // Paging uses the same rows-to-skip meaning of StartPage as GetUserReport.
                auditLogList.AuditLogs = auditLogList.AuditLogs.Skip(paginationDto.StartPage)
                    .Take(paginationDto.PageSize).ToList();
            }
            catch (Exception ex)
            {
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(
                    ExceptionType.SQL,
                    $"{currentMethod.ReflectedType.Name}.{currentMethod.Name}: {ex.Message}"
                );
            }

            return auditLogList;
        }

        /// <summary>
        /// Maps any spelling of "desc" or "descending" to "desc", ignoring case, and everything
        /// else, including null, "" and "ASC", to "asc", so only these two tokens ever reach the
        /// Dynamic LINQ OrderBy strings.
        /// </summary>
        private static string SafeSortOrder(string sortOrder)
        {
            return string.Equals(sortOrder, "desc", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(sortOrder, "descending", StringComparison.OrdinalIgnoreCase)
                ? "desc"
                : "asc";
        }
    }
}
