namespace ADSelfServicePortal.Models
{
    /// <summary>
    /// None is the default and means "take the role from the session".
    /// </summary>
    public enum UserRole
    {
        None = 0,
        Client = 1,
        User = Client,
        Admin = 2,
        Administrator = Admin
    }

    /// <summary>
    /// The ids of the MFATypes table.
    /// </summary>
    public enum MfaTypes
    {
        None = 0,
        SystemDefinedQuestion = 1,
        AdQuestion = 2,
        GoogleAuth = 3,
        MicrosoftAuth = 4,
        EmailVerify = 5
    }

    /// <summary>
    /// The ids of the UserProfileSection table; General to Other also index the four profile
    /// sections a user's directory data is read into.
    /// </summary>
    public enum ADSection
    {
        None = -1,
        General = 0,
        Address = 1,
        Telephone = 2,
        Telephones = Telephone,
        Contact = Telephone,
        Other = 3,
        Organization = Other,
        All = 6
    }

    /// <summary>
    /// The ids of the AccessTypes table.
    /// </summary>
    public enum AccessType
    {
        ProfileUpdate = 1,
        ResetPassword = 2,
        AccountUnlock = 3,
        ChangePassword = 4
    }

    public enum ReportType
    {
        EnrolledUser = 1,
        BlockedUser,
        ProfileUpdate,
        PasswordChange,
        UnlockAccount,
        PasswordReset,
        FailedLoginAttempts,
        UserAuditLogs,
        AdminAuditLogs
    }

    public enum ValidatorType
    {
        Default = 0
    }

    public enum AttributeInputType
    {
        Default = 0
    }
}
