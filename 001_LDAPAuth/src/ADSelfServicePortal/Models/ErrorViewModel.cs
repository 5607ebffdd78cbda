/*
 * Carries an error's reason, code and description to an error view.
 */
namespace ADSelfServicePortal.Models
{
    public class ErrorViewModel
    {
        public ErrorViewModel()
        {
        }
        public string ErrorReason { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
            // The names the controllers use for the values above.
        public string ErrorMessage { get => ErrorDescription; set => ErrorDescription = value; }
        public string ErrorData { get => ErrorReason; set => ErrorReason = value; }
}
}
