using System;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using Npgsql;
using SC.Common;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// Runs against the test database scdb_test (made by src/DataAccess/setup-database.sh, named in App.config).
    /// </summary>
    public class DatabaseTests
    {
        private static readonly Guid RootGroupID = new Guid("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1");
        private static readonly Guid UngroupedGroupID = new Guid("484C2AD5-9588-44E8-9739-5EF5A515F95F");
        private static readonly Guid DefaultPolicyID = new Guid("B40FB42E-694C-46FC-B370-14AEE634654E");

        [Fact]
        public void LogAdminEvent_WritesARowWithTheOperatorAndAddress()
        {
            string description = "Test event " + Guid.NewGuid();
            new BusinessFacade("tester", "10.1.2.3").LogAdminEvent(AdminEventCategoryEnum.SystemSettings, AdminEventEnum.ChangingSysLogger, description);

            using (var connection = DataAccessHelper.OpenConnection())
            {
                var row = connection.QuerySingle(
                    "SELECT \"UserName\", \"IPAddress\", \"Category\", \"Event\" FROM \"AdminLogInfo\" WHERE \"Description\" = @description",
                    new { description });
                Assert.Equal("tester", (string)row.UserName);
                Assert.Equal("10.1.2.3", (string)row.IPAddress);
                Assert.Equal((int)AdminEventCategoryEnum.SystemSettings, (int)row.Category);
                Assert.Equal((int)AdminEventEnum.ChangingSysLogger, (int)row.Event);
            }
        }

        [Fact]
        public void ClientCacheReload_SeesAClientAddedToTheDatabase()
        {
            Guid clientID = Guid.NewGuid();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                ClientCache.Current.Reload();
                Assert.False(ClientCache.Current.ClientExists(clientID));
                connection.Execute(
                    "INSERT INTO \"ClientInfo\" (\"x_ID\", \"HostName\", \"GroupID\", \"x_PolicyID\") VALUES (@clientID, 'pc1', @group, @policy)",
                    new { clientID, group = UngroupedGroupID, policy = DefaultPolicyID });
                try
                {
                    ClientCache.Current.Reload();
                    ClientInfo client = ClientCache.Current.GetClientByID(clientID);
                    Assert.Equal("pc1", client.HostName);
                    Assert.Equal("Default Policy", client.x_PolicyName);
                }
                finally
                {
                    connection.Execute("DELETE FROM \"ClientInfo\" WHERE \"x_ID\" = @clientID", new { clientID });
                }
            }
        }

        [Fact]
        public void PolicyCache_LoadsTheDefaultPolicyWithItsSettings()
        {
            PolicyCache.Current.Reload();
            PolicyInfo policy = PolicyCache.Current.GetPolicyByID(DefaultPolicyID);
            Assert.Equal("Default Policy", policy.PolicyContent.Name);
            Assert.True(policy.PolicyContent.Updater.IsAutoCheck);
            Assert.Null(PolicyCache.Current.GetPolicyByID(Guid.NewGuid()));
        }

        [Fact]
        public void UserCache_AnAdminReachesItsGroupsAndTheirChildrenOnly()
        {
            Guid parent = Guid.NewGuid(), child = Guid.NewGuid(), managing = Guid.NewGuid(), noGroups = Guid.NewGuid();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute(
                    "INSERT INTO \"ClientGroupInfo\" VALUES (@parent, @root, 'p'), (@child, @parent, 'c');" +
                    "INSERT INTO \"AdminInfo\" (\"x_ID\", \"UserName\", \"GroupRole\") VALUES (@managing, @n1, 1), (@noGroups, @n2, 1);" +
                    "INSERT INTO \"AdminClientGroup\" VALUES (@managing, @parent);",
                    new { parent, child, root = RootGroupID, managing, noGroups, n1 = managing.ToString(), n2 = noGroups.ToString() });
                try
                {
                    UserCache.Current.Reload();
                    Assert.True(UserCache.Current.CanAccessGroup(managing, child));
                    Assert.False(UserCache.Current.CanAccessGroup(managing, UngroupedGroupID));
                    Assert.False(UserCache.Current.isAllGroupsRole(managing));
                    Assert.Empty(UserCache.Current.GetBufferredClientGroupID(noGroups, null));
                    // Through an AD group that manages the parent group.
                    Assert.Contains(child, UserCache.Current.GetBufferredClientGroupID(noGroups, new[] { managing }.ToList()));
                    Guid builtInAdmin = connection.QuerySingle<Guid>("SELECT \"x_ID\" FROM \"AdminInfo\" WHERE \"UserName\" = 'Admin'");
                    Assert.True(UserCache.Current.isAllGroupsRole(builtInAdmin));
                }
                finally
                {
                    connection.Execute(
                        "DELETE FROM \"AdminInfo\" WHERE \"x_ID\" IN (@managing, @noGroups); DELETE FROM \"ClientGroupInfo\" WHERE \"ID\" IN (@parent, @child)",
                        new { managing, noGroups, parent, child });
                }
            }
        }

        [Fact]
        public void ValidateDatabase_RefusesAWrongVersion()
        {
            var builder = new SqlConnectionStringBuilder { DataSource = "127.0.0.1", InitialCatalog = "SCDB_TEST", UserID = "scadmin", Password = "scadmin" };
            var facade = new BusinessFacade("tester", "10.1.2.3");

            facade.ValidateDatabase(builder.ConnectionString, "1.0.0.0", true);
            Assert.Throws<Exception>(() => facade.ValidateDatabase(builder.ConnectionString, "9.9.9.9", true));
        }

        [Fact]
        public void ToNpgsqlConnectionString_TurnsTheEncryptedSqlServerForm()
        {
            string stored = "Data Source=dbhost\\SQLEXPRESS,5433;Initial Catalog=SCDB;User ID=sa;Password="
                + new AESEncryption().Encrypt("p;w") + ";Connect Timeout=100";

            var result = new NpgsqlConnectionStringBuilder(DataAccessHelper.ToNpgsqlConnectionString(stored, true));
            Assert.Equal("dbhost", result.Host);
            Assert.Equal(5433, result.Port);
            Assert.Equal("scdb", result.Database);
            Assert.Equal("sa", result.Username);
            Assert.Equal("p;w", result.Password);
            Assert.Equal(100, result.Timeout);
        }
    }
}
