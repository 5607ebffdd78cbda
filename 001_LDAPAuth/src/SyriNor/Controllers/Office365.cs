/*
 * Signs in to Office 365 through one shared PowerShell engine, using a stored admin account,
 * password and certificate thumbprint, and runs AzureAD, MSOnline and Exchange cmdlets against the
 * tenant. Each public operation follows the same path. It clears the last-error text, opens a
 * per-domain log through setupLogging, signs in lazily through InitializeRemoteRunspaceAndImport,
 * builds a single Command and passes it to RunCommand, then turns the returned PSObjects into
 * models, strings, bytes or a count. The engine in pse lives across calls on one instance and is
 * reused while its ErrorMsg is empty. strO365LastError is the shared error channel: RunCommand
 * rewrites it, the update methods derive their result from it, and GetError returns it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using LDAPAuth;
using ADSelfServicePortal.Models;

using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Collections;

namespace SyriNor.Controllers
{
    public class Office365 : IDisposable
    {
        /// <summary>
        /// The engine shared by every operation on this instance. It is null until the first
        /// sign-in and again after Dispose. When it is non-null but its ErrorMsg is not empty, the
        /// last sign-in failed, and the next initializer call disposes it and builds a replacement.
        /// </summary>
        private HCRemotePowerShellEngine pse;
        /// <summary>
        /// The account name handed to the engine at sign-in. It is read only when a new engine is
        /// built, so changing it does not affect an engine that has already signed in.
        /// </summary>
        private string strO365Username;
        /// <summary>
        /// The password that goes with strO365Username. Like the username, it is passed to the
        /// engine only when a new sign-in happens.
        /// </summary>
        private string strO365Password;
        /// <summary>
        /// The certificate thumbprint passed to the engine alongside the username and password. It
        /// is also written into the log as the detail text when a sign-in fails.
        /// </summary>
        private string strO365CertThumbprint;
        /// <summary>
        /// Holds the last error or status text. Public operations set it to empty on entry, and
        /// RunCommand then overwrites it with the engine's ErrorMsg. The update methods treat an
        /// empty value after RunCommand as success, and GetError returns whatever is left here.
        /// </summary>
        private string strO365LastError;
        private string strO365Config;
        /// <summary>
        /// Replaced by setupLogging at the start of each operation and closed when the operation
        /// ends. Every use checks it for null because setupLogging leaves it unchanged if it
        /// throws.
        /// </summary>
        private Logging Log;
        /// <summary>
        /// setupLogging compares this value exactly against "Error", "Success" and "Complete". The
        /// empty value that both constructors set matches none of them, so the level stays at its
        /// Error default.
        /// </summary>
        private string strLogLevel;

        /// <summary>
        /// Starts empty, and the first setupLogging call fills it from
        /// GeneralHelper.GetOffice365LogPath. After that it is reused as the log-file name prefix
        /// for the rest of the instance's life.
        /// </summary>
        private string strLogPath;

        /// <summary>
        /// Uses the configured admin account and thumbprint values. No engine is created here; the
        /// first operation signs in when it needs to.
        /// </summary>
        public Office365()
        {
            this.strO365Username = "<O365_ADMIN_USERNAME>";
            this.strO365Password = "<O365_ADMIN_PASSWORD>";
            this.strLogLevel = "";
            this.strLogPath = "";
            this.strO365Config = "<O365_CONFIG>";
            this.strO365CertThumbprint = "<O365_CERT_THUMBPRINT>";
            this.strO365LastError = "";
            this.pse = null;
        }

        /// <summary>
        /// Same as the default constructor except that the caller supplies the account and
        /// password. The configured thumbprint is still used, so the engine receives all three
        /// values at sign-in.
        /// </summary>
        public Office365(string szUser, string szPassword)
        {
            this.strO365Username = szUser;
            this.strO365Password = szPassword;
            this.strLogLevel = "";
            this.strLogPath = "";
            this.strO365Config = "<O365_CONFIG>";
            this.strO365CertThumbprint = "<O365_CERT_THUMBPRINT>";
            this.strO365LastError = "";
            this.pse = null;
        }

        /// <summary>
        /// Releases the engine and sets pse to null so the next initializer call builds a fresh
        /// one. A second call does nothing further because pse is already null. The initializers
        /// also call this before every new sign-in.
        /// </summary>
        public void Dispose()
        {
            if (pse != null)
            {
                pse.Dispose();
            }

            this.pse = null;
        }


        /// <summary>
        /// Returns the text left by the most recent operation. After a completed RunCommand this is
        /// the engine's ErrorMsg, after a caught exception it is the exception's message, and after
        /// an empty or null result it is a message naming the domain.
        /// </summary>
        public string GetError()
        {
            return this.strO365LastError;
        }

        /// <summary>
        /// Follows the same rule as InitializeRemoteRunspaceAndImport: an existing engine that signed
        /// in counts as success and is reused without reconnecting.
        /// </summary>
        private bool initializeRemoteRunspace(string username, string password, string thumbprint, bool disableTelemetry = true)
        {
            bool bReturn = false;

            if (this.pse != null && string.IsNullOrEmpty(this.pse.ErrorMsg))
            {
                bReturn = true;
            }
            else
            {
                // An engine whose sign-in failed is released and a new one signs in.
                this.Dispose();
                this.pse = new HCRemotePowerShellEngine();

                // Only this branch refreshes strO365LastError. When an engine is reused, the field
                // keeps whatever an earlier call left in it.
                bReturn = this.pse.InitializeRemoteRunspace(username, password, thumbprint, disableTelemetry);
                this.strO365LastError = this.pse.ErrorMsg;
            }

            return bReturn;
        }

        /// <summary>
        /// Once pse has signed in, this returns true without calling the engine again. A later call that
        /// asks for a different typeOfModule does not import that module here, so the first call on
        /// an instance decides what gets loaded.
        /// </summary>
        private bool InitializeRemoteRunspaceAndImport(string username, string password, string thumbprint, ModuleType typeOfModule, bool loadAllModules = false, bool disableTelemetry = true, bool checkUser = true)
        {
            bool bReturn = false;

            if (this.pse != null && string.IsNullOrEmpty(this.pse.ErrorMsg))
            {
                bReturn = true;
            }
            else
            {
                // pse is assigned before initialization runs, so it stays non-null even if
                // InitializeRemoteRunspaceAndImport returns false; its error makes the next call
                // sign in again.
                // An engine whose sign-in failed is released and a new one signs in.
                this.Dispose();
                this.pse = new HCRemotePowerShellEngine();

                bReturn = pse.InitializeRemoteRunspaceAndImport(username, password, thumbprint, typeOfModule, loadAllModules, disableTelemetry, checkUser);
                // Copying the engine's message here lets the public methods' failure branches and
                // GetError report the sign-in error text.
                this.strO365LastError = this.pse.ErrorMsg;
            }

            return bReturn;
        }

        /// <summary>
        /// Builds the engine with the stored account and certificate, loading all AzureAD modules
        /// and passing checkUser as false. If an engine already signed in, this returns true without
        /// checking anything. error is written only when the engine reports a non-blank message, so
        /// the caller's value is otherwise left as it was.
        /// </summary>
        public bool ValidateCredentials(string domainName, ref string error)
        {
            bool bReturn = false;

            if (this.pse != null && string.IsNullOrEmpty(this.pse.ErrorMsg))
            {
                bReturn = true;
            }
            else
            {
                // An engine whose sign-in failed is released and a new one signs in.
                this.Dispose();
                this.pse = new HCRemotePowerShellEngine();

                // Passes true for loadAllModules, true for disableTelemetry and false for
                // checkUser, unlike the public query methods, which use the defaults.
                bReturn = pse.InitializeRemoteRunspaceAndImport(strO365Username, strO365Password, strO365CertThumbprint, ModuleType.AzureAD, true, true, false);
                this.strO365LastError = this.pse.ErrorMsg;

                if (!string.IsNullOrWhiteSpace(this.strO365LastError))
                {
                    error = this.strO365LastError;
                    // The log is opened only on failure, so a successful check writes nothing.
                    // This branch also closes the log itself because the method has no finally
                    // block.
                    setupLogging(domainName);
                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "GetOffice365Domain", string.Format("Get Office 365 domain:{0}", domainName), Logging.resType.Exception, this.strO365LastError);
                        this.Log.Close();
                    }
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Builds a new Logging for domainName on every call. The file name joins strLogPath,
        /// domainName and today's date in M-d-yyyy form with underscores and adds ".txt", so each
        /// domain gets one file per day. For example, prefix "logs\o365" and domain "example.com"
        /// give "logs\o365_example.com_" followed by the date and ".txt". Any exception is
        /// swallowed and leaves Log unchanged.
        /// </summary>
        private void setupLogging(string domainName)
        {
            try
            {
                // Error is the level used when strLogLevel holds anything other than the three
                // names tested below, including the empty string.
                Logging.logType logResult = Logging.logType.Error;

                // The path is looked up once per instance and then cached in strLogPath.
                if (string.IsNullOrWhiteSpace(this.strLogPath))
                {
                    this.strLogPath = LDAPAuth.Helper.GeneralHelper.GetOffice365LogPath();
                }

                if (this.strLogLevel == "Error")
                {
                    logResult = Logging.logType.Error;
                }
                else if (this.strLogLevel == "Success")
                {
                    logResult = Logging.logType.Success;
                }
                else if (this.strLogLevel == "Complete")
                {
                    logResult = Logging.logType.Complete;
                }

                // DateTime.Now uses the server's local clock, so the date part of the file name
                // follows local time.
                this.Log = new Logging(string.Format("{0}_{1}_{2}.txt", this.strLogPath, domainName, DateTime.Now.ToString("M-d-yyyy")), logResult);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists the tenant's domains with Get-AzureADDomain and appends one AcceptedDomains to
        /// domainsList per result. It returns true only when at least one domain comes back.
        /// szDomainName is not sent to the cmdlet; it serves only as the log-file name and in
        /// messages. domainsList must already exist because items are appended to it, not replaced.
        /// </summary>
        public bool GetOffice365Domains(string szDomainName, ref List<AcceptedDomains> domainsList)
        {
            bool bReturn = false;

            // Clearing the field first means a message from an earlier call on the same instance
            // is not reported for this one.
            this.strO365LastError = string.Empty;
            setupLogging(szDomainName);
            try
            {

                if (this.InitializeRemoteRunspaceAndImport(this.strO365Username, this.strO365Password, this.strO365CertThumbprint, ModuleType.AzureAD))
                {
                    Command cmd = new Command("Get-AzureADDomain");

                    List<Command> cmds = new List<Command>() { cmd };
                    // RunCommand resets strO365LastError and then sets it to the engine's
                    // ErrorMsg. The branches below overwrite it again on empty or null results.
                    ICollection<PSObject> results = this.RunCommand(cmds, ModuleType.AzureAD);

                    if (results != null)
                    {
                        if (results.Count > 0)
                        {
                            string jsonString = string.Empty;
                            foreach (PSObject result in results)
                            {
                                // Each result's BaseObject is serialized to JSON and read back as
                                // AcceptedDomains. Newtonsoft matches property names
                                // case-insensitively by default and ignores unmatched ones, so
                                // only the properties that AcceptedDomains declares are kept.
                                jsonString = JsonConvert.SerializeObject(result.BaseObject);
                                domainsList.Add(JsonConvert.DeserializeObject<AcceptedDomains>(jsonString));
                            }
                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-AzureADDomain", String.Format("Get Office 365 domain:{0}, Total Office 365 Domains count:{1}", szDomainName, results.Count), Logging.resType.Success);
                            }
                            bReturn = true;
                        }
                        else
                        {
                            // An empty result counts as failure and returns false with a message
                            // naming the domain.
                            this.strO365LastError = string.Format("Not enabled domain in Office365:{0}", szDomainName);

                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-AzureADDomain", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Nothing found, possibly not licensed");
                            }
                        }
                    }
                    else
                    {
                        // A null result is handled like an empty one, but the log records it
                        // differently so the two cases can be told apart.
                        strO365LastError = string.Format("Not enabled domain in Office365:{0}", szDomainName);

                        if (this.Log != null)
                        {
                            this.Log.Log(Logging.actType.SystemOps, "Get-AzureADDomain", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Number returned was null"); ;
                        }
                    }
                }
                else
                {
                    bReturn = false;
                    // Sign-in failed, so the error comes straight from the engine. pse is non-null
                    // here because the initializer always assigns it before signing in, unless an
                    // earlier sign-in is being reused.
                    this.strO365LastError = this.pse.ErrorMsg;

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "RemoteRunspaceAuthOk", this.strO365CertThumbprint, Logging.resType.Error, this.strO365LastError);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches exceptions from RunCommand, the JSON round trip and the list. Any
                // domains added before the exception stay in domainsList even though the method
                // returns false.
                bReturn = false;
                this.strO365LastError = ex.Message;

                if (this.Log != null)
                {
                    this.Log.Log(Logging.actType.SystemOps, "Get-AzureADDomain", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Exception, this.strO365LastError);
                }
            }
            finally
            {
                if (this.Log != null)
                {
                    // Runs on every path, so each call closes the log file that setupLogging
                    // opened for it.
                    this.Log.Close();
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Runs Get-MsolUser filtered by domain and search string and appends each result's
        /// UserPrincipalName to usersList. It returns true only when at least one user matches.
        /// This overload asks for the MsOnline module, while most other operations ask for AzureAD.
        /// </summary>
        public bool GetUser(string szDomainName, string searchFilter, ref List<string> usersList)
        {
            bool bReturn = false;

            this.strO365LastError = string.Empty;
            setupLogging(szDomainName);
            try
            {
                if (this.InitializeRemoteRunspaceAndImport(this.strO365Username, this.strO365Password, this.strO365CertThumbprint, ModuleType.MsOnline))
                {
                    Command cmd = new Command("Get-MsolUser");
                    cmd.Parameters.Add("DomainName", szDomainName);
                    // SearchString is passed exactly as given, so an empty or null filter is left
                    // for the cmdlet to interpret.
                    cmd.Parameters.Add("SearchString", searchFilter);

                    List<Command> cmds = new List<Command>() { cmd };
                    ICollection<PSObject> results = this.RunCommand(cmds, ModuleType.MsOnline);

                    if (results != null)
                    {
                        if (results.Count > 0)
                        {
                            foreach (PSObject result in results)
                            {
                                // A result without a UserPrincipalName member, or with a null
                                // value, throws here. The catch turns that into a false return
                                // with the exception text, and names already added stay in
                                // usersList.
                                usersList.Add(result.Members["UserPrincipalName"].Value.ToString());
                            }
                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-MsolUser", String.Format("Get Office 365 domain:{0}, Total Office 365 Domain Users count:{1}", szDomainName, results.Count), Logging.resType.Success);
                            }
                            bReturn = true;
                        }
                        else
                        {
                            this.strO365LastError = string.Format("No office 365 Users Found in domain:{0}", szDomainName);

                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-MsolUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Nothing found, possibly not licensed");
                            }
                        }
                    }
                    else
                    {
                        this.strO365LastError = string.Format("No office 365 Users Found in domain:{0}", szDomainName);

                        if (this.Log != null)
                        {
                            this.Log.Log(Logging.actType.SystemOps, "Get-MsolUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Number returned was null"); ;
                        }
                    }

                }
                else
                {
                    bReturn = false;
                    this.strO365LastError = this.pse.ErrorMsg;

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "RemoteRunspaceAuthOk", this.strO365CertThumbprint, Logging.resType.Error, this.strO365LastError);
                    }
                }
            }
            catch (Exception ex)
            {
                bReturn = false;
                this.strO365LastError = ex.Message;

                if (this.Log != null)
                {
                    this.Log.Log(Logging.actType.SystemOps, "Get-MsolUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Exception, this.strO365LastError);
                }
            }
            finally
            {
                if (this.Log != null)
                {
                    this.Log.Close();
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Looks up one user with Get-AzureADUser by ObjectId and returns that user's object as a
        /// JSON string in user. loadAllModules only matters when this call triggers a new sign-in;
        /// an engine that already signed in is reused as it is.
        /// </summary>
        public bool GetUser(string szDomainName, string uniqueIdentifier, ref string user, ref string errorMsg, bool loadAllModules = false)
        {
            bool bReturn = false;

            this.strO365LastError = string.Empty;
            setupLogging(szDomainName);
            try
            {
                if (this.InitializeRemoteRunspaceAndImport(this.strO365Username, this.strO365Password, this.strO365CertThumbprint, ModuleType.AzureAD, loadAllModules))
                {
                    Command cmd = new Command("Get-AzureADUser");
                    // uniqueIdentifier is sent as the ObjectId value without any check, so a blank
                    // value is left to the cmdlet to reject.
                    cmd.Parameters.Add("ObjectId", uniqueIdentifier);

                    List<Command> cmds = new List<Command>() { cmd };
                    ICollection<PSObject> results = this.RunCommand(cmds, ModuleType.AzureAD);

                    if (results != null)
                    {
                        if (results.Count > 0)
                        {
                            foreach (PSObject result in results)
                            {
                                // If the cmdlet returns more than one object, each one overwrites
                                // user, so only the last result is kept.
                                user = JsonConvert.SerializeObject(result.BaseObject);
                            }
                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}, Total Office 365 Domain Users count:{1}", szDomainName, results.Count), Logging.resType.Success);
                            }
                            bReturn = true;
                        }
                        else
                        {
                            // On an empty or null result, user keeps the value the caller passed
                            // in.
                            this.strO365LastError = string.Format("No office 365 Users Found in domain:{0}", szDomainName);

                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Nothing found, possibly not licensed");
                            }
                        }
                    }
                    else
                    {
                        this.strO365LastError = string.Format("No office 365 Users Found in domain:{0}", szDomainName);

                        if (this.Log != null)
                        {
                            this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Number returned was null"); ;
                        }
                    }

                }
                else
                {
                    bReturn = false;
                    this.strO365LastError = this.pse.ErrorMsg;

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "RemoteRunspaceAuthOk", this.strO365CertThumbprint, Logging.resType.Error, this.strO365LastError);
                    }
                }
            }
            catch (Exception ex)
            {
                bReturn = false;
                this.strO365LastError = ex.Message;

                if (this.Log != null)
                {
                    this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Exception, this.strO365LastError);
                }
            }
            finally
            {
                // Setting errorMsg in finally gives the caller the message on every path,
                // including exceptions. On success it holds whatever RunCommand left from the
                // engine.
                errorMsg = this.strO365LastError;
                if (this.Log != null)
                {
                    this.Log.Close();
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Fetches every user in the tenant with Get-AzureADUser -All and appends each one to
        /// usersList as an Office365Model built by a JSON round trip. The cmdlet call is not
        /// filtered by szDomainName; the domain appears only in log names and messages.
        /// </summary>
        public bool GetAllUsers(string szDomainName, ref List<Office365Model> usersList)
        {
            bool bReturn = false;

            this.strO365LastError = string.Empty;
            setupLogging(szDomainName);

            try
            {
                if (this.InitializeRemoteRunspaceAndImport(this.strO365Username, this.strO365Password, this.strO365CertThumbprint, ModuleType.AzureAD))
                {
                    Command cmd = new Command("Get-AzureADUser");
                    // All is passed as a bool parameter value, as if the switch had been given on
                    // the command line, so the cmdlet returns every user instead of a limited
                    // page.
                    cmd.Parameters.Add("All", true);

                    List<Command> cmds = new List<Command>() { cmd };
                    ICollection<PSObject> results = this.RunCommand(cmds, ModuleType.AzureAD);

                    string jsonString;
                    if (results != null)
                    {
                        if (results.Count > 0)
                        {
                            foreach (PSObject result in results)
                            {
                                jsonString = JsonConvert.SerializeObject(result.BaseObject);
                                // Property names in the serialized object are matched against
                                // Office365Model members. Members with no matching property keep
                                // their defaults.
                                usersList.Add(JsonConvert.DeserializeObject<Office365Model>(jsonString));
                            }
                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}, Total Office 365 Domain Users count:{1}", szDomainName, results.Count), Logging.resType.Success);
                            }
                            bReturn = true;
                        }
                        else
                        {
                            this.strO365LastError = string.Format("No office 365 Users Found in domain:{0}", szDomainName);

                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Nothing found, possibly not licensed");
                            }
                        }
                    }
                    else
                    {
                        this.strO365LastError = string.Format("No office 365 Users Found in domain:{0}", szDomainName);

                        if (this.Log != null)
                        {
                            this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Number returned was null"); ;
                        }
                    }

                }
                else
                {
                    bReturn = false;
                    this.strO365LastError = this.pse.ErrorMsg;

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "RemoteRunspaceAuthOk", this.strO365CertThumbprint, Logging.resType.Error, this.strO365LastError);
                    }
                }
            }
            catch (Exception ex)
            {
                bReturn = false;
                this.strO365LastError = ex.Message;

                if (this.Log != null)
                {
                    this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Exception, this.strO365LastError);
                }
            }
            finally
            {
                if (this.Log != null)
                {
                    this.Log.Close();
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Counts the tenant's users by fetching all of them with Get-AzureADUser -All, so the cost
        /// grows with the size of the tenant. For example, 250 returned objects set count to 250
        /// and return true. With zero results or a failure, count keeps the caller's value and the
        /// method returns false.
        /// </summary>
        public bool GetOffice365UsersCount(string szDomainName, ref int count)
        {

            bool bReturn = false;

            this.strO365LastError = string.Empty;
            setupLogging(szDomainName);

            try
            {
                if (this.InitializeRemoteRunspaceAndImport(this.strO365Username, this.strO365Password, this.strO365CertThumbprint, ModuleType.AzureAD))
                {
                    Command cmd = new Command("Get-AzureADUser");
                    cmd.Parameters.Add("All", true);

                    List<Command> cmds = new List<Command>() { cmd };
                    ICollection<PSObject> results = this.RunCommand(cmds, ModuleType.AzureAD);

                    if (results != null)
                    {
                        if (results.Count > 0)
                        {
                            // results.Count is the number of PSObjects the pipeline returned,
                            // which is one per user object.
                            count =  results.Count;
                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}, Total Office 365 Domain Users count:{1}", szDomainName, results.Count), Logging.resType.Success);
                            }
                            bReturn = true;
                        }
                        else
                        {
                            this.strO365LastError = string.Format("No office 365 Users Found in domain:{0}", szDomainName);

                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Nothing found, possibly not licensed");
                            }
                        }
                        
                    }
                    else
                    {
                        this.strO365LastError = string.Format("No office 365 Users Found in domain:{0}", szDomainName);

                        if (this.Log != null)
                        {
                            this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Number returned was null"); ;
                        }
                    }

                }
                else
                {
                    bReturn = false;
                    this.strO365LastError = this.pse.ErrorMsg;

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "RemoteRunspaceAuthOk", this.strO365CertThumbprint, Logging.resType.Error, this.strO365LastError);
                    }
                }
            }
            catch (Exception ex)
            {
                bReturn = false;
                this.strO365LastError = ex.Message;

                if (this.Log != null)
                {
                    this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Exception, this.strO365LastError);
                }
            }
            finally
            {
                if (this.Log != null)
                {
                    this.Log.Close();
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Reads a user's photo with the Exchange Get-UserPhoto cmdlet and returns the PictureData
        /// bytes. It needs the Exchange module, which is imported only if this call causes a new
        /// sign-in.
        /// </summary>
        public bool GetUserThumbnailPhoto(string szDomainName, string userPrincipleName, ref byte[] imgBytes)
        {
            bool bReturn = false;

            this.strO365LastError = string.Empty;
            setupLogging(szDomainName);

            try
            {
                if (this.InitializeRemoteRunspaceAndImport(this.strO365Username, this.strO365Password, this.strO365CertThumbprint, ModuleType.Exchange))
                {
                    Command cmd = new Command("Get-UserPhoto");
                    cmd.Parameters.Add("Identity", userPrincipleName);

                    List<Command> cmds = new List<Command>() { cmd };
                    ICollection<PSObject> results = this.RunCommand(cmds, ModuleType.Exchange);

                    if (results != null)
                    {
                        if (results.Count > 0)
                        {
                            foreach (PSObject result in results)
                            {
                                // The value is cast directly to byte[], so a missing member or a
                                // value of another type throws and the catch returns false. When
                                // several results come back, the last one wins.
                                imgBytes = (byte[])result.Members["PictureData"].Value;
                            }
                           
                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}, Total Office 365 Domain Users count:{1}", szDomainName, results.Count), Logging.resType.Success);
                            }
                            bReturn = true;
                        }
                        else
                        {
                            // On an empty or null result, imgBytes keeps the array the caller
                            // passed in.
                            this.strO365LastError = string.Format("No office 365 Users Found in domain:{0}", szDomainName);

                            if (this.Log != null)
                            {
                                this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Nothing found, possibly not licensed");
                            }
                        }

                    }
                    else
                    {
                        this.strO365LastError = string.Format("No office 365 Users Found in domain:{0}", szDomainName);

                        if (this.Log != null)
                        {
                            this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Information, "Number returned was null"); ;
                        }
                    }

                }
                else
                {
                    bReturn = false;
                    this.strO365LastError = this.pse.ErrorMsg;

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "RemoteRunspaceAuthOk", this.strO365CertThumbprint, Logging.resType.Error, this.strO365LastError);
                    }
                }
            }
            catch (Exception ex)
            {
                bReturn = false;
                this.strO365LastError = ex.Message;

                if (this.Log != null)
                {
                    this.Log.Log(Logging.actType.SystemOps, "Get-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Exception, this.strO365LastError);
                }
            }
            finally
            {
                if (this.Log != null)
                {
                    this.Log.Close();
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Replaces a user's photo with Set-UserPhoto. Success is judged from the error text that
        /// RunCommand leaves, not from the returned objects.
        /// </summary>
        public bool SetUserThumbnailPhoto(string szDomainName, string userPrincipleName, Byte[] imgBytes)
        {
            bool bReturn = false;

            this.strO365LastError = string.Empty;
            setupLogging(szDomainName);

            try
            {
                if (this.InitializeRemoteRunspaceAndImport(this.strO365Username, this.strO365Password, this.strO365CertThumbprint, ModuleType.Exchange))
                {
                    Command cmd = new Command("Set-UserPhoto");
                    cmd.Parameters.Add("Identity", userPrincipleName);
                    // The byte array is passed unchanged, so its size and image format are left
                    // for the cmdlet to check.
                    cmd.Parameters.Add("PictureData", imgBytes);
                    // Confirm set to false stops the cmdlet from waiting for an interactive
                    // confirmation, which a pipeline run from code could not answer.
                    cmd.Parameters.Add("Confirm", false);     

                    List<Command> cmds = new List<Command>() { cmd };
                    ICollection<PSObject> results = this.RunCommand(cmds, ModuleType.Exchange);


                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "Set-UserPhoto", String.Format("Get Office 365 domain:{0}, Total Office 365 Domain Users count:{1}", szDomainName, results.Count), Logging.resType.Success);
                    }
                    // RunCommand leaves the engine's ErrorMsg in strO365LastError, so an empty
                    // message means true and any text means false.
                    bReturn = string.IsNullOrEmpty(this.strO365LastError);
                }
                else
                {
                    bReturn = false;
                    this.strO365LastError = this.pse.ErrorMsg;

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "RemoteRunspaceAuthOk", this.strO365CertThumbprint, Logging.resType.Error, this.strO365LastError);
                    }
                }
            }
            catch (Exception ex)
            {
                bReturn = false;
                this.strO365LastError = ex.Message;

                if (this.Log != null)
                {
                    this.Log.Log(Logging.actType.SystemOps, "Set-UserPhoto", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Exception, this.strO365LastError);
                }
            }
            finally
            {
                if (this.Log != null)
                {
                    this.Log.Close();
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Updates a user through Set-AzureADUser with a caller-supplied set of properties. Every
        /// element of parameters must be a KeyValuePair&lt;string, object&gt;, because the foreach
        /// casts each element. Any other element type throws InvalidCastException, which the catch
        /// turns into false. userPrincipleName is sent as the ObjectId value.
        /// </summary>
        public bool SetUserProfile(string szDomainName, string userPrincipleName, ArrayList parameters)
        {
            bool bReturn = false;

            this.strO365LastError = string.Empty;
            setupLogging(szDomainName);
            try
            {
                if (this.InitializeRemoteRunspaceAndImport(this.strO365Username, this.strO365Password, this.strO365CertThumbprint, ModuleType.AzureAD))
                {
                    Command cmd = new Command("Set-AzureADUser");
                    cmd.Parameters.Add("ObjectId", userPrincipleName);

                    String curPropValue = null;
                    foreach (KeyValuePair<string, object> kv in parameters)
                    {
                        // Non-string values, such as a bool or a collection, are passed through
                        // unchanged. A null Value throws on GetType, and the catch handles that
                        // too.
                        if (!kv.Value.GetType().Equals(typeof(String)))
                        {
                            cmd.Parameters.Add(kv.Key, kv.Value);
                            continue;
                        }

                        curPropValue = (String) kv.Value;
                        // Blank or whitespace strings are sent as null. For example,
                        // ("Department", "") becomes Department = null, while ("City", "Oslo") is
                        // sent as "Oslo".
                        cmd.Parameters.Add(kv.Key, string.IsNullOrWhiteSpace(curPropValue) ? null : curPropValue);
                    }

                    List<Command> cmds = new List<Command>() { cmd };
                    ICollection<PSObject> results = this.RunCommand(cmds, ModuleType.AzureAD);

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "Set-AzureADUser", String.Format("Get Office 365 domain:{0}, Total Office 365 Domain Users count:{1}", szDomainName, results.Count), Logging.resType.Success);
                    }
                    // As with the photo update, the result depends on whether RunCommand left an
                    // empty error string.
                    bReturn = string.IsNullOrEmpty(this.strO365LastError);

                }
                else
                {
                    bReturn = false;
                    this.strO365LastError = this.pse.ErrorMsg;

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "RemoteRunspaceAuthOk", this.strO365CertThumbprint, Logging.resType.Error, this.strO365LastError);
                    }
                }
            }
            catch (Exception ex)
            {
                bReturn = false;
                this.strO365LastError = ex.Message;

                if (this.Log != null)
                {
                    this.Log.Log(Logging.actType.SystemOps, "Set-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Exception, this.strO365LastError);
                }
            }
            finally
            {
                if (this.Log != null)
                {
                    this.Log.Close();
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Sets a new password for a user with Set-AzureADUserPassword. The plain-text password is
        /// converted to a SecureString before it reaches the command.
        /// </summary>
        public bool UpdateUserPassword(string szDomainName, string userPrincipleName, string newPassword)
        {
            bool bReturn = false;

            this.strO365LastError = string.Empty;
            setupLogging(szDomainName);
            try
            {
                if (this.InitializeRemoteRunspaceAndImport(this.strO365Username, this.strO365Password, this.strO365CertThumbprint, ModuleType.AzureAD))
                {
                    // Helper.stringToSecureString produces the SecureString type that the cmdlet's
                    // Password parameter takes, so the plain string is not sent as that parameter.
                    SecureString passwordSecureString = Helper.stringToSecureString(newPassword);

                    Command cmd = new Command("Set-AzureADUserPassword");                    
                    cmd.Parameters.Add("Password", passwordSecureString);
                    cmd.Parameters.Add("ObjectId", userPrincipleName);


                    List<Command> cmds = new List<Command>() { cmd };
                    ICollection<PSObject> results = this.RunCommand(cmds, ModuleType.AzureAD);

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "Set-AzureADUserPassword", String.Format("Get Office 365 domain:{0}, Total Office 365 Domain Users count:{1}", szDomainName, results.Count), Logging.resType.Success);
                    }
                    // True only when the engine reported no error text after running the command.
                    bReturn = string.IsNullOrEmpty(this.strO365LastError);

                }
                else
                {
                    bReturn = false;
                    this.strO365LastError = this.pse.ErrorMsg;

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "RemoteRunspaceAuthOk", this.strO365CertThumbprint, Logging.resType.Error, this.strO365LastError);
                    }
                }
            }
            catch (Exception ex)
            {
                bReturn = false;
                this.strO365LastError = ex.Message;

                if (this.Log != null)
                {
                    this.Log.Log(Logging.actType.SystemOps, "Set-AzureADUserPassword", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Exception, this.strO365LastError);
                }
            }
            finally
            {
                if (this.Log != null)
                {
                    this.Log.Close();
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Sets AccountEnabled to true on the user given by userPrincipleName, so a disabled
        /// account becomes enabled. No other property is changed.
        /// </summary>
        public bool UnlockUserAccount(string szDomainName, string userPrincipleName)
        {
            bool bReturn = false;

            this.strO365LastError = string.Empty;
            setupLogging(szDomainName);
            try
            {
                if (this.InitializeRemoteRunspaceAndImport(this.strO365Username, this.strO365Password, this.strO365CertThumbprint, ModuleType.AzureAD))
                {
                    Command cmd = new Command("Set-AzureADUser");
                    cmd.Parameters.Add("ObjectId", userPrincipleName);
                    cmd.Parameters.Add("AccountEnabled", true);


                    List<Command> cmds = new List<Command>() { cmd };
                    ICollection<PSObject> results = this.RunCommand(cmds, ModuleType.AzureAD);

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "Set-AzureADUser", String.Format("Get Office 365 domain:{0}, Total Office 365 Domain Users count:{1}", szDomainName, results.Count), Logging.resType.Success);
                    }
                    // As with the other updates, success means that RunCommand left
                    // strO365LastError empty.
                    bReturn = string.IsNullOrEmpty(this.strO365LastError);

                }
                else
                {
                    bReturn = false;
                    this.strO365LastError = this.pse.ErrorMsg;

                    if (this.Log != null)
                    {
                        this.Log.Log(Logging.actType.SystemOps, "RemoteRunspaceAuthOk", this.strO365CertThumbprint, Logging.resType.Error, this.strO365LastError);
                    }
                }
            }
            catch (Exception ex)
            {
                bReturn = false;
                this.strO365LastError = ex.Message;

                if (this.Log != null)
                {
                    this.Log.Log(Logging.actType.SystemOps, "Set-AzureADUser", String.Format("Get Office 365 domain:{0}", szDomainName), Logging.resType.Exception, this.strO365LastError);
                }
            }
            finally
            {
                if (this.Log != null)
                {
                    this.Log.Close();
                }
            }

            return bReturn;
        }

        #region powershell commands

        public string GetApplicationExtensionAttributes(string applicationId)
        {
            return string.Empty;
        }

        /// <summary>
        /// Runs the command list on the engine's pipeline for the given module and returns the raw
        /// PSObjects. It needs pse to be set already, so callers sign in through an initializer
        /// first; a null pse throws. Error-stream records are collected into strO365LastError, and
        /// in every other case the field ends up holding the engine's ErrorMsg, which the update
        /// methods test for emptiness.
        /// </summary>
        public ICollection<PSObject> RunCommand(List<Command> cmd, ModuleType moduleType)
        {
            this.strO365LastError = "";

            ICollection<PSObject> results = null;
            PipelineReader<object> errors;

            // errors receives the pipeline's error stream, and moduleType tells the engine which
            // module's session should run the commands.
            results = pse.PipelineInvoke(cmd, out errors, moduleType);

            if (errors != null && errors.Count > 0)
            {
                // Every error record on the stream adds its message.
                foreach (object errmsg in errors.NonBlockingRead())
                {
                    // Messages are joined with no separator. For example, two records "A" and "B"
                    // produce "AB". The method then returns early, so the engine's ErrorMsg does
                    // not replace this text.
                    this.strO365LastError += errmsg;
                }

                return results;
            }

            if (results != null)
            {
                this.strO365LastError = "Executed Cmds : " + results.Count.ToString() + " success";
            }
            else
            {
                this.strO365LastError = pse.ErrorMsg;
            }

            // This final assignment sets strO365LastError to the engine's ErrorMsg, whatever the
            // branch above wrote. An empty ErrorMsg is what the update methods read as success.
            this.strO365LastError = pse.ErrorMsg;
            return results;
        }

        #endregion
            
        /// <summary>
        /// Local runspace variant. Like the remote initializers, it reuses an engine that signed in
        /// and reports success without checking it again.
        /// </summary>
        private bool initializeRunspace(string username)
        {
            bool bReturn = false;

            if (this.pse != null && string.IsNullOrEmpty(this.pse.ErrorMsg))
            {
                bReturn = true;
            }
            else
            {
                // An engine whose sign-in failed is released and a new one signs in.
                this.Dispose();
                this.pse = new HCRemotePowerShellEngine();

                // A local runspace takes only the user name; the password and thumbprint are not
                // passed.
                bReturn = this.pse.InitializeRunspace(username);

                // As in the remote variants, only a new sign-in updates strO365LastError.
                this.strO365LastError = pse.ErrorMsg;
            }

            return (bReturn);
        }

        #region office365

        public bool SetUser(
            string root,
            string user,
            string guid,
            ref string id)
        {
            bool success = false;
            this.strO365LastError = string.Empty;

            try
            {
                id = user;
            }
            catch (Exception ex)
            {
                this.strO365LastError = ex.Message;
            }

            return success;
        }

        #endregion
    }
}
