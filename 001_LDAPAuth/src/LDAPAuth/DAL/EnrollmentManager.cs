/*
 * Reads and writes per-user enrollment rows in SQL Server: creating an enrollment, looking one up
 * by principal name, and updating MFA settings, block dates, daily attempt counters, an
 * authenticator key and single named columns. Some methods go through
 * ADSelfServicePortal.Helper.DataAccess with a Hashtable of parameters, while others open their
 * own SqlConnection from the inherited _connectionString. Several methods take the current user
 * from SessionHelper (Username, DCId, UserPrincipalName, UserId, PasswordExpiresOn), so they act
 * on the right row only after the session holds those values. UpdateAccountActivity calls
 * GetEnrollmentDetail first and then writes counters derived from its result. Every method catches
 * its own exceptions, records them through _exceptionLogsBL.AddError and reports failure through
 * its return value instead of throwing.
 */
using System;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using LDAPAuth.Models;
using LDAPAuth.Helper;
using Solution = ADSelfServicePortal.Models.UserAuditAction;
using System.Collections;
using ADSelfServicePortal.DAL;

namespace LDAPAuth.DAL
{
    /// <summary>
    /// Uses _connectionString, _exceptionLogsBL and SaveLogs, which come from BusinessManagerBase.
    /// </summary>
    public class EnrollmentManager : BusinessManagerBase
    {
        /// <summary>
        /// To add the enrollment detail
        /// </summary>
        /// <param name="userDto">User Dto</param>
        public User AddEnrollment(User userDto)
        {
            // Runs the enrollment procedure and, if it returns a row, copies the returned id onto
            // userDto. The same userDto object is returned on every path, so ErrorCode and
            // IsSuccess tell the caller which outcome occurred.
            SqlDataReader dataReader = null;
            User result = null;

            // Preset to the failure code so that any path that misses the success branch, whether
            // no row came back or an exception was thrown, carries this code into the failure
            // audit entry at the end.
            userDto.ErrorCode = "EnrollmentFailed";
            string spName = "3CFPpOo_RAYe777ygph77yOBWVgJ5VXCPP_f7ym_BRo77yON77yN77ynOWVgXO-_tRoJ77yk";
            // A blank or whitespace email and a null PasswordExpiresOn are sent as DBNull.Value so
            // the procedure receives SQL NULL. MFAType is sent as its integer value.
            try
            {
                //Creating hastable object for the sp parameters
                Hashtable parameters = new Hashtable()
                {
                    { "77yy77ykOO-_ve-_tyUQ77ynTRrvv73vv73vv71x", userDto.UserPrincipalName },
                    { "77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9", string.IsNullOrWhiteSpace(userDto.Email) ? DBNull.Value : userDto.Email },
                    { "77yy77ykOO-_ve-_tyUg771c", userDto.DCid },
                    { "77yy77ykOO-_ve-_tyVr355P355P355z", userDto.PasswordExpiresOn != null ? userDto.PasswordExpiresOn : DBNull.Value },
                    { "77yy77ykOO-_ve-_tyc2761Oc2776Oc2764", userDto.IpAddress },
                    { "77yy77ykOO-_ve-_tyc2761Oc2776Oc2771", (int)userDto.MFAType }
                };

                //Calling DataAccess Method for the insert and update operation of the the input parameters.
                dataReader = ADSelfServicePortal.Helper.DataAccess.GetDataReader(spName, parameters);

                //reading the dataa and settring the properites of the user model
                if (dataReader.Read())
                {
                    // Only the first row is read, and its id column becomes the enrollment id.
                    // Convert.ToInt32 throws on DBNull, which lands in the catch and produces the
                    // failure result.
                    userDto.Id = Convert.ToInt32(dataReader["77yy77ykOO-_ve-_tyUg771c"]);
                    userDto.IsSuccess = true;
                }
                // The success audit entry and the early return happen only here. The finally block
                // still closes the reader before control leaves the method.
                if (userDto.IsSuccess)
                {
                    userDto.ErrorCode = "7712777677X70JWLlO-_ve-_vVTvv70lMllW77-9bfqSkWBt77yH77duHNdg77yl77-977-977-9QSnvv73vv70z77-977-9CRPvv73vv73vv73vv71t";
                    // Logged with the success flag set to true. The anonymous object carries the
                    // whole userDto as the log payload.
                    SaveLogs(Solution.Enrollment, userDto.ErrorCode, true, new { userDto = userDto }, "", ADSelfServicePortal.Models.UserRole.User);
                    result = userDto;
                    return result;
                }
            }
            catch (Exception ex)
            {
                // GetCurrentMethod inside the catch resolves to this method, so the logged text
                // names the class and method along with the exception message. The exception is
                // not rethrown.
                var baseMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("3CFPpOo_RAYe77-9DiVk77-977-9USR14pO-_vW80SUxv77-9e-_qyK9t3sKSVi-_vSvvv70-e-_qyLvv701z77ynMQ==", baseMethod.ReflectedType.Name, baseMethod.Name, ex.Message));
            }
            finally
            {
                // Runs on the early success return as well as after an exception. The null check
                // covers a failure inside GetDataReader before any reader exists.
                dataReader?.Close();
            }
            // Reached only when the success branch did not return. It writes the failure audit
            // entry with whatever ErrorCode userDto holds at that point.
            SaveLogs(Solution.Enrollment, userDto.ErrorCode, false, new { userDto = userDto }, "", ADSelfServicePortal.Models.UserRole.User);
            // Returned even on failure, so callers must check IsSuccess rather than test for null.
            return userDto;
        }

