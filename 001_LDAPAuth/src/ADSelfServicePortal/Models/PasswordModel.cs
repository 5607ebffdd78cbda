using System;
using System.Collections.Generic;
namespace ADSelfServicePortal.Models
{
    public class PasswordModel
    {
        public int PasswordLength { get; set; }
        public int NumericCharacters { get; set; }
        public int SpecialCharacters { get; set; }
        public int AlphaCharacters { get; set; }
        public int UpperAlphaCharacters { get; set; }
        public int GetPasswordLength()
        {
            // Returns the length left after the required minimums, e.g. 12 - (2 + 1 + 3 + 2) = 4.
            // Nothing clamps it, so minimums summing past PasswordLength give a negative result.
            return this.PasswordLength - (this.NumericCharacters + this.SpecialCharacters + this.AlphaCharacters + this.UpperAlphaCharacters);
        }
    }
    public class StatusModel
    {
        public string ErrorReason { get; set; }
        public string ErrorCode { get; set; }
        public bool IsSuccess { get; set; }
        public bool IsUpdated { get; set; }
        public List<string> ErrorList { get; set; }
        public bool ValidationError { get; set; }
        public string AuditAction { get; set; }
        // The names the data layer writes the message key under; callers look its text up from
        // ErrorCode.
        public string Message { get => ErrorCode; set => ErrorCode = value; }
        public string ErrorMessage { get => ErrorCode; set => ErrorCode = value; }
        public bool Success { get => IsSuccess; set => IsSuccess = value; }

        public void SetMessage(string key) => ErrorCode = key;

        public string GetMessage() => ErrorCode;

        public void SetResult(string key) => SetMessage(key);
        /// <summary>
        /// ErrorList starts empty rather than null, so callers can add errors or count them without
        /// a null check.
        /// </summary>
        public StatusModel()
        {
            this.ErrorList = new List<string>();
        }
            public bool Status { get => IsSuccess; set => IsSuccess = value; }
        public bool HasPassed { get => IsSuccess; set => IsSuccess = value; }
}
    public class AdUserProfileList : StatusModel
    {
        /// <summary>
        /// Entries are untyped objects, so consumers must know the concrete profile type to read
        /// them.
        /// </summary>
        public List<object> AdUserProfile { get; set; } = new List<object>();
        public string Err { get => ErrorReason; set => ErrorReason = value; }
        /// <summary>The directory's attributes were read into AdUserProfile.</summary>
        public bool CoreAttributes { get; set; }
    }
    public class UserReports
    {
        public string UserPrincipalName { get; set; }
        public string IpAddress { get; set; }
        public DateTime Timestamp { get; set; }
        public int UserId { get; set; }
        public int DcId { get; set; }
        public string DateString { get; set; }
        public ReportType ReportType { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string Username { get; set; }
        public int PageNo { get; set; }
    }
    public class UserReportList
    {
        public List<UserReports> UserReports { get; set; }
        public int TotalRecords { get; set; }
        /// <summary>
        /// UserReports starts empty; TotalRecords is set separately and can exceed the count of one
        /// page.
        /// </summary>
        public UserReportList()
        {
            this.UserReports = new List<UserReports>();
        }
    }
}
