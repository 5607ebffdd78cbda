/*
 * Holds one directory user's account, profile, enrollment and audit values as a plain data object,
 * and extends StatusModel so the same instance also carries an outcome flag. Most values sit in a
 * private field behind a get/set property pair, with no logic beyond the read or write. A later
 * block of properties gives other names to the same storage, so writing through either name
 * changes what both return. The PostedFileName attribute, declared after the class, validates the
 * uploaded photo by running its regular expression over the file's name instead of over the file
 * object.
 */
using System.Collections.Generic;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Web;
using ADSelfServicePortal.Models;

namespace LDAPAuth.Models
{
    /// <summary>
    /// No constructor is declared, so a new instance starts with every field at its default: 0 for
    /// the ints, false for DisEnrolled, null for the strings, arrays, dates and the posted file,
    /// and the first member of each enum type.
    /// </summary>
    public class User : StatusModel
    {
        /// <summary>
        /// Backing fields for the explicit properties below; each is read and written only through
        /// its own property in this class, and the alias properties further down also pass through
        /// those properties rather than touching the fields.
        /// </summary>
        private int id;
        private int dcId;
        private string username;
        private string password;
        private DomainControllerType domainControllerType;
        private string fullName;
        private string oldPassword;
        private string newPassword;
        private string guid;
        private string userPrincipalName;
        private string samAccountName;
        private string displayName;
        private MfaTypes mfaType;
        private MfaTypes mfaEnabledForUser;
        private bool disEnrolled;
        private DateTime? disEnrolledOn;
        private string firstName;
        private string lastName;
        private string description;
        private string office;
        private string telephoneNumber;
        private string email;
        private DateTime? passwordExpiresOn;
        private string webPage;
        private string profilePhotoPath;
        private byte[] thumbnailPhoto;
        private HttpPostedFile postedThumbnailPhoto;
        private string street;
        private string poBox;
        private string city;
        private string stateProvince;
        private string zipPostalCode;
        private string country;
        private string home;
        private string pager;
        private string mobile;
        private string fax;
        private string ipPhone;
        private string ipAddress;
        private DateTime? enrolledOn;
        private DateTime? updatedOn;
        private DateTime? pwdResetOn;
        private DateTime? unlockAccOn;
        private DateTime? blockedUntil;
        private string distinguishedName;

        /// <summary>
        /// Stays 0 until assigned, since nothing in this class sets it.
        /// </summary>
        public int Id
        {
            // Every accessor in this explicit block carries NoInlining, so the JIT keeps each
            // getter and setter as a real call rather than folding the field access into the
            // caller.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return id;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                id = value;
            }
        }

