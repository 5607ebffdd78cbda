namespace ADSelfServicePortal.Models
{
    /// <summary>
    /// An Office 365 user as the tenant returns it.
    /// </summary>
    public class Office365Model : LDAPAuth.Models.User
    {
    }
}
