/*
 * Holds one domain controller's connection settings and the outcome of checking or saving it, with
 * the annotated fields enforced during validation. Its state lives in a few auto-properties, and
 * most other properties are aliases that read and write one of them, so setting any alias changes
 * all its siblings. Read-only members compute the encrypted password, the parsed configuration and
 * the LDAP port anew on each read.
 */
using System.Collections.Generic;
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
        /// An empty posted field binds as an empty string rather than null, and with no Required
        /// rule an empty host passes validation.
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
        public int IsDefault { get; set; }
        public bool IsSuccess { get; set; }
        public string ErrorCode { get; set; }
        public string Configurations { get; set; }
        public bool UpdateMFAPolicy { get; set; }
        public string ErrorMessage { get; set; }
        public bool DcAlreadyExist { get; set; }
        public  DomainControllerType ControllerType { get; set; }
        /// <summary>
        /// Type, DomainControllerType, ServerType and ProviderType all store into ControllerType,
        /// so they cannot disagree.
        /// </summary>
        public DomainControllerType Type { get => ControllerType; set => ControllerType = value; }
        /// <summary>
        /// The new modifier hides rather than overrides, so code reaching these through a
        /// StatusModel reference gets the base members, not ErrorMessage and IsSuccess.
        /// </summary>
        public new string Message { get => ErrorMessage; set => ErrorMessage = value; }
        public new bool Success { get => IsSuccess; set => IsSuccess = value; }
        /// <summary>
        /// What AddDcRecord did: Exists, AddDC, AddOfficeDomainDC or their failures.
        /// </summary>
        public string Action { get; set; }
        // The names the duplicate check reads and writes.
        public string AdminUserName { get => DisplayName; set => DisplayName = value; }
        public int DcId { get => Id; set => Id = value; }
        /// <summary>
        /// Only true is stored as true; null and false both become false, so the getter never
        /// returns null.
        /// </summary>
        public bool? IsDuplicateDC { get => DcAlreadyExist; set => DcAlreadyExist = value == true; }

    
        // The names the controllers use for the values above.
        public DomainControllerType DomainControllerType { get => ControllerType; set => ControllerType = value; }
        public DomainControllerType ServerType { get => ControllerType; set => ControllerType = value; }
        public DomainControllerType ProviderType { get => ControllerType; set => ControllerType = value; }
        public int DomainControllerId { get => Id; set => Id = value; }
        public string Title { get => DisplayName; set => DisplayName = value; }
        public string DomainName { get => Domain; set => Domain = value; }
        public string RootDomain { get => Domain; set => Domain = value; }
        /// <summary>
        /// This and the next four properties all store into UserName, as the four password names
        /// below store into Password.
        /// </summary>
        public string ServiceAccountUsername { get => UserName; set => UserName = value; }
        public string AccountUsername { get => UserName; set => UserName = value; }
        public string BDNUserName { get => UserName; set => UserName = value; }
        public string DomainUser { get => UserName; set => UserName = value; }
        public string DomainUserName { get => UserName; set => UserName = value; }
        public string ServiceAccountPassword { get => Password; set => Password = value; }
        public string AccountPassword { get => Password; set => Password = value; }
        public string BDNPassword { get => Password; set => Password = value; }
        public string DomainPassword { get => Password; set => Password = value; }
        /// <summary>
        /// A null password is encrypted as the empty string.
        /// </summary>
        public string EncPassword => Helper.SecurePassword.Encrypt(Password ?? string.Empty);
        /// <summary>
        /// All six host names store into DCName, so a host:port value set through any of them
        /// changes LdapPort.
        /// </summary>
        public string DomainOrIpAddress { get => DCName; set => DCName = value; }
        public string DomainServer { get => DCName; set => DCName = value; }
        public string DomainControllerIP { get => DCName; set => DCName = value; }
        public string DomainController { get => DCName; set => DCName = value; }
        public string ADHost { get => DCName; set => DCName = value; }
        public string DomainFqdn { get => DCName; set => DCName = value; }
        public string SslMode { get => SecurityType; set => SecurityType = value; }
        public string Protocol { get => SecurityType; set => SecurityType = value; }
        public string OAuthConnectionDomain { get => SecurityType; set => SecurityType = value; }
        /// <summary>
        /// These three store the raw JSON text that EmailServer parses.
        /// </summary>
        public string SetDomainControllerConfigurations { get => Configurations; set => Configurations = value; }
        public string DomainConfigurations { get => Configurations; set => Configurations = value; }
        public string LockoutSettings { get => Configurations; set => Configurations = value; }
        /// <summary>The stored policies, read.</summary>
        public DCConfigurations EmailServer => string.IsNullOrEmpty(Configurations) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<DCConfigurations>(Configurations);
        /// <summary>
        /// Holds exactly one element, which is null when Configurations is null or empty, so
        /// callers get a one-item list, never an empty one.
        /// </summary>
        public List<DCConfigurations> DCConfigObject => new List<DCConfigurations> { EmailServer };
        /// <summary>The group whose members the domain's sign-in is meant for; none is stored.</summary>
        public string AccessGroup { get; set; }
        /// <summary>LDAP's port; a domain controller is stored as host or host:port.</summary>
        public int LdapPort => DCName != null && DCName.Contains(":") ? int.Parse(DCName.Substring(DCName.IndexOf(':') + 1)) : 389;
        /// <summary>
        /// Same as LdapPort: "dc1.corp.local:636" gives 636 and "dc1.corp.local" gives 389. If the
        /// text after the colon is not a number, int.Parse throws.
        /// </summary>
        public int DomainPort => LdapPort;
        /// <summary>The domain as a DN: corp.local is DC=corp,DC=local.</summary>
        public string BaseDN => Domain == null || Domain.Contains("=") ? Domain : "DC=" + string.Join(",DC=", Domain.Split('.'));
}
}
