/*
 * A plain record pairing an id with a profile section name.
 */
using System.Web;

namespace LDAPAuth.Models
{
    public class UserProfileSection
    {
        public int Id { get; set; }
        public string SectionName { get; set; }
    }
}
