// Stand-in for the members of System.Management.Automation (and .Runspaces, .Remoting) that the
// SyriNor files call: Windows PowerShell and Office 365 can't be had here. Commands run against a
// small tenant file (stubs/PowerShell/tenant.json, or the file O365_TENANT names): sessions and
// connections check the credential against the tenant's users, reads come from the file, writes
// change it, and what PowerShell would not accept (an unknown command or parameter) fails as it
// would. It is compiled into the portal as source.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    public class PSObject
    {
        public PSObject(object baseObject) => BaseObject = baseObject;

        public object BaseObject { get; }

        public PSMemberInfoCollection Members => new PSMemberInfoCollection(BaseObject);
    }

    public class PSMemberInfoCollection
    {
        private readonly object _object;

        internal PSMemberInfoCollection(object baseObject) => _object = baseObject;

        public PSMemberInfo this[string name]
        {
            // For a base object that is not a JObject this stub always gives null, while
            // PowerShell would look the name up among the object's .NET properties.
            get
            {
                JToken value = _object is JObject json ? json.GetValue(name, StringComparison.OrdinalIgnoreCase) : null;
                return value == null ? null : new PSMemberInfo(value.Type == JTokenType.String && name == "PictureData" ? Convert.FromBase64String((string)value) : value.ToObject<object>());
            }
        }
    }

    public class PSMemberInfo
    {
        internal PSMemberInfo(object value) => Value = value;

        public object Value { get; set; }
    }

    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public SecureString Password { get; }

        internal string PlainPassword => Tenant.Plain(Password);
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception) => Exception = exception;

        public Exception Exception { get; }
    }

    public class ItemNotFoundException : Exception
    {
        public ItemNotFoundException(string message) : base(message) { }
    }

    public class AuthorizationManager
    {
        public AuthorizationManager(string shellId) { }
    }

    public class PSSnapInInfo { }

    public class PSCommand
    {
        internal readonly List<object> Items = new List<object>();

        public PSCommand AddCommand(string command) => AddCommand(new Command(command));

        public PSCommand AddCommand(Command command)
        {
            Items.Add(command);
            return this;
        }

        /// <summary>
        /// After AddScript the last item is a string, so the cast here throws InvalidCastException,
        /// while PowerShell binds the parameter to that script.
        /// </summary>
        public PSCommand AddParameter(string name, object value)
        {
            ((Command)Items.Last()).Parameters.Add(name, value);
            return this;
        }

        public PSCommand AddScript(string script)
        {
            // The script is kept as raw text and later run as a single command name, so only a
            // bare cmdlet name works; PowerShell would parse and run the script.
            Items.Add(script);
            return this;
        }

        public void Clear() => Items.Clear();
    }

    public class PSDataStreams
    {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
    }

    public sealed class PowerShell : IDisposable
    {
        private PowerShell() { }

        public static PowerShell Create() => new PowerShell();

        public Runspace Runspace { get; set; }

        public PSCommand Commands { get; set; } = new PSCommand();

        public PSDataStreams Streams { get; private set; } = new PSDataStreams();

        public PowerShell AddScript(string script)
        {
            Commands.AddScript(script);
            return this;
        }

        /// <summary>Non-terminating errors go to Streams.Error; terminating ones throw.</summary>
        public Collection<PSObject> Invoke()
        {
            Streams = new PSDataStreams();
            // With no Runspace set this throws NullReferenceException, while PowerShell runs on a
            // default local runspace.
            return Runspace.Run(Commands.Items, Streams.Error);
        }

        public void Dispose() { }
    }

    public class RunspaceInvoke
    {
        private readonly Runspace _runspace;

        public RunspaceInvoke(Runspace runspace) => _runspace = runspace;

        public Collection<PSObject> Invoke(string script) => Invoke(script, null);

        public Collection<PSObject> Invoke(string script, IEnumerable input) => Invoke(script, input, out IList _);

        public Collection<PSObject> Invoke(string script, IEnumerable input, out IList errors)
        {
            var errorRecords = new Collection<ErrorRecord>();
            // The input argument is ignored here, while PowerShell pipes it into the script.
            Collection<PSObject> results = _runspace.Run(new List<object> { script }, errorRecords);
            errors = errorRecords.ToList();
            return results;
        }
    }

    /// <summary>
    /// The tenant file and the commands that act on it.
    /// </summary>
    internal static class Tenant
    {
        private static readonly object Lock = new object();

        private static string FilePath => Environment.GetEnvironmentVariable("O365_TENANT") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tenant.json");

        internal static string Plain(SecureString value)
        {
            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try { return Marshal.PtrToStringUni(pointer); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(pointer); }
        }

        private static JObject User(JObject tenant, object id) =>
            tenant["users"].Children<JObject>().FirstOrDefault(u => string.Equals((string)u["userPrincipalName"], Convert.ToString(id), StringComparison.OrdinalIgnoreCase)
                || string.Equals((string)u["objectId"], Convert.ToString(id), StringComparison.OrdinalIgnoreCase));

        /// <summary>The user the credential names, where the password matches and the account is enabled.</summary>
        private static JObject SignIn(JObject tenant, object credential)
        {
            var psCredential = credential as PSCredential;
            JObject user = psCredential == null ? null : User(tenant, psCredential.UserName);
            if (user == null || (string)user["password"] != psCredential.PlainPassword || !(bool)user["accountEnabled"])
            {
                throw new UnauthorizedAccessException("Access is denied: the user name or password is incorrect.");
            }
            return user;
        }

        private static readonly Dictionary<string, string[]> Parameters = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["New-PSSession"] = new[] { "ConnectionUri", "Credential", "Authentication", "AllowRedirection", "SessionOption", "ConfigurationName" },
            ["Import-PSSession"] = new[] { "Session", "AllowClobber", "DisableNameChecking" },
            ["Remove-PSSession"] = new[] { "Session" },
            ["Connect-AzureAD"] = new[] { "Credential" },
            ["Connect-ExchangeOnline"] = new[] { "Credential" },
            ["Connect-MsolService"] = new[] { "Credential" },
            ["Get-AzureADDomain"] = new string[0],
            ["Get-AzureADUser"] = new[] { "ObjectId", "All" },
            ["Get-MsolUser"] = new[] { "DomainName", "SearchString" },
            ["Get-UserPhoto"] = new[] { "Identity" },
            ["Set-UserPhoto"] = new[] { "Identity", "PictureData", "Confirm" },
            ["Set-AzureADUserPassword"] = new[] { "ObjectId", "Password" },
            ["Set-AzureADUser"] = new[] { "ObjectId", "AccountEnabled", "DisplayName", "GivenName", "Surname", "Mobile", "TelephoneNumber",
                "JobTitle", "Department", "City", "Country", "State", "StreetAddress", "PostalCode" }
        };

        internal static Collection<PSObject> Run(Runspace runspace, Command command, Collection<ErrorRecord> errors)
        {
            if (!Parameters.TryGetValue(command.CommandText, out string[] known))
            {
                throw new CommandNotFoundException("The term '" + command.CommandText + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
            }
            foreach (CommandParameter parameter in command.Parameters)
            {
                // Only full parameter names pass here; PowerShell also binds unambiguous prefixes
                // and common parameters such as ErrorAction or Verbose, which this stub rejects.
                if (!known.Contains(parameter.Name, StringComparer.OrdinalIgnoreCase))
                    throw new ParameterBindingException("A parameter cannot be found that matches parameter name '" + parameter.Name + "'.");
            }
            lock (Lock)
            {
                JObject tenant = JObject.Parse(File.ReadAllText(FilePath));
                var output = new Collection<PSObject>();
                string name = command.CommandText.ToLowerInvariant();
                object Arg(string key) => command.Parameters.FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase))?.Value;
                void Require(string module)
                {
                    if (!runspace.Connected.Contains(module))
                        throw new InvalidOperationException("You must call the Connect-" + module + " cmdlet before calling any other cmdlets.");
                }
                JObject Target(string key)
                {
                    JObject user = User(tenant, Arg(key));
                    if (user == null) errors.Add(new ErrorRecord(new ItemNotFoundException("Resource '" + Arg(key) + "' does not exist.")));
                    return user;
                }
                switch (name)
                {
                    case "new-pssession":
                        SignIn(tenant, Arg("Credential"));
                        var session = new JObject { ["Id"] = runspace.Sessions.Count + 1, ["ComputerName"] = Convert.ToString(Arg("ConnectionUri")), ["State"] = "Opened" };
                        runspace.Sessions.Add(session);
                        output.Add(new PSObject(session));
                        break;
                    case "import-pssession":
                    case "remove-pssession":
                        if (!((Arg("Session") as PSObject)?.BaseObject is JObject opened) || !runspace.Sessions.Contains(opened))
                            throw new ArgumentException("The session is not open.");
                        if (name == "remove-pssession") runspace.Sessions.Remove(opened);
                        else runspace.Connected.Add("Session");
                        break;
                    case "connect-azuread":
                    case "connect-exchangeonline":
                    case "connect-msolservice":
                        SignIn(tenant, Arg("Credential"));
                        runspace.Connected.Add(command.CommandText.Substring("Connect-".Length));
                        break;
                    case "get-azureaddomain":
                        Require("AzureAD");
                        foreach (JToken domain in tenant["domains"]) output.Add(new PSObject(domain));
                        break;
                    case "get-msoluser":
                        // After the connection check this returns no users at all, while the real
                        // cmdlet returns the matching users.
                        Require("MsolService");
                        break;
                    case "get-azureaduser":
                        Require("AzureAD");
                        // Without All only ObjectId is looked up, so a call with neither gives an
                        // error record instead of the users the real cmdlet lists by default.
                        IEnumerable<JObject> users = Arg("All") is bool all && all ? tenant["users"].Children<JObject>() : new[] { Target("ObjectId") }.Where(u => u != null);
                        foreach (JObject user in users) output.Add(new PSObject(Public(user)));
                        break;
                    case "get-userphoto":
                        Require("ExchangeOnline");
                        JObject owner = Target("Identity");
                        if (owner?["photo"] != null) output.Add(new PSObject(new JObject { ["Identity"] = owner["userPrincipalName"], ["PictureData"] = owner["photo"] }));
                        else if (owner != null) errors.Add(new ErrorRecord(new ItemNotFoundException("There is no photo stored here.")));
                        break;
                    default:
                        Require(name == "set-userphoto" ? "ExchangeOnline" : "AzureAD");
                        JObject target = User(tenant, Arg(name == "set-userphoto" ? "Identity" : "ObjectId"))
                            ?? throw new ItemNotFoundException("Resource '" + Arg("ObjectId") + "' does not exist.");
                        if (name == "set-userphoto") target["photo"] = Convert.ToBase64String((byte[])Arg("PictureData"));
                        else if (name == "set-azureaduserpassword")
                        {
                            string password = Plain((SecureString)Arg("Password"));
                            // Only the length is checked here; Azure AD also enforces its
                            // character-class complexity rules.
                            if (password.Length < 8) throw new InvalidOperationException("The password does not comply with the password complexity requirements.");
                            target["password"] = password;
                            target["lastPasswordChangeDateTime"] = DateTime.UtcNow;
                        }
                        else
                        {
                            foreach (CommandParameter parameter in command.Parameters.Where(p => p.Name != "ObjectId"))
                                target[char.ToLowerInvariant(parameter.Name[0]) + parameter.Name.Substring(1)] = parameter.Value == null ? null : JToken.FromObject(parameter.Value);
                        }
                        File.WriteAllText(FilePath, tenant.ToString());
                        break;
                }
                return output;
            }
        }

        /// <summary>The user as Get-AzureADUser gives it, without what the tenant keeps to itself.</summary>
        private static JObject Public(JObject user)
        {
            var copy = (JObject)user.DeepClone();
            copy.Remove("password");
            copy.Remove("photo");
            return copy;
        }
    }

    public class CommandNotFoundException : Exception
    {
        public CommandNotFoundException(string message) : base(message) { }
    }

    public class ParameterBindingException : Exception
    {
        public ParameterBindingException(string message) : base(message) { }
    }
}

