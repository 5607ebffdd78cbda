using System.Web;


namespace LDAPAuth.Models
{
    /// <summary>
    /// Represents the Language
    /// </summary>
    public class AdLanguage
    {
        public int Id { get; set; }

        /// <summary>
        /// Name of the Language
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// FilePath 
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Indicates language is right to left.
        /// </summary>
        public bool IsRTL{ get; set; }

            // The names the controllers use for the values above.
        public int LanguageId { get => Id; set => Id = value; }
        public string NetCode { get => Language; set => Language = value; }
        public string Name { get => Language; set => Language = value; }
        public bool Flow { get => IsRTL; set => IsRTL = value; }
}

    /// <summary>
    /// Represents the office365 Language
    /// </summary>
    public class Office365Language
    {
        public int Id { get; set; }

        /// <summary>
        /// Name of the Language
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// Holds the ISO code for this language.
        /// </summary>
        public string ISO { get; set; }

    }
}
