/*
 * Describes how one directory attribute appears on a user's profile page: its caption, section,
 * domain controller, who may view or update it, length limits, and its input settings and
 * validation. A profile owns an AttributeSettings, which owns an AttributeConfiguration with its
 * list of MultiOptions, and each constructor creates the next level down. Many properties are
 * aliases that read and write one stored value, so callers using different names see the same
 * data.
 */
using ADSelfServicePortal.Models;
using LDAPAuth.Models;
using System.Collections.Generic;
using System.Web;

namespace LDAPAuth.Models
{
    public class UserProfile
    {
		
		
	public int Id { get; set; }
        public string Caption { get; set; }
        public int ADAttributeId { get; set; }
        public ADSection SectionId { get; set; }
        public int DcId { get; set; }
        public DomainControllerType DomainControllerType { get; set; }
        public string AttributeName { get; set; }
        public bool IsEnable { get; set; }
        public bool IsCustomAttribute { get; set; }
        public AttributeSettings AttributeSettings { get; set; }
        public AttributeValidator AttributeValidator { get; set; }
        // The names the custom attribute procedures take the same values under.
        public int DomainControllerId { get => DcId; set => DcId = value; }
        public ADSection UserProfileSectionId { get => SectionId; set => SectionId = value; }
        public string DisplayName { get => Caption; set => Caption = value; }
        public string ADAttributeName { get => AttributeName; set => AttributeName = value; }
        /// <summary>
        /// Reads and writes through two nested objects, so it throws NullReferenceException if a
        /// caller has replaced AttributeSettings or its AttributeConfiguration with null.
        /// </summary>
        public bool IsRequired { get => AttributeSettings.AttributeConfiguration.IsRequired; set => AttributeSettings.AttributeConfiguration.IsRequired = value; }
        public bool IsAttributeAddedFromAD { get; set; }
        public bool CanUserUpdate { get; set; }
        public bool CanUserView { get; set; }
        public bool CanSuperAdminUpdate { get; set; }
        public bool CanSuperAdminView { get; set; }
        public int MaxCharacter { get; set; }
        public int MinCharacter { get; set; }
        public bool ModifyAttribute { get; set; }
	
		/// <summary>
		/// Creating both nested objects here is what lets IsRequired, User_Profile_Attributes and
		/// Validations work on a newly built profile.
		/// </summary>
		public UserProfile()
		{
            AttributeSettings = new AttributeSettings();
            AttributeValidator = new AttributeValidator();
        }

    
        // The names the controllers use for the values above.
        public string Name { get => AttributeName; set => AttributeName = value; }
        public string FieldName { get => AttributeName; set => AttributeName = value; }
        public string MappedUserAttribute { get => AttributeName; set => AttributeName = value; }
        public string ADAttribute { get => AttributeName; set => AttributeName = value; }
        public bool IsEnabled { get => IsEnable; set => IsEnable = value; }
        public ADSection ADSection { get => SectionId; set => SectionId = value; }
        public ADSection Section { get => SectionId; set => SectionId = value; }
        /// <summary>Every enabled attribute is managed on the user's profile.</summary>
        public bool IsManageable => IsEnable;
        /// <summary>
        /// Each read builds a new one-item list: adding to it leaves the profile unchanged, but
        /// editing its item edits the profile's own configuration.
        /// </summary>
        public List<AttributeConfiguration> User_Profile_Attributes => new List<AttributeConfiguration> { AttributeSettings.AttributeConfiguration };
        public List<AttributeValidator> Validations => new List<AttributeValidator> { AttributeValidator };
        /// <summary>The level an attribute is read in: the index of its section on the profile page.</summary>
        public int Level => (int)SectionId;
}

    /// <summary>
    /// Holds the input type and configuration of one attribute; its constructor ensures a new
    /// instance has a configuration.
    /// </summary>
    public class AttributeSettings
    {
		
		
	public int Id { get; set; }
        public AttributeInputType AttributeInputType { get; set; }
        public AttributeConfiguration AttributeConfiguration { get; set; }
	
		public AttributeSettings()
		{
            AttributeConfiguration = new AttributeConfiguration();
        }
    }

    public class AttributeConfiguration
    {
        public bool IsRequired { get; set; }
        public string DefaultValue { get; set; }
        public bool IsReadOnly { get; set; }
        public string HelpText { get; set; }
        public List<MultiOptions> MultipleOptions { get; set; }
		
		public AttributeConfiguration()
		{
            // An empty list lets callers add options without a null check.
            MultipleOptions = new List<MultiOptions>();
        }
    
        /// <summary>
        /// On a profile, this flag is also reached as UserProfile.IsRequired and as IsRequired
        /// here, all one stored value.
        /// </summary>
        public bool IsMandatory { get => IsRequired; set => IsRequired = value; }
        /// <summary>The value the directory holds, where a caller has read it.</summary>
        public string ADValue { get; set; }
}

    /// <summary>
    /// One choice offered for an attribute with multiple options: its shown text, its stored value
    /// and whether it is selected.
    /// </summary>
    public class MultiOptions
    {
        public string DisplayText { get; set; }
        public string Value { get; set; }
        public bool IsSelected { get; set; }
		
		public MultiOptions()
		{
        }
    }

}
