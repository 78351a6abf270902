using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SC.Common
{
    /// <summary>
    /// Host, domain, network and OS facts of this computer, in the fields an agent reports.
    /// </summary>
    public class ClientEnviromentInfo
    {
        public string HostName { get; set; }
        public string Domain { get; set; }
        /// <summary>
        /// True when the computer belongs to a domain, false in a workgroup.
        /// </summary>
        public bool IsDomainOrWorkgroup { get; set; }
        public string MacAddress { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }
        public string DefaultGateway { get; set; }
        public string PreferredDNS { get; set; }
        public string AlternateDNS { get; set; }
        public string OS { get; set; }
        public string ServicePack { get; set; }

        /// <summary>
        /// Gathers the facts; the network ones (address, mask, MAC, gateway, DNS of the first working interface)
        /// only when <paramref name="includeNetwork"/> is set. A fact that cannot be read is "".
        /// </summary>
        public static ClientEnviromentInfo GetEnviromentInfo(bool includeNetwork)
        {
            var info = new ClientEnviromentInfo
            {
                HostName = ClientHostInfo.GetHostName(),
                Domain = ClientHostInfo.GetDomain(),
                IsDomainOrWorkgroup = ClientHostInfo.IsInDomain(),
                OS = SystemInfo.GetOSVersion(),
                ServicePack = Environment.OSVersion.ServicePack,
                MacAddress = string.Empty,
                IPAddress = string.Empty,
                SubnetMask = string.Empty,
                DefaultGateway = string.Empty,
                PreferredDNS = string.Empty,
                AlternateDNS = string.Empty
            };
            NetworkInterface networkInterface = null;
            UnicastIPAddressInformation address = includeNetwork ? Utility.GetPrimaryIPv4Address(out networkInterface) : null;
            if (address != null)
            {
                IPInterfaceProperties properties = networkInterface.GetIPProperties();
                var dns = properties.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
                info.IPAddress = address.Address.ToString();
                info.SubnetMask = address.IPv4Mask == null ? string.Empty : address.IPv4Mask.ToString();
                info.MacAddress = string.Join("-", networkInterface.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                info.DefaultGateway = properties.GatewayAddresses.Select(g => g.Address.ToString()).FirstOrDefault() ?? string.Empty;
                info.PreferredDNS = dns.Count > 0 ? dns[0].ToString() : string.Empty;
                info.AlternateDNS = dns.Count > 1 ? dns[1].ToString() : string.Empty;
            }
            return info;
        }
    }
}
