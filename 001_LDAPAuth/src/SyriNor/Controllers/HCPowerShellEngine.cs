using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;

namespace SyriNor.Controllers
{
    /// <summary>
    /// This class contains wrapper methods around the RunspaceTM/RunspaceInvokeTM classes.
    /// </summary>
    public class HCPowerShellEngine
    {
        // RunspaceConfigurationTM object that SnapIn-s will be loaded into.
        public RunspaceConfiguration rc;

        // This variable is filled with any exceptions that occur when adding SnapIn-s into the RunspaceConfig.
        public PSSnapInException warning = null;

        // This object is information regarding the loaded SnapIn(s) (Type{PSSnapInInfo}).
        public PSSnapInInfo info = null;

        // This RunspaceTM object will invoke the PipelineTM objects which execute PS CmdLets
        public Runspace myRunSpace;

        // This RunspaceInvokeTM object will invoke a PS command or script, and return the results immediately.
        public RunspaceInvoke ri;

        // A String representing an error that occurred while attempting to execute a function or script.
        public string szError = "";

        // The registry key of the application.
        public const string APPREG = @"SOFTWARE\ADSelfServicePortal";

        // A String representing the Exchange Schema Version currently used
        protected string m_szVersion;

        // A String representing the PSSnapin Module that is activated
        protected string m_szModule;

        public string ExchangeVerion
        {
            get { return m_szVersion; }
            set { m_szVersion = value; }
        }

        public string Module
        {
            get { return m_szModule; }
            set { m_szModule = value; }
        }

        public string ErrorMsg
        {
            get { return szError; }
        }

        /// <summary>
        /// Default Constructor for HCPowerShellEngine.
        /// </summary>
        public HCPowerShellEngine()
        {
            szError = "";
            m_szModule = "";
        }

        #region Private Methods

        /// <summary>
        /// Initializing the Runspace, and loading the SnapIn(s) in order to run the Exchange scripts.
        /// </summary>
        /// <returns>A boolean value representing whether the Runspace has been initialized and the necessary SnapIn(s) are loaded or not.</returns>
        protected bool InitializeRunspace()
        {
            InitialSessionState iss = null;

            // The handler is added on every call and is never removed, so each initialization adds
            // another subscription to the AppDomain-wide event.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);

            // With no Module set, the Exchange snap-in path is taken; otherwise only "federation"
            // or "fullaccess" (any casing) build a runspace.
            if (string.IsNullOrEmpty(m_szModule))
            {
                rc = RunspaceConfiguration.Create();
                warning = null;

                // Both branches load the same snap-in, so the version value has no effect on which
                // snap-in is added.
                if (m_szVersion == "2010")
                    info = rc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out warning);
                else
                    info = rc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out warning);

                szError = "";
                // A non-null warning aborts initialization before any runspace is created, and the
                // reason is left in szError for ErrorMsg.
                if (warning != null)
                {
                    szError = "Warning: Error loading PSSnapIn" + warning.Message;
                    return false;
                }

                // The runspace is built from rc, so snap-ins must be added before this point;
                // adding them afterwards would not reach this runspace.
                myRunSpace = RunspaceFactory.CreateRunspace(rc);
            }
            else if (Module.ToLowerInvariant() == "federation" || Module.ToLowerInvariant() == "fullaccess")
            {
                // The default session state plus the named module replaces the snap-in
                // configuration; rc is left untouched on this path.
                iss = InitialSessionState.CreateDefault();
                iss.ImportPSModule(new string[] { Module });
                myRunSpace = RunspaceFactory.CreateRunspace(iss);
            }

