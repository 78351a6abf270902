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
    }

    /// <summary>
    /// Threat figures of a client or user.
    /// </summary>
    public class ThreatStatisticInfo
    {
    }

    /// <summary>
    /// Threat figures per day.
    /// </summary>
    public class SimpleThreatStatisticInfo
    {
    }

    /// <summary>
    /// One machine on which a threat was found.
    /// </summary>
    public class ThreatOnMachineStatisticsInfo
    {
    }

    /// <summary>
    /// Search conditions for ThreatOnMachineStatisticsInfo.
    /// </summary>
    public class MachineStatisticsByThreatFilter
    {
        /// <summary>The threat.</summary>
        public string ThreatName { get; set; }
    }

    /// <summary>
    /// Health figures of the server.
    /// </summary>
    public class ServerSystemStatusInfo
    {
    }

    /// <summary>
    /// Command figures.
    /// </summary>
    public class CommandStatisticInfo
    {
    }

    /// <summary>
    /// Client counts by status.
    /// </summary>
    public class ClientStatusStatisticInfo
    {
    }

    /// <summary>
    /// Online client figures.
    /// </summary>
    public class OnlineClientStatisticInfo
    {
    }

    /// <summary>
    /// Command figures per client.
    /// </summary>
    public class ClientCommandStatisticInfo
    {
    }

    /// <summary>
    /// Policy figures per client.
    /// </summary>
    public class ClientPolicyStatisticInfo
    {
    }
}
