using LDAPAuth.Models;
using System.Collections.Generic;
using System.Web;

namespace ADSelfServicePortal.Models
{
    public class UserProfileViewModel:StatusModel
    {
        #region Public Properties
        /// <summary>
        /// Unlike the other view models, this one has no constructor, so every reference property
        /// here starts as null until a caller sets it.
        /// </summary>
        public User UserProfile { get; set; }
        public Office365Model Office365UserProfile { get; set; }
        //To find whethere the domain controller is remote or AD
        public DomainControllerType DomainControllerType { get; set; }
        public bool DisplayLoginMessage { get; set; }
        public bool LoginSuccess { get; set; }
        public bool IsEnrolled { get; set; }
        //Holds User Profile information based on the admin page configuration
        public object GeneralSectionUserData { get; set; } 
        public object AddressSectionUserData { get; set; }
        public object TelephoneSectionUserData { get; set; }
        public object OtherSectionUserData { get; set; }

        /// <summary>
        /// Each Enabled list pairs with the matching section data above and is null unless filled
        /// in.
        /// </summary>
        public List<UserProfile> EnabledGeneralAttributes { get; set; }
        public List<UserProfile> EnabledAddressAttributes { get; set; }
        public List<UserProfile> EnabledTelephoneAttributes { get; set; }
        public List<UserProfile> EnabledOtherAttributes { get; set; }
        public PasswordComplexity PasswordComplexity { get; set; }
        public bool AllowProfileUpdate{ get; set; }
        public bool AllowChangePassword { get; set; }
        public MFAViewModel MfaViewModel { get; set; }
        #endregion
            public bool EnableShowUserPhoto { get; set; }
        /// <summary>The page loads the profile again once it is shown.</summary>
        public bool ReloadPage { get; set; }
        // The names the controllers use for the values above.
        public User UserProfileInfo { get => UserProfile; set => UserProfile = value; }
        public Office365Model Office365UserData { get => Office365UserProfile; set => Office365UserProfile = value; }
}
}
