using System;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// Runs against the test database scdb_test (made by src/DataAccess/setup-database.sh, named in App.config).
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// These IDs must match rows seeded in scdb_test, because the inserted client refers to
        /// them.
        /// </summary>
        private static readonly Guid UngroupedGroupID = new Guid("484C2AD5-9588-44E8-9739-5EF5A515F95F");
        private static readonly Guid DefaultPolicyID = new Guid("B40FB42E-694C-46FC-B370-14AEE634654E");

        [Fact]
        public void ClientCacheReload_SeesAClientAddedToTheDatabase()
        {
            Guid clientID = Guid.NewGuid();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Reload first so the check does not depend on what an earlier test left in the
                // cache.
                ClientCache.Current.Reload();
                Assert.False(ClientCache.Current.ClientExists(clientID));
                connection.Execute(
                    "INSERT INTO \"ClientInfo\" (\"x_ID\", \"HostName\", \"GroupID\", \"x_PolicyID\") VALUES (@clientID, 'pc1', @group, @policy)",
                    new { clientID, group = UngroupedGroupID, policy = DefaultPolicyID });
                try
                {
                    // The cache does not see rows written straight to the database until it is
                    // reloaded. The reload also fills x_PolicyName from the policy row.
                    ClientCache.Current.Reload();
                    ClientInfo client = ClientCache.Current.GetClientByID(clientID);
                    Assert.Equal("pc1", client.HostName);
                    Assert.Equal("Default Policy", client.x_PolicyName);
                }
                finally
                {
                    // The row is deleted in finally so a failed assertion does not leave it behind
                    // for other tests.
                    connection.Execute("DELETE FROM \"ClientInfo\" WHERE \"x_ID\" = @clientID", new { clientID });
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
    }
}
