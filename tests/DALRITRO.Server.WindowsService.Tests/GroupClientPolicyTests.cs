using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Services.Protocols;
using Dapper;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common;
using SC.Common.Collections;
using SC.Common.SCHelper;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// Client groups, the client inventory and policies (#11) through the console's web methods, in-process, against
    /// scdb_test. Each test makes its own groups, clients and policies.
    /// </summary>
    public class GroupClientPolicyTests
    {
        private static readonly Guid RootGroupID = new Guid("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1");
        private static readonly Guid DefaultPolicyID = new Guid("B40FB42E-694C-46FC-B370-14AEE634654E");
        private static readonly Guid AdminID = new Guid("77070BBE-A6C4-47B3-A61E-DEC2156F298A");
        private readonly SCWebService _service = new SCWebService();
        /// <summary>
        /// A new instance is made for each test, so each test gets a fresh admin session.
        /// </summary>
        private readonly string _admin = Session.Current.CreateSession("Admin", AdminID, -1, new List<Guid>(), "127.0.0.1");

        private ClientGroupInfo NewGroup(Guid parentID, string sessionID = null)
        {
            // A random 8-character suffix keeps group names apart across tests and runs.
            var group = new ClientGroupInfo { PID = parentID, GroupName = "G" + Guid.NewGuid().ToString("N").Substring(0, 8) };
            // The ID comes from the server.
            group.ID = _service.CreateClientGroup(sessionID ?? _admin, group);
            return group;
        }

        private static ClientInfo NewClient(Guid groupID, Guid policyID, string hostName = null)
        {
            Guid id = Guid.NewGuid();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("INSERT INTO \"ClientInfo\" (\"x_ID\", \"HostName\", \"IPAddress\", \"ClientVersion\", \"GroupID\", \"x_PolicyID\") " +
                    "VALUES (@id, @hostName, '10.9.8.7', '3.1', @groupID, @policyID)", new { id, hostName = hostName ?? "pc-" + id.ToString("N"), groupID, policyID });
            }
            // The client is written straight to the database, so it is read back and put into the
            // cache by hand.
            ClientInfo client = new BusinessFacade().GetClientByID(id);
            ClientCache.Current.AddClientToCache(client);
            return client;
        }

        private static PolicyContentInfo NewPolicy()
        {
            var policy = new PolicyContentInfo
            {
                x_ID = Guid.NewGuid(), x_Version = 1, Name = "P" + Guid.NewGuid().ToString("N"), IsEnabled = true, Priority = 50,
                MELRETROSetting = new MELRETROSetting(), Updater = new UpdaterSetting(), SignatureUpdater = new SignatureUpdaterSetting()
            };
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("INSERT INTO \"PolicyInfo\" (\"x_ID\", \"x_Version\", \"Name\", \"Priority\") VALUES (@x_ID, 1, @Name, 50)", policy);
            }
            // Only a few columns are stored; the full content reaches the service through the
            // cache.
            PolicyCache.Current.ModifyPolicyInCache(policy);
            return policy;
        }

        private static T Stored<T>(string sql, object parameters)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Gives the default when there is no row, and throws when there is more than one.
                return connection.QuerySingleOrDefault<T>(sql, parameters);
            }
        }

        [Fact]
        public void CreateClientGroup_NestsGroupsAndTheTreeShowsThem()
        {
            ClientGroupInfo parent = NewGroup(RootGroupID);
            ClientGroupInfo child = NewGroup(parent.ID);

            ClientGroupInfo root = _service.GetClientGroupInfo(_admin, true);
            ClientGroupInfo parentNode = root.ChildGroups.Single(g => g.ID == parent.ID);
            Assert.Equal(child.GroupName, parentNode.ChildGroups.Single().GroupName);
            Assert.True(new BusinessFacade().GroupExists(child.ID));
            Assert.Contains(child.ID, UserCache.Current.AllGroupIDList);
        }

        [Fact]
        public void ModifyClientGroupName_RenamesTheStoredGroup()
        {
            ClientGroupInfo group = NewGroup(RootGroupID);
            _service.ModifyClientGroupName(_admin, group, "Renamed");
            Assert.Equal("All Clients\\Renamed", new BusinessFacade().GetGroupFullPath(group.ID));
        }

        [Fact]
        public void MoveClientGroup_MovesAGroupButNotIntoItsOwnChild()
        {
            ClientGroupInfo a = NewGroup(RootGroupID), b = NewGroup(RootGroupID), aChild = NewGroup(a.ID);
            _service.MoveClientGroup(_admin, a, b);
            Assert.Equal(b.ID, Stored<Guid>("SELECT \"PID\" FROM \"ClientGroupInfo\" WHERE \"ID\" = @ID", a));

            // The local object is given its stored parent before the second move.
            a.PID = b.ID;
            // Moving a group into its own child is refused, and the stored parent stays unchanged.
            Assert.Throws<SoapException>(() => _service.MoveClientGroup(_admin, a, aChild));
            Assert.Equal(b.ID, Stored<Guid>("SELECT \"PID\" FROM \"ClientGroupInfo\" WHERE \"ID\" = @ID", a));
        }

        [Fact]
        public void DeleteClientGroupInfo_DeletesSubgroupsAndTheirClients()
        {
            ClientGroupInfo group = NewGroup(RootGroupID), child = NewGroup(group.ID);
            ClientInfo client = NewClient(child.ID, DefaultPolicyID);

            _service.DeleteClientGroupInfo(_admin, group);

            Assert.False(new BusinessFacade().GroupExists(child.ID));
            Assert.DoesNotContain(child.ID, UserCache.Current.AllGroupIDList);
            Assert.Null(_service.GetClientInfoByID(_admin, client.x_ID));
            Assert.False(ClientCache.Current.ClientExists(client.x_ID));
        }

        [Fact]
        public void AnAdminOfOneGroupCannotTouchAnotherGroup()
        {
            ClientGroupInfo mine = NewGroup(RootGroupID), other = NewGroup(RootGroupID);
            ClientInfo otherClient = NewClient(other.ID, DefaultPolicyID);
            Guid adminID = Guid.NewGuid(), noGroupsID = Guid.NewGuid();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Two admins are added: one limited to the group "mine", and one with no groups.
                connection.Execute("INSERT INTO \"AdminInfo\" (\"x_ID\", \"UserName\", \"GroupRole\") VALUES (@adminID, @name, 1), (@noGroupsID, @name2, 1); " +
                    "INSERT INTO \"AdminClientGroup\" (\"AdminID\", \"GroupID\") VALUES (@adminID, @group)",
                    new { adminID, noGroupsID, name = "limited" + adminID, name2 = "none" + adminID, group = mine.ID });
            }
            // The reload makes the service see the new admins and their group lists.
            UserCache.Current.Reload();
            string limited = Session.Current.CreateSession("limited", adminID, -1, new List<Guid>(), "127.0.0.1");

            NewGroup(mine.ID, limited);
            Assert.Throws<SoapException>(() => NewGroup(other.ID, limited));
            Assert.Throws<SoapException>(() => _service.ModifyClientGroupName(limited, other, "x"));
            Assert.Throws<SoapException>(() => _service.MoveClientsToGroup(limited, new[] { otherClient }, mine));
            // The refused move leaves the client in its group.
            Assert.Equal(other.ID, _service.GetClientInfoByID(_admin, otherClient.x_ID).GroupID);
            // The limited admin sees only its own group under the root.
            Assert.Equal(new[] { mine.ID }, _service.GetClientGroupInfo(limited, true).ChildGroups.Select(g => g.ID));
            Assert.False(_service.UserNoGroups(limited));
            Assert.True(_service.UserNoGroups(Session.Current.CreateSession("none", noGroupsID, -1, new List<Guid>(), "127.0.0.1")));
        }

        [Fact]
        public void MoveClientsToGroup_MovesStoredAndCachedClients()
        {
            ClientGroupInfo from = NewGroup(RootGroupID), to = NewGroup(RootGroupID);
            ClientInfo client = NewClient(from.ID, DefaultPolicyID);

            _service.MoveClientsToGroup(_admin, new[] { client }, to);

            Assert.Equal(to.ID, _service.GetClientInfoByID(_admin, client.x_ID).GroupID);
            Assert.Equal(to.ID, ClientCache.Current.GetClientByID(client.x_ID).GroupID);

            // No destination group: out of every group, in the database and the cache alike.
            _service.MoveClientsToGroup(_admin, new[] { client }, null);
            Assert.Null(_service.GetClientInfoByID(_admin, client.x_ID).GroupID);
            Assert.Null(ClientCache.Current.GetClientByID(client.x_ID).GroupID);
        }

        [Fact]
        public void GetClientList_FiltersSortsAndPagesAndGetClientCountCounts()
        {
            ClientGroupInfo group = NewGroup(RootGroupID);
            foreach (string name in new[] { "b-pc", "a-pc", "c-pc", "other" })
            {
                NewClient(group.ID, DefaultPolicyID, name + group.GroupName);
            }
            // The host name filter is case-insensitive: three of the four names contain "-pc".
            var filter = new ClientSearchFilter { HostName = "-PC", GroupIDs = new List<Guid> { group.ID } };

            List<ClientInfo> page = _service.GetClientList(_admin, filter, "hostname", true, 1, 2, true);

            // One page holds only the first name in ascending order.
            Assert.Equal(new[] { "a-pc" + group.GroupName }, page.Select(c => c.HostName));
            // The count ignores paging and gives all three matches.
            Assert.Equal(3, _service.GetClientCount(_admin, filter, true).TotalCount);
        }

        [Fact]
        public void RemoveClients_DeletesStoredAndCachedClients()
        {
            ClientInfo client = NewClient(NewGroup(RootGroupID).ID, DefaultPolicyID);
            _service.RemoveClients(_admin, new[] { client });
            Assert.Null(_service.GetClientInfoByID(_admin, client.x_ID));
            Assert.False(ClientCache.Current.ClientExists(client.x_ID));
        }

        [Fact]
        public void RemoveClientsAndLogs_AlsoDeletesTheClientsLogs()
        {
            ClientInfo client = NewClient(NewGroup(RootGroupID).ID, DefaultPolicyID);
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // One log row, so its deletion can be seen.
                connection.Execute("INSERT INTO \"ClientSystemLogInfo\" (\"ClientID\", \"Time\", \"Message\") VALUES (@x_ID, now(), 'm')", client);
            }

            // The method is private and takes a user name and address instead of a session.
            typeof(SCWebService).GetMethod("RemoveClientsAndLogs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(_service, new object[] { "Admin", "127.0.0.1", new[] { client } });

            Assert.Null(_service.GetClientInfoByID(_admin, client.x_ID));
            Assert.Equal(0, Stored<int>("SELECT count(*) FROM \"ClientSystemLogInfo\" WHERE \"ClientID\" = @x_ID", client));
        }

        [Fact]
        public void SetPolicyToClientGroup_GivesTheGroupsAgentsThePolicy()
        {
            ClientGroupInfo group = NewGroup(RootGroupID), child = NewGroup(group.ID);
            ClientInfo client = NewClient(child.ID, DefaultPolicyID);
            PolicyContentInfo policy = NewPolicy();

            _service.SetPolicyToClientGroup(_admin, group, policy);

            Assert.Equal(policy.x_ID, Stored<Guid>("SELECT \"x_PolicyID\" FROM \"ClientInfo\" WHERE \"x_ID\" = @x_ID", client));
            Assert.Equal(policy.Name, _service.GetPolicyNameByClientID(_admin, client));
            MessageResponse heartbeat = new SCClientService().SendClientStatus(client.x_ID,
                new MessageRequest { ClientStatus = StatusEnum.Working, LogonUser = "u", HostName = client.HostName });
            // The summary starts with the policy ID and its version, 1.
            Assert.StartsWith(policy.x_ID + ":1:", heartbeat.PolicySummary);
            // A policy still used by a client cannot be deleted; asking about the default policy
            // is refused with a fault.
            Assert.False(_service.CanDeletePoicy(_admin, policy.x_ID));
            Assert.Throws<SoapException>(() => _service.CanDeletePoicy(_admin, DefaultPolicyID));
        }

        [Fact]
        public void ResetPolicyPriority_StoresAndCachesTheNewOrder()
        {
            PolicyContentInfo first = NewPolicy(), second = NewPolicy();
            _service.ResetPolicyPriority(_admin, new SerializableDictionary<Guid, int> { { first.x_ID, 7 }, { second.x_ID, 3 } });

            Assert.Equal(7, Stored<int>("SELECT \"Priority\" FROM \"PolicyInfo\" WHERE \"x_ID\" = @x_ID", first));
            Assert.Equal(3, PolicyCache.Current.GetPolicyByID(second.x_ID).PolicyContent.Priority);
            // The first policy has no clients, so it can be deleted.
            Assert.True(_service.CanDeletePoicy(_admin, first.x_ID));
        }

        [Fact]
        public void SetPolicyDeployment_OnlyAnAdminOfAllGroupsDeploysToAllClients()
        {
            PolicyContentInfo policy = NewPolicy();
            // The permission mask holds only the AddPolicy bit, and the session is not tied to the
            // admin of all groups.
            string noRight = Session.Current.CreateSession("someone", Guid.NewGuid(), 1L << (int)FunctionEnum.AddPolicy, new List<Guid>(), "127.0.0.1");
            var all = new PolicyDeploymentInfo { IsAllClients = true };

            Assert.Throws<SoapException>(() => _service.SetPolicyDeployment(noRight, policy, all));
            _service.SetPolicyDeployment(_admin, policy, all);

            Assert.True(Stored<bool>("SELECT \"IsAllClients\" FROM \"PolicyInfo\" WHERE \"x_ID\" = @x_ID", policy));
            Assert.True(PolicyCache.Current.GetPolicyByID(policy.x_ID).Deployment.IsAllClients);
        }

        [Fact]
        public void AddIgnoreObjectToPolicy_AddsNewPathsEncryptedAndRaisesTheVersion()
        {
            InstallIlenc();
            PolicyContentInfo policy = NewPolicy();

            // Paths that differ only in case count once, and the first spelling is kept. The empty
            // entry is dropped.
            _service.AddIgnoreObjectToPolicy(_admin, policy.x_ID, new[] { @"C:\a.exe", @"c:\A.EXE", "", @"C:\b.exe" });

            PolicyContentInfo cached = PolicyCache.Current.GetPolicyByID(policy.x_ID).PolicyContent;
            Assert.Equal("C:\\a.exe" + Environment.NewLine + "C:\\b.exe", cached.IgnoreList.PlainText);
            Assert.NotEmpty(cached.IgnoreList.EncryptedText);
            // Adding paths raises the stored version from 1 to 2.
            Assert.Equal(2, Stored<int>("SELECT \"x_Version\" FROM \"PolicyInfo\" WHERE \"x_ID\" = @x_ID", policy));
            Assert.Contains("C:\\b.exe", Stored<string>("SELECT \"PolicyContent\" FROM \"PolicyInfo\" WHERE \"x_ID\" = @x_ID", policy));
        }

        [Fact]
        public void AddExclusionObjectToClientPolicy_AddsOneEntryPerHostToTheClientsPolicy()
        {
            PolicyContentInfo policy = NewPolicy();
            ClientInfo client = NewClient(NewGroup(RootGroupID).ID, policy.x_ID);

            // The same client given twice and two entries for host1 leave one entry per host, the
            // first.
            _service.AddExclusionObjectToClientPolicy(_admin, new[] { client, client }, new[] { "host1;x", "host1;y" });

            Assert.Equal("host1;x", PolicyCache.Current.GetPolicyByID(policy.x_ID).PolicyContent.ExclusionList.PlainText);
            // A client unknown to the server is refused with a fault.
            Assert.Throws<SoapException>(() => _service.AddExclusionObjectToClientPolicy(_admin,
                new[] { new ClientInfo { x_ID = Guid.NewGuid(), HostName = "gone" } }, new[] { "host2;x" }));
        }

        [Fact]
        public void AddMELRETROExclusionToPolicy_AddsThePathsToTheMELRETROList()
        {
            InstallIlenc();
            PolicyContentInfo policy = NewPolicy();

            _service.AddMELRETROExclusionToPolicy(_admin, policy.x_ID, new[] { @"C:\m.exe" });

            MELRETROExclusionList list = PolicyCache.Current.GetPolicyByID(policy.x_ID).PolicyContent.MELRETROSetting.ExclusionList;
            Assert.Equal(@"C:\m.exe", list.PlainText);
            Assert.NotEmpty(list.EncryptedText);
        }

        /// <summary>
        /// Puts the stand-in stubs/ilenc/ilenc.exe where EncryptIgnoreList runs it (Tools\ilenc.exe beside the server).
        /// </summary>
        private static void InstallIlenc()
        {
            string target = Path.Combine(AppHelper.Path, "Tools/ilenc.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Copy overwrites the file from an earlier run. The copied file may lack the execute
            // bit, so chmod 755 follows.
            File.Copy(TestSupport.Stub("ilenc/ilenc.exe"), target, true);
            using (Process chmod = Process.Start("chmod", "755 \"" + target + "\""))
            {
                chmod.WaitForExit();
            }
        }
    }
}
