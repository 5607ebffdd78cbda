/*
 * Reads lookup and configuration data from SQL Server and maps each result row into model objects:
 * countries, login attributes, MFA questions, and user profile attributes per domain controller
 * with their input settings and validators. Some methods open their own SqlConnection on
 * _connectionString, and others pass a Hashtable of parameters to DataAccess.GetDataReader. Every
 * public method catches any exception and logs it through _exceptionLogsBL as an SQL error, with
 * the class name, method name and message. It then returns what it has built so far instead of
 * throwing, so on failure callers get an empty or partial list, or a partly filled object.
 * CheckIfDcAlreadyExist gates its query on UsernameCheck, and no method depends on another having
 * run first.
 */
using ADSelfServicePortal.Helper;

using LDAPAuth.Models;

using Newtonsoft.Json;

using System;

using System.Collections.Generic;

using System.Data.SqlClient;

using System.Reflection;



namespace LDAPAuth.DAL

{

    public partial class DomainControllerManager : ADSelfServicePortal.DAL.BusinessManagerBase

    {

        /// <summary>
        /// Returns one Countries item per row of spGetCountries, in the order the procedure yields
        /// them. The item's id holds the two-letter code column and its value holds the country
        /// name.
        /// </summary>
        public List<Countries> GetCountries()

        {

            List<Countries> list = new List<Countries>();

            try

            {

                // The connection and reader are scoped by using blocks, so they close when the
                // loop ends or when a read throws.
                using (SqlConnection cn = new SqlConnection(_connectionString))

                {

                    SqlCommand cmd = new SqlCommand("spGetCountries", cn);

                    cn.Open();

                    using (cmd)

                    {

                        using (SqlDataReader dr = cmd.ExecuteReader())

                        {

                            while (dr.Read())

                            {

                                Countries obj = new Countries();

                                obj.id = dr["Alpha2Code"].ToString();

                                obj.value = dr["CountryName"].ToString();
                                // Rows already added stay in the list if a later row fails,
                                // because the catch below still returns the list.
                                list.Add(obj);

                            }

                        }

                    }

                }

            }

            catch (Exception ex)

            {

                // GetCurrentMethod gives the reflected type and method name for the log line, for
                // example "Method: DomainControllerManager.GetCountries, Message:...".
                var method = MethodInfo.GetCurrentMethod();

                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("Method: {0}.{1}, Message:{2}", method.ReflectedType.Name, method.Name, ex.Message));

            }

            return list;

        }



        /// <summary>
        /// Sets dc.IsDuplicateDC as a three-way result and returns the same object it was given.
        /// True means spCheckIfDcAlreadyExists returned at least one row. False means it returned
        /// none. Null means the query failed and the error was logged.
        /// </summary>
        public DomainControllerModel CheckIfDcAlreadyExist(DomainControllerModel dc)

        {

            try

            {



                // If the admin name is null, empty or whitespace, no query runs and dc comes back
                // with IsDuplicateDC as the caller left it.
                if (UsernameCheck(dc.AdminUserName, "") == false)

                {

                    return dc;

                }

                System.Collections.Hashtable ht = new System.Collections.Hashtable();

                // The admin user name is what goes into the @dcAddress parameter, and @DCId
                // carries the controller's id.
                ht["@dcAddress"] = dc.AdminUserName;

                ht["@DCId"] = dc.DcId;

                var dr = ADSelfServicePortal.Helper.DataAccess.GetDataReader(@"spCheckIfDcAlreadyExists", ht);



                // Only the presence of a row matters here; no column of the result is read.
                if (dr.HasRows)

                {

                    dc.IsDuplicateDC = true;

                }

                else

                {

                    dc.IsDuplicateDC = false;

                }

                dr.Dispose();

                return dc;

            }

            catch (Exception ex)

            {

                var method = MethodInfo.GetCurrentMethod();

                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("Method: {0}.{1}, Message:{2}", method.ReflectedType.Name, method.Name, ex.Message));

                dc.IsDuplicateDC = null;

            }

