namespace LDAPAuth.Models
{
    #region DomainControllerType
    /// <summary>
    /// Values start at 1, so a default of 0 matches no member.
    /// </summary>
    public enum DomainControllerType : int
    {
        LocalDc = 1,

        Office365 = 2
    }
    #endregion
}