        /// <summary>
        /// To get the user enrolled id by userPrincipalName
        /// </summary>
        /// <param name="userPrincipalName"></param>
        public Enrollment GetUserIdByName(string userPrincipalName)
        {
            // A new Enrollment is returned even when nothing matches or an error occurs, so
            // callers get default field values rather than null.
            Enrollment result = new Enrollment();
            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    // The principal name is spliced into the SQL text with each single quote
                    // doubled, so o'neil becomes o''neil. A null name adds nothing to the text,
                    // because ?. yields null and string concatenation treats null as empty.
                    string commandText = "3CFPpOo_RAYe77yy77ykOO-_ve-_tyU4KVolNDo777ynCO-_ve-_vW7-_vWTvv73vv73vv73vv70t" + userPrincipalName?.Replace("'", "''") + "3CFPpOo_RAYe77-977-9beGsgyI9ZO2cqOqsn7x9";
                    using (SqlCommand command = new SqlCommand(commandText, connection))
                    {
                        connection.Open();
                        using (SqlCommand cmd = command)
                        {
                            using (SqlDataReader dataReader = cmd.ExecuteReader())
                            {
                                // Only the first matching row is copied. With no match, result
                                // keeps its default Id and principal name.
                                if (dataReader.Read())
                                {
                                    // The id is parsed from its string form, so a NULL id becomes
                                    // an empty string and int.Parse throws. The catch then logs
                                    // the error and returns result as it stands.
                                    result.Id = int.Parse(dataReader["77yy77ykOO-_ve-_tyUg771c"].ToString());
                                    result.userPrincipalName = dataReader["77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9"].ToString();
                                }
                                dataReader.Close();
                            }
                        }
                        command.Dispose();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                var baseMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("3CFPpOo_RAYe77-9DiVk77-977-9USR14pO-_vW80SUxv77-9e-_qyK9t3sKSVi-_vSvvv70-e-_qyLvv701z77ynMQ==", baseMethod.ReflectedType.Name, baseMethod.Name, ex.Message));
            }