namespace System.Management.Automation.Remoting
{
    public sealed class PSSessionOption { }
}

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism { Default = 0, Basic = 1, Negotiate = 2, Kerberos = 5 }

    public class RunspaceConnectionInfo { }

    public sealed class WSManConnectionInfo : RunspaceConnectionInfo
    {
        /// <summary>
        /// All arguments are ignored, so this URI and credential never reach any command;
        /// PowerShell keeps them for the remote runspace.
        /// </summary>
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential) { }

        public AuthenticationMechanism AuthenticationMechanism { get; set; }
    }

    public class PSSnapInException : Exception
    {
        public PSSnapInException(string message) : base(message) { }
    }

    public sealed class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create() => new RunspaceConfiguration();

        /// <summary>No snap-in is installed here.</summary>
        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = new PSSnapInException("The Windows PowerShell snap-in '" + name + "' is not installed on this computer.");
            throw warning;
        }
    }

    public sealed class InitialSessionState
    {
        public static InitialSessionState CreateDefault() => new InitialSessionState();

        public AuthorizationManager AuthorizationManager { get; set; }

        /// <summary>
        /// Does nothing here; PowerShell would load the named modules, while in this stub every
        /// command in Tenant.Parameters is always known.
        /// </summary>
        public void ImportPSModule(string[] names) { }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration configuration) => new Runspace();

        public static Runspace CreateRunspace(InitialSessionState initialSessionState) => new Runspace();

        /// <summary>
        /// The connection info is ignored and a local runspace is returned, where PowerShell would
        /// create a remote one.
        /// </summary>
        public static Runspace CreateRunspace(RunspaceConnectionInfo connectionInfo) => new Runspace();
    }

    public class Runspace : IDisposable
    {
        internal readonly List<JObject> Sessions = new List<JObject>();
        internal readonly HashSet<string> Connected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Does nothing, and Run works without it, while a PowerShell runspace must be opened
        /// before commands can be invoked.
        /// </summary>
        public void Open() { }

        public void Close() { }

        public void Dispose() { }

        public Pipeline CreatePipeline() => new Pipeline(this);

        internal Collection<PSObject> Run(IEnumerable<object> items, Collection<ErrorRecord> errors)
        {
            var output = new Collection<PSObject>();
            foreach (object item in items)
            {
                Command command = item as Command ?? new Command((string)item);
                foreach (PSObject result in Tenant.Run(this, command, errors)) output.Add(result);
            }
            return output;
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace _runspace;
        private readonly PipelineErrors _errors = new PipelineErrors();

        internal Pipeline(Runspace runspace) => _runspace = runspace;

        public CommandCollection Commands { get; } = new CommandCollection();

        public PipelineReader<object> Error => _errors;

        /// <summary>
        /// This can run again on the same pipeline, while PowerShell lets a pipeline be invoked
        /// only once.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            var errors = new Collection<ErrorRecord>();
            Collection<PSObject> results = _runspace.Run(Commands.Cast<object>(), errors);
            foreach (ErrorRecord error in errors) _errors.Items.Enqueue(error);
            return results;
        }

        public void Dispose() { }
    }

    public sealed class CommandCollection : Collection<Command>
    {
        /// <summary>
        /// The script becomes a plain command, looked up as a cmdlet name rather than run as a
        /// script as PowerShell would.
        /// </summary>
        public void AddScript(string script) => Add(new Command(script));
    }

    public abstract class PipelineReader<T>
    {
        public abstract int Count { get; }
        public abstract bool EndOfPipeline { get; }
        public abstract T Read();
        public abstract Collection<T> NonBlockingRead();
    }

    internal sealed class PipelineErrors : PipelineReader<object>
    {
        internal readonly Queue<object> Items = new Queue<object>();

        public override int Count => Items.Count;
        public override bool EndOfPipeline => Items.Count == 0;
        public override object Read() => Items.Count == 0 ? null : Items.Dequeue();

        public override Collection<object> NonBlockingRead()
        {
            var read = new Collection<object>();
            while (Items.Count > 0) read.Add(Items.Dequeue());
            return read;
        }
    }

    public class Command
    {
        public Command(string command) => CommandText = command;

        public string CommandText { get; }

        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
    }

    public sealed class CommandParameter
    {
        internal CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public sealed class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value) => Add(new CommandParameter(name, value));
    }
}
