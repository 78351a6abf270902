using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DALRITRO.Server.Model;
using Novell.Directory.Ldap;

namespace SC.Common
{
    /// <summary>
    /// Reads the Active Directory domain with a query account. Directory errors are thrown as
    /// COMException with the ADSI error code (see ADErrorCode).
    /// </summary>
    public class ADHelper : IDisposable
    {
        // Stands in for Active Directory access through ADSI on a domain controller: plain LDAP (Mono's
        // Novell.Directory.Ldap) to the directory server that appSettings "DirectoryServer" names ("host:port";
        // unset: the domain's DNS name on port 389). A domain "a.b" is the naming context "DC=a,DC=b"; an account
        // name ("DOMAIN\name", "name@domain" or "name") is found by its sAMAccountName before binding with its DN.
        internal const int NoSuchObject = unchecked((int)0x80072030);
        private const int OperationsError = unchecked((int)0x80072020);
        private const string ServerDownMessage = "The server is not operational.";
        private const string LogonFailureMessage = "Logon failure: unknown user name or bad password.";
        private const string NoSuchObjectMessage = "There is no such object on the server.";
        private const string UserFilter = "(&(objectClass=user)(!(objectClass=computer)))";
        private static readonly string[] AccountAttributes = { "sAMAccountName", "displayName", "cn", "objectGUID", "userAccountControl" };

        private string _domain;
        private string _userName;
        private string _password;
        private LdapConnection _connection;
        private bool _bound;

