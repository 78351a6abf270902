using System;
using System.Configuration;
using System.Data.SqlClient;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.WindowsService;
using SC.Common;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// The database itself: version check, size, clean-up, server record.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// Throws when the database named by connectionString (SQL Server form, clear password) cannot be reached
        /// or its version is not databaseVersion. isRemote (false for the embedded database) changes nothing here:
        /// both are checked the same way.
        /// </summary>
        public void ValidateDatabase(string connectionString, string databaseVersion, bool isRemote)
        {
            string version;
            using (var connection = DataAccessHelper.OpenConnection(connectionString, false))
            {
                version = connection.QueryFirstOrDefault<string>("SELECT \"Version\" FROM \"DatabaseVersionInfo\"");
            }
            if (version == null || version.Trim() != databaseVersion)
            {
                Logger.Instance.Error("The database version is {0}, the server needs {1}.", version, databaseVersion);
                throw new Exception(GlobalStrings.UpgradeDatabase_Message);
            }
        }

        private const string ServerSetting = "MEEServer";

        /// <summary>
        /// Records this server (its DNS name) in the database named by connectionString (SQL Server form, clear
        /// password): SystemSetting "MEEServer".
        /// </summary>
        public void UpdateOtherDBMEEServerInfo(string connectionString, string serverName)
        {
            using (var connection = DataAccessHelper.OpenConnection(connectionString, false))
            {
                SetSystemSetting(connection, ServerSetting, serverName);
            }
        }

        /// <summary>
        /// Removes this server's record from the current database.
        /// </summary>
        public void ResetMEEServerInfo()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"SystemSetting\" WHERE \"Name\" = @name", new { name = ServerSetting });
            }
        }

        /// <summary>
        /// Whether the database is the embedded (file-attached) one.
        /// </summary>
        public bool IsExpressEdition()
        {
            return ConnectionStringHelper.IsEmbeddedDatabase(
                new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ScConnectionString"].ConnectionString));
        }

        /// <summary>
        /// Database size in bytes.
        /// </summary>
        public long GetDatabaseSize()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.ExecuteScalar<long>("SELECT pg_database_size(current_database())");
            }
        }

        /// <summary>
        /// Detaches the file-attached database named by connectionString from the local SQL Express, which releases
        /// its files. Stands in for sp_detach_db: SQL Express cannot run on this machine (its database is PostgreSQL,
        /// which has no file-attached form), so no file is attached and this says so as SetDatabaseSettingInfo does.
        /// </summary>
        public void DetachDatabase(string connectionString)
        {
            Logger.Instance.Info("Detach {0}: the local SQL Express is not on this machine.",
                new SqlConnectionStringBuilder(connectionString).AttachDBFilename);
            throw new Exception(GlobalStrings.EmbeddeDatabaseNotFound_Message);
        }

        /// <summary>
        /// Deletes the logs and report data (client security logs, admin events, statistics) older than dataKeptDays
        /// and the client system logs older than systemLogsKeptDays. Errors are logged, not thrown (StartCleanUp runs
        /// it on a thread of its own).
        /// </summary>
        public void DatabaseCleanup(int dataKeptDays, int systemLogsKeptDays)
        {
            DateTime dataCutoff = DateTime.Now.AddDays(-dataKeptDays);
            DateTime systemCutoff = DateTime.Now.AddDays(-systemLogsKeptDays);
            // Table, time column, kept until.
            var purges = new[]
            {
                Tuple.Create("ClientSecurityLogInfo", "Time", dataCutoff),
                Tuple.Create("AdminLogInfo", "LogTime", dataCutoff),
                Tuple.Create("ClientStatusStatistics", "Time", dataCutoff),
                Tuple.Create("ClientStatistics", "Day", dataCutoff.Date),
                Tuple.Create("ThreatStatistics", "Day", dataCutoff.Date),
                Tuple.Create("ClientSystemLogInfo", "Time", systemCutoff)
            };
            try
            {
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    foreach (var purge in purges)
                    {
                        int count = connection.Execute(
                            string.Format("DELETE FROM \"{0}\" WHERE \"{1}\" < @cutoff", purge.Item1, purge.Item2), new { cutoff = purge.Item3 });
                        Logger.Instance.Info("Database clean-up: {0} rows of {1} older than {2} deleted.", count, purge.Item1, purge.Item3);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error cleaning up the database: {0}", ex);
            }
        }

        /// <summary>
        /// Deletes the clients that have not called the server for more than the given days (their queued commands
        /// go with them; clients that never called are kept).
        /// </summary>
        public void DeleteOfflineClients(int days)
        {
            DateTime cutoff = DateTime.Now.AddDays(-days);
            using (var connection = DataAccessHelper.OpenConnection())
            {
                int count = connection.Execute("DELETE FROM \"ClientInfo\" WHERE \"x_LastCommunicationTime\" < @cutoff", new { cutoff });
                Logger.Instance.Info("Deleted {0} clients offline since before {1}.", count, cutoff);
            }
        }
    }
}
