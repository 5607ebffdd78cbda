using ADSelfServicePortal.Models;
using Newtonsoft.Json.Linq;
using System.Web;

namespace LDAPAuth.Models
{
    public class MFATypes
    {
        public int MFATypeId { get; set; }
        public string MFAType { get; set; }

        /// <summary>
        /// Typed counterpart of MFATypeId and MFAType, so callers can switch on the method without
        /// parsing the string.
        /// </summary>
        public MfaTypes MfaTypeEnum { get; set; }  
            // The names the controllers use for the values above.
        public int Id { get => MFATypeId; set => MFATypeId = value; }
        public string Name { get => MFAType; set => MFAType = value; }
}
}