        /// <summary>
        /// Binds to the domain (DNS name or address) with the given account.
        /// </summary>
        public ADHelper(string domain, string userName, string password)
        {
            _domain = domain;
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Whether the query account can log on to the domain.
        /// </summary>
        public static bool ValidateDomainQueryAccount(string domain, string userName, string password, string domainName)
        {
            try
            {
                using (ADHelper ad = new ADHelper(string.IsNullOrEmpty(domain) ? domainName : domain, userName, password))
                {
                    return ad.Bound != null;
                }
            }
            catch (COMException ex)
            {
                Logger.Instance.Error(ex, "Error validating the domain query account {0}: {1}", userName, ex);
                return false;
            }
        }

        /// <summary>
        /// The objectGUID of a computer account, or null when there is none. An empty dnsDomain means the
        /// server's domain; the flag is not used here.
        /// </summary>
        public static Guid? GetADGuidComputer(string hostName, string dnsDomain, bool flag)
        {
            // Stands in for a read with the server's computer account: the directory lets anyone read.
            if (string.IsNullOrEmpty(dnsDomain))
            {
                dnsDomain = ClientHostInfo.GetDomain();
            }
            if (string.IsNullOrEmpty(hostName) || dnsDomain.Length == 0)
            {
                return null;
            }
            try
            {
                using (ADHelper ad = new ADHelper(dnsDomain, null, null))
                {
                    string name = Escape(hostName.Split('.')[0]);
                    List<LdapEntry> entries = Search(ad.Connection, BaseDN(dnsDomain), LdapConnection.SCOPE_SUB,
                        "(&(objectClass=computer)(|(cn=" + name + ")(sAMAccountName=" + name + "$)))", "objectGUID");
                    return entries.Count > 0 ? GuidOf(entries[0]) : (Guid?)null;
                }
            }
            catch (COMException ex)
            {
                Logger.Instance.Error(ex, "Error getting the directory GUID of computer {0}: {1}", hostName, ex);
                return null;
            }
        }

        /// <summary>
        /// The DNS domain name of an OU path: its DC parts joined with dots
        /// ("OU=Sales,DC=corp,DC=example,DC=com" gives "corp.example.com").
        /// </summary>
        public static string GetDomainNameFormOUPath(string ouPath)
        {
            List<string> parts = new List<string>();
            foreach (string part in (ouPath ?? string.Empty).Split(','))
            {
                string item = part.Trim();
                if (item.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add(item.Substring(3));
                }
            }
            return string.Join(".", parts);
        }

        /// <summary>
        /// The domain's OU tree, its root node being the domain; includeTrustedDomains adds each trusted
        /// domain as a root node (without its OUs) under it.
        /// </summary>
        public OrganizationUnit GetOUTree(bool includeTrustedDomains)
        {
            string domain = ToDnsName(_domain);
            OrganizationUnit root = BuildTree(new OrganizationUnit { Name = domain }, BaseDN(domain));
            if (includeTrustedDomains)
            {
                foreach (LdapEntry trust in Search(Bound, BaseDN(domain), LdapConnection.SCOPE_SUB, "(objectClass=trustedDomain)", "trustPartner"))
                {
                    root.Children.Add(new OrganizationUnit { Name = Attribute(trust, "trustPartner"), Children = new List<OrganizationUnit>() });
                }
            }
            return root;
        }

        /// <summary>
        /// The OU tree of a trusted domain, by its name.
        /// </summary>
        public OrganizationUnit GetOUTreeByDomainName(string domainName)
        {
            string domain = ToDnsName(domainName);
            return BuildTree(new OrganizationUnit { Name = domain }, BaseDN(domain));
        }

        /// <summary>
        /// The users of an OU, by name.
        /// </summary>
        public List<ADUser> GetUsersByOU(OrganizationUnit ou, bool includeDisabled, bool includeSubOU)
        {
            return Search(Bound, PathOf(ou), includeSubOU ? LdapConnection.SCOPE_SUB : LdapConnection.SCOPE_ONE, UserFilter, AccountAttributes)
                .Where(e => includeDisabled || (Flags(e) & 0x2) == 0)
                .Select(e => ToADUser(e, false)).OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The groups of an OU, by name.
        /// </summary>
        public List<ADUser> GetGroupsByOU(OrganizationUnit ou, bool includeSubOU)
        {
            return Search(Bound, PathOf(ou), includeSubOU ? LdapConnection.SCOPE_SUB : LdapConnection.SCOPE_ONE, "(objectClass=group)", AccountAttributes)
                .Select(e => ToADUser(e, true)).OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The computer names (DNS host names where known) of an OU (includeSubOU: and of its sub-OUs).
        /// </summary>
        public List<string> GetComputerNamesByOU(OrganizationUnit ou, bool includeSubOU)
        {
            return Search(Bound, PathOf(ou), includeSubOU ? LdapConnection.SCOPE_SUB : LdapConnection.SCOPE_ONE, "(objectClass=computer)", "dNSHostName", "cn")
                .Select(e => Attribute(e, "dNSHostName") ?? Attribute(e, "cn")).ToList();
        }

        /// <summary>
        /// The OU (or domain root) with the OUs below it; throws COMException 0x80072030 when it is gone.
        /// </summary>
        internal OrganizationUnit GetOUSubTree(OrganizationUnit ou)
        {
            string path = PathOf(ou);
            return BuildTree(new OrganizationUnit { Name = ou.Name, FullPath = path }, path);
        }

        /// <summary>
        /// The computers right in an OU, as clients: host name, DNS domain and objectGUID.
        /// </summary>
        internal List<ClientInfo> GetComputersByOU(OrganizationUnit ou)
        {
            return Search(Bound, PathOf(ou), LdapConnection.SCOPE_ONE, "(objectClass=computer)", "cn", "objectGUID")
                .Select(e => new ClientInfo
                {
                    HostName = Attribute(e, "cn"),
                    Domain = GetDomainNameFormOUPath(e.DN),
                    IsDomainOrWorkgroup = true,
                    DomainHostUUID = GuidOf(e)
                }).ToList();
        }

        /// <summary>
        /// A user by its objectGUID, looked for in the domain of name; throws COMException 0x80072030 when it is gone.
        /// </summary>
        public ADUser GetUserByObjectID(Guid objectID, string name)
        {
            return GetByObjectID(objectID, name, false);
        }

        /// <summary>
        /// A group by its objectGUID, looked for in the domain of name; throws COMException 0x80072030 when it is gone.
        /// </summary>
        public ADUser GetGroupByObjectID(Guid objectID, string name)
        {
            return GetByObjectID(objectID, name, true);
        }

        /// <summary>
        /// A user or group by its account name; throws COMException 0x80072030 when there is none.
        /// </summary>
        public ADUser GetAccountByName(string accountName, bool isGroup)
        {
            LdapEntry entry = FindAccount(Bound, accountName, isGroup);
            if (entry == null)
            {
                throw new COMException(NoSuchObjectMessage, NoSuchObject);
            }
            return ToADUser(entry, isGroup);
        }

        /// <summary>
        /// The objectGUIDs of the groups a user is a direct member of.
        /// </summary>
        public List<Guid> GetGroupIDsOfUser(string accountName)
        {
            LdapEntry user = FindAccount(Bound, accountName, false);
            if (user == null)
            {
                return new List<Guid>();
            }
            return Search(Bound, BaseDN(GetDomainNameFormOUPath(user.DN)), LdapConnection.SCOPE_SUB,
                "(&(objectClass=group)(member=" + Escape(user.DN) + "))", "objectGUID").Select(GuidOf).ToList();
        }

        /// <summary>
        /// Throws InvalidOperationException describing the account's state (unknown, disabled, locked,
        /// password expired) when it cannot log on.
        /// </summary>
        public void CheckUserState(string userName)
        {
            LdapEntry entry = FindAccount(Bound, userName, false);
            if (entry == null)
            {
                throw new InvalidOperationException(string.Format("The user account {0} does not exist in the domain.", userName));
            }
            int flags = Flags(entry);
            if ((flags & 0x2) != 0)
            {
                throw new InvalidOperationException(string.Format("The user account {0} is disabled.", userName));
            }
            if ((flags & 0x10) != 0)
            {
                throw new InvalidOperationException(string.Format("The user account {0} is locked out.", userName));
            }
            if ((flags & 0x800000) != 0)
            {
                throw new InvalidOperationException(string.Format("The password of user account {0} has expired.", userName));
            }
        }

        /// <summary>
        /// Adds a NetBIOS name to DNS name entry for each trusted domain.
        /// </summary>
        public void UpdateTrustedDomainNameMapping(Dictionary<string, string> flatToDns)
        {
            foreach (LdapEntry trust in Search(Bound, BaseDN(ToDnsName(_domain)), LdapConnection.SCOPE_SUB, "(objectClass=trustedDomain)", "trustPartner", "flatName"))
            {
                string flatName = Attribute(trust, "flatName");
                string dnsName = Attribute(trust, "trustPartner");
                if (!string.IsNullOrEmpty(flatName) && !string.IsNullOrEmpty(dnsName))
                {
                    flatToDns[flatName.ToUpperInvariant()] = dnsName;
                }
            }
        }

        /// <summary>
        /// Releases the directory connection.
        /// </summary>
        public void Dispose()
        {
            if (_connection != null)
            {
                try
                {
                    // The LDAP library's reader thread ends the process when the stream is closed under it (it
                    // catches only IOException). An unbind makes the server close the connection, so the reader
                    // ends by itself; the connection is then no longer open and Disconnect closes nothing under it.
                    _connection.SendRequest(new LdapUnbindRequest(null), null);
                    for (int wait = 0; wait < 400 && _connection.Connected; wait++)
                    {
                        Thread.Sleep(5);
                    }
                    _connection.Disconnect();
                }
                catch (LdapException)
                {
                }
                _connection = null;
            }
        }

        /// <summary>
        /// The connection, not yet bound (reads as anyone).
        /// </summary>
        private LdapConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    string server = (ConfigurationManager.AppSettings["DirectoryServer"] ?? string.Empty).Trim();
                    if (server.Length == 0)
                    {
                        server = _domain;
                    }
                    int port = 389;
                    int colon = server.LastIndexOf(':');
                    if (colon > 0)
                    {
                        port = int.Parse(server.Substring(colon + 1));
                        server = server.Substring(0, colon);
                    }
                    LdapConnection connection = new LdapConnection();
                    Call(() => { connection.Connect(server, port); return true; });
                    _connection = connection;
                }
                return _connection;
            }
        }

