/*
 * Reads and writes the per-domain-controller profile attribute settings kept in SQL Server, each a
 * row in tbl_AD_ProfileSettings tied to one input-settings row and one validator row.
 * PopulateUserProfile turns a joined reader row into a UserProfile with its nested
 * AttributeSettings and AttributeValidator. InsertNewSettings inserts the profile row first, then
 * calls InsertAttributeInputSettings and InsertAttributeValidator, each on its own connection, and
 * finally points the profile row at the two new child Ids and writes an audit record.
 * UpdateUserProfile and DeleteSourceBySettingId hand their work to stored procedures.
 */
using ADSelfServicePortal.DAL;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Convert = System.Convert;
namespace LDAPAuth.DAL
{
    public partial class DomainControllerManager : BusinessManagerBase
    {
        #region METHOD TO GET ALL THE USER PROFILE

        /// <summary>
        /// Builds one profile from the current reader row. FkDomainControllerId, FkSectionId,
        /// IsEnable and IsCustomAttribute are read as the numbers and bits InsertNewSettings writes.
        /// </summary>
        public UserProfile PopulateUserProfile(SqlDataReader dr)
        {
            // The Id, FkDomainControllerId, AttributeSetId and AttributeValidatorId columns go
            // through Convert.ToInt32, which throws on DBNull, so the query feeding this reader
            // must return values for them. Text columns read with "as string" become null on
            // DBNull, and IsCustomAttribute is true only when the stored number is exactly 1.
            return new UserProfile
            {
                Id = Convert.ToInt32(dr["Id"]),
                DcId = Convert.ToInt32(dr["FkDomainControllerId"]),
                Caption = dr["Caption"] as string,
                AttributeName = dr["AttributeName"] as string,
                SectionId = (ADSection)Convert.ToInt32(dr["FkSectionId"]),
                IsEnable = Convert.ToBoolean(dr["IsEnable"]),
                IsCustomAttribute = Convert.ToInt32(dr["IsCustomAttribute"]) == 1,
                AttributeSettings = new AttributeSettings
                {
                    Id = Convert.ToInt32(dr["AttributeSetId"]),
                    AttributeInputType = dr["AttributeInputType"] == DBNull.Value ? AttributeInputType.Default : (AttributeInputType)int.Parse(dr["AttributeInputType"].ToString()),
                    AttributeConfiguration = dr["AttributeConfiguration"] == DBNull.Value ? null : (AttributeConfiguration)JsonHelper.Deserialize(dr["AttributeConfiguration"] as string, typeof(AttributeConfiguration))
                },
                AttributeValidator = new AttributeValidator
                {
                    Id = Convert.ToInt32(dr["AttributeValidatorId"]),
                    ValidatorName = dr["ValidatorName"] as string,
                    ValidatorType = dr["ValidatorType"] == DBNull.Value ? ValidatorType.Default : (ValidatorType)int.Parse(dr["ValidatorType"].ToString()),
                    ValidatorMetaInfo = dr["ValidatorMetaInfo"] == DBNull.Value ? null : ((ValidatorMetaInfo)JsonHelper.Deserialize(dr["ValidatorMetaInfo"] as string, typeof(ValidatorMetaInfo))),
                    ApplyValidator = dr["ApplyValidator"] == DBNull.Value ? true : PasswordHelper.PopulateApplyValidator(dr["ApplyValidator"].ToString())
                }
            };
        }

        #endregion

        #region METHOD TO UPDATE USER SETTING

