using System;
using System.Collections.Generic;
using DALRITRO.Server.WindowsService;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// A computer found by a network scan, with the state of the remote actions on it.
    /// </summary>
    public class RemoteInstallClientInfo
    {
        /// <summary>Record ID.</summary>
        public Guid ID { get; set; }

        /// <summary>MAC address (XX-XX-XX-XX-XX-XX), the key of the found-computer list.</summary>
        public string MacAddress { get; set; }

        /// <summary>Host name.</summary>
        public string HostName { get; set; }

        /// <summary>IP address.</summary>
        public string IPAddress { get; set; }

        /// <summary>Domain or workgroup.</summary>
        public string Domain { get; set; }

        /// <summary>When the computer was last found.</summary>
        public DateTime LastDetectionTime { get; set; }

        /// <summary>An agent that reports to a server is installed.</summary>
        public bool IsManagedClient { get; set; }

        /// <summary>The server the agent reports to.</summary>
        public string ServerAddress { get; set; }

        /// <summary>Managed-client version.</summary>
        public string ManagedClientVersion { get; set; }

        /// <summary>SOLSALIX version.</summary>
        public string SolsalixVersion { get; set; }

        /// <summary>MBAE version.</summary>
        public string MbaeVersion { get; set; }

        /// <summary>Core client version.</summary>
        public string CoreClientVersion { get; set; }

        /// <summary>A RemoteComputerStatusEnum value; 99 more when the computer is ignored.</summary>
        public byte Status { get; set; }

        /// <summary>Text of the last action's result.</summary>
        public string ExecutionResult { get; set; }

        /// <summary>Found or changed in the running scan.</summary>
        public bool IsModified { get; set; }

        /// <summary>Removed from the found-computer list.</summary>
        public bool IsRemoved { get; set; }
    }

    /// <summary>
    /// The last network scan.
    /// </summary>
    public class ComputerScanTaskInfo
    {
        /// <summary>Start.</summary>
        public DateTime StartTaskTime { get; set; }

        /// <summary>End.</summary>
        public DateTime FinishTaskTime { get; set; }

        /// <summary>How the addresses were given.</summary>
        public ComputerScanModeEnum ScanMode { get; set; }

        /// <summary>Number of addresses.</summary>
        public int IPCount { get; set; }

        /// <summary>First address of a range scan.</summary>
        public string StartIP { get; set; }

        /// <summary>Last address of a range scan.</summary>
        public string EndIP { get; set; }

        /// <summary>The OUs of an OU scan.</summary>
        public string OrganizationUnit { get; set; }

        /// <summary>The file of a list scan.</summary>
        public string FileName { get; set; }

        /// <summary>Summary of the result.</summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// The found computers and the state of the running remote action, for the console.
    /// </summary>
    public class ComputerScanResult
    {
        /// <summary>The computers.</summary>
        public List<RemoteInstallClientInfo> ComputerList { get; set; }

        /// <summary>The list holds every found computer, not only this run's.</summary>
        public bool IsShowAllScanResult { get; set; }

        /// <summary>The address being worked on.</summary>
        public string ExecutingIP { get; set; }

        /// <summary>Number of found computers.</summary>
        public int AllScanResultCount { get; set; }

        /// <summary>Number of addresses of the scan.</summary>
        public int TotalAddresses { get; set; }

        /// <summary>The action has ended.</summary>
        public bool ActionIsFinished { get; set; }

        /// <summary>The running (or last) action.</summary>
        public ComputerActionEnum Action { get; set; }

        /// <summary>First address of the scan.</summary>
        public string ScanStartIP { get; set; }

        /// <summary>Last address of the scan.</summary>
        public string ScanEndIP { get; set; }
    }
}
