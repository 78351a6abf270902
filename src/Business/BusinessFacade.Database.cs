using System;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// The database itself: version check, size, clean-up, server record.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// Throws when the database named by connectionString cannot be reached or its version is not
        /// databaseVersion.
        /// </summary>
        public void ValidateDatabase(string connectionString, string databaseVersion, bool isRemote)
        {
            throw new NotImplementedException("#8");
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
