/*
 * Loads lookup lists (user profile sections, MFA attributes for a domain controller type, MFA
 * types) from SQL Server stored procedures and writes changes to MFA and AD attribute settings.
 * Some methods open their own SqlConnection from _connectionString; others pass a Hashtable of
 * parameter names, taken from the descriptions of SPParameters values, to the DataAccess helper.
 * Each method catches any exception, logs it through _exceptionLogsBL as ExceptionType.SQL and
 * returns a fallback: the rows read so far, false, or a StatusModel still carrying its initial
 * error message. The write methods record an audit entry through SaveLogs on both the success and
 * the failure path, using the small StatusModel helpers at the end.
 */
using ADSelfServicePortal.DAL;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;

namespace LDAPAuth.DAL
{
    public partial class DomainControllerManager : BusinessManagerBase
    {
        #region User Profile
        /// <summary>
        /// Gets all the user profile sections from the database.
        /// </summary>
        /// <returns>A list containing the user profile sections.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Models.UserProfileSection> GetUserProfileSection()
        {
            // Created before the try so it is returned even after a failure; rows added before an
            // exception stay in the list.
            List<Models.UserProfileSection> userProfileSection = new List<Models.UserProfileSection>();
            try
            {

                using (SqlConnection sqlconnection = new SqlConnection(_connectionString))
                {
                    // CommandType is left at Text, so the command text is sent as a batch made of
                    // just the procedure name, which SQL Server runs as a call with no parameters.
                    SqlCommand sqlCommand = new SqlCommand(StoredProcedures.GetUserProfileSection, sqlconnection);
                    // The connection is opened only after the command is bound to it; both are
                    // disposed by the using blocks, the connection last.
                    sqlconnection.Open();
                    using (sqlCommand)
                    {
                        SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                        using (sqlDataReader)
                        {
                            while (sqlDataReader.Read())
                            {
                                Models.UserProfileSection userProfileSections = new Models.UserProfileSection();
                                // Column 0 is read as text and parsed, so a NULL id gives an empty
                                // string and a FormatException, which the catch below logs, ending
                                // the list at the rows already read.
                                userProfileSections.Id = int.Parse(sqlDataReader[0].ToString());
                                userProfileSections.SectionName = sqlDataReader[1].ToString();
                                userProfileSection.Add(userProfileSections);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                // NoInlining on the method keeps GetCurrentMethod reporting this method, so the
                // logged text names this class and method alongside the exception message.
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Constants.ExceptionMessages.SqlExceptionMessage, methodBase.ReflectedType.Name, methodBase.Name, ex.Message));
            }
            // An empty list means either no sections exist or the query failed; callers cannot
            // tell these apart from the return value.
            return userProfileSection;
        }
        #endregion

        #region MFA Configuration
        /// <summary>
        /// Gets all the questions for the selected domain controller from the database.
        /// </summary>
        /// <param name="dcType">The type of the domain controller.</param>
        /// <returns>A list containing all the questions.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Models.MFAQuestionAttribute> GetAllQuestionsAttributes(Models.DomainControllerType dcType)
        {
            List<Models.MFAQuestionAttribute> lstAllAttributes = new List<Models.MFAQuestionAttribute>();
            try
            {
                // The key is the stored procedure parameter name taken from the enum description;
                // the value is the domain controller type enum itself, handed to DataAccess
                // unchanged.
                Hashtable paramValues = new Hashtable()
                {
                    { EnumHelper.GetEnumDescription(SPParameters.DCType), dcType }
                };
                // Disposing the reader closes the connection DataAccess opened for it.
                using (SqlDataReader dataReader = DataAccess.GetDataReader(StoredProcedures.GetAllMfaAttributes, paramValues))
                {
                    // Column 0 is the attribute id and column 1 its name; a NULL id makes
                    // Convert.ToInt32 throw, which stops reading and returns the rows gathered so
                    // far.
                    while (dataReader.Read())
                    {
                        lstAllAttributes.Add(new Models.MFAQuestionAttribute()
                        {
                            Id = Convert.ToInt32(dataReader[0]),
                            Attribute = dataReader[1].ToString()
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Constants.ExceptionMessages.SqlExceptionMessage, methodBase.ReflectedType.Name, methodBase.Name, ex.Message));
            }
            return lstAllAttributes;
        }

        /// <summary>
        /// Gets all the MFA types from the database.
        /// </summary>
        /// <returns>Returns a list containing the MFA types.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Models.MFATypes> GetMFATypes()
        {
            List<Models.MFATypes> lstMFATypes = new List<Models.MFATypes>();
            try
            {
                using (SqlConnection sqlconnection = new SqlConnection(_connectionString))
                {
                    // Like GetUserProfileSection, the procedure is run as a text batch with no
                    // parameters.
                    SqlCommand sqlCommand = new SqlCommand(StoredProcedures.GetMfaTypes, sqlconnection);
                    sqlconnection.Open();
                    using (sqlCommand)
                    {

                        SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                        using (sqlDataReader)
                        {
                            while (sqlDataReader.Read())
                            {
                                Models.MFATypes mfaTypes = new Models.MFATypes();
                                // The id is stored twice: parsed as an int here and cast to the
                                // MfaTypes enum below.
                                mfaTypes.MFATypeId = int.Parse(sqlDataReader[0].ToString());
                                mfaTypes.MFAType = sqlDataReader[1].ToString();
                                // This is an unboxing cast from object, so it only succeeds when
                                // the column's runtime type matches the enum's underlying type;
                                // otherwise an InvalidCastException ends the loop and is logged.
                                mfaTypes.MfaTypeEnum = (MfaTypes)sqlDataReader[0];
                                lstMFATypes.Add(mfaTypes);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Constants.ExceptionMessages.SqlExceptionMessage, methodBase.ReflectedType.Name, methodBase.Name, ex.Message));
            }
            return lstMFATypes;
        }

        /// <summary>
        /// Updates a database MFA attribute.
        /// </summary>
        /// <param name="question">The question containing the attribute details.</param>
        /// <param name="domainControllerType">The domain controller type.</param>
        /// <returns>Returns the status of the operation.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public StatusModel UpdateQuestion(Models.MFAQuestion question, Models.DomainControllerType domainControllerType)
        {
            // Message holds an error key that is returned unchanged unless the procedure reports
            // success.
            StatusModel status = new StatusModel { Message = "dcEditFailed" };
            try
            {
                using (SqlConnection sqlconnection = new SqlConnection(_connectionString))
                {
                    SqlCommand cmd = new SqlCommand(StoredProcedures.UpdateMFAAttribute, sqlconnection);
                    // Unlike the read methods, this command is marked as a stored procedure so the
                    // named parameters below are bound.
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A null attribute is sent as an empty string, so the parameter always carries
                    // a value.
                    cmd.Parameters.AddWithValue(EnumHelper.GetEnumDescription(SPParameters.MFAMapToAttribute), question.Attribute ?? string.Empty);
                    // The row is identified differently per directory type: for Office365 the
                    // question's MfaAttributeID goes in the Id parameter, for any other type its
                    // AttributeId goes in the MFATypeId parameter.
                    if (domainControllerType == Models.DomainControllerType.Office365)
                    {
                        cmd.Parameters.AddWithValue(EnumHelper.GetEnumDescription(SPParameters.Id), question.MfaAttributeID);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue(EnumHelper.GetEnumDescription(SPParameters.MFATypeId), question.AttributeId);
                    }
                    cmd.Parameters.AddWithValue(EnumHelper.GetEnumDescription(SPParameters.AttributeStatus), question.IsActive);
                    sqlconnection.Open();
                    using (cmd)
                    {
                        SqlDataReader dr = cmd.ExecuteReader();
                        // Each returned row overwrites IsSuccess, so the last row decides: rows
                        // with first column 1 then 0 end as failure; no rows leave IsSuccess unset
                        // by this method.
                        while (dr.Read())
                        {
                            SetStatus(status, Convert.ToInt32(dr[0]) == 1 ? true : false);
                        }
                        // The reader is closed before the command and connection are disposed on
                        // leaving the using blocks.
                        dr.Close();
                    }
                }
                // Only on success is the error key replaced, by the concatenation of the Attribute
                // and SuccessfullyEdited resource strings.
                if (IsStatusSuccess(status))
                {
                    SetStatus(status, LDAPAuthResources.Attribute + LDAPAuthResources.SuccessfullyEdited);
                    // The audit entry carries the question and type as an anonymous object, so the
                    // logged data reflects exactly what was sent.
                    SaveLogs(AuditAction.UpdateQuestions, GetStatusMessage(status),true, new { question = question, domainControllerType = domainControllerType}, string.Empty);
                    return status;
                }
            }
            catch (Exception ex)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Constants.ExceptionMessages.SqlExceptionMessage, methodBase.ReflectedType.Name, methodBase.Name, ex.Message));
            }
            // Reached when the procedure did not return 1 or when an exception was caught; the
            // failure is audited with the original "dcEditFailed" key.
            SaveLogs(AuditAction.UpdateQuestions, GetStatusMessage(status),false, new { question = question, domainControllerType = domainControllerType }, String.Empty);

            return status;
        }
        #endregion

        #region DC Attributes
        /// <summary>
        /// Enables or Disables the attribute.
        /// </summary>
        /// <param name="id">The ID of the attribute to be enabled or disabled.</param>
        /// <param name="isEnabled">The status of the attribute.</param>
        /// <returns>Returns the status of the operation.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public StatusModel UpdateAdUserAttributes(int id, bool isEnabled)
        {
            // Same pattern as UpdateQuestion: an error key that is replaced only when the
            // procedure returns 1 in its first column.
            StatusModel status = new StatusModel { Message = "ADAttributeEditError" };
            try
            {
                using (SqlConnection sqlconnection = new SqlConnection(_connectionString))
                {
                    SqlCommand cmd = new SqlCommand(StoredProcedures.UpdateAttributeStatus, sqlconnection);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The attribute's new enabled flag and its id are the only inputs; no domain
                    // controller is passed, so the id alone selects the row.
                    cmd.Parameters.AddWithValue(EnumHelper.GetEnumDescription(SPParameters.Active), isEnabled);
                    cmd.Parameters.AddWithValue(EnumHelper.GetEnumDescription(SPParameters.Id), id);
                    sqlconnection.Open();
                    using (cmd)
                    {
                        SqlDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            // As in UpdateQuestion, the last returned row decides success.
                            SetStatus(status, Convert.ToInt32(dr[0]) == 1 ? true : false);
                        }
                        dr.Close();
                    }
                }
                if (IsStatusSuccess(status))
                {
                    SetStatus(status, LDAPAuthResources.AttributeStatus);
                    // The audit action follows the requested state: EnableAttribute for true,
                    // DisableAttribute for false, on both success and failure paths.
                    SaveLogs(isEnabled ? AuditAction.EnableAttribute : AuditAction.DisableAttribute, GetStatusMessage(status),true, new { id = id, isEnabled = isEnabled }, String.Empty);
                    return status;
                }
            }
            catch (Exception ex)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Constants.ExceptionMessages.SqlExceptionMessage, methodBase.ReflectedType.Name, methodBase.Name, ex.Message));
            }

