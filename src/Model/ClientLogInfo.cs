using System;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// A security log (threat event) sent by an agent.
    /// </summary>
    public class ClientSecurityLogInfo
    {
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
    }

    /// <summary>
    /// Search conditions for security logs.
    /// </summary>
    public class ClientSecurityLogSearchFilter
    {
    }

    /// <summary>
    /// Search conditions for system logs.
    /// </summary>
    public class ClientSystemLogSearchFilter
    {
    }

    /// <summary>
    /// Search conditions for clients.
    /// </summary>
    public class ClientSearchFilter
    {
    }

    /// <summary>
    /// A command queued for an agent.
    /// </summary>
    public class ClientCommandInfo
    {
        /// <summary>The command.</summary>
        public CommandTypeEnum CommandType { get; set; }

        /// <summary>Its argument.</summary>
        public string CommandData { get; set; }
    }
}
