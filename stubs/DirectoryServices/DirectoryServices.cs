// Stand-in for the members of System.DirectoryServices, System.DirectoryServices.AccountManagement,
// System.DirectoryServices.ActiveDirectory and ActiveDs that the portal calls, on Mono's
// Novell.Directory.Ldap against the directory in stubs/ldap (Active Directory can't be had here, and
// Mono's own System.DirectoryServices throws for most of these members). It binds by DN, UPN,
// DOMAIN\user or sAMAccountName (resolved to a DN first), returns AD's value types, writes passwords
// with pwdLastSet, and gives a NativeObject that the portal's ActiveDs.IADsUser cast accepts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0, Secure = 1, Encryption = 2, SecureSocketsLayer = 2, ReadonlyServer = 4, Anonymous = 16,
        FastBind = 32, Signing = 64, Sealing = 128, Delegation = 256, ServerBind = 512
    }

    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public enum PasswordEncodingMethod { PasswordEncodingSsl = 0, PasswordEncodingClear = 1 }

    public class DirectoryEntryConfiguration
    {
        /// <summary>Kept, with no effect: the password always goes over the bound connection.</summary>
        public PasswordEncodingMethod PasswordEncoding { get; set; }
    }

    public class DirectoryEntry : IDisposable
    {
        internal readonly Ldap.Server Server;
        internal readonly string UserName, Password;
        internal readonly AuthenticationTypes AuthenticationType;
        private readonly string _pathDn;
        private string _dn;
        private LdapConnection _connection;
        private PropertyCollection _properties;

        public DirectoryEntry(string path, string username, string password) : this(path, username, password, AuthenticationTypes.Secure) { }

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            Server = Ldap.Server.Parse(path, authenticationType, out _pathDn);
            UserName = username;
            Password = password;
            AuthenticationType = authenticationType;
        }

        internal DirectoryEntry(DirectoryEntry root, string dn) : this(root.Server.Path(dn), root.UserName, root.Password, root.AuthenticationType) { }

        /// <summary>The entry's DN, binding first: an empty path is the domain, a GUID is looked up.</summary>
        internal string Dn
        {
            get
            {
                if (_dn == null)
                {
                    LdapConnection connection = Connection;
                    Match guid = Regex.Match(_pathDn, @"^<?(?:GUID=)?([0-9a-fA-F]{8}-[0-9a-fA-F-]{27})>?$");
                    if (_pathDn.Length == 0)
                        _dn = Ldap.NamingContext(connection);
                    else if (guid.Success)
                        _dn = Ldap.FindDn(connection, "(entryUUID=" + guid.Groups[1].Value + ")")
                            ?? throw new DirectoryServicesCOMException("There is no such object on the server.");
                    else
                        _dn = _pathDn;
                }
                return _dn;
            }
        }

        internal LdapConnection Connection => _connection ?? (_connection = Server.Bind(UserName, Password));

        public PropertyCollection Properties => _properties ?? (_properties = new PropertyCollection(Ldap.Read(Connection, Dn), Connection));

        public DirectoryEntryConfiguration Options { get; } = new DirectoryEntryConfiguration();

        /// <summary>Binds, and gives the object ADSI would, for the ActiveDs interfaces.</summary>
        public object NativeObject
        {
            get
            {
                _ = Dn;
                return new ActiveDs.AdsObject(this).GetTransparentProxy();
            }
        }

        public Guid Guid
        {
            get
            {
                object guid = Properties["objectGUID"].Value;
                return guid is byte[] bytes ? new Guid(bytes) : new Guid((string)Properties["entryUUID"].Value);
            }
        }

        public string Name => Dn.Split(',')[0];

        public void CommitChanges()
        {
            LdapModification[] changes = Properties.Changes();
            if (changes.Length > 0)
            {
                Ldap.Run(() => Connection.Modify(Dn, changes));
            }
            _properties = null;
        }

        public void RefreshCache() => _properties = null;

        /// <summary>Only "SetPassword" and "ChangePassword", as the portal calls them.</summary>
        public object Invoke(string methodName, params object[] args)
        {
            switch (methodName)
            {
                case "SetPassword":
                    Ldap.SetPassword(Connection, Dn, (string)args[0]);
                    return null;
                case "ChangePassword":
                    LdapConnection own = Server.Bind(Dn, (string)args[0]);
                    try { Ldap.SetPassword(own, Dn, (string)args[1]); } finally { Ldap.Close(own); }
                    return null;
                default:
                    throw new NotSupportedException(methodName);
            }
        }

        public void Close() => Dispose();

        ~DirectoryEntry() => Dispose();

        public void Dispose()
        {
            if (_connection != null && _connection.Connected)
            {
                Ldap.Close(_connection);
            }
            _connection = null;
        }
    }

    public class DirectoryServicesCOMException : Exception
    {
        public DirectoryServicesCOMException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> _values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(LdapEntry entry, LdapConnection connection)
        {
            foreach (KeyValuePair<string, List<object>> attribute in Ldap.Values(entry, connection))
            {
                _values[attribute.Key] = new PropertyValueCollection(attribute.Key, attribute.Value);
            }
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!_values.TryGetValue(propertyName, out PropertyValueCollection values))
                {
                    _values[propertyName] = values = new PropertyValueCollection(propertyName, new List<object>());
                }
                return values;
            }
        }

        public bool Contains(string propertyName) => _values.TryGetValue(propertyName, out PropertyValueCollection values) && values.Count > 0;

        internal LdapModification[] Changes() => _values.Values.Where(v => v.Changed).Select(v => v.Change()).ToArray();
    }

    public class PropertyValueCollection : IEnumerable
    {
        private readonly string _name;
        private readonly List<object> _values;
        private readonly bool _existed;

        internal PropertyValueCollection(string name, List<object> values)
        {
            _name = name;
            _values = values;
            _existed = values.Count > 0;
        }

        internal bool Changed { get; private set; }

        public int Count => _values.Count;

        /// <summary>Null, the single value, or an array of the values, as in .NET.</summary>
        public object Value
        {
            get => _values.Count == 0 ? null : _values.Count == 1 ? _values[0] : _values.ToArray();
            set
            {
                _values.Clear();
                if (value is object[] many) _values.AddRange(many);
                else if (value != null) _values.Add(value);
                Changed = true;
            }
        }

        public object this[int index] => _values[index];

        public int Add(object value)
        {
            _values.Add(value);
            Changed = true;
            return _values.Count - 1;
        }

        public void Remove(object value)
        {
            int index = _values.FindIndex(v => Ldap.SameValue(v, value));
            if (index >= 0) _values.RemoveAt(index);
            Changed = true;
        }

        public void Clear()
        {
            _values.Clear();
            Changed = true;
        }

        public bool Contains(object value) => _values.Any(v => Ldap.SameValue(v, value));

        public IEnumerator GetEnumerator() => _values.GetEnumerator();

        internal LdapModification Change()
        {
            var attribute = new LdapAttribute(_name);
            foreach (object value in _values)
            {
                if (value is byte[] bytes) attribute.addValue(Array.ConvertAll(bytes, b => unchecked((sbyte)b)));
                else attribute.addValue(Convert.ToString(value, Globalization.CultureInfo.InvariantCulture));
            }
            return new LdapModification(_values.Count == 0 && _existed ? LdapModification.DELETE : LdapModification.REPLACE, attribute);
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _root;
        private readonly string[] _propertiesToLoad;

        public DirectorySearcher(DirectoryEntry searchRoot) : this(searchRoot, null, null) { }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad)
        {
            _root = searchRoot;
            Filter = filter;
            _propertiesToLoad = propertiesToLoad;
        }

        public string Filter { get; set; }

        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;

        /// <summary>Above 0 the search returns every match; at 0 the client's limit of 1000 applies, as AD's does.</summary>
        public int PageSize { get; set; }

        public SearchResult FindOne() => FindAll().Cast<SearchResult>().FirstOrDefault();

        public SearchResultCollection FindAll()
        {
            // "(!a=b)" is accepted by AD; LDAP writes it "(!(a=b))".
            string filter = Regex.Replace(string.IsNullOrEmpty(Filter) ? "(objectClass=*)" : Filter, @"\(!([^()]+)\)", "(!($1))");
            string[] attributes = _propertiesToLoad == null ? null : _propertiesToLoad.Concat(new[] { "entryUUID" }).ToArray();
            List<LdapEntry> entries = Ldap.Search(_root.Connection, _root.Dn, (int)SearchScope, filter, attributes, PageSize > 0);
            return new SearchResultCollection(entries.Select(e => new SearchResult(_root, e)).ToList());
        }

        public void Dispose() { }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry _root;
        private readonly string _dn;

        internal SearchResult(DirectoryEntry root, LdapEntry entry)
        {
            _root = root;
            _dn = entry.DN;
            Properties = new ResultPropertyCollection(Ldap.Values(entry, root.Connection));
        }

        public ResultPropertyCollection Properties { get; }

        public string Path => _root.Server.Path(_dn);

        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(_root, _dn);
    }

    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, List<object>> _values;

        internal ResultPropertyCollection(Dictionary<string, List<object>> values) => _values = values;

        /// <summary>An absent property is an empty collection, as in .NET.</summary>
        public ResultPropertyValueCollection this[string name] =>
            new ResultPropertyValueCollection(_values.TryGetValue(name, out List<object> values) ? values : new List<object>());
    }

    public class ResultPropertyValueCollection : IEnumerable
    {
        private readonly List<object> _values;

        internal ResultPropertyValueCollection(List<object> values) => _values = values;

        public int Count => _values.Count;

        public object this[int index] => _values[index];

        public bool Contains(object value) => _values.Any(v => Ldap.SameValue(v, value));

        public IEnumerator GetEnumerator() => _values.GetEnumerator();
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> _results;

        internal SearchResultCollection(List<SearchResult> results) => _results = results;

        public int Count => _results.Count;

        public SearchResult this[int index] => _results[index];

        public IEnumerator GetEnumerator() => _results.GetEnumerator();

        public void Dispose() { }
    }

    /// <summary>
    /// The LDAP work behind the stand-in.
    /// </summary>
    internal static class Ldap
    {
        private static readonly HashSet<string> Integers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "userAccountControl", "badPwdCount", "logonCount", "primaryGroupID", "instanceType", "sAMAccountType" };

        private static readonly HashSet<string> Longs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "pwdLastSet", "maxPwdAge", "lockoutTime", "accountExpires", "lastLogon", "lastLogonTimestamp" };

        private static readonly HashSet<string> Binaries = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "thumbnailPhoto", "jpegPhoto", "objectGUID", "objectSid", "userCertificate" };

        /// <summary>The host, port and security of an LDAP:// or LDAPS:// path.</summary>
        internal sealed class Server
        {
            internal string Host;
            internal int Port;
            internal bool Ssl;

            internal static Server Parse(string path, AuthenticationTypes authenticationType, out string dn)
            {
                Match m = Regex.Match(path ?? string.Empty, @"^(?<scheme>LDAPS?)://(?<host>[^/:]*)(?::(?<port>\d+))?(?:/(?<dn>.*))?$", RegexOptions.IgnoreCase);
                if (!m.Success) throw new ArgumentException("Unknown path: " + path);
                bool ssl = m.Groups["scheme"].Value.Equals("LDAPS", StringComparison.OrdinalIgnoreCase) || authenticationType.HasFlag(AuthenticationTypes.SecureSocketsLayer);
                dn = m.Groups["dn"].Value.Trim();
                return new Server
                {
                    Host = m.Groups["host"].Value.Length == 0 ? "localhost" : m.Groups["host"].Value,
                    Port = m.Groups["port"].Success ? int.Parse(m.Groups["port"].Value) : ssl ? 636 : 389,
                    Ssl = ssl
                };
            }

            internal string Path(string dn) => (Ssl ? "LDAPS://" : "LDAP://") + Host + ":" + Port + "/" + dn;

            internal LdapConnection Connect()
            {
                var connection = new LdapConnection { SecureSocketLayer = Ssl };
                GC.SuppressFinalize(connection);
                Run(() => connection.Connect(Host, Port));
                GC.SuppressFinalize(ConnectionField.GetValue(connection));
                return connection;
            }

            /// <summary>A bound connection; a name that is not a DN is looked up first.</summary>
            internal LdapConnection Bind(string user, string password)
            {
                LdapConnection connection = Connect();
                try
                {
                    string dn = string.IsNullOrEmpty(user) ? string.Empty : ResolveDn(connection, user)
                        ?? throw new DirectoryServicesCOMException("The user name or password is incorrect.");
                    Run(() => connection.Bind(3, dn, password ?? string.Empty));
                    return connection;
                }
                catch
                {
                    Close(connection);
                    throw;
                }
            }
        }

        private static readonly System.Reflection.FieldInfo ConnectionField =
            typeof(LdapConnection).GetField("conn", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// Disconnects. Novell's own shutdown closes the socket under its reader thread and then aborts
        /// it, which Mono 6.8 can crash on; so an unbind request goes first and the server's closing
        /// ends the reader before the disconnect. For the same reason Connect keeps the finalizers
        /// from shutting down a connection nobody closed.
        /// </summary>
        internal static void Close(LdapConnection connection)
        {
            const System.Reflection.BindingFlags own = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            object inner = ConnectionField.GetValue(connection);
            var reader = inner?.GetType().GetField("reader", own).GetValue(inner) as System.Threading.Thread;
            var output = inner?.GetType().GetField("out_Renamed", own).GetValue(inner) as System.IO.Stream;
            if (reader != null && output != null)
            {
                try
                {
                    output.Write(new byte[] { 0x30, 0x05, 0x02, 0x01, 0x7f, 0x42, 0x00 }, 0, 7);
                    output.Flush();
                    reader.Join(5000);
                }
                catch (System.IO.IOException) { }
            }
            connection.Disconnect();
        }

        /// <summary>DN, DOMAIN\user, user@domain or user, as a DN; null where nothing matches.</summary>
        internal static string ResolveDn(LdapConnection connection, string name)
        {
            if (name.Contains("=")) return name;
            string account = name.Contains("\\") ? name.Substring(name.IndexOf('\\') + 1) : name;
            return FindDn(connection, "(|(sAMAccountName=" + Escape(account) + ")(userPrincipalName=" + Escape(account) + "))");
        }

        internal static string FindDn(LdapConnection connection, string filter)
        {
            return Search(connection, NamingContext(connection), LdapConnection.SCOPE_SUB, filter, new[] { "1.1" }).FirstOrDefault()?.DN;
        }

        internal static string NamingContext(LdapConnection connection)
        {
            LdapEntry root = Search(connection, string.Empty, LdapConnection.SCOPE_BASE, "(objectClass=*)", new[] { "namingContexts" }).Single();
            return root.getAttribute("namingContexts").StringValue;
        }

        internal static string Escape(string value) => Regex.Replace(value, @"[\\*()\x00]", c => "\\" + ((int)c.Value[0]).ToString("x2"));

        internal static List<LdapEntry> Search(LdapConnection connection, string searchBase, int scope, string filter, string[] attributes, bool unlimited = false)
        {
            return Run(() =>
            {
                var entries = new List<LdapEntry>();
                LdapSearchConstraints constraints = connection.SearchConstraints;
                if (unlimited)
                    constraints.MaxResults = 0;
                LdapSearchResults results = connection.Search(searchBase, scope, filter, attributes ?? new[] { "*", "entryUUID" }, false, constraints);
                while (results.hasMore())
                {
                    try
                    {
                        entries.Add(results.next());
                    }
                    catch (LdapReferralException)
                    {
                    }
                }
                return entries;
            });
        }

        internal static LdapEntry Read(LdapConnection connection, string dn)
        {
            return Search(connection, dn, LdapConnection.SCOPE_BASE, "(objectClass=*)", null).Single();
        }

        private static Dictionary<string, string[]> _names;

        /// <summary>Each attribute's names in the server's schema, such as street and streetAddress.</summary>
        private static Dictionary<string, string[]> Names(LdapConnection connection)
        {
            if (_names == null)
            {
                var names = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                LdapEntry schema = Search(connection, connection.GetSchemaDN(), LdapConnection.SCOPE_BASE, "(objectClass=*)", new[] { "attributeTypes" }).Single();
                foreach (string type in schema.getAttribute("attributeTypes").StringValueArray)
                {
                    string[] all = Regex.Matches(Regex.Match(type, @"NAME (\([^)]*\)|'[^']*')").Value, "'([^']+)'").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                    foreach (string name in all) names[name] = all;
                }
                _names = names;
            }
            return _names;
        }

        /// <summary>
        /// The entry's values as AD types them, with distinguishedName from the DN, under each of an
        /// attribute's names: slapd answers streetAddress as street, AD under the name asked for.
        /// </summary>
        internal static Dictionary<string, List<object>> Values(LdapEntry entry, LdapConnection connection)
        {
            var values = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            foreach (LdapAttribute attribute in entry.getAttributeSet())
            {
                string name = attribute.Name;
                List<object> list = Binaries.Contains(name)
                    ? attribute.ByteValueArray.Select(b => (object)Array.ConvertAll(b, x => unchecked((byte)x))).ToList()
                    : attribute.StringValueArray.Select(v => Integers.Contains(name) ? int.Parse(v) : Longs.Contains(name) ? long.Parse(v) : (object)v).ToList();
                foreach (string alias in Names(connection).TryGetValue(name, out string[] all) ? all : new[] { name })
                {
                    values[alias] = list;
                }
            }
            values["distinguishedName"] = new List<object> { entry.DN };
            values["adspath"] = new List<object> { "LDAP://" + entry.DN };
            return values;
        }

        internal static bool SameValue(object a, object b)
        {
            return a is byte[] x && b is byte[] y ? x.SequenceEqual(y) : string.Equals(Convert.ToString(a), Convert.ToString(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Writes the password and pwdLastSet, as Active Directory does.</summary>
        internal static void SetPassword(LdapConnection connection, string dn, string password)
        {
            Run(() => connection.Modify(dn, new[]
            {
                new LdapModification(LdapModification.REPLACE, new LdapAttribute("userPassword", password)),
                new LdapModification(LdapModification.REPLACE, new LdapAttribute("pwdLastSet", DateTime.UtcNow.ToFileTimeUtc().ToString()))
            }));
        }

        internal static void Run(Action action) => Run(() => { action(); return 0; });

        /// <summary>LDAP errors as the COM errors ADSI raises.</summary>
        internal static T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (LdapException e)
            {
                throw new DirectoryServicesCOMException(e.LdapErrorMessage ?? e.Message, e) { Data = { ["ResultCode"] = e.ResultCode } };
            }
        }
    }
}

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public enum IdentityType { SamAccountName = 0, Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

    public class PrincipalContext : IDisposable
    {
        internal readonly string Name, UserName, Password;

        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null) { }

        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            Name = name;
            UserName = userName;
            Password = password;
        }

        internal DirectoryEntry Domain => new DirectoryEntry("LDAP://" + Name, UserName, Password);

        /// <summary>
        /// True where the name resolves and binds with the password; false for a wrong password,
        /// an empty one, an unknown name, or a locked account, as Active Directory answers.
        /// </summary>
        public bool ValidateCredentials(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)) return false;
            try
            {
                using (DirectoryEntry user = Principal.Find(this, userName))
                {
                    if (user == null) return false;
                    using (var bound = new DirectoryEntry("LDAP://" + Name + "/" + user.Dn, user.Dn, password))
                    {
                        object lockoutTime = bound.Properties["lockoutTime"].Value;
                        return lockoutTime == null || Convert.ToInt64(lockoutTime) == 0;
                    }
                }
            }
            catch (DirectoryServicesCOMException e) when (e.InnerException is Novell.Directory.Ldap.LdapException ldap && ldap.ResultCode == 49)
            {
                return false;
            }
        }

        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        internal static DirectoryEntry Find(PrincipalContext context, string name)
        {
            using (DirectoryEntry domain = context.Domain)
            {
                string dn = Ldap.ResolveDn(domain.Connection, name);
                return dn == null ? null : new DirectoryEntry("LDAP://" + context.Name + "/" + dn, context.UserName, context.Password);
            }
        }

        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        private readonly DirectoryEntry _entry;

        public UserPrincipal(PrincipalContext context) { }

        private UserPrincipal(DirectoryEntry entry) => _entry = entry;

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            DirectoryEntry entry = Find(context, identityValue);
            return entry == null ? null : new UserPrincipal(entry);
        }

        public string DistinguishedName => _entry?.Dn;

        public void SetPassword(string newPassword) => _entry.Invoke("SetPassword", newPassword);

        public void ChangePassword(string oldPassword, string newPassword) => _entry.Invoke("ChangePassword", oldPassword, newPassword);

        public void Save() => _entry.CommitChanges();
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain = 0, Forest = 1, DirectoryServer = 2, ConfigurationSet = 3, ApplicationPartition = 4 }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            ContextType = contextType;
            Name = name;
            UserName = username;
            Password = password;
        }

        public DirectoryContextType ContextType { get; }
        public string Name { get; }
        public string UserName { get; }
        internal string Password { get; }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException() : base("The specified domain does not exist or cannot be contacted.") { }
    }

    public class Domain
    {
        private Domain(string name) => Name = name;

        public string Name { get; }

        /// <summary>Binds with the context's credentials; the name is the domain's DNS name.</summary>
        public static Domain GetDomain(DirectoryContext context)
        {
            using (var entry = new DirectoryEntry("LDAP://" + context.Name, context.UserName, context.Password))
            {
                return new Domain(string.Join(".", entry.Dn.Split(',').Select(part => part.Substring(part.IndexOf('=') + 1))));
            }
        }
    }

    public class DomainController
    {
        private DomainController(string name) => Name = name;

        public string Name { get; }

        /// <summary>The host the context names; there is one domain controller.</summary>
        public static DomainController FindOne(DirectoryContext context)
        {
            Domain.GetDomain(context);
            return new DomainController(context.Name);
        }
    }
}