            // If Module is set to any other value, myRunSpace is never created and there is
            // nothing to open.
            if (myRunSpace == null)
                return false;
            myRunSpace.Open();
            return true;
        }

        /// <summary>
        /// Manually release any remnants of the Runspace.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Only the runspace is closed; ri keeps a reference to the closed runspace and is
                // not cleared, so later RunspaceInvoke calls reuse it.
                if (myRunSpace != null)
                {
                    myRunSpace.Close();
                    // Clearing myRunSpace lets the next Pipeline call initialize a new runspace.
                    rc = null;
                    myRunSpace = null;
                }
            }
            catch (Exception e) { szError = e.Message; }
        }

        /// <summary>
        /// Invokes the Commands in the Runspace and waits for the results.
        /// </summary>
        /// <param name="PSCommands">The PS Commands (cmdlets or scripts) to execute.</param>
        /// <param name="Errors">Returns any errors that result during the execution of the Commands.</param>
        /// <returns>Returns command results as PSObject(s).</returns>
        public ICollection<PSObject> PipelineInvoke(Collection<Command> PSCommands, out PipelineReader<object> Errors)
        {
            // Lazy initialization: the first invoke opens the runspace, and later calls reuse it
            // until Dispose clears it.
            if (myRunSpace == null)
                if (!InitializeRunspace())
                {
                    // On a failed initialization both Errors and the result are null, so callers
                    // must check for null before reading either.
                    Errors = null;
                    return null;
                }

            Pipeline p = myRunSpace.CreatePipeline();

            foreach (Command c in PSCommands) { p.Commands.Add(c); }

            // Errors is taken after Invoke but before Dispose, so callers read a reader that
            // belongs to a disposed pipeline.
            ICollection<PSObject> results = p.Invoke();
            Errors = p.Error;
            p.Dispose();
            p = null;
            return results;
        }

        public ICollection<PSObject> PipelineInvokeRemotePS(Collection<Command> PSCommands, out string Errors)
        {
            // Errors starts as an empty string and becomes null only when initialization fails.
            Errors = "";
            if (myRunSpace == null)
                if (!InitializeRunspace()) { Errors = null; return null; }

            Pipeline p = myRunSpace.CreatePipeline();

            foreach (Command c in PSCommands) { p.Commands.Add(c); }

            ICollection<PSObject> results = p.Invoke();

            if (p.Error != null && p.Error.Count > 0)
            {
                // Each Read removes one record, so the loop stops once the error buffer is
                // drained; messages are joined without separators.
                while (p.Error.Count > 0)
                {
                    Errors += p.Error.Read().ToString();
                }
            }
            p.Dispose();
            p = null;
            return results;
        }

        /// <summary>
        /// Invokes the Commands in the Runspace and waits for the results.
        /// </summary>
        /// <param name="PSCommands">The PS Commands (cmdlets or scripts) to execute.</param>
        /// <returns>Returns command results as PSObject(s).</returns>
        public ICollection<PSObject> PipelineInvoke(Collection<Command> PSCommands)
        {
            if (myRunSpace == null)
                if (!InitializeRunspace())
                    return null;

            Pipeline p = myRunSpace.CreatePipeline();

            foreach (Command c in PSCommands) { p.Commands.Add(c); }

            // The pipeline is not disposed here, unlike the overloads that also return errors.
            return p.Invoke();
        }

        /// <summary>
        /// Invokes a command in the Runspace and waits for the results.
        /// </summary>
        /// <param name="PSCommand">The PS Command to execute.</param>
        /// <returns>Returns command results as PSObject(s).</returns>
        public ICollection<PSObject> PipelineInvoke(Command PSCommand)
        {
            if (myRunSpace == null)
                if (!InitializeRunspace())
                    return null;

            Pipeline p = myRunSpace.CreatePipeline();
            p.Commands.Add(PSCommand);
            return p.Invoke();
        }

        /// <summary>
        /// Invokes a set of Commands in the Runspace and waits for the results.
        /// </summary>
        /// <param name="PSCommand">The List of PS Command to execute.</param>
        /// <param name="Errors">Returns any errors that result during the execution of the Commands.</param>
        /// <param name="moduleType">The moduleType used</param>
        /// <returns>Returns command results as PSObject(s).</returns>
        public ICollection<PSObject> PipelineInvoke(List<Command> PSCommand, out PipelineReader<object> Errors, ModuleType moduleType)
        {
            if (myRunSpace == null)
                if (!InitializeRunspace())
                {
                    Errors = null;
                    return null;
                }

            Pipeline p = myRunSpace.CreatePipeline();

            foreach (Command c in PSCommand)
            {
                p.Commands.Add(c);
            }
            ICollection<PSObject> results = p.Invoke();
            szError = string.Empty;

            // Errors are drained into the builder for the log, so the reader returned in Errors is
            // already empty by the time the caller receives it; ErrorMsg carries their text.
            if (p.Error.Count > 0)
            {
                StringBuilder builder = new StringBuilder();

                while (!p.Error.EndOfPipeline)
                {
                    builder.AppendLine(p.Error.Read().ToString());
                }
                szError = builder.ToString();

                if (builder.ToString().Length > 0)
                {
                    string office365LogPath = LDAPAuth.Helper.GeneralHelper.GetOffice365LogPath();

                    // Log file name example: the log path, then "." and the module type, then
                    // ".log.2024-05-01"; one file per module type per day.
                    Logging logging = new Logging(string.Format("{0}.{1}.log.{2}", office365LogPath, string.Format("{0}", moduleType), System.DateTime.Now.ToString("yyyy-MM-dd")), Logging.logType.Exception);

                    if (logging != null)
                    {
                        foreach (var command in PSCommand)
                        {
                            // The same combined error text is logged once for each command in the
                            // list, with line breaks removed so each entry stays on one line.
                            logging.Log(Logging.actType.SystemOps, command.CommandText, builder.ToString().Replace(Environment.NewLine, ""), Logging.resType.Exception);
                        }
                        logging.Close();
                    }
                }
            }

            Errors = p.Error;
            p.Dispose();
            p = null;
            return results;
        }

        public ICollection<PSObject> PipelineInvokeRemotePS(Command PSCommand, out string Errors)
        {
            Errors = "";
            if (myRunSpace == null)
                if (!InitializeRunspace()) { Errors = null; return null; }

            Pipeline p = myRunSpace.CreatePipeline();

            p.Commands.Add(PSCommand);

            ICollection<PSObject> results = p.Invoke();

            if (p.Error != null && p.Error.Count > 0)
            {
                while (p.Error.Count > 0)
                {
                    Errors += p.Error.Read().ToString();
                }
            }
            p.Dispose();
            p = null;
            return results;
        }

        /// <summary>
        /// Invokes a PS Script in the Runspace and waits for the results.
        /// </summary>
        /// <param name="szPSCommand">The PS Script to execute.</param>
        /// <param name="Errors">Returns any errors that result during the execution of the Script.</param>
        /// <returns>Returns command results as PSObject(s).</returns>
        public ICollection<PSObject> PipelineInvokePSScript(string szPSCommand, out PipelineReader<object> Errors)
        {
            if (myRunSpace == null)
                if (!InitializeRunspace())
                {
                    Errors = null;
                    return null;
                }

            Pipeline p = myRunSpace.CreatePipeline();
            p.Commands.AddScript(szPSCommand);

            ICollection<PSObject> results = p.Invoke();
            Errors = p.Error;
            // This overload drops the reference without disposing the pipeline.
            p = null;
            return results;
        }

        public ICollection<PSObject> PipelineInvokeRPS(Command PSCommand, out PipelineReader<object> Errors)
        {
            // szError is reset per call so that ErrorMsg reflects only this pipeline's errors.
            szError = "";
            if (myRunSpace == null)
                if (!InitializeRunspace()) { Errors = null; return null; }

            Pipeline p = myRunSpace.CreatePipeline();

            p.Commands.Add(PSCommand);

            ICollection<PSObject> results = p.Invoke();
            // Messages are appended to szError before Errors is handed out, which consumes the
            // records that the caller would otherwise read.
            GetPipelineErrors(p.Error);
            Errors = p.Error;
            p.Dispose();
            p = null;
            return results;
        }

        /// <summary>
        /// Create the RunspaceInvoke object.
        /// </summary>
        protected void InitializeRunspaceInvoke()
        {
            if (myRunSpace != null)
                ri = new RunspaceInvoke(myRunSpace);
            else
            {
                // If initialization fails, myRunSpace may still be null and the RunspaceInvoke
                // constructor below receives null.
                InitializeRunspace();
                ri = new RunspaceInvoke(myRunSpace);
            }
        }

        /// <summary>
        /// Uses the RunspaceInvoke instance to invoke a script and waits for the results.
        /// </summary>
        /// <param name="PSCommand">The PS Command string representing a Cmd to execute.</param>
        /// <returns>Returns command results as PSObject(s).</returns>
        public ICollection<PSObject> RunspaceInvoke(string PSCommand)
        {
            if (ri == null)
                InitializeRunspaceInvoke();

            return ri.Invoke(PSCommand);
        }

        /// <summary>
        /// Uses the RunspaceInvoke instance to invoke a script and waits for the results.
        /// </summary>
        /// <param name="PSCommand">The PS Command string representing a Cmd to execute.</param>
        /// <param name="input">A List or Type that contains the input parameters for the command.</param>
        /// <returns>Returns command results as PSObject(s).</returns>
        public ICollection<PSObject> RunspaceInvoke(string PSCommand, IEnumerable input)
        {
            if (ri == null)
                InitializeRunspaceInvoke();

            return ri.Invoke(PSCommand, input);
        }

        /// <summary>
        /// Uses the RunspaceInvoke instance to invoke a command and waits for the results.
        /// </summary>
        /// <param name="PSCommand">The PS Command string representing a Cmd to execute.</param>
        /// <param name="errors">Returns any errors that result during the execution of the Commands.</param>
        /// <returns>Returns command results as PSObject(s).</returns>
        public ICollection<PSObject> RunspaceInvoke(string PSCommand, out IList errors)
        {
            // A null input means the command runs with no pipeline input.
            return RunspaceInvoke(PSCommand, null, out errors);
        }

        /// <summary>
        /// Uses the RunspaceInvoke instance to invoke a PS Script and waits for the results.
        /// </summary>
        /// <param name="PSCommand">The PS Command string representing a Cmd to execute.</param>
        /// <param name="input">A List or Type that contains the input parameters for the command.</param>
        /// <param name="errors">Returns any errors that result during the execution of the Commands.</param>
        /// <returns>Returns command results as PSObject(s).</returns>
        public ICollection<PSObject> RunspaceInvoke(string PSCommand, IEnumerable input, out IList errors)
        {
            if (ri == null)
                InitializeRunspaceInvoke();

            return ri.Invoke(PSCommand, input, out errors);
        }


        #endregion

        #region Protected Methods

        /// <summary>
        /// Method used when an Assembly could not be found; loads it from the Exchange installation path.
        /// </summary>
        /// <param name="p">Default (not used)</param> 
        /// <param name="args">Reference to Assembly(s) that could not be loaded. (e.g. Microsoft.Exchange.Data.Directory, Version=0.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35)</param>
        /// <returns>Returns the loaded Assembly, or null if the Assembly is not handled here.</returns> 
        protected static System.Reflection.Assembly AssemblyResolver(object p, ResolveEventArgs args)
        {
            // Only this one assembly family is handled; every other name falls through to the
            // default resolver.
            if (!args.Name.Contains("Microsoft.Exchange.Data.Directory"))
            {
                return null; // return null to allow .net's default resolver to try.
            }

            string exah = @Helper.GetExchangeVersion();
            string exip = @Helper.GetExchangeInstallationPath(exah);
            string path = @System.IO.Path.GetFullPath(exip);
            string asm = "";

            // Looks first in the install's bin folder, then falls back to a folder two levels
            // above it; only the simple name before the first comma is used, so
            // "Microsoft.Exchange.Data.Directory, Version=..." becomes
            // "Microsoft.Exchange.Data.Directory.dll".
            asm = Path.Combine(path + @"\bin\", args.Name.Split(new char[] { ',' })[0] + ".dll");
            if (!File.Exists(asm))
                asm = Path.Combine(path + @"\..\..\Serasa.Security.Mailbox\", args.Name.Split(new char[] { ',' })[0] + ".dll");

            // LoadFrom throws if the fallback path does not exist either, so a missing assembly
            // surfaces as an exception from the resolve event rather than a null return.
            return System.Reflection.Assembly.LoadFrom(asm);
        }

        private void GetPipelineErrors(PipelineReader<object> par)
        {
            try
            {
                if (par != null && par.Count > 0)
                {
                    Collection<object> readBlocking = par.NonBlockingRead();

                    if (readBlocking.Count > 0)
                    {
                        foreach (object o in readBlocking)
                        {
                            szError += o == null ? null : o.ToString();
                        }
                    }

                    // Read returns a single object, so this cast yields a collection only when
                    // that object is itself a collection of ErrorRecord.
                    Collection<ErrorRecord> ecErrors = par.Read() as Collection<ErrorRecord>;

                    if (ecErrors != null)
                    {
                        foreach (ErrorRecord e in ecErrors)
                        {
                            szError += e.Exception.Message;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        #endregion
    }
}
