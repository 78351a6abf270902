/*
 * Serializable server settings in two groups: network settings with the server address, server and
 * web ports as strings and a ForceClients flag, and database settings that choose the embedded
 * database or a server address with SA credentials.
 */
using System;

namespace DALRITRO.Server.WindowsService
{
    [Serializable]
    public class SystemSettingInfo
    {
        public NetworkSettingInfo NetworkSetting { get; set; }
        public DatabaseSettingInfo DatabaseSetting { get; set; }

        public SystemSettingInfo()
        {
        }
    }

    [Serializable]
    public class NetworkSettingInfo
    {
        public string ServerAddress { get; set; }
        /// <summary>
        /// Ports are kept as strings here, not numbers.
        /// </summary>
        public string ServerPort { get; set; }
        public string WebPort { get; set; }
        public bool ForceClients { get; set; }

        public NetworkSettingInfo()
        {
        }
    }

    [Serializable]
    public class DatabaseSettingInfo
    {
        public bool UseEmbeddedDatabase { get; set; }
        public string ServerAddress { get; set; }
        public string SAUserName { get; set; }
        public string SAPassword { get; set; }

        public DatabaseSettingInfo()
        {
        }
    }
}
