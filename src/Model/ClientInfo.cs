using System;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// A managed client (agent). Properties named x_… are set by the server.
    /// </summary>
    public class ClientInfo
    {
        /// <summary>The client ID.</summary>
        public Guid x_ID { get; set; }

        /// <summary>Host name.</summary>
        public string HostName { get; set; }

        /// <summary>DNS domain or workgroup.</summary>
        public string Domain { get; set; }

        /// <summary>True when Domain is a domain, false for a workgroup.</summary>
        public bool? IsDomainOrWorkgroup { get; set; }

        /// <summary>The computer's object GUID in Active Directory.</summary>
        public Guid? DomainHostUUID { get; set; }

        /// <summary>MAC address.</summary>
        public string MacAddress { get; set; }

        /// <summary>IP address.</summary>
        public string IPAddress { get; set; }

        /// <summary>Subnet mask.</summary>
        public string SubnetMask { get; set; }

        /// <summary>Default gateway.</summary>
        public string DefaultGateway { get; set; }

        /// <summary>Preferred DNS server.</summary>
        public string PreferredDNS { get; set; }

        /// <summary>Alternate DNS server.</summary>
        public string AlternateDNS { get; set; }

        /// <summary>Operating system.</summary>
        public string OS { get; set; }

        /// <summary>Service pack.</summary>
        public string ServicePack { get; set; }

        /// <summary>Agent version.</summary>
        public string ClientVersion { get; set; }

        /// <summary>SOLSALIX version.</summary>
        public string SolsalixVersion { get; set; }

        /// <summary>Version of the managed-client component.</summary>
        public string ManagedClientVersion { get; set; }

        /// <summary>Client group.</summary>
        public Guid? GroupID { get; set; }

        /// <summary>PM switched on.</summary>
        public bool? PMEnabled { get; set; }

        /// <summary>MBAE active.</summary>
        public bool? IsMbaeActive { get; set; }

        /// <summary>MELRETRO active.</summary>
        public bool? IsMelretroActive { get; set; }

        /// <summary>The policy assigned to the client.</summary>
        public Guid? x_PolicyID { get; set; }

        /// <summary>Name of that policy.</summary>
        public string x_PolicyName { get; set; }

        /// <summary>Version of that policy.</summary>
        public int x_PolicyVersion { get; set; }

        /// <summary>Time of the last scan.</summary>
        public DateTime? x_LastScanTime { get; set; }

        /// <summary>Result of the last scan.</summary>
        public string x_LastScanResult { get; set; }

        /// <summary>Status the agent last reported.</summary>
        public StatusEnum Status { get; set; }

        /// <summary>User logged on at the client.</summary>
        public string LogonUser { get; set; }

        /// <summary>MBAE component version.</summary>
        public string MBAEVersion { get; set; }

        /// <summary>MELRETRO component version.</summary>
        public string MELRETROVersion { get; set; }

        /// <summary>Signature database version of the client.</summary>
        public string SignatureVersion { get; set; }

        /// <summary>When the client's signatures were updated.</summary>
        public DateTime? SignatureUpdateDate { get; set; }

        /// <summary>Whether the agent is calling the server (judged by the server).</summary>
        public bool IsOnline { get; set; }

        /// <summary>When the agent last called the server.</summary>
        public DateTime? x_LastCommunicationTime { get; set; }

        /// <summary>What a synchronisation did to the client.</summary>
        public OperationEnum Operation { get; set; }
    }
}