        /// <summary>
        /// Read and written through three names: DCid here, plus DomainControllerId and ManagedByDC
        /// below, which both forward to this property; setting any one of them, for example
        /// ManagedByDC = 3, makes all three return 3.
        /// </summary>
        public int DCid
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return dcId;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                dcId = value;
            }
        }

        /// <summary>
        /// Also reachable as EnrolleeSAMAccountName; that alias writes this field, not
        /// sAMAccountName, so the two account names stay independent.
        /// </summary>
        public string Username
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return username;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                username = value;
            }
        }

        /// <summary>
        /// Password, OldPassword and NewPassword are three separate fields; nothing in this class
        /// compares, copies or clears one when another is set.
        /// </summary>
        public string Password
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return password;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                password = value;
            }
        }

        /// <summary>
        /// Also exposed as DomainType, which forwards here, so both names share one stored value.
        /// </summary>
        public DomainControllerType DomainControllerType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return domainControllerType;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                domainControllerType = value;
            }
        }

        public string FullName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return fullName;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                fullName = value;
            }
        }

        public string OldPassword
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return oldPassword;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                oldPassword = value;
            }
        }

        public string NewPassword
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return newPassword;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                newPassword = value;
            }
        }

        /// <summary>
        /// The value is a string. Inside this class the bare name Guid resolves to this property,
        /// so using the System.Guid type here needs its qualified name.
        /// </summary>
        public string Guid
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return guid;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                guid = value;
            }
        }

        public string UserPrincipalName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return userPrincipalName;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                userPrincipalName = value;
            }
        }

        /// <summary>
        /// Aliased as UsrLogin; assigning UsrLogin = "jdoe" makes this property return "jdoe".
        /// </summary>
        public string sAMAccountName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return samAccountName;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                samAccountName = value;
            }
        }

        public string DisplayName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return displayName;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                displayName = value;
            }
        }

        /// <summary>
        /// MFAType and MfaEnabledForUser share the MfaTypes type but have separate fields, so
        /// setting one leaves the other unchanged.
        /// </summary>
        public MfaTypes MFAType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return mfaType;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                mfaType = value;
            }
        }

        public MfaTypes MfaEnabledForUser
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return mfaEnabledForUser;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                mfaEnabledForUser = value;
            }
        }

        /// <summary>
        /// Nothing here keeps DisEnrolled and DisEnrolledOn in step; the flag can be true while the
        /// date is still null, or the reverse.
        /// </summary>
        public bool DisEnrolled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return disEnrolled;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                disEnrolled = value;
            }
        }

        public DateTime? DisEnrolledOn
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return disEnrolledOn;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                disEnrolledOn = value;
            }
        }

        public string FirstName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return firstName;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                firstName = value;
            }
        }

        public string LastName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return lastName;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                lastName = value;
            }
        }

        public string Description
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return description;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                description = value;
            }
        }

        public string Office
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return office;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                office = value;
            }
        }

        public string TelephoneNumber
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return telephoneNumber;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                telephoneNumber = value;
            }
        }

        public string Email
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return email;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                email = value;
            }
        }

        /// <summary>
        /// Nullable, so it reads null until a value is assigned.
        /// </summary>
        public DateTime? PasswordExpiresOn
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return passwordExpiresOn;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                passwordExpiresOn = value;
            }
        }

        public string WebPage
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return webPage;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                webPage = value;
            }
        }

        public string ProfilePhotoPath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return profilePhotoPath;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                profilePhotoPath = value;
            }
        }

        /// <summary>
        /// The getter returns the stored array reference itself, so a caller that edits the
        /// returned bytes changes what this model holds; UserPhoto below returns the same array.
        /// </summary>
        public byte[] ThumbnailPhoto
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return thumbnailPhoto;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                thumbnailPhoto = value;
            }
        }

        /// <summary>
        /// The pattern is tested against the posted file's name. As with any
        /// RegularExpressionAttribute, a null or empty value passes, so a missing upload is never
        /// rejected here.
        /// </summary>
        [PostedFileName("([a-zA-Z0-9\\s_\\\\.\\-:])+(.png|.jpg|.gif)$", ErrorMessage = "Only jpg, jpeg files are allowed.")]
        public HttpPostedFile PostedThumbnailPhoto
        {
            // Tested by the PostedFileName attribute above, which matches the pattern against the
            // name, not the file's content; for example a file named photo.png matches, as does a
            // name carrying a drive and backslashes, since the character class allows colons and
            // backslashes.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return postedThumbnailPhoto;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                postedThumbnailPhoto = value;
            }
        }

        /// <summary>
        /// The address, phone and network fields from here to IpAddress are independent strings;
        /// none is parsed or checked when set.
        /// </summary>
        public string Street
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return street;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                street = value;
            }
        }

        public string POBox
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return poBox;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                poBox = value;
            }
        }

        public string City
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return city;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                city = value;
            }
        }

        public string StateProvince
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return stateProvince;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                stateProvince = value;
            }
        }

        public string ZipPostalCode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return zipPostalCode;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                zipPostalCode = value;
            }
        }

        public string Country
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return country;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                country = value;
            }
        }

        public string Home
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return home;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                home = value;
            }
        }

        public string Pager
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return pager;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                pager = value;
            }
        }

        public string Mobile
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return mobile;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                mobile = value;
            }
        }

        public string Fax
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return fax;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                fax = value;
            }
        }

        public string IPPhone
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ipPhone;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                ipPhone = value;
            }
        }

        public string IpAddress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ipAddress;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                ipAddress = value;
            }
        }

        /// <summary>
        /// EnrolledOn, UpdatedOn, PwdResetOn and UnlockAccOn are separate nullable stamps; the
        /// class sets none of them itself and enforces no order among them.
        /// </summary>
        public DateTime? EnrolledOn
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return enrolledOn;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                enrolledOn = value;
            }
        }

        public DateTime? UpdatedOn
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return updatedOn;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                updatedOn = value;
            }
        }

        public DateTime? PwdResetOn
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return pwdResetOn;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                pwdResetOn = value;
            }
        }

        public DateTime? UnlockAccOn
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return unlockAccOn;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                unlockAccOn = value;
            }
        }

        /// <summary>
        /// A plain nullable value with no comparison against the current time in this class;
        /// whatever reads it decides what a past or null value means.
        /// </summary>
        public DateTime? BlockedUntil
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return blockedUntil;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                blockedUntil = value;
            }
        }

        /// <summary>
        /// Stored as given; no parsing or escaping takes place in the setter.
        /// </summary>
        public string DistinguishedName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return distinguishedName;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                distinguishedName = value;
            }
        }
    
        // The names the controllers use for the values above.
        public int DomainControllerId { get => DCid; set => DCid = value; }
        /// <summary>
        /// These alias properties hold no storage of their own and forward to the properties above,
        /// so they always agree with them.
        /// </summary>
        public DomainControllerType DomainType { get => DomainControllerType; set => DomainControllerType = value; }
        public string UpnLogin { get => UserPrincipalName; set => UserPrincipalName = value; }
        public string UsrLogin { get => sAMAccountName; set => sAMAccountName = value; }
        public string EnrolleeSAMAccountName { get => Username; set => Username = value; }
        /// <summary>
        /// Maps to DisplayName, not FullName; the two are separate fields and setting Cn leaves
        /// FullName unchanged.
        /// </summary>
        public string Cn { get => DisplayName; set => DisplayName = value; }
        public string MobileNumber { get => Mobile; set => Mobile = value; }
        /// <summary>
        /// UserPhoto and ThumbnailPhoto share the same array reference, and PhotoFileName, just
        /// below, shares ProfilePhotoPath's value.
        /// </summary>
        public byte[] UserPhoto { get => ThumbnailPhoto; set => ThumbnailPhoto = value; }
        public string PhotoFileName { get => ProfilePhotoPath; set => ProfilePhotoPath = value; }
        public int ManagedByDC { get => DCid; set => DCid = value; }
        /// <summary>
        /// Status and HasPassed both forward to the inherited IsSuccess, so setting Status = false
        /// also makes HasPassed read false.
        /// </summary>
        public bool Status { get => IsSuccess; set => IsSuccess = value; }
        public bool HasPassed { get => IsSuccess; set => IsSuccess = value; }
        /// <summary>
        /// HasError has its own auto-property storage; IsError forwards to it, and neither is tied
        /// to IsSuccess, so both flags can be true at once.
        /// </summary>
        public bool HasError { get; set; }
        public bool IsError { get => HasError; set => HasError = value; }
        /// <summary>
        /// Starts null, as no initializer creates the list; callers must assign one before adding
        /// answers.
        /// </summary>
        public List<SecurityQuestion> SecurityAnswerModel { get; set; }
        public string UMessage { get; set; }
        public bool AuthenticationCodeIsRequired { get; set; }
        /// <summary>
        /// Held as a string, not a date, so no conversion happens when it is set or read.
        /// </summary>
        public string LastPasswordChange { get; set; }
        /// <summary>
        /// Until when the identity check of a reset or unlock stays valid; null when it has no end.
        /// </summary>
        public DateTime? ExpireDate { get; set; }
}

    /// <summary>
    /// A RegularExpressionAttribute that tests a posted file by its name, not by the file object.
    /// </summary>
    public class PostedFileNameAttribute : RegularExpressionAttribute
    {
        /// <summary>
        /// The pattern goes straight to the base RegularExpressionAttribute, which applies it to
        /// whatever string IsValid passes on.
        /// </summary>
        public PostedFileNameAttribute(string pattern) : base(pattern) { }

        /// <summary>
        /// An HttpPostedFile is swapped for its FileName before the base test, so the pattern sees
        /// the name rather than the object's string form; any other value, such as a plain string,
        /// reaches the base unchanged, and the base requires the match to cover the whole string.
        /// </summary>
        public override bool IsValid(object value) => base.IsValid(value is HttpPostedFile file ? file.FileName : value);
    }
}
