/*
 * Carries a page of error log entries and its page number to a view.
 */
using LDAPAuth.Models;
using System.Collections.Generic;
using System.Web;

namespace ADSelfServicePortal.Models
{
    public class ExceptionViewModel
    {
        #region Public Properties

        public List<ErrorLogs> ErrorLogList
        {
            get;
            set;
        }
        public int PageNo
        {
            get;
            set;
        }
        #endregion
        #region Constructor
        public ExceptionViewModel()
        {
            // Starts empty so a view can iterate it without a null check.
            ErrorLogList = new List<ErrorLogs>();
        }
        #endregion
    }
}
