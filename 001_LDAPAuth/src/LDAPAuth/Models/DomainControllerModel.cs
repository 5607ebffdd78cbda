using ADSelfServicePortal.Models;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace LDAPAuth.Models
{
    public class DomainControllerModel: StatusModel
    {
        public int Id { get; set; }
        [Required(ErrorMessage = "Domain name is required.")]
        public string Domain { get; set; }
        /// <summary>
        /// Keeps an empty server name as an empty string rather than null when the form is bound.
        /// </summary>
        [DisplayFormat(ConvertEmptyStringToNull = false)]
        public string DCName { get; set; }
        [Required(ErrorMessage = "Admin username is required.")]
        public string UserName { get; set; }
        [Required(ErrorMessage = "Password is required.")]
        public string Password { get; set; }
        [Required(ErrorMessage = "Display name is required.")]
        public string DisplayName { get; set; }
        public string SecurityType { get; set; }
        /// <summary>
        /// Stored as an integer flag rather than a bool, so any nonzero value counts as the default
        /// connection.
        /// </summary>
        public int IsDefault { get; set; }
        public bool IsSuccess { get; set; }
        public string ErrorCode { get; set; }
        /// <summary>
        /// Free-form string; nothing here checks its format.
        /// </summary>
        public string Configurations { get; set; }
        /// <summary>
        /// Not validated, so a missing value binds as false.
        /// </summary>
        public bool UpdateMFAPolicy { get; set; }
        public string ErrorMessage { get; set; }
        public bool DcAlreadyExist { get; set; }
        public  DomainControllerType ControllerType { get; set; }
        public DomainControllerType Type { get => ControllerType; set => ControllerType = value; }
        public new string Message { get => ErrorMessage; set => ErrorMessage = value; }
        public new bool Success { get => IsSuccess; set => IsSuccess = value; }
        /// <summary>
        /// What AddDcRecord did: Exists, AddDC, AddOfficeDomainDC or their failures.
        /// </summary>
        public string Action { get; set; }
        // The names the duplicate check reads and writes.
        public string AdminUserName { get => DisplayName; set => DisplayName = value; }
        public int DcId { get => Id; set => Id = value; }
        public bool? IsDuplicateDC { get => DcAlreadyExist; set => DcAlreadyExist = value == true; }

    }
}
