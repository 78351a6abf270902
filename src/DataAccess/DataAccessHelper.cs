using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using DALRITRO.Server.Business;
using Npgsql;
using SC.Common;

namespace DALRITRO.Server.DataAccess
{
    /// <summary>
    /// Database work the service runs outside the business facade, and the connections to the database.
    /// The database is PostgreSQL (standing in for SQL Server); ScConnectionString keeps the SQL Server form
    /// and is turned into Npgsql's keys when a connection opens.
    /// </summary>
    public static class DataAccessHelper
    {
        /// <summary>
        /// Stores the client status counts (clients and online clients per client group, from ClientCache) of the
        /// hour that starts at hourStart.
        /// </summary>
        public static void UpdateClientStatusStatistics(DateTime hourStart)
        {
            var rows = ClientCache.Current.GetAllClient()
                .Where(c => c.GroupID.HasValue)
                .GroupBy(c => c.GroupID.Value)
                .Select(g => new { Time = hourStart, GroupID = g.Key, TotalClient = g.Count(), OnlineClient = g.Count(c => c.IsOnline) })
                .ToList();
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                connection.Execute("DELETE FROM \"ClientStatusStatistics\" WHERE \"Time\" = @hourStart", new { hourStart }, transaction);
                connection.Execute(
                    "INSERT INTO \"ClientStatusStatistics\" (\"Time\", \"GroupID\", \"TotalClient\", \"OnlineClient\") " +
                    "VALUES (@Time, @GroupID, @TotalClient, @OnlineClient)", rows, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Opens a connection to the database named by ScConnectionString (password stored encrypted).
        /// </summary>
        internal static NpgsqlConnection OpenConnection()
        {
            return OpenConnection(ConfigurationManager.ConnectionStrings["ScConnectionString"].ConnectionString, true);
        }

        /// <summary>
        /// Opens a connection to the database named by a connection string in the SQL Server form.
        /// </summary>
        internal static NpgsqlConnection OpenConnection(string connectionString, bool isPasswordEncrypted)
        {
            var connection = new NpgsqlConnection(ToNpgsqlConnectionString(connectionString, isPasswordEncrypted));
            try
            {
                connection.Open();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Turns a SQL Server connection string (Data Source "host", "host,port" or "host\instance[,port]";
        /// Initial Catalog; User ID; Password, encrypted with AESEncryption's own key when isPasswordEncrypted)
        /// into Npgsql's keys. The database name is lower-cased, as PostgreSQL folds unquoted names.
        /// </summary>
        internal static string ToNpgsqlConnectionString(string connectionString, bool isPasswordEncrypted)
        {
            var source = new SqlConnectionStringBuilder(connectionString);
            if (isPasswordEncrypted)
            {
                source = ConfigFileHelper.DecryptConnectionString(source);
            }

            var target = new NpgsqlConnectionStringBuilder();
            string host = source.DataSource;
            int comma = host.IndexOf(',');
            if (comma >= 0)
            {
                target.Port = int.Parse(host.Substring(comma + 1).Trim());
                host = host.Substring(0, comma);
            }
            int instance = host.IndexOf('\\');
            if (instance >= 0)
            {
                host = host.Substring(0, instance);
            }
            target.Host = host.Trim();
            target.Database = source.InitialCatalog.ToLowerInvariant();
            target.Username = source.UserID;
            target.Password = source.Password;
            target.Pooling = source.Pooling;
            target.MinPoolSize = source.MinPoolSize;
            target.MaxPoolSize = source.MaxPoolSize;
            target.Timeout = source.ConnectTimeout;
            return target.ConnectionString;
        }
    }
}