        /// <summary>
        /// The connection bound with the account; a bad name or password throws AD_INVALIDCREDENTIAL.
        /// </summary>
        private LdapConnection Bound
        {
            get
            {
                if (!_bound)
                {
                    // As on a domain controller, a disabled or locked-out account cannot bind.
                    LdapEntry account = string.IsNullOrEmpty(_userName) ? null : FindAccount(Connection, _userName, false);
                    if (account == null || string.IsNullOrEmpty(_password) || (Flags(account) & 0x12) != 0)
                    {
                        throw new COMException(LogonFailureMessage, (int)ADErrorCode.AD_INVALIDCREDENTIAL);
                    }
                    Call(() => { Connection.Bind(LdapConnection.Ldap_V3, account.DN, _password); return true; });
                    _bound = true;
                }
                return Connection;
            }
        }

        private ADUser GetByObjectID(Guid objectID, string name, bool isGroup)
        {
            string account, domain;
            Utility.IsDomainUser(name, out account, out domain);
            string filter = "(&" + (isGroup ? "(objectClass=group)" : UserFilter) + "(objectGUID=" + Escape(objectID) + "))";
            List<LdapEntry> entries = Search(Bound, BaseDN(ToDnsName(domain.Length > 0 ? domain : _domain)), LdapConnection.SCOPE_SUB, filter, AccountAttributes);
            if (entries.Count == 0)
            {
                throw new COMException(NoSuchObjectMessage, NoSuchObject);
            }
            return ToADUser(entries[0], isGroup);
        }