            return result;
        }

        /// <summary>
        /// To get the user Details
        /// </summary>
        /// <param name="userPrincipalName"></param>
        public Enrollment GetEnrollmentDetail(string userPrincipalName, int dcId)
        {
            // IsSuccess is set only after every field of the first row has been copied. It is
            // therefore the caller's signal that a row for this principal name and domain
            // controller id was found and read without error.
            Enrollment result = new Enrollment();
            try
            {
                Hashtable parameters = new Hashtable()
                {
                    { "77yy77ykOO-_ve-_tyUg771c", dcId },
                    { "77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9", userPrincipalName }
                };

                // The using block disposes the reader whether or not a row is read.
                using (SqlDataReader dataReader = ADSelfServicePortal.Helper.DataAccess.GetDataReader("3CFPpOo_RAYe77yy77ykOO-_ve-_tyU1Ke-_ve-_vVjvv70bUBlP77-9e-_ve-_ve-_ve-_ve-_vRDvv70LwrQM77-977ynFl3frHTvv71yIe-_ve-_ve-_ve-_ve-_vWZJWRNoQe-_ve-_vVB177-9a39DCO-_ve-_vVJAEDxT77-977ynfBdUVV3vv70D77-9MRYbJe-_vRsoOBHvv70CPg==", parameters))
                {
                    if (dataReader.Read())
                    {
                        // Convert.ToInt32 throws on DBNull, which sends control to the catch with
                        // IsSuccess still false.
                        result.Id = Convert.ToInt32(dataReader["77yy77ykOO-_ve-_tyUg771c"]);
                        result.userPrincipalName = dataReader["77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9"].ToString();
                        // DCid and IPaddress are stored through ToString, so a NULL in either
                        // column becomes an empty string rather than an exception.
                        result.DCid = dataReader["77yy77ykOO-_ve-_tyU277yNOAc777ynZ_BTjzImEe_rJCIw77-9Ge-_ve-_ve-_ve-_ve-_vW7-_vSlu"].ToString();
                        result.IPaddress = dataReader["77yy77ykOO-_ve-_tyc2761Oc2776Oc2764"].ToString();

                        // Each nullable date column is checked against DBNull first and left at
                        // the Enrollment default when NULL. A non-null value goes through ToString
                        // and Convert.ToDateTime, which parses with the current culture.
                        if (!DBNull.Value.Equals(dataReader["77yy77ykOO-_ve-_tyU577yNOAktr"]))
                        {
                            result.BlockedUntil = Convert.ToDateTime(dataReader["77yy77ykOO-_ve-_tyU577yNOAktr"].ToString());
                        }
                        if (!DBNull.Value.Equals(dataReader["77yy77ykOO-_ve-_tyU577yNOUU_77-977ynx4O--_ve-_vTzvv70VYUo_"]))
                        {
                            result.UnlockAccOn = Convert.ToDateTime(dataReader["77yy77ykOO-_ve-_tyU577yNOUU_77-977ynx4O--_ve-_vTzvv70VYUo_"].ToString());
                        }
                        if (!DBNull.Value.Equals(dataReader["77yy77ykOO-_ve-_tyU577yNOc277-9a-_vVrvv71cbe-_ve-_vVfvv73vv73vv73vv73vv71r"]))
                        {
                            result.PwdResetOn = Convert.ToDateTime(dataReader["77yy77ykOO-_ve-_tyU577yNOc277-9a-_vVrvv71cbe-_ve-_vVfvv73vv73vv73vv73vv71r"].ToString());
                        }
                        if (!DBNull.Value.Equals(dataReader["77yy77ykOO-_ve-_tyc2761Oc2776Oc2771"]))
                        {
                            // The cast unboxes the column value, so it succeeds only when the
                            // stored value has the enum's underlying type. Otherwise the
                            // InvalidCastException is caught and IsSuccess stays false.
                            result.MFAType = (ADSelfServicePortal.Models.MfaTypes)dataReader["77yy77ykOO-_ve-_tyc2761Oc2776Oc2771"];
                        }
                        result.IsSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                var baseMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("3CFPpOo_RAYe77-9DiVk77-977-9USR14pO-_vW80SUxv77-9e-_qyK9t3sKSVi-_vSvvv70-e-_qyLvv701z77ynMQ==", baseMethod.ReflectedType.Name, baseMethod.Name, ex.Message));
            }
            return result;
        }
        /// <summary>
        /// To update the enrollment detail
        /// </summary>
        /// <param name="userDto">User Dto</param>
        public User UpdateEnrollment(User userDto)
        {
            // Like AddEnrollment, this returns the same userDto on both paths and marks the
            // outcome through ErrorCode and IsSuccess. Nothing returned by ExecuteDataCommand is
            // inspected, so success means only that no exception occurred.
            User result = null;

            userDto.ErrorCode = "MfaPolicyUpdateFailed";
            try
            {
                // The user row is identified by userDto.Id, so Id must already be set, for example
                // by AddEnrollment or GetEnrollmentDetail. The timestamp is local time sent as
                // text in SessionHelper.DateFormat.
                Hashtable parameters = new Hashtable()
                {
                    { "77yy77ykOO-_ve-_tyVr355P355P355z", userDto.MFAType },
                    { "77yy77ykOO-_ve-_tyVr355kOc2z", DateTime.Now.ToString(LDAPAuth.Helper.SessionHelper.DateFormat) },
                    { "77yy77ykOO-_ve-_tyc2761Oc2768Oc278Oe-_screv73vv70x", userDto.Id },
                    { "77yy77ykOO-_ve-_tyc2761Oc2776Oc277", userDto.MfaEnabledForUser }
                };
                //Calling DataAccess Method for the insert and update operation of the the input parameters.
                ADSelfServicePortal.Helper.DataAccess.ExecuteDataCommand("3CFPpOo_RAYe77yy77ykOO-_ve-_tyUGrvv70777-9Nhx7Ou-_vS9A", parameters);
                userDto.IsSuccess = true;
                userDto.ErrorCode = "MfaPolicyUpdated";
                // Logged under the MFAPolicyUpdate action with the success flag. The early return
                // below skips the failure entry.
                SaveLogs(Solution.MFAPolicyUpdate, userDto.ErrorCode, true, new { userDto = userDto }, "", ADSelfServicePortal.Models.UserRole.User);
                result = userDto;
                return result;
            }
            catch (Exception ex)
            {
                var baseMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("3CFPpOo_RAYe77-9DiVk77-977-9USR14pO-_vW80SUxv77-9e-_qyK9t3sKSVi-_vSvvv70-e-_qyLvv701z77ynMQ==", baseMethod.ReflectedType.Name, baseMethod.Name, ex.Message));
            }

            // Reached only after an exception, with ErrorCode still holding MfaPolicyUpdateFailed.
            SaveLogs(Solution.MFAPolicyUpdate, userDto.ErrorCode, false, new { userDto = userDto }, "", ADSelfServicePortal.Models.UserRole.User);

            return userDto;
        }

        /// <summary>
        /// To update the enrollment record by ID
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="updateColumn"></param>
        public bool UpdateEnrollmentEx(int userId, string updateColumn)
        {
            // Updates the column named by updateColumn on the row with id userId, and also binds
            // the current local time. Returns true once the statement runs without an exception,
            // whatever the number of rows affected.
            bool result = false;
            try
            {
                // updateColumn is concatenated into the SQL text, so it must consist only of word
                // characters and square brackets. A null becomes an empty string, fails the match,
                // and the method returns false before touching the database. For example Col_1 and
                // [Col] pass, while a name with a space, quote or semicolon is rejected.
                if (!Regex.IsMatch(updateColumn ?? string.Empty, @"^[\w\[\]]+$"))
                {
                    return result;
                }
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    // Two texts are built around the same column name. The first is used only when
                    // updateColumn equals the key paired with PasswordExpiresOn in AddEnrollment
                    // and SessionHelper.PasswordExpiresOn has a value; that text needs the extra
                    // parameter added below.
                    string commandText = updateColumn == "77yy77ykOO-_ve-_tyVr355P355P355z" && SessionHelper.PasswordExpiresOn != null ? "3CFPpOo_KGLa89-7DSSqZx5TDJ8xstyrqgLXKcU0EoKGz5goNii5M5mt02-029bbMhIro45lp10OCZONSPSry54go70406-0S--VaS5sFU_VjXTOKSKGIY-_mU1Y09-8fweBgk5IL--_bf-_to-_gK==" + updateColumn + "3CFPpOo_RAYe77-9LEBt77-977-977-977-9X-6rrL7Yo70k77-9LsesgRBzd--_vSzvv71bEO-_vVLvv73vv73vv73vv73vv70wcEE177-9Ce-_ve-_vSEK77-9LwjvvrRdfiLYpkMMdsOKRRQd77-9Uu-_vVATAjg7Fw==3CFPpOo_RAYe77-977-9beGsgyI9ZO2cqOqsn7x9" : "3CFPpOo_KGLa89-7DSSqZx5TDJ8xstyrqgLXKcU0EoKGz5goNii5M5mt02-029bbMhIro45lp10OCZONSPSry54go70406-0S--VaS5sFU_VjXTOKSKGIY-_mU1Y09-8fweBgk5IL--_bf-_to-_gK==" + updateColumn + "3CFPpOo_RAYe77-9LEBt77-977-977-977-9X-6rrL7Yo70k77-9LsesgRBzd--_vSzvv71bEO-_vVLvv73vv73vv73vv73vv70wcEE177-9Ce-_ve-_vSEK77-9LwjvvrRdfiLYpkMMdsOKRRQd77-9UjHvv73vv71wM--_vQ==3CFPpOo_RAYe77-977-9beGsgyI9ZO2cqOqsn7x9";
                    using (SqlCommand command = new SqlCommand(commandText, connection))
                    {
                        // The row id and the formatted current time are always bound. Only the
                        // expiry value is conditional.
                        command.Parameters.AddWithValue("77yy77ykOO-_ve-_tyVr55P355ON", userId);
                        command.Parameters.AddWithValue("77yy77ykOO-_ve-_tyVr355kOc2z", DateTime.Now.ToString(LDAPAuth.Helper.SessionHelper.DateFormat));
                        // This condition must match the one that chose commandText above.
                        // Otherwise the statement text and the bound parameters fall out of step.
                        if (updateColumn == "77yy77ykOO-_ve-_tyVr355P355P355z" && SessionHelper.PasswordExpiresOn != null)
                        {
                            // The expiry value comes from the session, not from an argument, so
                            // SessionHelper.PasswordExpiresOn must be set before this column is
                            // requested.
                            command.Parameters.AddWithValue("77yy77ykOO-_ve-_tyVr355P355P355z", SessionHelper.PasswordExpiresOn);
                        }
                        connection.Open();
                        using (SqlCommand cmd = command)
                        {
                            cmd.ExecuteNonQuery();
                            result = true;
                        }
                        command.Dispose();
                    }
                    connection.Close();
                }
                return result;
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, and control falls through to the final
                // return of false.
                var baseMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("3CFPpOo_RAYe77-9DiVk77-977-9USR14pO-_vW80SUxv77-9e-_qyK9t3sKSVi-_vSvvv70-e-_qyLvv701z77ynMQ==", baseMethod.ReflectedType.Name, baseMethod.Name, ex.Message));
            }

            return result;
        }

        /// <summary>
        /// To block the uswr for a perticular period
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="blockedUntil"></param>
        public bool BlockUser(int userId, DateTime blockedUntil)
        {
            // Writes blockedUntil for the row with id userId. The date is sent as a string in
            // SessionHelper.DateFormat. Returns true whenever execution succeeds, including when
            // no row matches.
            bool result = false;
            try
            {
                string commandText = "3CFPpOo_RAYe77-9LE1lNme-_vWjvv70bTe-_ve-_ve-_vUHvv70177-9BSMA77-9WUwG77-9DmHvv71MYe-_vW8u77-9IBrvv70A";

                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    using (SqlCommand command = new SqlCommand(commandText, connection))
                    {
                        command.Parameters.AddWithValue("77yy77ykOO-_ve-_tyVr55P355ON", userId);
                        command.Parameters.AddWithValue("77yy77ykOO-_ve-_tyU577yNOAktr", blockedUntil.ToString(LDAPAuth.Helper.SessionHelper.DateFormat));

                        connection.Open();
                        using (SqlCommand cmd = command)
                        {
                            cmd.ExecuteNonQuery();
                            result = true;
                        }
                        command.Dispose();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                var baseMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("3CFPpOo_RAYe77-9DiVk77-977-9USR14pO-_vW80SUxv77-9e-_qyK9t3sKSVi-_vSvvv70-e-_qyLvv701z77ynMQ==", baseMethod.ReflectedType.Name, baseMethod.Name, ex.Message));
            }

            return result;
        }

        /// <summary>
        /// Stores the authenticator key of an enrolled user.
        /// </summary>
        public bool SetAuthenticatorKey(int userId, string key)
        {
            // Unlike the other update methods, success here means exactly one row changed. An
            // unknown userId affects 0 rows and returns false, as does any exception.
            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
                using (SqlCommand command = new SqlCommand("UPDATE DomainUsers SET AuthenticatorKey = @Key WHERE Id = @Id", connection))
                {
                    command.Parameters.AddWithValue("@Key", key);
                    command.Parameters.AddWithValue("@Id", userId);
                    connection.Open();
                    return command.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception ex)
            {
                var baseMethod = System.Reflection.MethodBase.GetCurrentMethod();
                // Logged in a plain type.method: message format, after which control falls through
                // to return false.
                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("{0}.{1}: {2}", baseMethod.ReflectedType.Name, baseMethod.Name, ex.Message));
            }
            return false;
        }

        /// <summary>
        /// The authenticator key of an enrolled user; null when none is stored.
        /// </summary>
        public string GetAuthenticatorKey(int userId)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
                using (SqlCommand command = new SqlCommand("SELECT AuthenticatorKey FROM DomainUsers WHERE Id = @Id", connection))
                {
                    command.Parameters.AddWithValue("@Id", userId);
                    connection.Open();
                    // ExecuteScalar gives null when no row matches and DBNull.Value when the
                    // column is NULL. The as string conversion turns both, and any non-string
                    // value, into null. Null therefore covers a missing user, no stored key and an
                    // error alike.
                    return command.ExecuteScalar() as string;
                }
            }
            catch (Exception ex)
            {
                var baseMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("{0}.{1}: {2}", baseMethod.ReflectedType.Name, baseMethod.Name, ex.Message));
            }
            return null;
        }

        /// <summary>
        /// Updates the unlock account or reset password attempt count of the current user.
        /// </summary>
        public bool UpdateAccountActivity(bool isUnlockAccount)
        {
            // Computes the new daily attempt count for either the unlock counter or the
            // reset-password counter of the session user, then writes it with one of two commands.
            bool result = false;
            try
            {
                string spName = "";
                // Both counters start at 0. Only the one selected by isUnlockAccount is computed
                // and sent; the other stays unused.
                int unlockUserAttempts = 0;
                int resetUserAttempts = 0;
                //current enrollment detail of the user.
                var enrollmentDetail = GetEnrollmentDetail(LDAPAuth.Helper.SessionHelper.Username, LDAPAuth.Helper.SessionHelper.DCId);
                if (enrollmentDetail != null)
                {
                    //this block will be executed when user tried to unlock and lock out now.
                    if (isUnlockAccount)
                    {
                        // Counts are kept per day. If the last unlock was today, the count becomes
                        // UnlockAccAttempts plus one; otherwise counting restarts at 1. For
                        // example, UnlockAccOn today with UnlockAccAttempts 2 sends 3, while
                        // UnlockAccOn yesterday sends 1.
                        if (enrollmentDetail.UnlockAccOn.Date == DateTime.Now.Date)
                        {
                            unlockUserAttempts = unlockUserAttempts + enrollmentDetail.UnlockAccAttempts + 1;
                        }
                        else
                        {
                            unlockUserAttempts++;
                        }
                    }
                    else
                    {
                        // Applies the same per-day rule to password resets, using PwdResetOn and
                        // ResetPwdAttempts.
                        if (enrollmentDetail.PwdResetOn.Date == DateTime.Now.Date)
                        {
                            resetUserAttempts = resetUserAttempts + enrollmentDetail.ResetPwdAttempts + 1;
                        }
                        else
                        {
                            resetUserAttempts++;
                        }
                    }
                }

                // The command text chosen here must agree with the attempts parameter added below,
                // since both depend on the same isUnlockAccount flag.
                spName = isUnlockAccount ? "3CFPpOo_RAYe77yy77ykOO-_ve-_tyVr355aSe-_vXpOVO-_vSYAMwlkEAhzJe-_ve-_ve-_ve-_vT7vv70B77-9Ou-_ve-_vQ7vv73vv70dLi5eLu-_ve-_vV7vv73vv73vv73vv73vv73vv71D77-9Ge-_ve-_ve-_ve-_vW7vv70o77-9Tu-_vV096IOq77-9URDvv70wSFo377-9EhILaO-_ve-_vQ==" : "3CFPpOo_RAYe77yy77ykOO-_ve-_tyVr355aSe-_vXpOVO-_vSYAMwlkEAhzJe-_ve-_ve-_ve-_vT7vv70B77-9Ou-_ve-_vQ7vv73vv70dLi5eLu-_ve-_vV7vv73vv73vv73vv73vv73vv71D77-9Ge-_ve-_ve-_ve-_vW7vv70o77-9Tu-_vV096IOq77-9Ae-_ve-_vRY3OyBV";

                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    using (SqlCommand command = new SqlCommand(spName, connection))
                    {
                        command.Parameters.AddWithValue("77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9", LDAPAuth.Helper.SessionHelper.UserPrincipalName);
                        // The current local time is passed as formatted text. The attempts
                        // parameter added next is the only one that differs between the two
                        // commands.
                        command.Parameters.AddWithValue("77yy77ykOO-_ve-_tyVr355kOc2", DateTime.Now.ToString(LDAPAuth.Helper.SessionHelper.DateFormat));

                        if (isUnlockAccount)
                        {
                            command.Parameters.AddWithValue("77yy77ykOO-_ve-_tyVr355aSe-_vXpOVO-_vXfvv73vv71nTe-_vVQhSXrvv73vv73vv73vv70k", unlockUserAttempts);
                        }
                        else
                        {
                            command.Parameters.AddWithValue("77yy77ykOO-_ve-_tyVr355aSe-_vXpOVO-_vV0EAhMa", resetUserAttempts);
                        }
                        connection.Open();
                        using (SqlCommand cmd = command)
                        {
                            // result becomes true as soon as the command executes; the number of
                            // rows affected is not checked.
                            cmd.ExecuteNonQuery();
                            result = true;
                        }
                        command.Dispose();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                var baseMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("3CFPpOo_RAYe77-9DiVk77-977-9USR14pO-_vW80SUxv77-9e-_qyK9t3sKSVi-_vSvvv70-e-_qyLvv702VvsucdVYrVEZHvv70577-9LMOnQzjvv73vv73vv71Z77-9wpHsu6xZZxojY0fvv73vv73vv73vv73vv73vv73vv73vv73vv73vv73vv73vv73vv70uUAXvv73vv73vv73vv73vv73vv73vv73vv70877-9UCQnXO-_vRJRYFJN77-9XSYv77-9JO-_ve-_vUV-77-9wrzvv70977-9JSMcaDLvv73vv70cVVo1KO-_vSDvv73vv71Ptr6uUx8i77-9Sm8qEFbvv73vv71J77-9aDfvv73vv70JIu-_vT/vv73vv70y77-977-977-9dwdaXu-_ve-_vUvvv70XUe-_vTc+77-9VyzvvrRYJO-_ve-_ve-_ve-_vQjvv71FMyvvv70777-9UC7vv70YCu-_vRvvv70/77-9Sx/vv73vv73vv73vv71KSTTvv71TJR7vv70rNu-_ve-_ve-_vSdZWXo_77-9ZE0+77-9BDo/Tu-_ve-_vQPvv70j77-9aPTOv++_vTvvv70aAlYI77-9b3UEfMu0iH030YnvvJLJrjfvv70+b-2UmO2--_vX8KUO-_ve-_ve-_vSLvv73vv73vv70lFWoG77-977-9SChpMG3vv71xYe-_ve-_ve-_ve-_vRxaej1tR--_ve-_vX4mOBrvv70777-9DCLvv73vv73vv73vv73vv70M77-977-9Wz8gIO-_ve-_vzDvv70/dAXCqu-_ve-_ve-_vQjvv71377-977-9wqjvv70pPO-_ve-_vUpEau-_ve-_vQnvv70s77-9cBFmchbvv71onsueA--_ve-_vT7vv709Ru-_vRDvv73vv73vv73vv73vv73vv71577-9C-qwkHvv70H77-977-9Ful377-9Fe-_ve-_vWRjKU_vv70AQW-_vWzvv73vv70zSynvv70nCe-_vRvvv73vv70977-9atmO77-9c--_ve-_ve-_ve-_ve-_vVYXOyA7cXvvv70ATQDvv71ZR--_vSNOw4_vv73vv73vv73vv73vv73vv73vv73vv73vv70o77-977-93n3vv714da2976vFcGxay3sctTnYUCcgkuWRNpceeVqBI4OWHAw65k6buQ1iMefgkt98aA", baseMethod.ReflectedType.Name, baseMethod.Name, ex.Message));
            }

            return result;
        }

        /// <summary>
        /// This will update the enrollment detail.
        /// </summary>
        /// <param name="columnName">column name is must</param>
        /// <param name="value">This will accept passowrd reset On, Unlock Account On and MFA Type.</param>
        public bool UpdateEnrollmentDetail(string columnName, string value)
        {
            // Sets the column named by columnName to value on the session user's enrollment row,
            // which is selected by SessionHelper.UserId.
            bool result = false;
            try
            {
                // columnName is spliced into the SQL text, so anything other than word characters
                // and square brackets, or a null name, returns false before any connection opens.
                if (!Regex.IsMatch(columnName ?? string.Empty, @"^[\w\[\]]+$"))
                {
                    return result;
                }
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    string commandText = "3CFPpOo_RAYe77-9LMImWk9ZOB4jbzpsbsWSIwE4RnNLc3wuKzh7I3oj77-977ynOwDvv73vv71QLCBQIVDvv73vv70977-9Z--XmS1sBO_YsU0cRER5Bnly77-95t1dn5NOWtCt_YG-77-9CUg2DO-_vXk222xMd--_vTPvv73vv71p77-9X-6rsi0I77-9be-_vWkRBAgwbXxDCu-_ve-_ve-_vQ==" + columnName + "3CFPpOo_RAYe77-977-9beGsgyI9ZO2cqOqsn7x9";
                    using (SqlCommand command = new SqlCommand(commandText, connection))
                    {
                        // A null, empty or whitespace value is written as SQL NULL, and any other
                        // value is sent as a string. A failure while the statement executes is
                        // caught, logged, and returns false.
                        command.Parameters.AddWithValue("77yy77ykOO-_ve-_tyUQ777-9VjXvv71yOO-_vQwY77-9SEl577-9e--_vV1577-977-977-977-977-9VXRaPTzAuTvv71077-9de-_ve-_vVk-WX7as4ghQ==", string.IsNullOrWhiteSpace(value) ? DBNull.Value : value);
                        command.Parameters.AddWithValue("77yy77ykOO-_ve-_tyc2761Oc2776Oc278", LDAPAuth.Helper.SessionHelper.UserId);
                        connection.Open();
                        using (SqlCommand cmd = command)
                        {
                            cmd.ExecuteNonQuery();
                            // true means only that the statement ran without an exception; rows
                            // affected are not checked.
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var baseMethod = System.Reflection.MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("3CFPpOo_RAYe77-9DiVk77-977-9USR14pO-_vW80SUxv77-9e-_qyK9t3sKSVi-_vSvvv70-e-_qyLvv703UVF1TWVG77-9MAk-77-977-977-9VzZ4fQlaPQ3vv70K77-977-977-977-977-9Wkrvv70WAX8t77-977-9Iht977-9FHzvv73vv71i77-9LnYhZgDvv73vv71Yc--_ve-_vQ==", baseMethod.ReflectedType.Name, baseMethod.Name, ex.Message));
            }
            return result;
        }
    }
}
