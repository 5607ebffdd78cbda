namespace EmailService.Helper
{
    /// <summary>
    /// The stored procedures the service calls (Database/schema.sql).
    /// </summary>
    public static class ConstantValues
    {
        public const string SpGetSmtpSettings = "spGetSmtpSettings";
        public const string SpGetEnrolledUserList = "spGetEnrolledUserList";
        public const string SpGetPasswordExpiryConfig = "spGetPasswordExpiryConfig";
    }
}
