using System;
using System.Collections.Generic;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// A security log (threat event) sent by an agent.
    /// </summary>
    public class ClientSecurityLogInfo
    {
        /// <summary>The log ID (set by the server).</summary>
        public long x_ID { get; set; }

        /// <summary>The sending client.</summary>
        public Guid ClientID { get; set; }

        /// <summary>Host name.</summary>
        public string HostName { get; set; }

        /// <summary>IP address.</summary>
        public string IPAddress { get; set; }

        /// <summary>The product that wrote the log (an AlertProducts name).</summary>
        public string Source { get; set; }

        /// <summary>When it happened.</summary>
        public DateTime Time { get; set; }

        /// <summary>Threat name.</summary>
        public string ThreatName { get; set; }

        /// <summary>Action taken.</summary>
        public string Operation { get; set; }

        /// <summary>Object scanned.</summary>
        public string ObjectScanned { get; set; }

        /// <summary>Clean result.</summary>
        public string Event { get; set; }

        /// <summary>Logged-on user.</summary>
        public string LogonUser { get; set; }

        /// <summary>Application.</summary>
        public string Application { get; set; }

        /// <summary>Full path of the application.</summary>
        public string ApplicationFullPath { get; set; }

        /// <summary>Description.</summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// A system log sent by an agent.
    /// </summary>
    public class ClientSystemLogInfo
    {
        /// <summary>The sending client.</summary>
        public Guid ClientID { get; set; }

        /// <summary>Host name.</summary>
        public string HostName { get; set; }

        /// <summary>IP address.</summary>
        public string IPAddress { get; set; }

        /// <summary>The product that wrote the log ("MBAE" marks Anti-Exploit entries).</summary>
        public string Source { get; set; }

        /// <summary>The log ID (set by the server).</summary>
        public long x_ID { get; set; }

        /// <summary>When it happened.</summary>
        public DateTime Time { get; set; }

        /// <summary>Kind of event.</summary>
        public string LogType { get; set; }

        /// <summary>The message.</summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Search conditions for security logs.
    /// </summary>
    public class ClientSecurityLogSearchFilter
    {
        /// <summary>Logs from (null: no limit).</summary>
        public DateTime? StartTime { get; set; }

        /// <summary>Logs until (null: no limit).</summary>
        public DateTime? EndTime { get; set; }

        /// <summary>Only the logs of this client (null: all).</summary>
        public Guid? ClientID { get; set; }

        /// <summary>Host names that contain this (null or empty: all).</summary>
        public string HostName { get; set; }

        /// <summary>Threat names that contain this (null or empty: all).</summary>
        public string ThreatName { get; set; }

        /// <summary>Only this product (an AlertProducts name; null or empty: all).</summary>
        public string Source { get; set; }

        /// <summary>Only the logs of clients in these client groups; an admin limited to some groups sees
        /// nothing without them.</summary>
        public List<Guid> GroupIDs { get; set; }
    }

    /// <summary>
    /// Search conditions for system logs.
    /// </summary>
    public class ClientSystemLogSearchFilter
    {
        /// <summary>Logs from (null: no limit).</summary>
        public DateTime? StartTime { get; set; }

        /// <summary>Logs until (null: no limit).</summary>
        public DateTime? EndTime { get; set; }

        /// <summary>Only this log type (null or empty: all).</summary>
        public string LogType { get; set; }
    }

    /// <summary>
    /// Search conditions for clients; a condition left null is not applied.
    /// </summary>
    public class ClientSearchFilter
    {
        /// <summary>Part of the host name (any case).</summary>
        public string HostName { get; set; }

        /// <summary>Part of the IP address.</summary>
        public string IPAddress { get; set; }

        /// <summary>The groups whose clients are listed; none: every group (only for an admin of all groups).</summary>
        public List<Guid> GroupIDs { get; set; }

        /// <summary>The policy of the clients.</summary>
        public Guid? PolicyID { get; set; }
    }

    /// <summary>
    /// A command queued for an agent.
    /// </summary>
    public class ClientCommandInfo
    {
        /// <summary>The command ID the agent names in StartCommand and FinishCommand.</summary>
        public long x_ID { get; set; }

        /// <summary>For a scan: remove the threats found.</summary>
        public bool IsRemoveThreats { get; set; }

        /// <summary>The command.</summary>
        public CommandTypeEnum CommandType { get; set; }

        /// <summary>Its argument.</summary>
        public string CommandData { get; set; }
    }
}
