namespace ADSelfServicePortal.Helper
{
    /// <summary>
    /// Session keys of the admin side; the first three are the ones SessionWrapper reads.
    /// </summary>
    public static class SessionNames
    {
        public const string Username = "username";
        public const string Name = "Username_Distinguished_name";
        public const string UserRole = "UserRole";
        public const string Password = "AdminPassword";
        public const string DCId = "AdminDCId";
        public const string CaptchaText = "CaptchaText";
        public const string DateFormat = "DateFormat";
    }
}
