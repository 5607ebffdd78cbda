namespace EmailService.Helper
{
    /// <summary>
    /// Column and parameter names of the service's procedures (Database/schema.sql), and its log formats.
    /// </summary>
    public static class CommonKeys
    {
        public const string EmailField = "Email";
        public const string PasswordField = "PwdEncr";
        public const string SslEnabledField = "IsSSL";
        public const string ServerNameField = "Server";
        public const string ServerPortField = "Port";
        public const string DcTypeParam = "@DcType";
        public const string PasswordExpiryDateField = "PasswordExpiresOn";
        public const string PasswordExpiryConfigField = "Config";
        public const string ErrorFormatLogMessage = "{0}.{1} threw exception: {2}";
    }
}