            return dc;

        }

        /// <summary>
        /// Maps spGetAllLoginAttributes rows into LoginAttribute objects. Id must parse as an int,
        /// while IsChangeable falls back to 0 when it does not.
        /// </summary>
        public List<LoginAttribute> GetAllLoginAttributes()

        {

            List<LoginAttribute> list = new List<LoginAttribute>();

            try

            {

                using (SqlConnection cn = new SqlConnection(_connectionString))

                {

                    SqlCommand cmd = new SqlCommand("spGetAllLoginAttributes", cn);

                    cn.Open();

                    using (cmd)

                    {

                        using (SqlDataReader dr = cmd.ExecuteReader())

                        {

                            while (dr.Read())

                            {

                                LoginAttribute obj = new LoginAttribute();

                                // int.Parse throws on a NULL Id, because a DBNull value turns into
                                // an empty string. The catch then ends the loop and returns the
                                // rows read before it.
                                obj.Id = int.Parse(dr["Id"].ToString());

                                obj.Attribute = dr["Attribute"].ToString();

                                int val = 0;

                                // TryParse leaves val at 0 for an empty or non-numeric value, so
                                // IsChangeable becomes 0 instead of aborting the read.
                                int.TryParse(dr["IsChangeable"].ToString(), out val);

                                obj.IsChangeable = val;

                                list.Add(obj);

                            }



                        }

                    }

                }

            }

            catch (Exception ex)

            {

                var method = MethodInfo.GetCurrentMethod();

                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("Method: {0}.{1}, Message:{2}", method.ReflectedType.Name, method.Name, ex.Message));

            }

            return list;

        }

        /// <summary>
        /// Maps spGetAllQuestions rows into MFAQuestion objects. Id and TypeId are required ints,
        /// and the two attribute ids are optional.
        /// </summary>
        public List<MFAQuestion> GetAllQuestions()

        {

            List<MFAQuestion> list = new List<MFAQuestion>();

            try

            {

                using (SqlConnection cn = new SqlConnection(_connectionString))

                {

                    SqlCommand cmd = new SqlCommand("spGetAllQuestions", cn);

                    cn.Open();

                    using (cmd)

                    {

                        using (SqlDataReader dr = cmd.ExecuteReader())

                        {

                            while (dr.Read())

                            {

                                MFAQuestion obj = new MFAQuestion();



                                obj.Id = int.Parse(dr["Id"].ToString());

                                obj.TypeId = int.Parse(dr["TypeId"].ToString());

                                obj.Question = dr["Question"].ToString();

                                // A NULL column turns into an empty string, so AttributeId keeps
                                // its default when the question has no attribute. For example, a
                                // NULL AttributeId with Office365AttributeId 5 sets only the
                                // second field.
                                if (!string.IsNullOrEmpty(dr["AttributeId"].ToString()))

                                {

                                    obj.AttributeId = int.Parse(dr["AttributeId"].ToString());

                                }



                                if (!string.IsNullOrEmpty(dr["Office365AttributeId"].ToString()))

                                {

                                    obj.Office365AttributeId = int.Parse(dr["Office365AttributeId"].ToString());

                                }



                                list.Add(obj);

                            }



                        }

                    }

                }

            }

            catch (Exception ex)

            {

                var method = MethodInfo.GetCurrentMethod();

                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("Method: {0}.{1}, Message:{2}", method.ReflectedType.Name, method.Name, ex.Message));

            }

            return list;

        }

        /// <summary>
        /// Loads the profile attributes of one domain controller and section through
        /// spGetUserProfilesData. The onlyEnable flag is passed on as a procedure parameter. Each
        /// row becomes one UserProfile, with its settings and validator built from the same row.
        /// </summary>
        public List<UserProfile> GetAllADUserAttributes(int dcId, ADSelfServicePortal.Models.ADSection secId, bool onlyEnable = false)
        {

            List<UserProfile> list = new List<UserProfile>();

            try

            {

                System.Collections.Hashtable ht = new System.Collections.Hashtable();
                ht["@DCId"] = dcId;
                ht["@sectionId"] = secId;
                ht["@onlyEnable"] = onlyEnable;

                var dr = ADSelfServicePortal.Helper.DataAccess.GetDataReader("spGetUserProfilesData", ht);

                while (dr.Read())
                {
                    // AttributeSettingID and ValidatorID are blank when the row has no setting or
                    // validator. In that case an empty object is used instead of reading the
                    // setting or validator columns.
                    bool hasItem = !string.IsNullOrWhiteSpace(dr["AttributeSettingID"].ToString());
                    bool hasValidator = !string.IsNullOrWhiteSpace(dr["ValidatorID"].ToString());

                    // Convert.ToInt32 and Convert.ToBoolean accept the values as the provider
                    // returns them. The enum casts unbox SectionId, AttributeInputType and
                    // ValidatorType directly from the column values.
                    list.Add(new UserProfile
                    {
                        Id = Convert.ToInt32(dr["UserProfileID"]),
                        Caption = dr["Caption"].ToString(),
                        ADAttributeId = Convert.ToInt32(dr["AttributeId"]),
                        IsCustomAttribute = Convert.ToBoolean(dr["IsCustomAttribute"]),
                        SectionId = (ADSelfServicePortal.Models.ADSection)dr["SectionId"],
                        DcId = Convert.ToInt32(dr["DcId"]),
                        AttributeName = dr["AttributeName"].ToString(),
                        IsEnable = Convert.ToBoolean(dr["IsEnable"]),
                        AttributeSettings = !hasItem ? new AttributeSettings() : new AttributeSettings
                        {
                            AttributeInputType = (ADSelfServicePortal.Models.AttributeInputType)dr["AttributeInputType"],
                            AttributeConfiguration = JsonConvert.DeserializeObject<AttributeConfiguration>(dr["AttributeConfigurationMetaInfo"].ToString()),
                            Id = Convert.ToInt32(dr["AttributeSettingID"])
                        },
                        AttributeValidator = !hasValidator ? new AttributeValidator() : new AttributeValidator
                        {
                            Id = Convert.ToInt32(dr["ValidatorID"]),
                            ValidatorName = dr["ValidatorName"].ToString(),
                            ValidatorType = (ADSelfServicePortal.Models.ValidatorType)dr["ValidatorType"],
                            ValidatorMetaInfo = JsonConvert.DeserializeObject<ValidatorMetaInfo>(dr["ValidatorMetaInfo"].ToString())
                        }
                    });

                }

                // The reader is disposed only on this path; an exception inside the loop skips
                // straight to the catch.
                dr.Dispose();

            }

            catch (Exception ex)

            {

                var method = MethodInfo.GetCurrentMethod();

                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("Method: {0}.{1}, Message:{2}", method.ReflectedType.Name, method.Name, ex.Message));

            }

            return list;

        }

        /// <summary>
        /// Fetches one profile attribute by its UserProfileID (attrId) for a controller, using the
        /// same procedure as GetAllADUserAttributes but without the section and enable parameters.
        /// If no row matches, the returned UserProfile keeps its defaults and its settings and
        /// validator stay null.
        /// </summary>
        public UserProfile GetADAttributeDetails(int dcId, int attrId)
        {

            // The JSON strings are kept here so that they can be parsed after the reader is
            // closed, outside the row loop.
            string attributeConfiguration = null, validatorMetaInfo = null;

            UserProfile up = new UserProfile();

            try

            {



                System.Collections.Hashtable ht = new System.Collections.Hashtable();
                ht["@DCId"] = dcId;
                ht["@userProfileId"] = attrId;
                using (var dr = ADSelfServicePortal.Helper.DataAccess.GetDataReader("spGetUserProfilesData", ht))
                {
                    if (dr.HasRows)
                    {
                        // Every row read overwrites the fields of up, so with several rows the
                        // returned values are those of the last row.
                        while (dr.Read())
                        {

                            int intOut;

                            // TryParse turns a NULL or non-numeric column into 0 instead of
                            // throwing. For example, a DBNull DcId gives an empty string, which
                            // fails to parse, so DcId becomes 0.
                            up.Id = Int32.TryParse(dr["UserProfileID"]?.ToString(), out intOut) ? intOut : 0;

                            up.DcId = Int32.TryParse(dr["DcId"]?.ToString(), out intOut) ? intOut : 0;

                            up.ADAttributeId = Int32.TryParse(dr["ADAttributeId"]?.ToString(), out intOut) ? intOut : 0;

                            up.Caption = dr["Caption"]?.ToString();

                            up.AttributeName = dr["AttributeName"]?.ToString();

                            // These three direct casts unbox the column values as they come. A
                            // NULL there throws, and the catch returns up as filled so far.
                            up.SectionId = (ADSelfServicePortal.Models.ADSection)dr["SectionId"];

                            up.IsCustomAttribute = (bool)dr["IsCustomAttribute"];

                            up.IsEnable = (bool)dr["IsEnable"];



                            up.AttributeSettings = new AttributeSettings();



                            // The setting id decides whether the input type and configuration JSON
                            // are read for this row.
                            if (int.TryParse(dr["AttributeSettingID"]?.ToString(), out intOut))

                            {

                                up.AttributeSettings.Id = intOut;

                                up.AttributeSettings.AttributeInputType = (ADSelfServicePortal.Models.AttributeInputType)dr["AttributeInputType"];

                                attributeConfiguration = dr["AttributeConfigurationMetaInfo"]?.ToString();

                            }



                            up.AttributeValidator = new AttributeValidator();



                            // The validator fields and metadata JSON are read only when
                            // ValidatorID parses as an int.
                            if (int.TryParse(dr["ValidatorID"]?.ToString(), out intOut))
                            {

                                up.AttributeValidator.Id = intOut;

                                up.AttributeValidator.ValidatorName = dr["ValidatorName"]?.ToString();

                                up.AttributeValidator.ValidatorType = (ADSelfServicePortal.Models.ValidatorType)dr["ValidatorType"];

                                validatorMetaInfo = dr["ValidatorMetaInfo"]?.ToString();

                            }

                        }
                    }
                }

                // Runs after the reader is disposed, using the strings saved during the read loop.
                // A setting or validator that no row had stays unset.
                if (attributeConfiguration != null)
                    up.AttributeSettings.AttributeConfiguration = JsonConvert.DeserializeObject<AttributeConfiguration>(attributeConfiguration);

                if (validatorMetaInfo != null)
                    up.AttributeValidator.ValidatorMetaInfo = JsonConvert.DeserializeObject<ValidatorMetaInfo>(validatorMetaInfo);

                



            }

            catch (Exception ex)

            {

                var method = MethodInfo.GetCurrentMethod();

                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("Method: {0}.{1}, Message:{2}", method.ReflectedType.Name, method.Name, ex.Message));

            }

            return up;

        }
        /// <summary>
        /// Lists enabled profile attributes of one controller, optionally limited to one section,
        /// using an inline query rather than a procedure. The default dcId of 0 filters on DcId =
        /// 0.
        /// </summary>
        public List<UserProfile> GetAllEnabledADUserAttributes(ADSelfServicePortal.Models.ADSection adSection, int dcId = 0)

        {

            List<UserProfile> list = new List<UserProfile>();

            try

            {

                using (SqlConnection cn = new SqlConnection(_connectionString))

                {

                    // dcId is an int, so concatenation only adds digits. For example, dcId 3
                    // yields "... where IsEnable=1 and DcId=3".
                    string qry = @"select UserProfileID,ADAttributeId,Caption,IsCustomAttribute,SectionId,DcId,AttributeName,IsEnable from UserProfiles(Nolock) where IsEnable=1 and DcId=" + dcId;

                    SqlCommand cmd = new SqlCommand(qry, cn);

                    // With ADSection.None there is no section filter. Any other value appends a
                    // SectionId condition as a parameter, and the command is recreated so that it
                    // carries the extended text.
                    if (adSection != ADSelfServicePortal.Models.ADSection.None)

                    {

                        qry = qry + " AND  SectionId=@SectionId";

                        cmd = new SqlCommand(qry, cn);

                        cmd.Parameters.AddWithValue("@SectionId", adSection);

                    }

                    cn.Open();

                    using (cmd)

                    {

                        using (SqlDataReader dr = cmd.ExecuteReader())

                        {

                            while (dr.Read())

                            {

                                UserProfile obj = new UserProfile();



                                obj.Id = int.Parse(dr["UserProfileID"].ToString());

                                obj.Caption = dr["Caption"].ToString();

                                // Each optional column is checked against an empty string first,
                                // so a NULL value leaves the property at its default instead of
                                // throwing.
                                if (!string.IsNullOrEmpty(dr["SectionId"].ToString()))

                                {

                                    obj.SectionId = (ADSelfServicePortal.Models.ADSection)dr["SectionId"];

                                }

                                if (!string.IsNullOrEmpty(dr["DcId"].ToString()))

                                {

                                    obj.DcId = int.Parse(dr["DcId"].ToString());

                                }

                                if (!string.IsNullOrEmpty(dr["AttributeName"].ToString()))

                                {

                                    obj.AttributeName = dr["AttributeName"].ToString();

                                }

                                if (!string.IsNullOrEmpty(dr["IsEnable"].ToString()))

                                {

                                    // bool.Parse accepts "True" or "False", which is the form a
                                    // SQL bit column takes when turned into a string.
                                    obj.IsEnable = bool.Parse(dr["IsEnable"].ToString());

                                }
                                list.Add(obj);

                            }



                        }

                    }

                }

            }

            catch (Exception ex)

            {

                var method = MethodInfo.GetCurrentMethod();

                _exceptionLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.SQL, string.Format("Method: {0}.{1}, Message:{2}", method.ReflectedType.Name, method.Name, ex.Message));

            }

            return list;

        }

    
        /// <summary>
        /// A name to check for duplicates must be given.
        /// </summary>
        private static bool UsernameCheck(string name, string domain) => !string.IsNullOrWhiteSpace(name);
    }
}