        /// <summary>
        ///  METHOD TO UPDATE USER SETTING 
        /// </summary>
        /// <param name="profile">USER PROFILE OBJECT</param>
        public StatusModel UpdateUserProfile(UserProfile profile)
        {
            // IsSuccess starts false and only turns true after the procedure returns without
            // throwing, whatever number of rows it touched.
            var status = new StatusModel { IsSuccess = false };

            try
            {
                using (var con = new SqlConnection(ConnectionString))
                {
                    con.Open();
                    var cmd = new SqlCommand("sp_AD_UpdateProfileSettings", con) { CommandType = CommandType.StoredProcedure };
                    // The operation code is passed to the procedure unchanged.
                    cmd.Parameters.AddWithValue("@Operation", 100);
                    cmd.Parameters.AddWithValue("@SettingId", profile.Id);
                    cmd.Parameters.AddWithValue("@DomainControllerId", profile.DcId);
                    cmd.Parameters.AddWithValue("@Caption", profile.Caption ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@AttributeName", profile.AttributeName ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@SectionId", profile.SectionId);
                    cmd.Parameters.AddWithValue("@IsEnable", profile.IsEnable);
                    // When the configuration is null the parameter is left off the call entirely
                    // rather than sent as DBNull, unlike the insert helpers below.
                    if (profile.AttributeSettings.AttributeConfiguration != null)
                        cmd.Parameters.AddWithValue("@AttributeConfiguration", JsonConvert.SerializeObject(profile.AttributeSettings.AttributeConfiguration));
                    // ValidatorMetaInfo follows the same rule: it is serialized to JSON only when
                    // present and omitted otherwise.
                    if (profile.AttributeValidator.ValidatorMetaInfo != null)
                        cmd.Parameters.AddWithValue("@ValidatorMetaInfo", JsonConvert.SerializeObject(profile.AttributeValidator.ValidatorMetaInfo));
                    cmd.ExecuteNonQuery();
                    status.IsSuccess = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one opening the connection, is logged with the attribute
                // name and its code is returned in ErrorCode, with IsSuccess still false.
                status.ErrorCode = ExceptionLog.LogError(ex, this.GetType().Name, MethodInfo.GetCurrentMethod().Name, DateTime.Now, "Attribute List -> " + profile.AttributeName);
            }
            return status;
        }
        #endregion

        #region METHOD TO ADD NEW SETTING

        /// <summary>
        /// METHOD TO ADD NEW SETTING
        /// </summary>
        /// <returns>NEW CREATED USER SETTING OBJECT</returns>
        public StatusModel InsertNewSettings(UserProfile attributes)
        {
            // The audit table is filled after the try block, so an audit record is written whether
            // or not the insert succeeds.
            var status = new StatusModel { IsSuccess = false };
            var auditHashtable = new Hashtable();

            try
            {
                using (var con = new SqlConnection(ConnectionString))
                {
                    #region INITIALIZE STORE PROCEDURE

                    con.Open();
                    // ExecuteScalar returns the first column of the first result set, which here
                    // is the OUTPUT Inserted.Id value, so the trailing SELECT SCOPE_IDENTITY()
                    // does not supply the result.
                    const string commandText = @"Insert Into tbl_AD_ProfileSettings 
                                                 (FkDomainControllerId, AttributeName, Caption, FkSectionId, IsEnable, IsCustomAttribute, AttributeValidatorId) Output Inserted.Id Values
                                                 (@DomainControllerId, @AttributeName, @Caption, @FkSectionId, @IsEnable, @IsCustomAttribute, @AttributeValidatorId); SELECT SCOPE_IDENTITY()";
                    var cmd = new SqlCommand(commandText, con) { CommandType = CommandType.Text };
                    cmd.Parameters.AddWithValue("@DomainControllerId", attributes.DcId);
                    cmd.Parameters.AddWithValue("@Caption", attributes.Caption ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@AttributeName", attributes.AttributeName ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@FkSectionId", attributes.SectionId);
                    cmd.Parameters.AddWithValue("@IsEnable", attributes.IsEnable);
                    // The flag is sent as the string "1" or "0"; PopulateUserProfile reads it back
                    // by comparing the number with 1.
                    cmd.Parameters.AddWithValue("@IsCustomAttribute", attributes.IsCustomAttribute.Equals(true) ? "1" : "0");
                    // The validator Id is taken as passed in; the row is pointed at the one
                    // InsertAttributeValidator inserts below.
                    cmd.Parameters.AddWithValue("@AttributeValidatorId", attributes.AttributeValidator.Id);

                    #endregion

                    #region SAVE ATTRIBUTE

                    // A null result leaves IsSuccess false and skips the child inserts and both
                    // updates.
                    var param = cmd.ExecuteScalar();
                    if (param != null)
                    {
                        var result = Convert.ToInt32(param);
                        status.IsSuccess = true;
                        attributes.Id = result;
                        // The child inserts run on new connections, and each also writes its new
                        // Id onto the object passed in; an exception thrown there lands in this
                        // method's catch block.
                        attributes.AttributeSettings.Id = InsertAttributeInputSettings(attributes.AttributeSettings);
                        attributes.AttributeValidator.Id = InsertAttributeValidator(attributes.AttributeValidator);

                        // Both helpers return 0 when no Id came back, so either one failing skips
                        // the two updates. For example, settings Id 42 and validator Id 0 give
                        // false here.
                        status.IsSuccess = attributes.AttributeSettings.Id > 0 && attributes.AttributeValidator.Id > 0;

                        if (status.IsSuccess)
                        {
                            const string attributeSettingsSql = "Update tbl_AD_ProfileSettings Set FkSettingsId = @FkSettingsId WHERE Id = @Id";
                            var settingsCommand = new SqlCommand(attributeSettingsSql, con) { CommandType = CommandType.Text };
                            settingsCommand.Parameters.AddWithValue("@Id", attributes.Id);
                            settingsCommand.Parameters.AddWithValue("@FkSettingsId", attributes.AttributeSettings.Id);
                            // From here the result rests only on the settings update touching at
                            // least one row; the validator update that follows does not change it.
                            status.IsSuccess = settingsCommand.ExecuteNonQuery() > 0;

                            // The profile row points at the validator inserted above, not the Id passed in.
                            var validatorCommand = new SqlCommand("Update tbl_AD_ProfileSettings Set AttributeValidatorId = @AttributeValidatorId WHERE Id = @Id", con) { CommandType = CommandType.Text };
                            validatorCommand.Parameters.AddWithValue("@Id", attributes.Id);
                            validatorCommand.Parameters.AddWithValue("@AttributeValidatorId", attributes.AttributeValidator.Id);
                            validatorCommand.ExecuteNonQuery();
                        }
                    }

                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Errors are logged without the attribute name, and attributes.Id keeps whatever
                // value it held when the failure happened.
                status.ErrorCode = ExceptionLog.LogError(ex, this.GetType().Name, MethodInfo.GetCurrentMethod().Name, DateTime.Now);
            }

            auditHashtable.Add("@AuditAction", AuditAction.AddProfileSetting);
            // GlobalData.AdminSession is read outside the try block, so a missing session throws
            // to the caller instead of being logged here.
            auditHashtable.Add("@AuditDescription", string.Format(MessageHelper.AD_SOURCE_NEW_ATTRIBUTE_ADDITION, GlobalData.AdminSession.UserName, attributes.Caption, attributes.Id, attributes.AttributeName));
            auditHashtable.Add("@Status", status.IsSuccess);
            auditHashtable.Add("@AdminUserName", GlobalData.AdminSession.UserName);
            auditHashtable.Add("@TargetUserName", attributes.Caption);
            auditHashtable.Add("@ModifiedDateTime", DateTime.Now);

            // The audit write takes the @Status flag, so failed additions are recorded as well.
            DataAccess.ExecuteDataCommand("sp_AD_SaveAuditReportDetails", auditHashtable);

            return status;
        }
        #endregion

        #region METDHOD TO SAVE ATTRIBUTE INPUT SETTINGS

        /// <summary>
        /// METDHOD TO SAVE ATTRIBUTE INPUT SETTINGS
        /// </summary>
        /// <param name="inputSettings">PASS ATTRIBUTE INPUT SETTINGS OBJECT</param>
        /// <returns>RETURN SAVED ATTRIBUTE INPUT SETTINGS IDENTITY VALUE</returns>
        public int InsertAttributeInputSettings(AttributeSettings inputSettings)
        {
            // No exception is caught in this method, so a database error reaches the caller, which
            // in InsertNewSettings is its catch block.
            using (var con = new SqlConnection(ConnectionString))
            {
                #region INITIALIZE STORE PROCEDURE

                con.Open();
                const string commandText = @"Insert Into tbl_AD_AttributeInputSettings 
                                                 (AttributeInputType, AttributeConfiguration) Output Inserted.Id Values
                                                 (@AttributeInputType, @AttributeConfiguration); SELECT SCOPE_IDENTITY()";
                var cmd = new SqlCommand(commandText, con) { CommandType = CommandType.Text };
                // The enum is passed as is to AddWithValue.
                cmd.Parameters.AddWithValue("@AttributeInputType", inputSettings.AttributeInputType);
                if (inputSettings.AttributeConfiguration != null)
                    cmd.Parameters.AddWithValue("@AttributeConfiguration", JsonConvert.SerializeObject(inputSettings.AttributeConfiguration));
                else cmd.Parameters.AddWithValue("@AttributeConfiguration", DBNull.Value);

                #endregion

                #region SAVE ATTRIBUTE

                // As in InsertNewSettings, the value returned is the OUTPUT Inserted.Id column of
                // the first result set.
                var param = cmd.ExecuteScalar();
                if (param != null)
                {
                    var result = Convert.ToInt32(param);
                    // The new Id is written back onto the caller's object as well as returned; for
                    // an inserted row 42 both the object and the return value become 42.
                    inputSettings.Id = result;
                    return inputSettings.Id;
                }

                #endregion
            }
            // Zero means no Id came back, and InsertNewSettings treats it as failure.
            return 0;
        }
        #endregion

        #region METHOD TO SAVE ATTRIBUTE VALIDATORS

        /// <summary>
        /// METHOD TO SAVE ATTRIBUTE VALIDATORS
        /// </summary>
        /// <param name="validator">PASS ATTRIBUTE VALIDATORS OBJECT</param>
        /// <returns>RETURN SAVED ATTRIBUTE VALIDATORS IDENTITY VALUE</returns>
        public int InsertAttributeValidator(AttributeValidator validator)
        {
            // Like InsertAttributeInputSettings, this opens its own connection and lets exceptions
            // pass to the caller.
            using (var con = new SqlConnection(ConnectionString))
            {
                #region INITIALIZE STORE PROCEDURE

                con.Open();
                const string commandText = @"Insert Into tbl_AD_Validators 
                                                 (ValidatorName, ValidatorType, ValidatorMetaInfo, ApplyValidator) Output Inserted.Id Values
                                                 (@ValidatorName, @ValidatorType, @ValidatorMetaInfo, @ApplyValidator); SELECT SCOPE_IDENTITY()";
                var cmd = new SqlCommand(commandText, con) { CommandType = CommandType.Text };
                cmd.Parameters.AddWithValue("@ValidatorName", validator.ValidatorName);
                cmd.Parameters.AddWithValue("@ValidatorType", validator.ValidatorType);
                if (validator.ValidatorMetaInfo != null)
                    cmd.Parameters.AddWithValue("@ValidatorMetaInfo", JsonConvert.SerializeObject(validator.ValidatorMetaInfo));
                else cmd.Parameters.AddWithValue("@ValidatorMetaInfo", DBNull.Value);
                // ApplyValidator is stored as the string "1" or "0"; on read, a NULL in this
                // column is taken as true by PopulateUserProfile.
                cmd.Parameters.AddWithValue("@ApplyValidator", validator.ApplyValidator ? "1" : "0");

                #endregion

                #region SAVE ATTRIBUTE
                // The OUTPUT Inserted.Id value is the scalar result, and it is also written onto
                // the validator passed in.
                var param = cmd.ExecuteScalar();
                if (param != null)
                {
                    var result = Convert.ToInt32(param);
                    validator.Id = result;
                    return validator.Id;
                }
                #endregion
            }
            // Zero tells InsertNewSettings that the validator row was not created.
            return 0;
        }
        #endregion

        #region METHOD TO DELETE SOURCE FROM DB

        /// <summary>
        /// METHOD TO DELETE SOURCE FROM DB
        /// </summary>
        public ResultStatus DeleteSourceBySettingId(int dcId, int settingId)
        {
            try
            {
                // Unlike the methods above, this one works through the base class's GetConnection,
                // GetSqlCommand and Dispose rather than a local using block.
                GetConnection();
                var sqlCommand = GetSqlCommand("sp_AD_DeleteSourceBySettingId");
                sqlCommand.Parameters.AddWithValue("@DomainControllerId", dcId);
                sqlCommand.Parameters.AddWithValue("@SettingId", settingId);
                sqlCommand.ExecuteNonQuery();
                return ResultStatus.Success;
            }
            catch (SqlException e)
            {
                ExceptionLog.LogError(e, GetType().Name, MethodBase.GetCurrentMethod().Name, DateTime.Now);
                return ResultStatus.DbError;
            }
            catch (Exception ex)
            {
                ExceptionLog.LogError(ex, GetType().Name, MethodBase.GetCurrentMethod().Name, DateTime.Now);
                return ResultStatus.Fail;
            }
            finally
            {
                // Dispose runs on the success path as well as after either catch.
                Dispose();
            }
        }
        #endregion
    }
}
