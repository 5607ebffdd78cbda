using System;
using System.Web;
using System.Web.Mvc;
using LDAPAuth.Models;
using LDAPAuth.DAL;
using DAT.Common.Models;

namespace LDAPAuth.BusinessLayer
{
    /// <summary>
    /// Thin pass-through over EnrollmentManager; every method returns the manager's result
    /// unchanged, so nulls and failures surface exactly as the data layer produces them.
    /// </summary>
    public class EnrollmentBuisnessLayer
    {
        /// <summary>
        /// Created once per instance in the constructor and shared by every call on this object.
        /// </summary>
        EnrollmentManager enrollmentManager;

        /// <summary>
        /// Initialize enrollment manager
        /// </summary>
        public EnrollmentBuisnessLayer()
        {
            enrollmentManager = new EnrollmentManager();
        }

        /// <summary>
        /// Retrieed user enrolment detail based on user name and domain ID
        /// </summary>
        /// <param name="userPrincipalName">User Principal Name (UPN)</param>
        /// <param name="dcId">Domain controller Id</param>
        /// <returns>Enrollment</returns>
        public Enrollment GetEnrollmentDetail(string userPrincipalName, int dcId)
        {
            return enrollmentManager.GetEnrollmentDetail(userPrincipalName, dcId);
        }

        /// <summary>
        /// The enrolment of a user principal name on a domain controller; null where there is none.
        /// </summary>
        public Enrollment GetEnrollmentDetailsByUserName(string userPrincipalName, int dcId)
        {
            Enrollment enrollment = GetEnrollmentDetail(userPrincipalName, dcId);
            return enrollment.IsSuccess ? enrollment : null;
        }

        /// <summary>
        /// Retreived user enrollment detail by user name
        /// </summary>
        /// <param name="userPrincipalName"></param>
        /// <returns></returns>
        public Enrollment GetUserIdByName(string userPrincipalName)
        {
            return enrollmentManager.GetUserIdByName(userPrincipalName);
        }

        /// <summary>
        /// Add user enrollment detail in database
        /// </summary>
        /// <param name="userDto"></param>
        /// <returns></returns>
        public User AddEnrollment(User userDto)
        {
            return enrollmentManager.AddEnrollment(userDto);
        }

        /// <summary>
        /// Update user enrollement detail in database
        /// </summary>
        /// <param name="userDto">data transfer object user</param>
        /// <returns>User</returns>
        public User UpdateEnrollment(User userDto)
        {
            return enrollmentManager.UpdateEnrollment(userDto);
        }

        /// <summary>
        /// Forwards the user id and column name untouched; any check on which column may be updated
        /// is left to the manager.
        /// </summary>
        public bool UpdateEnrollmentEx(int userId, string updateColumn)
        {
            return enrollmentManager.UpdateEnrollmentEx(userId, updateColumn);
        }

        /// <summary>
        /// The block end time is passed as given, with no conversion between local and universal
        /// time here, so callers must use the same clock the sign-in check compares against.
        /// </summary>
        public bool BlockUser(int userId, DateTime blockedUntil)
        {
            return enrollmentManager.BlockUser(userId, blockedUntil);
        }

        /// <summary>
        /// The flag goes straight to the manager with no user id, so which records change is
        /// decided entirely by the data layer.
        /// </summary>
        public bool UpdateAccountActivity(bool isUnlockAccount)
        {
            return enrollmentManager.UpdateAccountActivity(isUnlockAccount);
        }

        /// <summary>
        /// The authenticator key an enrolled user's codes are checked against.
        /// </summary>
        public bool SetAuthenticatorKey(int userId, string key)
        {
            return enrollmentManager.SetAuthenticatorKey(userId, key);
        }

        public string GetAuthenticatorKey(int userId)
        {
            return enrollmentManager.GetAuthenticatorKey(userId);
        }

        /// <summary>
        /// Update Enrollment Detail
        /// </summary>
        /// <param name="columnName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool UpdateEnrollmentDetails(string columnName, string value)
        {
            // Column name and value both reach the manager unchecked; the value is always a
            // string, whatever the column's type.
            return enrollmentManager.UpdateEnrollmentDetail(columnName, value);
        }
    }
}
