/*
 * Base result shape: a success flag plus error reason text.
 */
namespace EmailService.Model
{
    public class StatusModel
    {
        public bool IsSuccess { get; set; }
        public string ErrorReason { get; set; }

        public StatusModel()
        {

        }
    }
}
