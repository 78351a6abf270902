using System;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// The signature database this server has, and how it updates it.
    /// </summary>
    public class SignatureConfigInfo
    {
        /// <summary>Version.</summary>
        public string Version { get; set; }

        /// <summary>When it was last updated.</summary>
        public DateTime LastUpdateTime { get; set; }

        /// <summary>Date of the signatures, in ticks.</summary>
        public long Timestamp { get; set; }

        /// <summary>When to download by itself; null for manual downloads only.</summary>
        public UpdateIntervalEnum? AutoDownloadInterval { get; set; }

        /// <summary>Proxy for the downloads; may be null.</summary>
        public ProxyServerInfo ProxyServer { get; set; }
    }

    /// <summary>
    /// A web proxy.
    /// </summary>
    public class ProxyServerInfo
    {
        /// <summary>Use the proxy.</summary>
        public bool IsUseProxyServer { get; set; }

        /// <summary>Host.</summary>
        public string Address { get; set; }

        /// <summary>Port; empty for the default.</summary>
        public string Port { get; set; }

        /// <summary>Log on with UserName and Password.</summary>
        public bool IsNeedAuthentication { get; set; }

        /// <summary>User name.</summary>
        public string UserName { get; set; }

        /// <summary>Password.</summary>
        public string Password { get; set; }
    }

    /// <summary>
    /// The signature database files for an agent.
    /// </summary>
    public class SignatureDatabaseInfo
    {
        /// <summary>Version.</summary>
        public string Version { get; set; }

        /// <summary>The meta file.</summary>
        public byte[] Meta { get; set; }

        /// <summary>The rules file.</summary>
        public byte[] Data { get; set; }
    }
}
