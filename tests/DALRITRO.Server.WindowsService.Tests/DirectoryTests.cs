using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using Dapper;
using DALRITRO.HttpSysTransport;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using Microsoft.Web.Services3.Messaging;
using SC.Common;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// The server's code in an AppDomain of its own, whose config file puts the server in the stand-in domain (or
    /// in none): serves SCWebService over SOAP with an Admin session and the stored query account CORP\Administrator.
    /// </summary>
    public class DirectoryHost : MarshalByRefObject
    {
        /// <summary>
        /// Both properties are read from the test AppDomain through the proxy.
        /// </summary>
        public string Url { get; private set; }
        public string SessionID { get; private set; }

        public void Start()
        {
            Url = "http://127.0.0.1:" + TestSupport.FreePort() + "/SCWebService/";
            SoapReceivers.Add(new Uri(Url), new WsdlEnabledReceiver(typeof(SCWebService)));
            AppHelper.DomainAdminName = @"CORP\Administrator";
            AppHelper.DomainAdminPassword = "Query#Pass1";
            // Every SOAP call with withSession true sends this session.
            SessionID = Session.Current.CreateSession("Admin", new Guid("77070BBE-A6C4-47B3-A61E-DEC2156F298A"), -1, new List<Guid>(), "127.0.0.1");
        }

        public void Stop()
        {
            // Clears every receiver in this AppDomain; each host has its own AppDomain, so only
            // this host's receivers go.
            SoapReceivers.Clear();
        }

        /// <summary>
        /// Lets the cache see a client group the test wrote into the database.
        /// </summary>
        public void ReloadUserCache()
        {
            UserCache.Current.Reload();
        }

        public string ConvertNetbiosToDns(string domain)
        {
            // The method is private, so it is reached by reflection. The argument order has to
            // match its parameters.
            MethodInfo convert = typeof(SCClientService).GetMethod("ConvertNetbiosToDns", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                return (string)convert.Invoke(new SCClientService(), new object[] { "PC1", domain, (bool?)true, false });
            }
            catch (TargetInvocationException ex)
            {
                // Invoke wraps the method's exception. Returning the inner exception's type name
                // lets the failure cross the AppDomain boundary as a plain string.
                return ex.InnerException.GetType().Name;
            }
        }

        /// <summary>
        /// Two agents' conversions after the daily refresh of the mapping, with a query password the directory refuses.
        /// </summary>
        public string[] ConvertTwiceWithARefusedQueryAccount(string domain)
        {
            AppHelper.DomainAdminPassword = "wrong";
            // Clearing the mapping makes the next conversion refresh it with the wrong password.
            SCClientService.ResetDomainMappingCache();
            try
            {
                // The order matters: the first call does the failing refresh, and the second shows
                // that the refresh is not tried again.
                return new[] { ConvertNetbiosToDns(domain), ConvertNetbiosToDns(domain) };
            }
            finally
            {
                AppHelper.DomainAdminPassword = "Query#Pass1";
                // Runs in finally so the failed refresh state does not reach later tests.
                SCClientService.ResetDomainMappingCache();
            }
        }

        public Guid? GetADGuidComputer(string hostName)
        {
            return ADHelper.GetADGuidComputer(hostName, "", true);
        }

        /// <summary>
        /// Calls directory jobs through the web service in this domain, rounds times each, failing ones among them: a
        /// domain user the directory does not hold made admin, a wrong password, a disabled user, the users of an OU.
        /// Returns the distinct answers (fault messages, or the number of users and groups listed).
        /// </summary>
        public string[] MixedDirectoryCalls(int rounds, string ouPath)
        {
            var service = new SCWebService();
            var nobody = new AdminInfo { UserName = @"CORP\nobody", IsEnabled = true, Permission = -1, Role = AdminRoleEnum.Administrator };
            var ou = new OrganizationUnit { Name = "Sales", FullPath = ouPath };
            var calls = new List<Func<object>>
            {
                () => service.CreateAdmin(SessionID, nobody),
                () => service.AdminLogon(@"CORP\alice", "wrong", null, "127.0.0.1"),
                () => service.AdminLogon(@"CORP\bob", "Bob#Pass1", null, "127.0.0.1"),
                () => service.GetUserAndGroupByOU(SessionID, ou).Count
            };
            // A set keeps one copy of each answer. Thousands of identical results collapse to
            // four, and any unexpected message adds an entry that fails the comparison.
            var answers = new HashSet<string>();
            for (int i = 0; i < rounds; i++)
            {
                foreach (Func<object> call in calls)
                {
                    try
                    {
                        // Count is boxed, so ToString gives its digits, for example "2".
                        answers.Add(call().ToString());
                    }
                    catch (SoapException ex)
                    {
                        // Only SOAP faults count as answers; any other exception ends the loop and
                        // fails the test.
                        answers.Add(ex.Message);
                    }
                }
            }
            // Sorted so the comparison does not depend on call order or set order.
            return answers.OrderBy(a => a).ToArray();
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps the proxy alive until the AppDomain is unloaded, however long the
            // tests take.
            return null;
        }
    }

    /// <summary>
    /// Starts the stand-in directory (stubs/ActiveDirectory) on a free port and two hosts: one in its domain, one in none.
    /// </summary>
    public sealed class DirectoryFixture : IDisposable
    {
        /// <summary>
        /// A unique folder per fixture holds the directory's data, its pid file and the hosts'
        /// config files. Dispose removes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dalritro-directory-" + Guid.NewGuid().ToString("N"));
        private readonly List<AppDomain> _domains = new List<AppDomain>();

        public int Port { get; }
        public DirectoryHost InDomain { get; }
        public DirectoryHost NoDomain { get; }

        public DirectoryFixture()
        {
            Port = TestSupport.FreePort();
            try
            {
                // The script takes the port and the data folder as its arguments.
                Run("bash", TestSupport.Stub("ActiveDirectory/start-directory.sh") + " " + Port + " " + _dir, null);
                InDomain = CreateHost("in-domain", "corp.example.com", "CORP");
                // Empty domain settings put this host in no domain.
                NoDomain = CreateHost("no-domain", "", "");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Changes the directory with ldapadd or ldapdelete (as its admin).
        /// </summary>
        public void Ldap(string tool, string input)
        {
            // Simple bind (-x) as the directory admin; the LDIF or DN list goes in on standard
            // input.
            Run(tool, "-x -H ldap://127.0.0.1:" + Port + "/ -D cn=admin,dc=corp,dc=example,dc=com -w admin", input);
        }

        private static void Run(string file, string arguments, string input)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                // Input is always written and closed, even when empty, so a tool that reads
                // standard input does not wait forever.
                process.StandardInput.Write(input ?? "");
                process.StandardInput.Close();
                // Standard error is read to the end before WaitForExit, so a full pipe cannot
                // block the child while this process waits.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " failed: " + error);
            }
        }

        private DirectoryHost CreateHost(string name, string domain, string netBiosDomain)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            XDocument config = XDocument.Load(Path.Combine(baseDir, "DALRITRO.Server.WindowsService.exe.config"));
            var settings = new Dictionary<string, string>
            {
                { "ServerDomain", domain }, { "ServerNetBiosDomain", netBiosDomain }, { "DirectoryServer", "127.0.0.1:" + Port }
            };
            XElement appSettings = config.Root.Element("appSettings");
            foreach (KeyValuePair<string, string> setting in settings)
            {
                // Any existing entry for the key is removed first, so each key appears exactly
                // once with the test's value.
                appSettings.Elements("add").Where(e => (string)e.Attribute("key") == setting.Key).Remove();
                appSettings.Add(new XElement("add", new XAttribute("key", setting.Key), new XAttribute("value", setting.Value)));
            }
            TestSupport.UseTestDatabase(config);
            string file = Path.Combine(_dir, name + ".config");
            config.Save(file);

            // The AppDomain is given this config file, so these settings apply to the server code
            // in that domain only.
            AppDomain appDomain = TestSupport.NewDomain(name, baseDir, file);
            _domains.Add(appDomain);
            var host = TestSupport.CreateHost<DirectoryHost>(appDomain);
            host.Start();
            return host;
        }

        public void Dispose()
        {
            // Either host can be null when the constructor failed part way.
            foreach (DirectoryHost host in new[] { InDomain, NoDomain }.Where(h => h != null))
            {
                host.Stop();
            }
            foreach (AppDomain appDomain in _domains)
            {
                TestSupport.Unload(appDomain);
            }
            string pidFile = Path.Combine(_dir, "slapd.pid");
            if (File.Exists(pidFile))
            {
                // The process in the pid file is killed and waited for before the folder is
                // deleted, so its files are no longer in use.
                using (Process slapd = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())))
                {
                    slapd.Kill();
                    slapd.WaitForExit(5000);
                }
            }
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }
    }

    /// <summary>
    /// The Active Directory jobs against the stand-in directory (stubs/ActiveDirectory) and the tests' database.
    /// </summary>
    public class DirectoryTests : IClassFixture<DirectoryFixture>
    {
        private const string Sales = "ou=Sales,dc=corp,dc=example,dc=com";
        private const string Engineering = "ou=Engineering,dc=corp,dc=example,dc=com";
        private static readonly Guid RootGroupID = new Guid("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1");
        private readonly DirectoryFixture _directory;

        public DirectoryTests(DirectoryFixture directory)
        {
            _directory = directory;
        }

        /// <summary>
        /// Posts a hand-built SOAP 1.1 request. The answer is the Result element if there is one,
        /// else the fault string, else the empty Response element of a void method. Single throws
        /// if none of these is present.
        /// </summary>
        private static XElement Soap(DirectoryHost host, string method, string parameters, bool withSession = true)
        {
            var request = (HttpWebRequest)WebRequest.Create(host.Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // The SOAPAction header is just the quoted method name.
            request.Headers.Add("SOAPAction", "\"" + method + "\"");
            byte[] body = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
                + method + ">" + (withSession ? "<sessionID>" + host.SessionID + "</sessionID>" : "") + parameters + "</" + method + "></soap:Body></soap:Envelope>");
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = ex.Response;
            }
            using (response)
            {
                XDocument document = XDocument.Load(response.GetResponseStream());
                return document.Descendants(method + "Result").FirstOrDefault() ?? document.Descendants("faultstring").FirstOrDefault()
                    ?? document.Descendants(method + "Response").Single();
            }
        }

        /// <summary>"Name(Child,Child(...))" of an OrganizationUnit element.</summary>
        private static string Tree(XElement ou)
        {
            // An OU without Children is written as its bare name.
            var children = ou.Element("Children")?.Elements("OrganizationUnit").Select(Tree).ToList() ?? new List<string>();
            // For example, "Sales(East)".
            return (string)ou.Element("Name") + (children.Count > 0 ? "(" + string.Join(",", children) + ")" : "");
        }

        /// <summary>"Group[computers](subgroups)" of the groups under parentID in the database.</summary>
        private static string GroupsUnder(Guid parentID)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                var parts = new List<string>();
                // Groups and hosts are sorted by name so the string stays the same from run to
                // run.
                foreach (ClientGroupInfo group in connection.Query<ClientGroupInfo>(
                    "SELECT \"ID\", \"GroupName\" FROM \"ClientGroupInfo\" WHERE \"PID\" = @parentID ORDER BY \"GroupName\"", new { parentID }))
                {
                    string hosts = string.Join(",", connection.Query<string>(
                        "SELECT \"HostName\" FROM \"ClientInfo\" WHERE \"GroupID\" = @ID ORDER BY \"HostName\"", new { group.ID }));
                    string below = GroupsUnder(group.ID);
                    // For example, "Sales[SALES-PC1](East[SALES-PC2])".
                    parts.Add(group.GroupName + "[" + hosts + "]" + (below.Length > 0 ? "(" + below + ")" : ""));
                }
                return string.Join(",", parts);
            }
        }

        /// <summary>
        /// Imports the OU under the group over SOAP.
        /// </summary>
        private void ImportOU(string name, string path, Guid parentID)
        {
            // The host's caches are in its own AppDomain. This reload lets them see the parent
            // group that WithParentGroup wrote straight to the database.
            _directory.InDomain.ReloadUserCache();
            XElement response = Soap(_directory.InDomain, "ImportOUToClientGroup", "<domain><Name>corp.example.com</Name></domain><ou><Name>" + name
                + "</Name><FullPath>" + path + "</FullPath></ou><parent><ID>" + parentID + "</ID><PID>" + RootGroupID + "</PID><GroupName>AD import test</GroupName></parent>");
            // A void method's success is its Response element; a fault would give a faultstring
            // element and fail here.
            Assert.Equal("ImportOUToClientGroupResponse", response.Name.LocalName);
        }

        /// <summary>
        /// Runs test with a new group under the root group, then deletes it with its sub-groups and clients.
        /// </summary>
        private static void WithParentGroup(Action<Guid> test)
        {
            Guid parentID = Guid.NewGuid();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("INSERT INTO \"ClientGroupInfo\" (\"ID\", \"PID\", \"GroupName\") VALUES (@parentID, @RootGroupID, 'AD import test')",
                    new { parentID, RootGroupID });
            }
            try
            {
                test(parentID);
            }
            finally
            {
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    // The recursive query collects the parent and every group below it. Clients
                    // are deleted before groups so none is left pointing at a deleted group.
                    connection.Execute(
                        "WITH RECURSIVE t AS (SELECT \"ID\" FROM \"ClientGroupInfo\" WHERE \"ID\" = @parentID UNION " +
                        "SELECT g.\"ID\" FROM \"ClientGroupInfo\" g JOIN t ON g.\"PID\" = t.\"ID\") " +
                        "SELECT \"ID\" INTO TEMP gone FROM t; DELETE FROM \"ClientInfo\" WHERE \"GroupID\" IN (SELECT \"ID\" FROM gone); " +
                        "DELETE FROM \"ClientGroupInfo\" WHERE \"ID\" IN (SELECT \"ID\" FROM gone); DROP TABLE gone;", new { parentID });
                }
            }
        }

        [Fact]
        public void GetOUTree_ReturnsTheSeededTreeWithTheTrustedDomain()
        {
            // The trusted domain comes after the OUs of the server's own domain.
            Assert.Equal("corp.example.com(Engineering,Sales(East),partner.example.org)", Tree(Soap(_directory.InDomain, "GetOUTree", "")));
        }

        [Fact]
        public void GetOUTreeByTrustedDomain_ReturnsTheTrustedDomainsTree()
        {
            XElement tree = Soap(_directory.InDomain, "GetOUTreeByTrustedDomain", "<trustDomain><Name>partner.example.org</Name></trustDomain>");
            Assert.Equal("partner.example.org(Partners)", Tree(tree));
        }

        [Fact]
        public void RefreshOUTree_ReadsANewOUThatGetOUTreeServesFromItsCache()
        {
            // This first call fills the tree cache, so the next GetOUTree still shows the old
            // tree.
            Soap(_directory.InDomain, "GetOUTree", "");
            _directory.Ldap("ldapadd", "dn: ou=Support,dc=corp,dc=example,dc=com\nobjectClass: organizationalUnit\nou: Support\n");
            try
            {
                Assert.Equal("corp.example.com(Engineering,Sales(East),partner.example.org)", Tree(Soap(_directory.InDomain, "GetOUTree", "")));
                Assert.Equal("corp.example.com(Engineering,Sales(East),Support,partner.example.org)", Tree(Soap(_directory.InDomain, "RefreshOUTree", "")));
            }
            finally
            {
                // The OU is removed and the tree refreshed, so the cached tree of later tests does
                // not contain Support.
                _directory.Ldap("ldapdelete", "ou=Support,dc=corp,dc=example,dc=com\n");
                Soap(_directory.InDomain, "RefreshOUTree", "");
            }
        }

        [Fact]
        public void GetUserAndGroupByOU_ListsTheUsersThenTheGroups()
        {
            XElement list = Soap(_directory.InDomain, "GetUserAndGroupByOU", "<ou><Name>Sales</Name><FullPath>" + Sales + "</FullPath></ou>");
            // Users are listed before groups.
            Assert.Equal(new[] { @"CORP\alice", @"CORP\Sales Team" }, list.Elements("ADUser").Select(u => (string)u.Element("Name")));
        }

        [Fact]
        public void ImportOUToClientGroup_MakesAGroupPerOUHoldingItsComputers()
        {
            WithParentGroup(parentID =>
            {
                ImportOU("Sales", Sales, parentID);
                Assert.Equal("Sales[SALES-PC1](East[SALES-PC2])", GroupsUnder(parentID));
            });
        }

        [Fact]
        public void SyncOUNow_BringsInANewComputerOfAnImportedOU()
        {
            WithParentGroup(parentID =>
            {
                ImportOU("Engineering", Engineering, parentID);
                _directory.Ldap("ldapadd", "dn: cn=ENG-PC2," + Engineering + "\nobjectClass: computer\ncn: ENG-PC2\n"
                    + "objectGUID:: " + Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "\n");
                try
                {
                    Soap(_directory.InDomain, "SyncOUNow", "");
                    // SyncOUNow returns before the import is done, so the test polls for up to 100
                    // × 200 ms = 20 s.
                    for (int i = 0; i < 100 && GroupsUnder(parentID) != "Engineering[ENG-PC1,ENG-PC2]"; i++)
                    {
                        Thread.Sleep(200);
                    }
                    Assert.Equal("Engineering[ENG-PC1,ENG-PC2]", GroupsUnder(parentID));
                }
                finally
                {
                    _directory.Ldap("ldapdelete", "cn=ENG-PC2," + Engineering + "\n");
                }
            });
        }

        [Fact]
        public void DomainUserMadeAdmin_LogsOnWithItsDirectoryPasswordOnly()
        {
            // The fixed-ID row is deleted before and after, so the test can run again after a
            // failed run.
            const string deleteAlice = "DELETE FROM \"AdminInfo\" WHERE \"x_ID\" = 'a1000000-0000-4000-8000-000000000002'";
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute(deleteAlice);
            }
            try
            {
                Soap(_directory.InDomain, "CreateAdmin", @"<adminInfo><UserName>CORP\alice</UserName><IsEnabled>true</IsEnabled>"
                    + "<Permission>-1</Permission><Role>Administrator</Role><GroupRole>All</GroupRole></adminInfo>");
                string logon = @"<userName>CORP\alice</userName><password>{0}</password><dataChangedListener /><remoteAddress>127.0.0.1</remoteAddress>";
                XElement admin = Soap(_directory.InDomain, "AdminLogon", string.Format(logon, "Alice#Pass1"), false);
                Assert.NotEmpty((string)admin.Element("SessionID"));
                Assert.Equal(@"CORP\alice", (string)admin.Element("Admin").Element("UserName"));
                // A wrong password fails with the directory's logon failure text.
                Assert.Equal("Logon failure: unknown user name or bad password.", (string)Soap(_directory.InDomain, "AdminLogon", string.Format(logon, "wrong"), false));
            }
            finally
            {
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    connection.Execute(deleteAlice);
                }
            }
        }

        [Fact]
        public void AdminLogon_SaysWhyADisabledDomainAccountCannotLogOn()
        {
            XElement fault = Soap(_directory.InDomain, "AdminLogon",
                @"<userName>CORP\bob</userName><password>Bob#Pass1</password><dataChangedListener /><remoteAddress>127.0.0.1</remoteAddress>", false);
            Assert.Equal(@"The user account CORP\bob is disabled.", (string)fault);
        }

        [Fact]
        public void MixedDirectoryCalls_FailingOnesIncluded_LeaveTheServerUp()
        {
            // Each call opens and closes directory connections; closing one under the LDAP library's reader thread
            // ended the process (this test host with it) within a few hundred calls.
            Assert.Equal(new[]
            {
                "2",
                "Domain administrator credentials are needed to add this domain account. Please enter them first.",
                "Logon failure: unknown user name or bad password.",
                @"The user account CORP\bob is disabled."
            }, _directory.InDomain.MixedDirectoryCalls(150, Sales));
        }

        [Fact]
        public void AgentDomainMapping_TurnsTheNetBiosNamesOfTheDomainAndItsTrustIntoDns()
        {
            Assert.Equal("partner.example.org", _directory.InDomain.ConvertNetbiosToDns("PARTNER"));
            Assert.Equal("corp.example.com", _directory.InDomain.ConvertNetbiosToDns("CORP"));

            // A refresh that fails is not tried again by the next agent that day; that agent keeps its NetBIOS name.
            string[] answers = _directory.InDomain.ConvertTwiceWithARefusedQueryAccount("PARTNER");
            // The failed refresh gives something other than the DNS name.
            Assert.NotEqual("partner.example.org", answers[0]);
            Assert.Equal("PARTNER", answers[1]);
        }

        [Fact]
        public void GetADGuidComputer_FindsTheComputersObjectGuid()
        {
            // The expected GUID is the objectGUID the seeded directory holds for this computer.
            Assert.Equal(new Guid("a1000000-0000-4000-8000-000000000004"), _directory.InDomain.GetADGuidComputer("SALES-PC1"));
        }

        [Theory]
        [InlineData("GetOUTree", "", "Active Directory cannot be used")]
        [InlineData("ImportOUToClientGroup", "<domain><Name>corp.example.com</Name></domain><ou><Name>Sales</Name></ou><parent><GroupName>x</GroupName></parent>", "domain accounts cannot be used")]
        public void NotInDomain_DirectoryJobsAnswerWithTheNotInDomainMessage(string method, string parameters, string message)
        {
            // The host in no domain answers before it reaches the directory.
            Assert.Equal("The server is not in a domain, so " + message + ".", (string)Soap(_directory.NoDomain, method, parameters));
        }
    }
}
