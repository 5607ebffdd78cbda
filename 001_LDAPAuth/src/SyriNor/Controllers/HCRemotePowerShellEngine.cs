/*
 * Runs PowerShell commands from a server-side controller, either in a local runspace with a
 * versioned snap-in or against a remote Exchange-style endpoint over WS-Management. One of the
 * Initialize methods must run first to open the runspace. The Run methods then each create a fresh
 * PowerShell instance on that runspace, so the runspace is the state every call shares.
 * InitializeRemoteRunspaceAndImport sets up a remote session, imports its commands into a local
 * runspace, and keeps that session so RemovePSSession and Dispose can tear it down. Each method
 * returns a success flag or output and reports failures as text in szError instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Windows.Forms;


namespace SyriNor.Controllers
{
    /// <summary>
    /// Class to execute PowerShell Commands locally or remote using the PowerShell SDK.
    /// Use <see cref="HCRemotePowerShellEngine"/> to run commands agains a remote system like O365 or Exchange OnPrem.
    /// </summary>
    public class HCRemotePowerShellEngine : HCPowerShellEngine, IDisposable
    {
        #region "Protected Class variables

        // current PowerShell session, need to maintain one for the whole http session
        private PowerShell currentSession;

        // Exchange 2010 returns a "PSObject" and not a fully qualified type PSSession
        private PSObject tmpsession;
        #endregion
        #region "Constructors"

        public HCRemotePowerShellEngine()
        {
        }

        /// <summary>
        /// Auto dispose once pointer is gone
        /// </summary>
        ~HCRemotePowerShellEngine()
        {
            // Release the runspace and the PowerShell instance
            DisposeEx();
        }
        #endregion
        #region "PowerShell Runspace"

        /// <summary>
        /// Creates a local PowerShell Runspace with role based authentication
        /// </summary>
        public Boolean InitializeRunspace(string version)
        {
            // Stays false unless the runspace opens. Both the early return on a snap-in warning
            // and the catch block leave it false.
            Boolean blnRunPowerShell = false;
            try
            {
                #region Setup Custom Runspace with Least Privilege (ASL Requirement)
                //We need Runspaceconfiguration object, so we can Register and load Custom Role End-Points.
                RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
                PSSnapInException warning = null;

                // The match is exact and case-sensitive: only "v4" picks the V4 snap-in, while
                // null, "V4" or any other value falls through to V3.
                if (version == "v4")
                    runspaceConfiguration.AddPSSnapIn("Microsoft.PowerShell.V4", out warning);
                else
                    runspaceConfiguration.AddPSSnapIn("Microsoft.PowerShell.V3", out warning);

                szError = "";
                // A non-null warning ends the method before any runspace is created. szError is
                // reset just above, so after this step it holds only this message.
                if (warning != null)
                {
                    szError = "Roll-Based Authentication Snapin Errors: " + warning.Message;
                    return false;
                }

                // Assigns the shared runspace that every RunPowerShellCommand and
                // RunPowerShellGetCommand call later binds its PowerShell instance to.
                myRunSpace = RunspaceFactory.CreateRunspace(runspaceConfiguration);
                myRunSpace.Open();
                #endregion Setup Custom Runspace with Least Privilege (ASL Requirement)
                blnRunPowerShell = true;
            }

            catch (Exception exc)
            {
                szError = exc.Message;
            }
            return blnRunPowerShell;
        }

        /// <summary>
        /// Creates a remote PowerShell Runspace with role based authentication
        /// </summary>
        /// <param name="szUser"></param>
        /// <param name="szPwd"></param>
        /// <param name="szHostName"></param>
        public Boolean InitializeRemoteRunspace(string szUser, string szPwd, string szHostName, bool msOnline = false)
        {
            Boolean blnAddRunSpace = false; Uri uriConnect;
            uriConnect = null;
            if (msOnline)
                uriConnect = new Uri(string.Format("https://{0}/powershell?serializationLevel=Full", szHostName));
            else
                uriConnect = new Uri(string.Format("https://{0}/powershell?serializationLevel=Full", szHostName));

            // This conversion and the credential below run outside the try, so an exception here
            // reaches the caller instead of being stored in szError.
            System.Security.SecureString szSecurePwd = Helper.stringToSecureString(szPwd);

            var pscredentials = new PSCredential(szUser, szSecurePwd);
            try
            {
                #region Setup Custom Runspace with Least Privilege (ASL Requirement)

                // Connects to the Microsoft.Exchange configuration name on the remote endpoint, so
                // commands run in that remote session rather than in a local runspace.
                WSManConnectionInfo connectionInfo = new WSManConnectionInfo(uriConnect, "http://schemas.microsoft.com/powershell/Microsoft.Exchange", pscredentials);
                // Basic authentication sends the user name and password from pscredentials to the
                // https endpoint built above.
                connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;

                myRunSpace = RunspaceFactory.CreateRunspace(connectionInfo);
                myRunSpace.Open();
                #endregion Setup Custom Runspace with Least Privilege (ASL Requirement)
                blnAddRunSpace = true;
            }
            catch (Exception exc)
            {
                szError = exc.Message;
            }
            return blnAddRunSpace;
        }
        /// <summary>
        /// Pumps pending Windows Forms messages once, then blocks the calling thread for time
        /// milliseconds. The caller below passes 1000, a one-second pause.
        /// </summary>
        private void Wait(int time)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(time);
        }
        /// <summary>
        /// Creates a remote PowerShell Runspace with role based authentication
        /// </summary>
        /// <param name="szUser"></param>
        /// <param name="szPwd"></param>
        /// <param name="szHostName"></param>
        public Boolean InitializeRemoteRunspaceAndImport(string szUser, string szPwd, string szHostName, ModuleType moduleType, bool connectAllModules = false, bool msOnline = false, bool connectOnline = false)
        {
            Boolean blnAddRunSpace = false; Uri uriConnect;
            if (msOnline)
                uriConnect = new Uri(string.Format("https://{0}/powershell?serializationLevel=Full", szHostName));
            else
                uriConnect = new Uri(string.Format("https://{0}/powershell?serializationLevel=Full", szHostName));

            System.Security.SecureString szSecurePwd = Helper.stringToSecureString(szPwd);
            var pscredentials = new PSCredential(szUser, szSecurePwd);

            try
            {
                #region Setup Custom Runspace with Least Privilege (ASL Requirement)

                //CreateDefault for Local to Remote connection
                //CreateFromConnectionInfo for Remote to Remote connection

                InitialSessionState initialSession = InitialSessionState.CreateDefault();
                // Replaces the default authorization manager with one created for the shell id
                // "Microsoft.PowerShell" before the runspace opens, because session state cannot
                // be changed afterwards.
                initialSession.AuthorizationManager =
                   new System.Management.Automation.AuthorizationManager("Microsoft.PowerShell");

                // Opens a local runspace. The remote session is created from inside it with
                // New-PSSession and then imported, instead of connecting the runspace directly as
                // InitializeRemoteRunspace does.
                myRunSpace = RunspaceFactory.CreateRunspace(initialSession);
                myRunSpace.Open();

                // currentSession is reused for every step in this method. Steps swap its Commands
                // and call Invoke again on the same instance.
                currentSession = PowerShell.Create();
                currentSession.Runspace = myRunSpace;

                // Builds New-PSSession with the connection URI, the credential, Basic
                // authentication and AllowRedirection, so the server may redirect the connection
                // to another URI.
                PSCommand command = new PSCommand();
                command.AddCommand("New-PSSession");
                command.AddParameter("SESSION_PARAMETER", "SESSION_PARAMETER_VALUE");
                command.AddParameter("ConnectionUri", uriConnect);
                command.AddParameter("Credential", pscredentials);
                command.AddParameter("Authentication", "Basic");
                command.AddParameter("AllowRedirection", true);

                // Exchange Session Option
                var sessionoption = new System.Management.Automation.Remoting.PSSessionOption();
                // Passes a PSSessionOption object that is constructed with default settings.
                command.AddParameter("SessionOption", sessionoption);
                currentSession.Commands = command;

                // Cleared first so a session from an earlier call is never reused if New-PSSession
                // returns nothing.
                tmpsession = null;
                var PSOutput = currentSession.Invoke();

                // Keeps the last object emitted. With no output, tmpsession stays null and the
                // Import-PSSession step below receives a null Session.
                foreach (var result in PSOutput)
                {
                    // Save the Session
                    // this is the PSSession object, which we need to save
                    tmpsession = result;
                }

                // Error text is appended with +=, and szError is not reset at the start of this
                // method, so messages from earlier calls stay in front. The method then returns
                // false and leaves the runspace open.
                if ((currentSession.Streams.Error != null) && (currentSession.Streams.Error.Count > 0))
                {
                    foreach (var err in currentSession.Streams.Error)
                    {
                        // the error recods is based on Powershell Exception base class, and not Exchange, so need to pull object
                        szError += String.Format("{0} : {1}",
                            err.Exception,
                            err.Exception.InnerException);
                    }

                    return false;
                }

                // Import-PSSession brings the remote session's commands into the local runspace,
                // so later Run calls on myRunSpace can call them like local cmdlets.
                PSCommand cmdimport = new PSCommand();
                cmdimport.AddCommand("Import-PSSession");
                cmdimport.AddParameter("IMPORT_PARAMETER", "IMPORT_PARAMETER_VALUE");
                // Requires the PSObject saved from New-PSSession. RemovePSSession later passes
                // that same object to Remove-PSSession.
                cmdimport.AddParameter("Session", tmpsession);
                currentSession.Commands = cmdimport;
                currentSession.Runspace = myRunSpace;
                currentSession.Invoke();

                if ((currentSession.Streams.Error != null) && (currentSession.Streams.Error.Count > 0))
                {
                    foreach (var err in currentSession.Streams.Error)
                    {
                        // the error recods is based on Powershell Exception base class, and not Exchange, so need to pull object
                        szError += String.Format("{0} : {1}",
                            err.Exception,
                            err.Exception.InnerException);
                    }

                    return false;
                }

                // Runs a script in the same runspace after the import. It only starts if both
                // earlier steps produced no error records.
                PSCommand cmdscript = new PSCommand();
                cmdscript.AddScript("SESSION_SCRIPT");
                currentSession.Commands = cmdscript;
                currentSession.Runspace = myRunSpace;
                currentSession.Invoke();

                if ((currentSession.Streams.Error != null) && (currentSession.Streams.Error.Count > 0))
                {
                    foreach (var err in currentSession.Streams.Error)
                    {
                        // the error recods is based on Powershell Exception base class, and not Exchange, so need to pull object
                        szError += String.Format("{0} : {1}",
                            err.Exception,
                            err.Exception.InnerException);
                    }

                    return false;
                }

                // The Connect steps run only when connectOnline is set, after a one-second pause,
                // and use the same credential as the remote session.
                if (connectOnline)
                {
                    this.Wait(1000);
                    currentSession.Runspace = myRunSpace;
                    PSCommand cmdconnect = new PSCommand();
                    // When connectAllModules is true, moduleType is ignored: both Connect-AzureAD
                    // and Connect-ExchangeOnline run one after the other, and errors are checked
                    // only after both have finished.
                    if (connectAllModules)
                    {
                        cmdconnect.AddCommand("Connect-AzureAD");
                        cmdconnect.AddParameter("Credential", pscredentials);
                        currentSession.Commands = cmdconnect;
                        currentSession.Invoke();

                        PSCommand cmdconnectEx = new PSCommand();
                        // Clears the pipeline before assigning the next command, so
                        // Connect-ExchangeOnline runs on its own rather than chained after
                        // Connect-AzureAD.
                        currentSession.Commands.Clear();
                        cmdconnectEx.AddCommand("Connect-ExchangeOnline");
                        cmdconnectEx.AddParameter("Credential", pscredentials);
                        currentSession.Commands = (cmdconnectEx);
                        currentSession.Invoke();
                    }
                    else
                    {
                        switch (moduleType)
                        {
                            case ModuleType.AzureAD:
                                cmdconnect.AddCommand("Connect-AzureAD");

                                break;
                            case ModuleType.Exchange:
                                cmdconnect.AddCommand("Connect-ExchangeOnline");
                                break;
                            // Any other module type throws here. The catch below turns this into
                            // szError and a false return, overwriting any text appended earlier.
                            default:
                                throw new ArgumentOutOfRangeException(nameof(moduleType), moduleType, null);
                        }
                        cmdconnect.AddParameter("Credential", pscredentials);
                        currentSession.Commands = cmdconnect;
                        currentSession.Invoke();

                    }


                    // One check covers whichever Connect commands ran. A failure returns false,
                    // but the imported session and the open runspace are kept.
                    if ((currentSession.Streams.Error != null) && (currentSession.Streams.Error.Count > 0))
                    {
                        foreach (var err in currentSession.Streams.Error)
                        {
                            // the error recods is based on Powershell Exception base class, and not Exchange, so need to pull object
                            szError += String.Format("{0} : {1}",
                                err.Exception,
                                err.Exception.InnerException);
                        }

                        return false;
                    }

                }
                // Clears the pipeline so the shared instance carries no leftover command into
                // later calls.
                currentSession.Commands.Clear();
                #endregion Setup Custom Runspace with Least Privilege (ASL Requirement)
                blnAddRunSpace = true;
            }
            catch (Exception exc)
            {
                // Plain assignment, so an exception replaces any error text gathered by the stream
                // checks above.
                szError = exc.Message;
            }
            return blnAddRunSpace;
        }
        #endregion
        #region "Run Local PowerShell Commands with Role Based Access"
        /// <summary>
        /// Ends the remote session saved by InitializeRemoteRunspaceAndImport. It returns true only
        /// when Remove-PSSession runs without error records.
        /// </summary>
        public Boolean RemovePSSession()
        {
            Boolean blnRunPowerShell = false;
            // Both the saved session and a PowerShell instance are needed. This is always the case
            // after a local-only or direct remote initialization, because neither sets tmpsession.
            if (tmpsession == null || currentSession == null)
            {
                szError = "Powershell is already null";
                return blnRunPowerShell;
            }

            try
            {
                // MUST call the Remove PSSession to properly exit below PowerShell CmdLets
                PSCommand cmd = new PSCommand();
                cmd.AddCommand("Remove-PSSession");
                cmd.AddParameter("Session", tmpsession);

                currentSession.Commands = cmd;
                currentSession.Invoke();

                // PowerShell Blocking Invoke called
                if ((currentSession.Streams.Error != null) && (currentSession.Streams.Error.Count > 0))
                {
                    // Each error overwrites szError, so only the last error record is kept,
                    // prefixed with "Exch PwSvr:".
                    foreach (var err in currentSession.Streams.Error)
                    {
                        szError = String.Format("Exch PwSvr:{0} : {1}", err.Exception, err.Exception.InnerException);
                    }
                }
                else
                    blnRunPowerShell = true;
            }
            catch (Exception exc)
            {
                szError = exc.Message;
            }

            return blnRunPowerShell;
        }
        /// <summary>
        /// Dispose to make sure the Exchange GAC PSSession is closed
        /// </summary>
        public void Dispose()
        {
            // Removal must come first, because DisposeEx closes the runspace and disposes
            // currentSession, and Remove-PSSession needs both.
            RemovePSSession();

            DisposeEx();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called by Dispose and by the finalizer. It closes and disposes the runspace, then the
        /// PowerShell instance, and sets each field to null so a repeated call does nothing. Each
        /// step swallows its own exceptions so one failure does not stop the other.
        /// </summary>
        protected virtual void DisposeEx()
        {
            try
            {
                // The runspace is closed before being disposed, which ends any sessions running in
                // it.
                if (myRunSpace != null)
                {
                    myRunSpace.Close();

                    myRunSpace.Dispose();
                    myRunSpace = null;
                }
            }
            catch
            {
            }

            try
            {
                // Only the most recent PowerShell instance is disposed here, because each Run call
                // replaces currentSession with a new one.
                if (currentSession != null)
                {
                    currentSession.Dispose();
                    currentSession = null;
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Run PowerShell CmdLets Via List
        /// </summary>
        public Boolean RunPowerShellCommand(List<Command> psCommand)
        {
            // True only when Invoke finishes with an empty error stream. An exception or any error
            // record leaves it false.
            Boolean blnRunPowerShell = false;
            try
            {
                // create a new instance per.. PowerShell docs recommendations
                currentSession = PowerShell.Create();
                currentSession.Runspace = myRunSpace;

                // Each Command is added to the same pipeline in list order, so the output of one
                // flows into the next as with a PowerShell pipe.
                foreach (var Psc in psCommand)
                {
                    currentSession.Commands.AddCommand(Psc);
                }
                // PowerShell Blocking Invoke called
                var PSOutput = currentSession.Invoke();

                // szError is assigned once per record, so it ends up holding only the last error's
                // message and inner message, such as "msg : inner" or "msg : " when there is no
                // inner exception.
                if ((currentSession.Streams.Error != null) && (currentSession.Streams.Error.Count > 0))
                {
                    foreach (var err in currentSession.Streams.Error)
                    {
                        // the error recods is based on Powershell Exception base class, and not Exchange, so need to pull object
                        szError = String.Format("{0} : {1}",
                            err.Exception.Message,
                            err.Exception.InnerException != null ? err.Exception.InnerException.Message : "");
                    }
                }
                else
                    blnRunPowerShell = true;
            }
            catch (Exception exc)
            {
                // Exceptions are appended to szError with +=, unlike the error-stream path above,
                // which overwrites it.
                szError += exc.Message;
            }

            return blnRunPowerShell;
        }

        /// <summary>
        /// Run PowerShell CmdLet
        /// </summary>
        public Boolean RunPowerShellCommand(Command psCommand)
        {
            Boolean blnRunPowerShell = false;
            try
            {
                // create a new instance per.. PowerShell docs recommendations
                currentSession = PowerShell.Create();
                currentSession.Runspace = myRunSpace;
                // Runs a single prepared Command, whose parameters are set by the caller, in the
                // shared runspace.
                currentSession.Commands.AddCommand(psCommand);

                // PowerShell Blocking Invoke called
                var PSOutput = currentSession.Invoke();

                if ((currentSession.Streams.Error != null) && (currentSession.Streams.Error.Count > 0))
                {
                    foreach (var err in currentSession.Streams.Error)
                    {
                        // the error recods is based on Powershell Exception base class, and not Exchange, so need to pull object
                        szError = String.Format("{0} : {1}",
                            err.Exception.Message,
                            err.Exception.InnerException != null ? err.Exception.InnerException.Message : "");
                    }
                }
                else
                    blnRunPowerShell = true;
            }
            catch (Exception exc)
            {
                szError += exc.Message;
            }

            return blnRunPowerShell;
        }

        /// <summary>
        /// Run PowerShell CmdLet as String
        /// </summary>
        public Boolean RunPowerShellCommand(string psCommand)
        {
            Boolean blnRunPowerShell = false;
            try
            {
                // create a new instance per.. PowerShell docs recommendations
                currentSession = PowerShell.Create();
                currentSession.Runspace = myRunSpace;
                // The string is run as a script, so it may hold several statements or a pipeline,
                // not just a cmdlet name.
                currentSession.AddScript(psCommand);

                // PowerShell Blocking Invoke called
                var PSOutput = currentSession.Invoke();

                if ((currentSession.Streams.Error != null) && (currentSession.Streams.Error.Count > 0))
                {
                    foreach (var err in currentSession.Streams.Error)
                    {
                        // the error recods is based on Powershell Exception base class, and not Exchange, so need to pull object
                        szError = String.Format("{0} : {1}",
                            err.Exception.Message,
                            err.Exception.InnerException != null ? err.Exception.InnerException.Message : "");
                    }
                }
                else
                    blnRunPowerShell = true;
            }
            catch (Exception exc)
            {
                szError += exc.Message;
            }

            return blnRunPowerShell;
        }

        /// <summary>
        /// Run PowerShell CmdLet and return its output
        /// </summary>
        public ICollection<PSObject> RunPowerShellGetCommand(Command psCommand)
        {
            // Stays null only if an exception happens before Invoke returns. Otherwise the caller
            // gets the output even when error records were written.
            ICollection<PSObject> PSOutput = null;

            try
            {
                // create a new instance per.. PowerShell docs recommendations
                currentSession = PowerShell.Create();
                currentSession.Runspace = myRunSpace;
                currentSession.Commands.AddCommand(psCommand);

                // PowerShell Blocking Invoke called
                PSOutput = currentSession.Invoke();

                // Errors only set szError and do not clear the output, so callers must check
                // szError to tell a partial result from a clean one.
                if ((currentSession.Streams.Error != null) && (currentSession.Streams.Error.Count > 0))
                {
                    foreach (var err in currentSession.Streams.Error)
                    {
                        // the error recods is based on Powershell Exception base class, and not Exchange, so need to pull object
                        szError = String.Format("{0} : {1}",
                            err.Exception.Message,
                            err.Exception.InnerException != null ? err.Exception.InnerException.Message : "");
                    }
                }
            }
            catch (Exception exc)
            {
                szError += exc.Message;
            }
            // Returns null after an exception, or the collection from Invoke, which may be empty.
            return PSOutput;
        }

        /// <summary>
        /// Run PowerShell CmdLets Via List
        /// </summary>
        public ICollection<PSObject> RunPowerShellGetCommand(List<Command> psCommand)
        {
            ICollection<PSObject> PSOutput = null;
            try
            {
                // create a new instance per.. PowerShell docs recommendations
                currentSession = PowerShell.Create();
                currentSession.Runspace = myRunSpace;

                // Chains the commands into one pipeline in list order. The returned collection
                // holds only the last command's output.
                foreach (var Psc in psCommand)
                {
                    currentSession.Commands.AddCommand(Psc);
                }
                // PowerShell Blocking Invoke called
                PSOutput = currentSession.Invoke();

                if ((currentSession.Streams.Error != null) && (currentSession.Streams.Error.Count > 0))
                {
                    foreach (var err in currentSession.Streams.Error)
                    {
                        // the error recods is based on Powershell Exception base class, and not Exchange, so need to pull object
                        szError = String.Format("{0} : {1}",
                            err.Exception.Message,
                            err.Exception.InnerException != null ? err.Exception.InnerException.Message : "");
                    }
                }
            }
            catch (Exception exc)
            {
                szError += exc.Message;
            }
            return PSOutput;
        }

        /// <summary>
        /// Run PowerShell CmdLet as String
        /// </summary>
        public ICollection<PSObject> RunPowerShellGetCommand(string psCommand)
        {
            // Unlike the other overloads, this one does not read the error stream, so script
            // errors that do not throw leave szError unchanged.
            ICollection<PSObject> PSOutput = null;

            try
            {
                // create a new instance per.. PowerShell docs recommendations
                currentSession = PowerShell.Create();
                currentSession.Runspace = myRunSpace;
                currentSession.AddScript(psCommand);

                // PowerShell Blocking Invoke called
                PSOutput = currentSession.Invoke();
            }
            catch (Exception exc)
            {
                // Plain assignment, so an exception replaces any earlier error text rather than
                // adding to it.
                szError = exc.Message;
            }

            return PSOutput;
        }

        #endregion "Run PowerShell Commands with Role Based Access"
    }
}
