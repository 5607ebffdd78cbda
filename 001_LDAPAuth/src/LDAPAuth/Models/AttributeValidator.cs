/*
 * Models describing one attribute validator, with its regex, service URL and key kept in a nested
 * ValidatorMetaInfo; the computed properties report whether a regex check applies and which
 * pattern to use.
 */
using ADSelfServicePortal.Models;
using System.Web;

namespace LDAPAuth.Models
{
    public class AttributeValidator
    {

        public AttributeValidator()
        {
            // This makes the meta object non-null by default, but the public setter can still
            // assign null, which is why the properties below use ?.
            ValidatorMetaInfo = new ValidatorMetaInfo();
        }

        public int Id { get; set; }
        public string ValidatorName { get; set; }
        public bool ApplyValidator { get; set; }
        public ValidatorType ValidatorType { get; set; }
        public ValidatorMetaInfo ValidatorMetaInfo { get; set; }
    
        /// <summary>
        /// True only when ApplyValidator is set and a regex exists, so Pattern can hold a value
        /// even while IsRegex is false.
        /// </summary>
        public bool IsRegex => ApplyValidator && !string.IsNullOrEmpty(ValidatorMetaInfo?.ValidationRegex);
        public string Pattern => ValidatorMetaInfo?.ValidationRegex;
        public bool IsRequired { get; set; }
}

    public class ValidatorMetaInfo
    {
        public string ValidationRegex { get; set; }
        public string ServiceUrl { get; set; }
        public string AuthKey { get; set; }
    }
}
