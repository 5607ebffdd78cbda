/*
 * Two plain data holders: a security question with its type, attribute links and active flag, and
 * an attribute id-name pair.
 */
using System;
using System.Web;

namespace LDAPAuth.Models
{
    public class MFAQuestion
    {
        public int Id { get; set; }
        public string Question { get; set; }
        public int TypeId { get; set; }
        public int? AttributeId { get; set; }
        public int Office365AttributeId { get; set; }
        /// <summary>
        /// Shares one value with Office365AttributeId.
        /// </summary>
        public int MfaAttributeID { get => Office365AttributeId; set => Office365AttributeId = value; }
        public string Attribute { get; set; }
        public bool IsActive { get; set; }
    }

    public class MFAQuestionAttribute
    {
        public int Id { get; set; }
        public string Attribute { get; set; }
    }
}
