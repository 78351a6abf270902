using System;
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

        /// <summary>
        /// Records this server in the database named by connectionString.
        /// </summary>
        public void UpdateOtherDBMEEServerInfo(string connectionString, string serverName)
        {
            throw new NotImplementedException("#14");
        }

        /// <summary>
        /// Resets this server's record in the current database.
        /// </summary>
        public void ResetMEEServerInfo()
        {
            throw new NotImplementedException("#14");
        }

        /// <summary>
        /// Whether the database is the embedded (file-attached) one.
        /// </summary>
        public bool IsExpressEdition()
        {
            throw new NotImplementedException("#14");
        }

        /// <summary>
        /// Database size in bytes.
        /// </summary>
        public long GetDatabaseSize()
        {
            throw new NotImplementedException("#14");
        }

        /// <summary>
        /// Detaches the file-attached database named by connectionString.
        /// </summary>
        public void DetachDatabase(string connectionString)
        {
            throw new NotImplementedException("#14");
        }

        /// <summary>
        /// Deletes log and report data older than dataKeptDays and system logs older than systemLogsKeptDays.
        /// </summary>
        public void DatabaseCleanup(int dataKeptDays, int systemLogsKeptDays)
        {
            throw new NotImplementedException("#14");
        }

        /// <summary>
        /// Deletes the clients offline for more than the given days.
        /// </summary>
        public void DeleteOfflineClients(int days)
        {
            throw new NotImplementedException("#14");
        }
    }
}
