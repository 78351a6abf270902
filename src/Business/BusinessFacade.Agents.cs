using System;
using System.Collections.Generic;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// What the agents report and the commands they are sent.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// Stores or re-links a registering client and returns the stored client; ouFullPath may be null.
        /// The agents pass false for option; its meaning is not known from the callers.
        /// </summary>
        public ClientInfo RegisterClient(ClientInfo clientInfo, bool option, string ouFullPath, out bool isNewClient)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Updates the stored client original.x_ID: original holds the old values of the columns that change,
        /// update sets their new values. May throw ChangeConflictException, SqlExceedColumnSizeException or
        /// SqlDateTimeOverflowException.
        /// </summary>
        public void UpdateClientInfo(ClientInfo original, Action<ClientInfo> update)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Stores the client's status.
        /// </summary>
        public void UpdateClientStatus(Guid clientID, StatusEnum status)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Stores the user logged on at the client.
        /// </summary>
        public void UpdateClientLogonUser(Guid clientID, string logonUser)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Stores the client's signature database version and its update date.
        /// </summary>
        public void UpdateClientDatabase(Guid clientID, string databaseVersion, DateTime updateDate)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Stores the agent version.
        /// </summary>
        public void UpdateClientVersion(Guid clientID, string version)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Stores the MBAE component version.
        /// </summary>
        public void UpdateMBAEVersion(Guid clientID, string version)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Stores the MELRETRO component version.
        /// </summary>
        public void UpdateMELRETROVersion(Guid clientID, string version)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// The commands waiting for the client (never null).
        /// </summary>
        public List<ClientCommandInfo> GetNewCommandByClientID(Guid clientID)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Records the start of a command at the client.
        /// </summary>
        public void StartCommand(Guid clientID, CommandTypeEnum commandType, long commandID, DateTime startTime)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Records the end of a command at the client and its result.
        /// </summary>
        public void FinishCommand(Guid clientID, CommandTypeEnum commandType, long commandID, DateTime startTime, DateTime finishTime, int errorCode, string errorMessage)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Queues the command for the clients (or the group named by clientGroupFullPath); clientIDList gets
        /// the clients to flag, or null.
        /// </summary>
        public bool SendCommand(CommandTypeEnum commandType, bool isRemoveThreats, string clientGroupFullPath, ClientInfo[] clients, out List<Guid> clientIDList)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Queues a restore-from-quarantine command for the clients.
        /// </summary>
        public void SendRestoreCommand(List<ClientInfo> clients, List<string> threatPath)
        {
            throw new NotImplementedException("#10");
        }
    }
}
