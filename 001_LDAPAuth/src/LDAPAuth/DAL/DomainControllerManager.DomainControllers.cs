/*
 * Reads and inserts rows of the LDAPAccounts table for DomainControllerManager. Each row is mapped
 * onto DomainControllerModel, with the stored password decrypted through SecurePassword on read
 * and encrypted on write. The single-row and list reads open their own SqlConnection from
 * _connectionString with inline SQL, while OU permissions and inserts go through DataAccess stored
 * procedures. Each method catches any exception, logs it through _exceptionLogsBL with its class
 * and method name, and returns what it has built so far instead of throwing. AddDcRecord also
 * writes an audit entry through base.SaveLogs on both success and failure.
 */
using LDAPAuth.Helper;
using LDAPAuth.Models;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using ADSelfServicePortal.DAL;
using System.Collections;
using System.Runtime.CompilerServices;

namespace LDAPAuth.DAL
{
    public partial class DomainControllerManager : BusinessManagerBase
    {
        /// <summary>
        /// Keeping the method out of inlining lets MethodBase.GetCurrentMethod in the catch block
        /// report this method's own name in the error log.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DomainControllerModel GetDomain()
        {
            // The model is created before the try, so when no row matches or a query fails the
            // caller gets a model with default values rather than null.
            DomainControllerModel dc = new DomainControllerModel();
            try
            {
                using (SqlConnection objConnection = new SqlConnection(this._connectionString))
                {
                    // Picks the default row among type 1 controllers. Unlike
                    // GetDomainControllerDetails, this method leaves Configurations and
                    // ControllerType at their defaults.
                    string strSql = "SELECT  DomainControllerID, Domain, DCName, UserName, Password, DisplayName, SecurityType, Configurations,IsDefault FROM LDAPAccounts WHERE IsDefault = 1 AND DomainControllerType = 1";
                    SqlCommand objCommand = new SqlCommand(strSql, objConnection);
                    objConnection.Open();
                    // The command is created before the connection opens but is still disposed
                    // here together with its reader.
                    using (objCommand)
                    {
                        using (SqlDataReader dr = objCommand.ExecuteReader())
                        {
                            // Only the first row is read, and the query has no ORDER BY. If
                            // several rows carry IsDefault = 1, the row order the server returns
                            // decides which one is used.
                            if (dr.Read())
                            {
                                // A DBNull converts to an empty string, which makes int.Parse
                                // throw. That FormatException is caught below.
                                dc.Id = int.Parse(dr["DomainControllerID"].ToString());
                                dc.Domain = dr["Domain"].ToString();
                                dc.DCName = dr["DCName"].ToString();
                                dc.UserName = dr["UserName"].ToString();
                                // The column holds ciphertext, so after this line the model
                                // carries the plain-text password.
                                dc.Password = Helper.SecurePassword.Decrypt(dr["Password"].ToString());
                                dc.DisplayName = dr["DisplayName"].ToString();
                                dc.SecurityType = dr["SecurityType"].ToString();
                                // The WHERE clause restricts rows to IsDefault = 1, so this always
                                // yields 1 when a row was read.
                                dc.IsDefault = Convert.ToInt32(dr["IsDefault"]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MethodBase methodInformation = MethodBase.GetCurrentMethod();
                // The exception is swallowed after logging, and execution falls through to return
                // the partially or fully unfilled model.
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Resource.Error, methodInformation.ReflectedType.Name, methodInformation.Name, ex.Message));
            }
            return dc;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public DomainControllerModel GetDomainControllerDetails(int dcId)
        {
            DomainControllerModel dc = new DomainControllerModel();
            try
            {
                using (SqlConnection objConnection = new SqlConnection(this._connectionString))
                {
                    // Lookup by primary key with a parameter, so at most one row is expected and
                    // the id is never spliced into the SQL text.
                    string strSql = "SELECT  DomainControllerID, Domain, DCName, UserName, Password, DisplayName, SecurityType, Configurations,IsDefault ,DomainControllerType FROM LDAPAccounts WHERE DomainControllerID = @DomainControllerId";
                    SqlCommand objCommand = new SqlCommand(strSql, objConnection);
                    objCommand.Parameters.AddWithValue("@DomainControllerId", dcId);
                    objConnection.Open();
                    using (objCommand)
                    {
                        using (SqlDataReader dr = objCommand.ExecuteReader())
                        {
                            // For an unknown dcId no row is read and the returned model keeps its
                            // initial values.
                            if (dr.Read())
                            {
                                dc.Id = int.Parse(dr["DomainControllerID"].ToString());
                                dc.Domain = dr["Domain"].ToString();
                                dc.DCName = dr["DCName"].ToString();
                                dc.UserName = dr["UserName"].ToString();
                                dc.Password = Helper.SecurePassword.Decrypt(dr["Password"].ToString());
                                dc.DisplayName = dr["DisplayName"].ToString();
                                dc.SecurityType = dr["SecurityType"].ToString();
                                dc.Configurations = dr["Configurations"].ToString();
                                dc.IsDefault = Convert.ToInt32(dr["IsDefault"]);
                                // The integer is cast to the enum without a range check, so a
                                // stored value outside the enum is kept as-is.
                                dc.ControllerType = (DomainControllerType)Convert.ToInt32(dr["DomainControllerType"]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MethodBase methodInformation = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Resource.Error, methodInformation.ReflectedType.Name, methodInformation.Name, ex.Message));
            }
            return dc;
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<DomainControllerModel> GetDomainControllersList()
        {
            List<DomainControllerModel> domainControllers = new List<DomainControllerModel>(); ;
            try
            {
                using (SqlConnection objConnection = new SqlConnection(this._connectionString))
                {
                    // Returns every controller of every type without filtering. DisplayOrderID is
                    // selected, but the list is ordered by Id below.
                    string strSql = "SELECT DomainControllerID, Domain, DCName, UserName, Password, DisplayName, SecurityType, Configurations,IsDefault, DomainControllerType, DisplayOrderID FROM LDAPAccounts";
                    SqlCommand objCommand = new SqlCommand(strSql, objConnection);
                    objConnection.Open();
                    using (objCommand)
                    {
                        using (SqlDataReader dr = objCommand.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                DomainControllerModel dc = new DomainControllerModel();
                                dc.Id = int.Parse(dr["DomainControllerID"].ToString());
                                dc.Domain = dr["Domain"].ToString();
                                dc.DCName = dr["DCName"].ToString();
                                dc.UserName = dr["UserName"].ToString();
                                // Decryption runs once per row, so a row whose password cannot be
                                // decrypted ends the loop through the catch block.
                                dc.Password = Helper.SecurePassword.Decrypt(dr["Password"].ToString());
                                dc.DisplayName = dr["DisplayName"].ToString();
                                dc.SecurityType = dr["SecurityType"].ToString();
                                dc.Configurations = dr["Configurations"].ToString();
                                dc.IsDefault = Convert.ToInt32(dr["IsDefault"]);
                                // This is a direct unboxing cast, so it only succeeds when the
                                // column's runtime type matches the enum's underlying type.
                                // Otherwise InvalidCastException is caught and the rows added so
                                // far are returned unsorted.
                                dc.ControllerType = (DomainControllerType)dr["DomainControllerType"];
                                domainControllers.Add(dc);
                            }

                            if (domainControllers.Any())
                            {
                                // Sorts ascending by Id regardless of database order. For example,
                                // ids 5, 2, 9 come back as 2, 5, 9.
                                domainControllers = domainControllers.OrderBy(s => s.Id).ToList();
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                MethodBase methodInformation = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Resource.Error, methodInformation.ReflectedType.Name, methodInformation.Name, ex.Message));
            }
            return domainControllers;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<OUPermissionModel> GetDomainControllerOUPermissions(int dcId)
        {
            List<OUPermissionModel> lstOUPermissions = new List<OUPermissionModel>();
            try
            {
                // Parameters are passed as a name-to-value Hashtable that DataAccess.GetDataReader
                // maps onto the stored procedure call.
                Hashtable objParameters = new Hashtable() {
                    { "@DomainControllerId", dcId }
                };
                // The reader is not wrapped in using and is closed explicitly only after the loop
                // completes.
                SqlDataReader dr = DataAccess.GetDataReader("spGetDomainControllerOUPermissions", objParameters);
                while (dr.Read())
                {
                    // The casts to bool and DateTime require non-null values. A DBNull in either
                    // column throws, is caught, and leaves the list with the permissions read
                    // before it.
                    lstOUPermissions.Add(new OUPermissionModel
                    {
                        DomainControllerId = Convert.ToInt32(dr["DomainControllerId"]),
                        OuName = dr["OUName"].ToString(),
                        OUDN = dr["OUDN"].ToString(),
                        IncludeSubOus = (bool)dr["IncludeSubOus"],
                        DateAdded = (DateTime)dr["DateAdded"],
                    });
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                MethodBase methodInformation = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Resource.Error, methodInformation.ReflectedType.Name, methodInformation.Name, ex.Message));
            }
            return lstOUPermissions;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetLastDomain()
        {
            // The model serves only as a holder for the Id read below.
            DomainControllerModel dc = new DomainControllerModel();
            try
            {
                using (SqlConnection objConnection = new SqlConnection(this._connectionString))
                {
                    // Returns the highest DomainControllerID among type 1 rows, whether or not
                    // that row is the default one.
                    string strSql = "SELECT TOP 1 DomainControllerID FROM LDAPAccounts WHERE DomainControllerType = 1 ORDER BY DomainControllerID DESC";
                    SqlCommand objCommand = new SqlCommand(strSql, objConnection);
                    objConnection.Open();
                    using (objCommand)
                    {
                        using (SqlDataReader dr = objCommand.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                dc.Id = int.Parse(dr["DomainControllerID"].ToString());
                            }
                        }
                    }
                    // When no type 1 row exists, the model's initial Id is returned unchanged.
                    return dc.Id;
                }
            }
            catch (Exception ex)
            {
                MethodBase methodInformation = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Resource.Error, methodInformation.ReflectedType.Name, methodInformation.Name, ex.Message));
            }
            // Reached only after an exception, so 0 here signals a failed query.
            return 0;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public DomainControllerModel AddDcRecord(DomainControllerModel dcData)
        {
            // Declared outside the try so the finally block can close whichever reader the
            // variable holds last.
            SqlDataReader dr = null;
            try
            {
                Hashtable objParms = new Hashtable();
                objParms.Add("@Domain", dcData.Domain);
                objParms.Add("@DomainControllerId", dcData.Id);
                // Any returned row means a matching account already exists for this domain and id,
                // and the insert is skipped.
                dr = DataAccess.GetDataReader("spCheckLDAPAccountExists", objParms);
                if (dr.HasRows)
                {
                    // The early return skips the insert and the audit log; the finally block still
                    // closes this reader.
                    dcData.Action = "Exists";
                    return dcData;
                }
                objParms = new Hashtable();
                objParms.Add("@Domain", dcData.Domain);
                objParms.Add("@DCName", dcData.DCName);
                objParms.Add("@UserName", dcData.UserName);
                // Only the value sent to the database is encrypted here; dcData.Password still
                // holds plain text at this point.
                objParms.Add("@Password", SecurePassword.Encrypt(dcData.Password));
                objParms.Add("@DisplayName", dcData.DisplayName);
                objParms.Add("@SecurityType", dcData.SecurityType);
                objParms.Add("@IsDefault", dcData.IsDefault);
                objParms.Add("@DomainControllerType", dcData.ControllerType);
                // The first reader must be closed before the variable is reused, because the
                // finally block only closes the last reader assigned.
                dr.Close();
                dr = DataAccess.GetDataReader("spInsLDAPAccounts", objParms);
                // The procedure is expected to return the new DomainControllerId, and any id above
                // zero counts as success. If no row comes back, IsSuccess keeps whatever value the
                // caller's model already had.
                if (dr.Read())
                {
                    int domainControllerId = Convert.ToInt32(dr["DomainControllerId"]);
                    dcData.IsSuccess = (domainControllerId > 0);
                }
                if (dcData.IsSuccess)
                {
                    // Encrypting the model's password keeps plain text out of the audit entry and
                    // the returned model.
                    dcData.Password = SecurePassword.Encrypt(dcData.Password);
                    dcData.Action = dcData.ControllerType == DomainControllerType.LocalDc ? "AddDC" : "AddOfficeDomainDC";
                    // LocalDc controllers are audited as AddDC and all other types as
                    // AddOfficeDomain. The entry is marked successful and carries an empty user
                    // name and role 0.
                    base.SaveLogs((dcData.ControllerType == DomainControllerType.LocalDc ? AuditAction.AddDC : AuditAction.AddOfficeDomain), dcData.Action, true, new { data = dcData }, userName: "", userRole: 0);
                    return dcData;
                }
            }
            catch (Exception ex)
            {
                MethodBase methodInformation = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, string.Format(Resource.Error, methodInformation.ReflectedType.Name, methodInformation.Name, ex.Message));
            }
            finally
            {
                dr?.Close();
            }
            // Reached when the insert reported no success or an exception was caught, so the
            // failure path also returns the model with its password encrypted.
            dcData.Password = SecurePassword.Encrypt(dcData.Password);
            // Failure action names mirror the success ones by controller type, for example
            // AddFailureDC for LocalDc.
            dcData.Action = dcData.ControllerType == DomainControllerType.LocalDc ? "AddFailureDC" : "AddFailureOfficeDomainDC";
            base.SaveLogs((dcData.ControllerType == DomainControllerType.LocalDc ? AuditAction.AddDC : AuditAction.AddOfficeDomain), dcData.Action, false, new { data = dcData }, userName: "", userRole: 0);
            // Callers tell the outcomes apart by Action: Exists, an Add value, or an AddFailure
            // value.
            return dcData;
        }
    }
}