        /// <summary>
        /// A user or group by account name, in the domain the name gives (else this helper's domain); null if none.
        /// </summary>
        private LdapEntry FindAccount(LdapConnection connection, string accountName, bool isGroup)
        {
            string account, domain;
            Utility.IsDomainUser(accountName, out account, out domain);
            string filter = "(&" + (isGroup ? "(objectClass=group)" : UserFilter) + "(sAMAccountName=" + Escape(account) + "))";
            return Search(connection, BaseDN(ToDnsName(domain.Length > 0 ? domain : _domain)), LdapConnection.SCOPE_SUB, filter, AccountAttributes).FirstOrDefault();
        }

        /// <summary>
        /// The DNS name of a domain given by DNS or NetBIOS name (the server's own or a trusted one's).
        /// </summary>
        private string ToDnsName(string domain)
        {
            if (string.IsNullOrEmpty(domain) || domain.Contains(".") || !ClientHostInfo.IsInDomain())
            {
                return domain;
            }
            if (string.Compare(domain, ClientHostInfo.GetNetBiosDomain(), true) == 0)
            {
                return ClientHostInfo.GetDomain();
            }
            LdapEntry trust = Search(Connection, BaseDN(ClientHostInfo.GetDomain()), LdapConnection.SCOPE_SUB,
                "(&(objectClass=trustedDomain)(flatName=" + Escape(domain) + "))", "trustPartner").FirstOrDefault();
            return trust != null ? Attribute(trust, "trustPartner") : domain;
        }

        /// <summary>
        /// The NetBIOS name of a domain given by DNS name.
        /// </summary>
        private string ToNetBiosName(string domain)
        {
            if (string.Compare(domain, ClientHostInfo.GetDomain(), true) == 0)
            {
                return ClientHostInfo.GetNetBiosDomain();
            }
            LdapEntry trust = ClientHostInfo.IsInDomain() ? Search(Connection, BaseDN(ClientHostInfo.GetDomain()), LdapConnection.SCOPE_SUB,
                "(&(objectClass=trustedDomain)(trustPartner=" + Escape(domain) + "))", "flatName").FirstOrDefault() : null;
            return trust != null ? Attribute(trust, "flatName") : domain.Split('.')[0].ToUpperInvariant();
        }

        private ADUser ToADUser(LdapEntry entry, bool isGroup)
        {
            return new ADUser
            {
                Name = ToNetBiosName(GetDomainNameFormOUPath(entry.DN)) + "\\" + Attribute(entry, "sAMAccountName"),
                DisplayName = Attribute(entry, "displayName") ?? Attribute(entry, "cn"),
                ObjectID = GuidOf(entry),
                IsGroup = isGroup
            };
        }

