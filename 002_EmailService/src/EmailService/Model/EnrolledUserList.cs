/*
 * Pairs a list of enrolled users with a record count that is set separately.
 */
using System.Collections.Generic;

namespace EmailService.Model
{
    public class EnrolledUserList
    {
        public List<EnrolledUsers> EnrolledUsers { get; set; }
        public int TotalRecords { get; set; }


        public EnrolledUserList()
        {
            // Starts as an empty list, not null.
            EnrolledUsers = new List<EnrolledUsers>();
        }
    }
}
