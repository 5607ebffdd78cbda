/*
 * Holds one page of translations as string key-value pairs, with the language id, page number and
 * total record count.
 */
using LDAPAuth.Models;
using System.Collections.Generic;
using System.Web;

namespace ADSelfServicePortal.Models
{
    public class LocalizationViewModel
    {
        public LocalizationViewModel()
        {
            Translations = new List<KeyValuePair<string, string>>();
        }
        public int TotalRecords { get; set; }
        public List<KeyValuePair<string, string>> Translations { get; set; }
        public int LanguageId { get; set; }
        public int PageNo { get; set; }
    }
}
