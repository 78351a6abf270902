using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using Dapper;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// The agents' calls (SCClientService) and the console's commands to agents, in-process against scdb_test.
    /// </summary>
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// The same admin ID the AdminTests sessions use.
        /// </summary>
        private static readonly Guid AdminID = new Guid("77070BBE-A6C4-47B3-A61E-DEC2156F298A");
        /// <summary>
        /// The root group; its full path is "All Clients" (see GroupFullPath below).
        /// </summary>
        private static readonly Guid RootGroupID = new Guid("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1");
        /// <summary>
        /// The policy expected on every client registered through Register.
        /// </summary>
        private static readonly Guid DefaultPolicyID = new Guid("B40FB42E-694C-46FC-B370-14AEE634654E");

        private readonly SCClientService service = new SCClientService();
        private readonly List<Guid> registered = new List<Guid>();

        /// <summary>
        /// Runs after each test. A client's log rows are deleted before its ClientInfo row. It is
        /// also dropped from ClientCache, so no cached copy outlives the row.
        /// </summary>
        public void Dispose()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                foreach (Guid clientID in registered)
                {
                    connection.Execute("DELETE FROM \"ClientSystemLogInfo\" WHERE \"ClientID\" = @clientID", new { clientID });
                    connection.Execute("DELETE FROM \"ClientSecurityLogInfo\" WHERE \"ClientID\" = @clientID", new { clientID });
                    connection.Execute("DELETE FROM \"ClientInfo\" WHERE \"x_ID\" = @clientID", new { clientID });
                    ClientCache.Current.RemoveClientFromCache(clientID);
                }
            }
        }

        private Guid Register(string hostName)
        {
            // A random MAC and the caller's unique host name make each call a new client, not an
            // update of a known one.
            return Registered(service.RegisterClient(new ClientInfo
            {
                HostName = hostName,
                MacAddress = "00-11-22-" + Guid.NewGuid().ToString("N").Substring(0, 6),
                IPAddress = "10.0.0.5",
                ClientVersion = "1.2.3",
                IsDomainOrWorkgroup = false,
                Domain = "WORKGROUP"
            }, DefaultPolicyID));
        }

        private Guid Registered(Guid clientID)
        {
            // Every ID is recorded, so Dispose removes it.
            registered.Add(clientID);
            return clientID;
        }

        private static T Column<T>(string table, string column, string where, object args)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Table and column names are pasted into the SQL. Only the values in where go as
                // parameters.
                return connection.QuerySingle<T>("SELECT \"" + column + "\" FROM \"" + table + "\" WHERE " + where, args);
            }
        }

        [Fact]
        public void RegisterClient_StoresAndCachesANewClientAndUpdatesAKnownOne()
        {
            var info = new ClientInfo { HostName = "reg-" + Guid.NewGuid().ToString("N").Substring(0, 8), MacAddress = "AA-BB", OS = "Windows 10" };
            // The matching policy is read first. The ID passed is a new random Guid, so the test
            // shows an unknown policy ID is replaced by the match.
            Guid matching = PolicyCache.Current.FindMatchPolicyForNewClient(info).PolicyContent.x_ID;
            Guid clientID = Registered(service.RegisterClient(info, Guid.NewGuid()));

            Assert.Equal(matching, ClientCache.Current.GetClientByID(clientID).x_PolicyID);
            Assert.Equal(matching, Column<Guid>("ClientInfo", "x_PolicyID", "\"x_ID\" = @clientID", new { clientID }));

            // The upper-cased host name with the same MAC and a null policy finds the same client
            // and updates its OS.
            Guid again = service.RegisterClient(new ClientInfo { HostName = info.HostName.ToUpper(), MacAddress = "AA-BB", OS = "Windows 11" }, null);
            Assert.Equal(clientID, again);
            Assert.Equal("Windows 11", Column<string>("ClientInfo", "OS", "\"x_ID\" = @clientID", new { clientID }));
        }

        [Fact]
        public void SendClientStatus_WritesChangesAndRepliesWithThePolicySummary()
        {
            Guid clientID = Register("hb-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            MessageResponse response = service.SendClientStatus(clientID, new MessageRequest
            {
                ClientStatus = StatusEnum.Working,
                LogonUser = "CORP\\alice",
                IPAddress = "10.0.0.9",
                ClientVersion = "1.2.4",
                SignatureVersion = "2024.01.01.01",
                GroupID = Guid.NewGuid()
            });

            // The summary is the policy ID, ":1:", then the heartbeat for the current online
            // count.
            Assert.Equal(DefaultPolicyID + ":1:" + ClientCache.GetHeartbeatByClientNumber(ClientCache.Current.OnlineClientCount), response.PolicySummary);
            Assert.Equal(StatusEnum.Working, response.ClientStatus);
            // The random GroupID sent is not kept. The client stays in the ungrouped group (the
            // UngroupedGroupID of AdminTests).
            Assert.Equal(new Guid("484C2AD5-9588-44E8-9739-5EF5A515F95F"), response.GroupID);
            using (var connection = DataAccessHelper.OpenConnection())
            {
                var row = connection.QuerySingle("SELECT * FROM \"ClientInfo\" WHERE \"x_ID\" = @clientID", new { clientID });
                // Cast to int because the dynamic row gives the column as a number.
                Assert.Equal((int)StatusEnum.Working, (int)row.Status);
                Assert.Equal("CORP\\alice", (string)row.LogonUser);
                Assert.Equal("10.0.0.9", (string)row.IPAddress);
                Assert.Equal("1.2.4", (string)row.ClientVersion);
                Assert.Equal("2024.01.01.01", (string)row.SignatureVersion);
            }
        }

        [Fact]
        public void SendClientStatus_UnknownClientGetsTheClientNoExistsFault()
        {
            var ex = Assert.Throws<SoapException>(() => service.SendClientStatus(Guid.NewGuid(), new MessageRequest { ClientStatus = StatusEnum.Working }));
            // An unknown client ID gets the ClientNoExists fault.
            Assert.Equal((int)ErrorCode.ClientNoExists, TestSupport.ErrorNumber(ex));
        }

        [Fact]
        public void ConsoleScanCommand_ReachesTheNextHeartbeatAndIsRecorded()
        {
            Guid clientID = Register("cmd-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            service.SendClientStatus(clientID, new MessageRequest { ClientStatus = StatusEnum.Working });
            string sessionID = Session.Current.CreateSession("Admin", AdminID, -1, new List<Guid> { RootGroupID }, "127.0.0.1");

            // true asks for threats to be removed; the delivered command carries it as
            // IsRemoveThreats.
            Assert.True(new SCWebService().SendCommandToClients(sessionID, CommandTypeEnum.Scan, true, new[] { ClientCache.Current.GetClientByID(clientID) }));
            ClientCommandInfo command = service.SendClientStatus(clientID, new MessageRequest { ClientStatus = StatusEnum.Working }).CommandList.Single();
            Assert.Equal(CommandTypeEnum.Scan, command.CommandType);
            Assert.True(command.IsRemoveThreats);
            // A command is delivered once. The next heartbeat has a null list, not an empty one.
            Assert.Null(service.SendClientStatus(clientID, new MessageRequest { ClientStatus = StatusEnum.Working }).CommandList);

            DateTime start = new DateTime(2024, 5, 1, 10, 0, 0);
            service.StartCommand(clientID, CommandTypeEnum.Scan, command.x_ID, start);
            // StartCommand switches the cached status to Updating.
            Assert.Equal(StatusEnum.Updating, ClientCache.Current.GetClientByID(clientID).Status);
            service.FinishCommand(clientID, CommandTypeEnum.Scan, command.x_ID, start, start.AddMinutes(5), 0, "done");
            // FinishCommand stores the message and the finish time on the command row.
            Assert.Equal("done", Column<string>("ClientCommandInfo", "ErrorMessage", "\"x_ID\" = @id", new { id = command.x_ID }));
            Assert.Equal(start.AddMinutes(5), Column<DateTime>("ClientCommandInfo", "FinishTime", "\"x_ID\" = @id", new { id = command.x_ID }));
        }

        [Fact]
        public void ConsoleGroupCommand_ReachesEveryClientOfTheGroup()
        {
            var group = new ClientGroupInfo { ID = Guid.NewGuid(), GroupName = "agents-" + Guid.NewGuid().ToString("N").Substring(0, 8) };
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // The group goes straight under the root. UserCache is then reloaded, so the cache
                // knows it before clients register into it.
                connection.Execute("INSERT INTO \"ClientGroupInfo\" (\"ID\", \"PID\", \"GroupName\") VALUES (@ID, @root, @GroupName)",
                    new { group.ID, root = RootGroupID, group.GroupName });
            }
            UserCache.Current.Reload();
            Guid first = Registered(service.RegisterClient(new ClientInfo { HostName = group.GroupName + "-1", ClientVersion = "1.0", GroupID = group.ID }, DefaultPolicyID));
            Guid second = Registered(service.RegisterClient(new ClientInfo { HostName = group.GroupName + "-2", ClientVersion = "1.0", GroupID = group.ID }, DefaultPolicyID));
            string sessionID = Session.Current.CreateSession("Admin", AdminID, -1, new List<Guid> { RootGroupID }, "127.0.0.1");

            // Each client of the group gets exactly one command on its next heartbeat.
            Assert.True(new SCWebService().SendCommandToClientGroup(sessionID, CommandTypeEnum.DatabaseForceUpdate, false, group));
            foreach (Guid clientID in new[] { first, second })
            {
                List<ClientCommandInfo> commands = service.SendClientStatus(clientID, new MessageRequest { ClientStatus = StatusEnum.Working }).CommandList;
                Assert.Equal(CommandTypeEnum.DatabaseForceUpdate, commands.Single().CommandType);
            }
            // The path is the root name, a backslash, then the group name.
            Assert.Equal("All Clients\\" + group.GroupName, Column<string>("ClientCommandInfo", "GroupFullPath", "\"ClientID\" = @first", new { first }));
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"ClientGroupInfo\" WHERE \"ID\" = @ID", new { group.ID });
            }
        }

        [Fact]
        public void FinishCommand_DefinitionUpdateStoresANewerSignatureVersionOnly()
        {
            Guid clientID = Register("sig-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            List<Guid> ids;
            new BusinessFacade("Admin").SendCommand(CommandTypeEnum.DatabaseForceUpdate, false, null, new[] { ClientCache.Current.GetClientByID(clientID) }, out ids);
            // The one new command queued for this client.
            long commandID = new BusinessFacade().GetNewCommandByClientID(clientID).Single().x_ID;
            ClientCache.Current.SetClientDatabaseVersion(clientID, "2024.02.01.01");

            // The version reported is older than the cached one. The error message is stored as
            // "", and the cached version stays.
            service.FinishCommand(clientID, CommandTypeEnum.DatabaseForceUpdate, commandID, DateTime.Now, DateTime.Now, 0, "2024.01.01.01");
            Assert.Equal("", Column<string>("ClientCommandInfo", "ErrorMessage", "\"x_ID\" = @commandID", new { commandID }));
            Assert.Equal("2024.02.01.01", ClientCache.Current.GetClientDatabaseVersion(clientID));

            // A newer version replaces both the cached value and the ClientInfo column.
            service.FinishCommand(clientID, CommandTypeEnum.DatabaseForceUpdate, commandID, DateTime.Now, DateTime.Now, 0, "2024.03.01.01");
            Assert.Equal("2024.03.01.01", ClientCache.Current.GetClientDatabaseVersion(clientID));
            Assert.Equal("2024.03.01.01", Column<string>("ClientInfo", "SignatureVersion", "\"x_ID\" = @clientID", new { clientID }));
        }

        [Fact]
        public void SendRestoreCommandToClients_QueuesThePaths()
        {
            Guid clientID = Register("rst-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string sessionID = Session.Current.CreateSession("Admin", AdminID, -1, new List<Guid> { RootGroupID }, "127.0.0.1");
            new SCWebService().SendRestoreCommandToClients(sessionID, false, new List<ClientInfo> { ClientCache.Current.GetClientByID(clientID) },
                new List<string> { @"C:\q\a.exe", @"C:\q\b.dll" });

            ClientCommandInfo command = service.SendClientStatus(clientID, new MessageRequest { ClientStatus = StatusEnum.Working }).CommandList.Single();
            Assert.Equal(CommandTypeEnum.Restore, command.CommandType);
            // The paths are joined with "|", in the order given.
            Assert.Equal(@"C:\q\a.exe|C:\q\b.dll", command.CommandData);
        }

        [Fact]
        public void ReportScanResult_IsStoredOnTheClient()
        {
            Guid clientID = Register("scan-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            service.ReportScanResult(clientID, new DateTime(2024, 5, 2, 8, 30, 0), "2 threats removed");
            Assert.Equal("2 threats removed", Column<string>("ClientInfo", "x_LastScanResult", "\"x_ID\" = @clientID", new { clientID }));
        }

        [Fact]
        public void Logs_LandInTheirTables()
        {
            string hostName = "log-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Guid clientID = Register(hostName);
            service.AddSystemLog(clientID, new ClientSystemLogInfo { ClientID = clientID, Time = DateTime.Now, LogType = "Info", Message = "started" });
            service.BatchAddSecurityLog(clientID, new List<ClientSecurityLogInfo>
            {
                new ClientSecurityLogInfo { Source = "SOLSALIX", Time = DateTime.Now, ThreatName = "EICAR", Operation = "Quarantined", IPAddress = "fe80::1234:5678:9abc:def0" }
            });

            Assert.Equal("started", Column<string>("ClientSystemLogInfo", "Message", "\"ClientID\" = @clientID", new { clientID }));
            // Host name and address come from the registered client, not from the entry: its IPv6
            // address is replaced by 10.0.0.5.
            Assert.Equal(hostName, Column<string>("ClientSecurityLogInfo", "HostName", "\"ClientID\" = @clientID", new { clientID }));
            Assert.Equal("10.0.0.5", Column<string>("ClientSecurityLogInfo", "IPAddress", "\"ClientID\" = @clientID", new { clientID }));
            // The log's own ClientID is looked up, so an unknown one faults even for a known
            // caller.
            var ex = Assert.Throws<SoapException>(() => service.AddSystemLog(clientID, new ClientSystemLogInfo { ClientID = Guid.NewGuid(), Time = DateTime.Now }));
            Assert.Equal((int)ErrorCode.ClientNoExists, TestSupport.ErrorNumber(ex));
        }

        [Fact]
        public void GetPolicyByClientID_ReturnsThePolicyWithTheHeartbeat()
        {
            Guid clientID = Register("pol-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            PolicyContentInfo policy = service.GetPolicyByClientID(clientID);
            Assert.Equal(DefaultPolicyID, policy.x_ID);
            // The returned policy has its check interval set to the heartbeat for the online
            // count.
            Assert.Equal(ClientCache.GetHeartbeatByClientNumber(ClientCache.Current.OnlineClientCount), policy.Updater.CheckInterval);
        }

        [Fact]
        public void DownloadSignatureDatabase_ReadsTheSignatureFolder()
        {
            // The signature folder and files are written first, and the reply returns their bytes
            // unchanged.
            Directory.CreateDirectory(AppHelper.SignaturePath);
            File.WriteAllText(AppHelper.MetaFile, "meta");
            File.WriteAllText(AppHelper.DatabaseFile, "data");
            Guid clientID = Register("dl-" + Guid.NewGuid().ToString("N").Substring(0, 8));

            SignatureDatabaseInfo database = service.DownloadSignatureDatabase(clientID);
            Assert.Equal("meta", System.Text.Encoding.ASCII.GetString(database.Meta));
            Assert.Equal("data", System.Text.Encoding.ASCII.GetString(database.Data));
        }

        [Fact]
        public void JudgeClientStatus_AClientThatStoppedCallingTurnsOffline()
        {
            Guid clientID = Register("off-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Last contact an hour back. JudgeClientStatus marks the client offline in the cache
            // and the row, and one heartbeat brings it back online.
            ClientCache.Current.GetClientByID(clientID).x_LastCommunicationTime = DateTime.Now.AddHours(-1);
            ClientCache.Current.JudgeClientStatus();

            Assert.False(ClientCache.Current.GetClientByID(clientID).IsOnline);
            Assert.False(Column<bool>("ClientInfo", "IsOnline", "\"x_ID\" = @clientID", new { clientID }));
            service.SendClientStatus(clientID, new MessageRequest { ClientStatus = StatusEnum.Working });
            Assert.True(Column<bool>("ClientInfo", "IsOnline", "\"x_ID\" = @clientID", new { clientID }));
        }

        [Fact]
        public void GetHeartbeatByClientNumber_NeedsAKnownPolicy()
        {
            string sessionID = Session.Current.CreateSession("Admin", AdminID, -1, new List<Guid> { RootGroupID }, "127.0.0.1");
            Assert.Equal(ClientCache.GetHeartbeatByClientNumber(ClientCache.Current.OnlineClientCount), new SCWebService().GetHeartbeatByClientNumber(sessionID, DefaultPolicyID));
            var ex = Assert.Throws<SoapException>(() => new SCWebService().GetHeartbeatByClientNumber(sessionID, Guid.NewGuid()));
            // An unknown policy ID gets fault 100.
            Assert.Equal(100, TestSupport.ErrorNumber(ex));
        }

        [Fact]
        public void SaveClientPolicyFile_ListsTheClientsAndTheirPolicies()
        {
            Guid clientID = Register("file-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            ClientCache.Current.SaveClientPolicyFile();
            // The file has one Client element per client, with ID and PolicyID attributes.
            XElement client = XElement.Load(Path.Combine(AppHelper.Path, "ClientPolicy.xml")).Elements("Client")
                .Single(e => (string)e.Attribute("ID") == clientID.ToString());
            Assert.Equal(DefaultPolicyID.ToString(), (string)client.Attribute("PolicyID"));
        }
    }
}
