using System;
using System.Collections.Generic;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Computers found on the network for remote install, and the scan task.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// Stores a computer found by a scan.
        /// </summary>
        public void CreateRemoteInstallClient(RemoteInstallClientInfo client)
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Updates a stored computer: true after a plain scan (host, domain and IP), null after a deep scan,
        /// false after a test, install or uninstall.
        /// </summary>
        public void ModifyRemoteInstallClient(bool? scanKind, RemoteInstallClientInfo client)
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Records that the action started on the computer.
        /// </summary>
        public void StartComputerAction(Guid clientID, RemoteComputerActionEnum action)
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Records that the action on the computer was cancelled, with its message.
        /// </summary>
        public void CancelComputerAction(Guid clientID, RemoteComputerActionEnum action, string message)
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Sets the status of the computers.
        /// </summary>
        public void BatchUpdateRemoteInstallComputerStatus(List<Guid> clientIDs, RemoteComputerStatusEnum status)
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Sets the ignore flag and the status of the computer.
        /// </summary>
        public void SetRemoteInstallClientAsIgnoreObject(Guid clientID, bool isIgnore, byte status)
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// All stored computers; may return null.
        /// </summary>
        public List<RemoteInstallClientInfo> GetRemoteInstallClientInfo()
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Resets the status of the stored computers at start.
        /// </summary>
        public void ResetRemoteInstallClientStatus()
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Deletes all stored computers.
        /// </summary>
        public void ClearScanResult()
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Deletes the computers with these IDs.
        /// </summary>
        public void BatchDeleteRemoteInstallComputer(List<Guid> clientIDs)
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// The last scan task, or null.
        /// </summary>
        public ComputerScanTaskInfo GetComputerScanTaskInfo()
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Stores the scan task.
        /// </summary>
        public void UpdateComputerScanTask(ComputerScanTaskInfo task)
        {
            throw new NotImplementedException("#19");
        }
    }
}