            // Logged with the initial "ADAttributeEditError" key whenever the update did not
            // report success.
            SaveLogs(isEnabled ? AuditAction.EnableAttribute : AuditAction.DisableAttribute, GetStatusMessage(status), false, new { id = id, isEnabled = isEnabled }, String.Empty);
            return status;
        }

        /// <summary>
        /// Adds a custom attribute to the database.
        /// </summary>
        /// <param name="userProfile">User Profile Object.</param>
        /// <returns>A status object containing the status of the operation.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public StatusModel AddCustomADAttribute(Models.UserProfile userProfile)
        {
            // This initial message is literal text, whereas the other write methods start with a
            // resource-style key.
            StatusModel status = new StatusModel { Message = "Error adding custom attribute." };
                try
                {
                    // Hashtable.Add throws on a repeated key, so each SPParameters name must
                    // appear once; such an error would be caught and logged like a SQL failure.
                    Hashtable ht = new Hashtable();
                    // The Id is passed even when adding; how the procedure uses it is decided in
                    // the database.
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.Id), userProfile.Id);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.DCId), userProfile.DomainControllerId);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.SectionId), userProfile.UserProfileSectionId);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.IsAttributeAddedFromAD), userProfile.IsAttributeAddedFromAD);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.DisplayName), userProfile.DisplayName);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.ADAttributeName), userProfile.ADAttributeName);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.CanUserUpdate), userProfile.CanUserUpdate);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.CanUserView), userProfile.CanUserView);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.IsRequired), userProfile.IsRequired);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.MaxCharacter), userProfile.MaxCharacter);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.MinCharacter), userProfile.MinCharacter);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.CanSuperAdminView), userProfile.CanSuperAdminView);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.CanSuperAdminUpdate), userProfile.CanSuperAdminUpdate);
                    // Success means the helper reported more than zero affected rows; zero or a
                    // negative count falls through to the failure audit below.
                    if (DataAccess.ExecuteNonQuery(StoredProcedures.AddCustomAttribute, ht) > 0)
                    {
                        // Both overloads are used: the bool call sets IsSuccess, the string call
                        // then replaces the message with the resource text.
                        SetStatus(status, true);
                        SetStatus(status, LDAPAuthResources.CustomADAttributeAdded);
                        SaveLogs(AuditAction.AddCustomAttribute, status.Message, true, new { userProfile = userProfile }, String.Empty);
                        return status;
                    }
                }
                catch (Exception ex)
                {
                    MethodBase methodBase = MethodBase.GetCurrentMethod();
                    _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Constants.ExceptionMessages.SqlExceptionMessage, methodBase.ReflectedType.Name, methodBase.Name, ex.Message));
                }
                // Audited as a failure with the initial message whenever no row was affected or an
                // exception was caught.
                SaveLogs(AuditAction.AddCustomAttribute, GetStatusMessage(status), false, new { userProfile = userProfile }, String.Empty);

                return status;
        }

        /// <summary>
        /// Updates the selected attribute's edited values.
        /// </summary>
        /// <param name="userProfile">The attribute having the edited values.</param>
        /// <returns>Returns a status object containing the status of the operation.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public StatusModel UpdateADAttributeDetails(Models.UserProfile userProfile)
        {
            // Same structure as AddCustomADAttribute, with an edit-specific error key and audit
            // action.
            StatusModel status = new StatusModel { Message = "ErrorCustomAttributeEdited" };
                try
                {
                    Hashtable ht = new Hashtable();
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.Id), userProfile.Id);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.DCId), userProfile.DomainControllerId);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.SectionId), userProfile.UserProfileSectionId);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.IsAttributeAddedFromAD), userProfile.IsAttributeAddedFromAD);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.DisplayName), userProfile.DisplayName);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.ADAttributeName), userProfile.ADAttributeName);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.CanUserUpdate), userProfile.CanUserUpdate);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.CanUserView), userProfile.CanUserView);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.IsRequired), userProfile.IsRequired);
                    // ModifyAttribute is the one parameter sent here but not when adding; the
                    // order of entries does not matter since parameters are matched by name.
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.ModifyAttribute), userProfile.ModifyAttribute);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.MaxCharacter), userProfile.MaxCharacter);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.MinCharacter), userProfile.MinCharacter);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.CanSuperAdminUpdate), userProfile.CanSuperAdminUpdate);
                    ht.Add(EnumHelper.GetEnumDescription(SPParameters.CanSuperAdminView), userProfile.CanSuperAdminView);
                    // As with adding, a positive affected-row count is the only success signal.
                    if (DataAccess.ExecuteNonQuery(StoredProcedures.UpdateCustomAttribute, ht) > 0)
                    {
                        SetStatus(status, true);
                        SetStatus(status, LDAPAuthResources.CustomADAttributeEdited);
                        SaveLogs(AuditAction.EditCustomAttribute, status.Message, true, new { userProfile = userProfile }, String.Empty);
                        return status;
                    }
                }
                catch (Exception ex)
                {
                    MethodBase methodBase = MethodBase.GetCurrentMethod();
                    _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Constants.ExceptionMessages.SqlExceptionMessage, methodBase.ReflectedType.Name, methodBase.Name, ex.Message));
                }
                // Audited as a failure with "ErrorCustomAttributeEdited" when nothing was updated
                // or an exception was caught.
                SaveLogs(AuditAction.EditCustomAttribute, GetStatusMessage(status), false, new { userProfile = userProfile }, String.Empty);
                return status;
        }

        /// <summary>
        /// Checks if any sub OU of the given OU is selected.
        /// </summary>
        /// <param name="dcId">The ID of the DC.</param>
        /// <param name="ouDN">The distinguished name of the parent OU.</param>
        /// <returns>true, if a sub OU is selected.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IfSubOusAreSelected(int dcId, string ouDN)
        {
            // Declared outside the try so the finally block can close the reader whether or not
            // reading succeeded.
            SqlDataReader sdr = null;
            bool subOUFound = false;
            try
            {
                Hashtable paramValues = new Hashtable()
                {
                    { EnumHelper.GetEnumDescription(SPParameters.DCId), dcId },
                    { EnumHelper.GetEnumDescription(SPParameters.OUDN), ouDN }
                };

                // The DC id and parent OU distinguished name are the only filters sent to the
                // check procedure.
                sdr = DataAccess.GetDataReader(StoredProcedures.CheckSelectedSubOUs, paramValues);

                // Only the first row is used; the loop breaks after it, so with no rows the result
                // stays false.
                while (sdr.Read())
                {
                    // The first column is treated as a count: 3 gives true, 0 gives false; a
                    // non-numeric or NULL value throws and leaves false.
                    subOUFound = int.Parse(sdr[0].ToString()) > 0 ? true : false;
                    break;
                }
            }
             catch (Exception ex)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Constants.ExceptionMessages.SqlExceptionMessage, methodBase.ReflectedType.Name, methodBase.Name, ex.Message));
            }
            finally
            {
                // The reader is null when GetDataReader itself threw, so closing is skipped in
                // that case.
                if (sdr != null)
                {
                    sdr.Close();
                }
            }
            // False covers three cases: no selected sub OU, no rows returned, or a failed query.
            return subOUFound;
        }
        #endregion 
    
        /// <summary>
        /// The two SetStatus overloads are chosen by argument type: a bool sets IsSuccess, a string
        /// such as a resource text sets Message.
        /// </summary>
        private static void SetStatus(StatusModel status, bool isSuccess) => status.IsSuccess = isSuccess;

        private static void SetStatus(StatusModel status, string messageKey) => status.Message = messageKey;

        /// <summary>
        /// Reads IsSuccess as left by the SetStatus calls made while reading the procedure result.
        /// </summary>
        private static bool IsStatusSuccess(StatusModel status) => status.IsSuccess;

        /// <summary>
        /// Returns whichever message is current, the initial error text or the success resource set
        /// above.
        /// </summary>
        private static string GetStatusMessage(StatusModel status) => status.Message;
    }
}