        /// <summary>
        /// The OU node's tree below baseDN, children in name order.
        /// </summary>
        private OrganizationUnit BuildTree(OrganizationUnit root, string baseDN)
        {
            root.Children = new List<OrganizationUnit>();
            Dictionary<string, OrganizationUnit> nodes = new Dictionary<string, OrganizationUnit>(StringComparer.OrdinalIgnoreCase);
            nodes[baseDN] = root;
            foreach (LdapEntry entry in Search(Bound, baseDN, LdapConnection.SCOPE_SUB, "(objectClass=organizationalUnit)", "ou").OrderBy(e => e.DN.Length))
            {
                OrganizationUnit parent;
                if (!nodes.ContainsKey(entry.DN) && nodes.TryGetValue(ParentDN(entry.DN), out parent))
                {
                    OrganizationUnit node = new OrganizationUnit { Name = Attribute(entry, "ou"), FullPath = entry.DN, Children = new List<OrganizationUnit>() };
                    parent.Children.Add(node);
                    nodes[entry.DN] = node;
                }
            }
            foreach (OrganizationUnit node in nodes.Values)
            {
                node.Children.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            }
            return root;
        }

        private string PathOf(OrganizationUnit ou)
        {
            return ou.FullPath ?? BaseDN(ToDnsName(ou.Name));
        }

        private static string ParentDN(string dn)
        {
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\')
                {
                    i++;
                }
                else if (dn[i] == ',')
                {
                    return dn.Substring(i + 1).Trim();
                }
            }
            return string.Empty;
        }

        private static string BaseDN(string dnsDomain)
        {
            return string.Join(",", (dnsDomain ?? string.Empty).Split('.').Select(label => "DC=" + label));
        }

        private static List<LdapEntry> Search(LdapConnection connection, string baseDN, int scope, string filter, params string[] attributes)
        {
            return Call(() =>
            {
                List<LdapEntry> entries = new List<LdapEntry>();
                LdapSearchResults results = connection.Search(baseDN, scope, filter, attributes, false);
                while (results.hasMore())
                {
                    entries.Add(results.next());
                }
                return entries;
            });
        }

        /// <summary>
        /// Runs an LDAP call, turning its errors into the COMException that ADSI gives.
        /// </summary>
        private static T Call<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (LdapException ex)
            {
                switch (ex.ResultCode)
                {
                    case LdapException.CONNECT_ERROR:
                    case LdapException.SERVER_DOWN:
                    case LdapException.UNAVAILABLE:
                        throw new COMException(ServerDownMessage, (int)ADErrorCode.AD_SERVERDOWN);
                    case LdapException.INVALID_CREDENTIALS:
                        throw new COMException(LogonFailureMessage, (int)ADErrorCode.AD_INVALIDCREDENTIAL);
                    case LdapException.NO_SUCH_OBJECT:
                        throw new COMException(NoSuchObjectMessage, NoSuchObject);
                }
                throw new COMException(ex.Message, OperationsError);
            }
            catch (SocketException)
            {
                throw new COMException(ServerDownMessage, (int)ADErrorCode.AD_SERVERDOWN);
            }
        }

        private static string Attribute(LdapEntry entry, string name)
        {
            LdapAttribute attribute = entry.getAttribute(name);
            return attribute == null ? null : attribute.StringValue;
        }

        private static int Flags(LdapEntry entry)
        {
            int flags;
            int.TryParse(Attribute(entry, "userAccountControl"), out flags);
            return flags;
        }

        private static Guid GuidOf(LdapEntry entry)
        {
            LdapAttribute attribute = entry.getAttribute("objectGUID");
            return attribute == null ? Guid.Empty : new Guid((byte[])(Array)attribute.ByteValue);
        }

        /// <summary>
        /// A value for an LDAP filter, with its special characters escaped.
        /// </summary>
        private static string Escape(string value)
        {
            StringBuilder text = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '*' || c == '(' || c == ')' || c == '\\' || c == '\0')
                {
                    text.AppendFormat("\\{0:x2}", (int)c);
                }
                else
                {
                    text.Append(c);
                }
            }
            return text.ToString();
        }

        private static string Escape(Guid value)
        {
            return string.Concat(value.ToByteArray().Select(b => "\\" + b.ToString("x2")));
        }
    }
}