namespace ActiveDs
{
    using System.DirectoryServices;

    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("FD8256D0-FD15-11CE-ABC4-02608C9E7553")]
    public interface IADs
    {
    }

    /// <summary>
    /// What ADSI gives for an entry: PasswordExpirationDate from pwdLastSet and the domain's
    /// maxPwdAge (42 days where the domain sets none).
    /// </summary>
    internal sealed class AdsObject : RealProxy, IRemotingTypeInfo
    {
        private readonly DirectoryEntry _entry;

        internal AdsObject(DirectoryEntry entry) : base(typeof(IADs)) => _entry = entry;

        public string TypeName { get; set; } = typeof(IADs).FullName;

        public bool CanCastTo(Type fromType, object o) => fromType.IsInterface && fromType.Namespace == "ActiveDs";

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            if (call.MethodName != "get_PasswordExpirationDate")
            {
                return new ReturnMessage(new NotSupportedException(call.MethodName), call);
            }
            object pwdLastSet = _entry.Properties["pwdLastSet"].Value;
            object maxPwdAge;
            using (var domain = new DirectoryEntry(_entry.Server.Path(string.Empty), _entry.UserName, _entry.Password))
            {
                maxPwdAge = domain.Properties["maxPwdAge"].Value ?? -TimeSpan.FromDays(42).Ticks;
            }
            long lastSet = pwdLastSet == null ? 0 : Convert.ToInt64(pwdLastSet);
            DateTime expires = lastSet == 0 ? new DateTime(1970, 1, 1) : DateTime.FromFileTime(lastSet + Math.Abs(Convert.ToInt64(maxPwdAge)));
            return new ReturnMessage(expires, null, 0, call.LogicalCallContext, call);
        }
    }
}
