/*
 * Holds one enrolled user's principal name, optional password expiry date and email address, plus
 * whatever StatusModel contributes. Service1 keeps only users whose PasswordExpiredDate has a
 * value. It compares that date with the current time to decide on a reminder, hands the object to
 * EmailHelper.SendEmail and logs the Email value after a successful send.
 */
using System;
using System.Runtime.CompilerServices;

namespace EmailService.Model
{
    public class EnrolledUsers : StatusModel
    {
        private string userPrincipleName;
        /// <summary>
        /// Null means the user has no known expiry date, and such users never reach the reminder
        /// calculation.
        /// </summary>
        private DateTime? passwordExpiredDate;
        /// <summary>
        /// After a successful send, this is the address written to the log.
        /// </summary>
        private string email;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EnrolledUsers()
        {
        }

        public string UserPrincipleName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return userPrincipleName;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                userPrincipleName = value;
            }
        }

        public DateTime? PasswordExpiredDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return passwordExpiredDate;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                passwordExpiredDate = value;
            }
        }

        public string Email
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return email;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                email = value;
            }
        }
    }
}
