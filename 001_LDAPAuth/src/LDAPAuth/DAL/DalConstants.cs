/*
 * Holds the fixed names the data layer sends to the database and the resource keys it reports
 * with: stored procedure names, parameter and column names, SQL fragments and message keys.
 * SPParameters keeps parameter names in Description attributes, and EnumHelper.GetEnumDescription
 * reads them back. Some of the SQL fragments are meant to be joined in a fixed order with values
 * placed between them, and their quote characters only pair up in that order. Resources exposes
 * one shared LoginResource and LanguageResource, whose readonly fields hold the language table's
 * queries and column names.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace LDAPAuth.DAL
{
    /// <summary>
    /// Stored procedures the domain controller manager calls.
    /// </summary>
    public static class StoredProcedures
    {
        public const string GetUserProfileSection = "spGetUserProfileSection";
        public const string GetAllMfaAttributes = "spGetAllMfaAttributes";
        public const string GetMfaTypes = "spGetMfaTypes";
        public const string UpdateMFAAttribute = "spUpdateMFAAttribute";
        public const string UpdateAttributeStatus = "spUpdateAttributeStatus";
        public const string AddCustomAttribute = "spAddCustomAttribute";
        public const string UpdateCustomAttribute = "spUpdateCustomAttribute";
        public const string CheckSelectedSubOUs = "spCheckSelectedSubOUs";
    }

    /// <summary>
    /// Procedure parameters; each description is the parameter's name.
    /// </summary>
    public enum SPParameters
    {
        [Description("@Id")] Id,
        [Description("@DCId")] DCId,
        [Description("@DCType")] DCType,
        [Description("@SectionId")] SectionId,
        [Description("@OUDN")] OUDN,
        [Description("@Active")] Active,
        [Description("@AttributeStatus")] AttributeStatus,
        [Description("@MFATypeId")] MFATypeId,
        [Description("@MFAMapToAttribute")] MFAMapToAttribute,
        [Description("@IsAttributeAddedFromAD")] IsAttributeAddedFromAD,
        [Description("@DisplayName")] DisplayName,
        [Description("@ADAttributeName")] ADAttributeName,
        [Description("@CanUserUpdate")] CanUserUpdate,
        [Description("@CanUserView")] CanUserView,
        [Description("@IsRequired")] IsRequired,
        [Description("@ModifyAttribute")] ModifyAttribute,
        [Description("@MaxCharacter")] MaxCharacter,
        [Description("@MinCharacter")] MinCharacter,
        [Description("@CanSuperAdminView")] CanSuperAdminView,
        [Description("@CanSuperAdminUpdate")] CanSuperAdminUpdate
    }

    /// <summary>
    /// Turns an enum value into text by reading its Description attribute through reflection.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// The value's [Description], or its name where it has none.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            // The field is looked up by the value's ToString name. A combined or undefined value
            // has no field of that name, so field is null and the plain ToString text is returned.
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }

    /// <summary>
    /// Message keys of errorDesc.xml.
    /// </summary>
    public static class StatusMessage
    {
        public const string Saved = "Saved";
        public const string Failed = "Failed";
        public const string Deleted = "Deleted";
        public const string RecordAlreadyExist = "RecordAlreadyExist";
        public const string IncludeSubOUs = "IncludeSubOUs";
        public const string IncludeSubOUsFailed = "IncludeSubOUsFailed";
        public const string ExcludeSubOUs = "ExcludeSubOUs";
        public const string ExcludeSubOUsFailed = "ExcludeSubOUsFailed";
        public const string IncludeDomain = "IncludeDomain";
        public const string IncludeDomainFailed = "IncludeDomainFailed";
        public const string ExcludeDomain = "ExcludeDomain";
        public const string ExcludeDomainFailed = "ExcludeDomainFailed";
        public const string SelectAdAttributes = "SelectAdAttributes";
    }

    public static class LDAPAuthResources
    {
        public const string Attribute = "Attribute";
        public const string SuccessfullyEdited = "SuccessfullyEdited";
        public const string AttributeStatus = "AttributeStatus";
        public const string CustomADAttributeAdded = "CustomADAttributeAdded";
        public const string CustomADAttributeEdited = "CustomADAttributeEdited";
    }

    /// <summary>
    /// SQL of the admin settings; the value is appended by the caller.
    /// </summary>
    public static class StringConstants
    {
        /// <summary>
        /// These are the message keys for the success and generic-error results that the admin
        /// settings methods set.
        /// </summary>
        public const string _SuccessMessage = "Success";
        public const string _GenericErrorMessage = "GenericError";
        /// <summary>
        /// This culture is used when admin auth settings arrive with no culture.
        /// </summary>
        public const string _defaultCulture = "en-US";
        /// <summary>
        /// This is the single stored procedure parameter that receives the whole admin auth
        /// settings object as JSON.
        /// </summary>
        public const string _REQUEST = "@Request";
        public const string _saveAdminAuthSettingsQuery = "spSaveAdminAuthSettings";
        /// <summary>
        /// These three pieces join as query + RestrictAccess + _withAdminColumn + IPs +
        /// _whereAdminIdColumnCondition + Id. The quote opened by _withAdminColumn is closed by the
        /// leading quote of the WHERE fragment.
        /// </summary>
        public const string _changeAdminSpecificSettingsQuery = "UPDATE AdminConfiguration SET RestrictAccess = ";
        public const string _withAdminColumn = ", Access2IPs = '";
        /// <summary>
        /// This fragment starts with a closing quote, so it fits only after a fragment that leaves
        /// a string literal open, as the date format and captcha configuration fragments do.
        /// </summary>
        public const string _whereAdminIdColumnCondition = "' WHERE Id = ";
        /// <summary>
        /// Example: joined with "dd/MM/yyyy" and the WHERE fragment for admin 5, this gives UPDATE
        /// AdminConfiguration SET DateTimeFormat = 'dd/MM/yyyy' WHERE Id = 5.
        /// </summary>
        public const string _updateDateFormatQuery = "UPDATE AdminConfiguration SET DateTimeFormat = '";
        public const string _updateCaptchaQuery = "UPDATE AdminConfiguration SET CaptchaOnLogin = ";
        public const string _captchaOnResetColumnCondition = ", CaptchaOnReset = ";
        /// <summary>
        /// This fragment opens the quoted captcha configuration value, which the WHERE fragment
        /// then closes.
        /// </summary>
        public const string _captchaConfigurationColumnCondition = ", CaptchaConfiguration = '";
    }

    public static class DbOps
    {
        public const string DeleteDomainControllerById = "spDeleteDomainController";
        public const string GetDomainControllerOus = "spGetDomainControllerOus";
        /// <summary>
        /// The count comes back in a column aliased Count, which is the name DbParam.Count holds.
        /// </summary>
        public const string GetAllDomainControllers = "SELECT COUNT(*) AS Count FROM LDAPAccounts";
        /// <summary>
        /// This statement has no WHERE clause, so it clears IsDefault on every LDAPAccounts row.
        /// </summary>
        public const string ChangeDefault = "UPDATE LDAPAccounts SET IsDefault = 0";
        public const string SetDefaultDc = "spSetDefaultDC";
        public const string GetDomainControllerById = "spCheckDomainControllerName";
        public const string UpdateDomainControllerRecord = "spUpdateDomainController";
        /// <summary>
        /// Each admin configuration row is joined to the password expiry row with the same id; that
        /// value is null when there is none. The query adds all LDAPAccounts display names joined
        /// by GROUP_CONCAT, and IFNULL turns an empty table into an empty string.
        /// </summary>
        public const string GetAdminConfig = "SELECT a.*, p.Config AS PasswordExpiryConfig, (SELECT IFNULL(GROUP_CONCAT(DisplayName), '') FROM LDAPAccounts) AS DomainController FROM AdminConfiguration a LEFT JOIN PwdExpiryEmailConfig p ON p.id = a.Id";
    }

    public static class DbParam
    {
        public const string Count = "Count";
        public const string DomainControllerId = "@DomainControllerId";
        public const string DomainControllerName = "@Domain";
    }

    /// <summary>
    /// Columns of spGetDomainControllerOus.
    /// </summary>
    public static class DbOpsDomainControllerOu
    {
        /// <summary>
        /// Some field names differ from the column text they hold. IncludeChildOus reads
        /// IncludeSubOus and OuDistinguishedName reads OUDN, so readers must use these constants
        /// rather than the field names.
        /// </summary>
        public const string Id = "Id";
        public const string DomainControllerId = "DomainControllerId";
        public const string IncludeChildOus = "IncludeSubOus";
        public const string OuName = "OUName";
        public const string OuDistinguishedName = "OUDN";
        public const string DateAdded = "DateAdded";
    }

    public static class Literal
    {
        public const string Success = "Success";
        /// <summary>
        /// This differs in case from the OUName column that DbOpsDomainControllerOu.OuName names.
        /// </summary>
        public const string OuNameSortField = "OuName";
        /// <summary>
        /// This format is year first, zero padded, with a 24-hour clock.
        /// </summary>
        public const string FullDateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        public const string DcDeletedMessage = "LangDCDeleted";
        public const string DcDeleteErrorMessage = "LangDCDeleteFailed";
        public const string OfficeDomainDeletedMessage = "LangOfficeDomainDeleted";
        public const string OfficeDomainDeleteErrorMessage = "LangOfficeDomainDeleteFailed";
        public const string DcDefaultSetMessage = "LangDCDefaultSet";
        public const string DcDefaultErrorMessage = "LangDCDefaultFailed";
        public const string DcUpdatedMessage = "LangDCUpdateSuccess";
        public const string DcUpdateErrorMessage = "LangDCUpdateFailed";
        public const string OfficeDomainUpdatedMessage = "LangOfficeDomainUpdated";
        public const string OfficeDomainUpdateErrorMessage = "LangOfficeDomainUpdateFailed";
        public const string DcAlreadyExistsMessage = "LangDCAlreadyExists";
        public const string OfficeDomainAlreadyExistsMessage = "LangOfficeDomainAlreadyExists";
    }

    public static class Resource
    {
        /// <summary>
        /// This holds the same text as Constants.SQLExceptionErrorMsg, as
        /// SharedResource.Resource.SQL_ERROR_MESSAGE does, so both follow any change to that
        /// constant.
        /// </summary>
        public const string Error = Constants.SQLExceptionErrorMsg;
    }

    public static class SharedResource
    {
        public static class Resource
        {
            public const string SQL_ERROR_MESSAGE = Constants.SQLExceptionErrorMsg;
        }
    }

    public static class GlobalConstants
    {
        /// <summary>
        /// Each of these keys is equal to its own name.
        /// </summary>
        public const string AD_USER_SUCCESSFULLY_ADD = "AD_USER_SUCCESSFULLY_ADD";
        public const string AD_ENROLLMENT_UPDATE_SECURITY_QUESTIONS_SUCCESS = "AD_ENROLLMENT_UPDATE_SECURITY_QUESTIONS_SUCCESS";
        public const string AD_UPDATE_MFA_AND_SECURITY_QUESTIONS_SUCCESS = "AD_UPDATE_MFA_AND_SECURITY_QUESTIONS_SUCCESS";
    }

    /// <summary>
    /// SQL and column names of the language manager, read as Resources.Language.X.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Both instances are created once, when the class is first used, and are shared by every
        /// caller. Their fields are readonly, so the values cannot change.
        /// </summary>
        public static readonly LoginResource Login = new LoginResource();
        public static readonly LanguageResource Language = new LanguageResource();
    }

    public class LoginResource
    {
        public readonly string id = "Id";
        /// <summary>
        /// The flag values are held as the strings "1" and "0".
        /// </summary>
        public readonly string True_val = "1";
        public readonly string False_val = "0";
    }

    public class LanguageResource
    {
        public readonly string Select_AdLanguageSQLQuery = "SELECT Id, Language, FilePath, IsRTL FROM AdLanguage WHERE Id = @Id";
        public readonly string GET_LANGUAGELIST = "SELECT Id, Language, FilePath, IsRTL FROM AdLanguage";
        public readonly string Language = "Language";
        public readonly string File_Path = "FilePath";
        public readonly string IsRTL = "IsRTL";
        /// <summary>
        /// Read in order, the pieces give INSERT INTO AdLanguage (Language, FilePath, IsRTL) VALUES
        /// (' followed by each value, with SQLQUERY_INSERT2 between values and SQLQUERY_INSERT3 at
        /// the end.
        /// </summary>
        public readonly string INSERT_INTO = "INSERT INTO ";
        public readonly string TABLENAME = "AdLanguage";
        public readonly string SQLQUERY_INSERT1 = " (Language, FilePath, IsRTL) VALUES ('";
        public readonly string SQLQUERY_INSERT2 = "', '";
        public readonly string SQLQUERY_INSERT3 = "')";
        /// <summary>
        /// The id to delete is appended directly after the equals sign.
        /// </summary>
        public readonly string SP_DeleteLanguage = "DELETE FROM AdLanguage WHERE Id = ";
        public readonly string Sql_Parameters = "";
        public readonly string SP_GetLanguageOffice365 = "spGetLanguageOffice365";
        public readonly string Lang = "@Lang";
        public readonly string Language_Id = "Language_Id";
        public readonly string Office365Lang = "Office365Lang";
        /// <summary>
        /// This matches the text that Boolean.ToString gives for true.
        /// </summary>
        public readonly string STATUS_TRUE = "True";
        public readonly string ADD_LANGUAGE_FAILED = "AddLanguageFailed";
        public readonly string DELETE_LANGUAGE_FAILED = "DeleteLanguageFailed";
        /// <summary>
        /// All five of these fields hold the same Constants.SQLExceptionErrorMsg text, whatever
        /// their names say.
        /// </summary>
        public readonly string SELECT_LANGUAGE_BY_ID = Constants.SQLExceptionErrorMsg;
        public readonly string GET_LANGUAGE_LIST_SQL_EXCEPTION_ERROR = Constants.SQLExceptionErrorMsg;
        public readonly string ADD_LANGUAGE = Constants.SQLExceptionErrorMsg;
        public readonly string DELETE_LANGUAGE = Constants.SQLExceptionErrorMsg;
        public readonly string GET_OFFICE365_LANGUAGE = Constants.SQLExceptionErrorMsg;
    }
}
