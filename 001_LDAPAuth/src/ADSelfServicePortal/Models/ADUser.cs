/*
 * Data model holding a single integer count, Users, which starts at zero.
 */
namespace ADSelfServicePortal.Models
{
    public class ADUser
    {
        public ADUser()
        {
        }

        public int Users { get; set; }
    }
}
