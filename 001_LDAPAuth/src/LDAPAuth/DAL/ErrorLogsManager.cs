/*
 * Records error-log entries and reads them back for a date range, sorting and paging the rows in
 * memory. AddErrorLogs puts named values in a Hashtable and passes it, with a command name from
 * Constants, to DataAccess.ExecuteDataCommand. Any exception there is caught and dropped, so the
 * caller never sees a logging failure. GetUserErrorLogs reads every row in the range, records the
 * total, sorts by Timestamp when asked, and then returns only one page.
 */
using ADSelfServicePortal.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Runtime.CompilerServices;


namespace LDAPAuth.DAL
{
    public class ErrorLogsManager
    {
        /// <summary>
        /// Insert a new error log record to database.
        /// </summary>
        /// <param name="errorLog">error log</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddErrorLogs(ErrorLogs errorLog)
        {

            // Create parameter table.
            try
            {
                Hashtable objErrorLogsTable = new Hashtable();
                objErrorLogsTable.Add("Action", errorLog.Action);
                objErrorLogsTable.Add("Description", errorLog.Description);
                // ClientIP is always sent as an empty string, whatever the incoming ErrorLogs
                // holds.
                objErrorLogsTable.Add("ClientIP", "");

                //Insert an error log.
                DataAccess.ExecuteDataCommand(Constants.AddErrorLog, objErrorLogsTable);

            }
            catch (Exception exGeneral)
            {
                
            }
        }

        /// <summary>
        /// Get the error logs of a date range from database.
        /// </summary>
        /// <returns>ErrorLogList</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ErrorLogList GetUserErrorLogs(DAT.Common.Models.PaginationDto pgDto)
        {
            ErrorLogList errorlogsList = new ErrorLogList();
            try
            {
                //Create parameter table.
                Hashtable objErrorLogTable = new Hashtable();
                // The date bounds are passed through unchanged, so the database command decides
                // which rows fall in the range.
                objErrorLogTable.Add("StartDate", pgDto.StartDate);
                objErrorLogTable.Add("EndDate", pgDto.EndDate);


                //Get all error logs.
                SqlDataReader objSqlDataReader = DataAccess.GetDataReader(Constants.GetErrorAuditLogs, objErrorLogTable);
                // The using block disposes the reader both when the loop ends and when a cast
                // inside it throws.
                using (objSqlDataReader)
                {

                    while (objSqlDataReader.Read())
                    {                       
                        errorlogsList.ErrorLogs.Add(new ErrorLogs
                        {
                            Action = objSqlDataReader["Action"].ToString(),
                            Description = objSqlDataReader["Description"].ToString(),
                            Timestamp = (DateTime)objSqlDataReader["Timestamp"],
                            TimestampString = ((DateTime)objSqlDataReader["Timestamp"]).ToCustomDateString(showTime: true)
                        });
                    }
                }

                // The total is counted before paging, so it covers the whole range: 57 matching
                // rows with PageSize 10 give TotalRecords 57 but at most 10 items.
                errorlogsList.TotalRecords = errorlogsList.ErrorLogs.Count;


                // Sorting 
                var sortField = pgDto.SortField;
                // Only the exact text "Timestamp" is put into the Dynamic LINQ expression. Any
                // other field, including null, keeps the order the reader returned.
                if (sortField == "Timestamp")
                {
                    // "DESC" and "Descending" both map to "desc". Null or any other text falls
                    // back to "asc".
                    var sortOrder = string.Equals(pgDto.SortOrder, "desc", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(pgDto.SortOrder, "descending", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
                    // Dynamic LINQ parses a string such as "Timestamp desc" into an
                    // OrderByDescending on that property.
                    errorlogsList.ErrorLogs = errorlogsList.ErrorLogs.AsQueryable().OrderBy(sortField + " " + sortOrder).ToList();
                }

                // Paging 
                errorlogsList.ErrorLogs = errorlogsList.ErrorLogs.Skip(pgDto.StartPage).Take(pgDto.PageSize).ToList();

            }
            catch (Exception exGeneral)
            {
                // A failed read is the caller's error, not an incomplete list.
                throw;
            }
            // StartPage goes to Skip as a row count, not a page number. With StartPage 20 and
            // PageSize 10, the list holds rows 21 to 30 of the sorted set, or fewer near the end.
            return errorlogsList;
        }
    }
}
