using System.Web;
using LDAPAuth.DAL;
using LDAPAuth.Models;

namespace LDAPAuth.BusinessLayer
{
    /// <summary>
    /// Wrapper over FailedLoginManager used to record, count and clear failed sign-ins per user id.
    /// </summary>
    public class FailedLoginBusinessLayer
    {
        private readonly FailedLoginManager _failedLoginManager;

        /// <summary>
        /// Initialize fail login manager
        /// </summary>
        public FailedLoginBusinessLayer()
        {
            _failedLoginManager = new FailedLoginManager();
        }

        /// <summary>
        /// Add failed login attempt in database.
        /// </summary>
        /// <param name="failedLogin"></param>
        /// <returns></returns>
        public bool AddFailedLoginAttempts(FailedLogin failedLogin)
        {
            return _failedLoginManager.AddFailedLoginAttempts(failedLogin);
        }

        /// <summary>
        /// Remove all login attempt for user
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool RemoveFailedLoginAttempts(int userId)
        {
            // Clears every recorded attempt for the user, so later counts start again from zero.
            return _failedLoginManager.RemoveFailedLoginAttempts(userId);
        }

        /// <summary>
        /// Get failed login attempts count for a period of time
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="minutes"></param>
        /// <returns></returns>
        public int GetFailedLoginAttempts(int userId, int minutes)
        {
            // The count covers only the last given number of minutes, e.g. 15 counts attempts
            // within the past quarter hour; the result is returned unchanged.
            return _failedLoginManager.GetFailedLoginAttempts(userId, minutes);
        }
    }
}
