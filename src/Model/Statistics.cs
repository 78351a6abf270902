using System;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// A named count for the dashboard charts.
    /// </summary>
    public class SimpleStatisticInfo
    {
        /// <summary>Label.</summary>
        public string Name { get; set; }

        /// <summary>Count.</summary>
        public int Number { get; set; }
    }

    /// <summary>
    /// Clients with the current policy version and without it.
    /// </summary>
    public class ClientPolicyDeploymentStatisticsInfo
    {
        /// <summary>Clients with the current version.</summary>
        public int Deployed { get; set; }

        /// <summary>Clients with an older version.</summary>
        public int NotDeployed { get; set; }
    }

    /// <summary>
    /// Client counts of the dashboard.
    /// </summary>
    public class OverallSystemInfo
    {
        /// <summary>All clients.</summary>
        public int TotalClient { get; set; }

        /// <summary>Clients with SOLSALIX.</summary>
        public int SOLSALIXClient { get; set; }

        /// <summary>Clients with MBAE.</summary>
        public int MBAEClient { get; set; }

        /// <summary>Online clients.</summary>
        public int OnlineClient { get; set; }

        /// <summary>Clients with the server's signature version.</summary>
        public int UpToDateClient { get; set; }
    }

    /// <summary>
    /// Threat figures of a client or user.
    /// </summary>
    public class ThreatStatisticInfo
    {
        /// <summary>Threat, host or user name.</summary>
        public string Name { get; set; }

        /// <summary>Detections.</summary>
        public int Number { get; set; }
    }

    /// <summary>
    /// Threat figures per day.
    /// </summary>
    public class SimpleThreatStatisticInfo
    {
        /// <summary>Detections.</summary>
        public int Number { get; set; }

        /// <summary>Clients with detections.</summary>
        public int ClientNumber { get; set; }
    }

    /// <summary>
    /// One machine on which a threat was found.
    /// </summary>
    public class ThreatOnMachineStatisticsInfo
    {
        /// <summary>The client.</summary>
        public Guid ClientID { get; set; }

        /// <summary>Host name.</summary>
        public string HostName { get; set; }

        /// <summary>IP address.</summary>
        public string IPAddress { get; set; }

        /// <summary>Detections of the threat on it.</summary>
        public int Number { get; set; }

        /// <summary>The last detection.</summary>
        public DateTime LastTime { get; set; }
    }

    /// <summary>
    /// Search conditions for ThreatOnMachineStatisticsInfo.
    /// </summary>
    public class MachineStatisticsByThreatFilter
    {
        /// <summary>The threat.</summary>
        public string ThreatName { get; set; }

        /// <summary>Detections from (null: no limit).</summary>
        public DateTime? StartTime { get; set; }

        /// <summary>Detections until (null: no limit).</summary>
        public DateTime? EndTime { get; set; }
    }

    /// <summary>
    /// Health figures of the server.
    /// </summary>
    public class ServerSystemStatusInfo
    {
        /// <summary>Clients of the group.</summary>
        public int TotalClient { get; set; }

        /// <summary>Online clients.</summary>
        public int OnlineClient { get; set; }

        /// <summary>Threats detected that day.</summary>
        public int ThreatNumber { get; set; }

        /// <summary>Exploits detected that day.</summary>
        public int ExploitNumber { get; set; }
    }

    /// <summary>
    /// Command figures.
    /// </summary>
    public class CommandStatisticInfo
    {
        /// <summary>The command.</summary>
        public CommandTypeEnum CommandType { get; set; }

        /// <summary>Commands sent.</summary>
        public int Number { get; set; }

        /// <summary>Commands finished without error.</summary>
        public int CompletedNumber { get; set; }

        /// <summary>Commands finished with an error.</summary>
        public int FailedNumber { get; set; }
    }

    /// <summary>
    /// Client counts by status.
    /// </summary>
    public class ClientStatusStatisticInfo
    {
        /// <summary>Number of clients.</summary>
        public int TotalCount { get; set; }

        /// <summary>Number of them online.</summary>
        public int OnlineCount { get; set; }
    }

    /// <summary>
    /// Online client figures.
    /// </summary>
    public class OnlineClientStatisticInfo
    {
        /// <summary>End of the interval.</summary>
        public DateTime Time { get; set; }

        /// <summary>Online clients.</summary>
        public int Number { get; set; }
    }

    /// <summary>
    /// Command figures per client.
    /// </summary>
    public class ClientCommandStatisticInfo
    {
        /// <summary>The client.</summary>
        public Guid ClientID { get; set; }

        /// <summary>Host name.</summary>
        public string HostName { get; set; }

        /// <summary>Commands not completed.</summary>
        public int Number { get; set; }
    }

    /// <summary>
    /// Policy figures per client.
    /// </summary>
    public class ClientPolicyStatisticInfo
    {
        /// <summary>Policy name.</summary>
        public string PolicyName { get; set; }

        /// <summary>Policy version.</summary>
        public int PolicyVersion { get; set; }

        /// <summary>Clients.</summary>
        public int Number { get; set; }
    }
}
