using System.Configuration;
using System.Net;

namespace SC.Common
{
    /// <summary>
    /// Facts about this server computer. Stands in for the Windows domain membership, which this machine lacks:
    /// the domain is the one the settings name (appSettings "ServerDomain", the DNS name, and
    /// "ServerNetBiosDomain", by default the DNS name's first label in capitals); unset means not in a domain.
    /// </summary>
    public static class ClientHostInfo
    {
        /// <summary>
        /// Whether the server belongs to a domain. Never throws.
        /// </summary>
        public static bool IsInDomain()
        {
            return GetDomain().Length > 0;
        }

        /// <summary>
        /// DNS name of the server's domain; "" when not in a domain.
        /// </summary>
        public static string GetDomain()
        {
            return ReadSetting("ServerDomain");
        }

        /// <summary>
        /// NetBIOS name of the server's domain; "" when not in a domain.
        /// </summary>
        public static string GetNetBiosDomain()
        {
            string name = ReadSetting("ServerNetBiosDomain");
            return name.Length > 0 ? name : GetDomain().Split('.')[0].ToUpperInvariant();
        }

        /// <summary>
        /// Host name of the server.
        /// </summary>
        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// Network facts of the server (IPAddress, MacAddress, ...).
        /// </summary>
        public static ClientEnviromentInfo GetNetworkInfo()
        {
            return ClientEnviromentInfo.GetEnviromentInfo(true);
        }

        private static string ReadSetting(string key)
        {
            try
            {
                return (ConfigurationManager.AppSettings[key] ?? string.Empty).Trim();
            }
            catch (ConfigurationErrorsException)
            {
                return string.Empty;
            }
        }
    }
}
