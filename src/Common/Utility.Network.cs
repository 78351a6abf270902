using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SC.Common
{
    public static partial class Utility
    {
        /// <summary>
        /// Installs the process-wide check of server certificates for outgoing requests.
        /// </summary>
        public static void SkipValidateServerCertificate(RemoteCertificateValidationCallback callback)
        {
            ServicePointManager.ServerCertificateValidationCallback = callback;
        }

        /// <summary>
        /// Lets outgoing requests use every TLS version the runtime offers (1.0 to 1.2).
        /// </summary>
        public static void EnableAllSecurityProtocols()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Thumbprint of a certificate with a private key whose subject is <paramref name="subject"/> (any case)
        /// in the given store; "" when there is none.
        /// </summary>
        public static string GetThumbPrintBySubject(StoreName storeName, StoreLocation storeLocation, string subject)
        {
            var store = new X509Store(storeName, storeLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2 certificate = store.Certificates.Cast<X509Certificate2>()
                    .FirstOrDefault(c => c.HasPrivateKey && string.Compare(c.Subject, subject, true) == 0);
                return certificate == null ? string.Empty : certificate.Thumbprint;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// The first IPv4 address of this computer's working network interfaces (not loopback); "" when none.
        /// </summary>
        public static string GetLocalIPV4Address()
        {
            NetworkInterface networkInterface;
            UnicastIPAddressInformation address = GetPrimaryIPv4Address(out networkInterface);
            return address == null ? string.Empty : address.Address.ToString();
        }

        /// <summary>
        /// This computer's IPv4 address (see <see cref="GetLocalIPV4Address"/>).
        /// </summary>
        public static string GetLocalIPAddress()
        {
            return GetLocalIPV4Address();
        }

        /// <summary>
        /// The first IPv4 address on an interface that is up (or of unknown state) and not loopback, with its interface.
        /// </summary>
        internal static UnicastIPAddressInformation GetPrimaryIPv4Address(out NetworkInterface networkInterface)
        {
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == NetworkInterfaceType.Loopback || item.OperationalStatus == OperationalStatus.Down)
                {
                    continue;
                }
                UnicastIPAddressInformation address = item.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address != null)
                {
                    networkInterface = item;
                    return address;
                }
            }
            networkInterface = null;
            return null;
        }

        /// <summary>
        /// IPv4 address of a host name or address text (an IPv4-mapped IPv6 address gives its IPv4 form);
        /// "" when there is none.
        /// </summary>
        public static string GetIpByHostName(string hostOrAddress)
        {
            try
            {
                IPAddress address;
                if (IPAddress.TryParse(hostOrAddress, out address) && address.IsIPv4MappedToIPv6)
                {
                    return address.MapToIPv4().ToString();
                }
                IPAddress ipv4 = Dns.GetHostAddresses(hostOrAddress).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return ipv4 == null ? string.Empty : ipv4.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Whether the address is a loopback address or one of this computer's own.
        /// </summary>
        public static bool IsLocalIPAddress(string ip)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ip, out address))
            {
                return false;
            }
            return IPAddress.IsLoopback(address) || NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(address)));
        }

        /// <summary>
        /// An address as it really is: an IP address in its normal written form, a host name that resolves as
        /// it is; "" when neither. Callers accept an address only when this gives it back unchanged.
        /// </summary>
        public static string GetRealIPAddress(string address)
        {
            IPAddress ip;
            if (IPAddress.TryParse(address, out ip))
            {
                return ip.ToString();
            }
            try
            {
                return Dns.GetHostAddresses(address).Length > 0 ? address : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Fully qualified DNS name of this computer (the host name when DNS knows no longer one).
        /// </summary>
        public static string GetFQDN()
        {
            string host = Dns.GetHostName();
            try
            {
                return Dns.GetHostEntry(host).HostName;
            }
            catch (Exception)
            {
                return host;
            }
        }

        /// <summary>
        /// Every name and IP address this computer answers to: host name, DNS name and its interfaces' addresses.
        /// </summary>
        public static string[] GetAllComputerAddress()
        {
            var addresses = new List<string> { Dns.GetHostName(), GetFQDN() };
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                addresses.AddRange(item.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()));
            }
            return addresses.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Compares two IPv4 addresses as numbers: &gt; 0 when the second is above the first, 0 when equal,
        /// &lt; 0 when the first is above the second or either is not an IPv4 address.
        /// </summary>
        public static int CompareIP(string startIP, string endIP)
        {
            IPAddress start, end;
            if (!Validation.IsValidIPAddress(startIP) || !Validation.IsValidIPAddress(endIP)
                || !IPAddress.TryParse(startIP, out start) || !IPAddress.TryParse(endIP, out end))
            {
                return -1;
            }
            byte[] a = start.GetAddressBytes();
            byte[] b = end.GetAddressBytes();
            for (int i = 0; i < 4; i++)
            {
                if (a[i] != b[i])
                {
                    return b[i].CompareTo(a[i]);
                }
            }
            return 0;
        }

        /// <summary>
        /// Sends a plain-text mail over SMTP to ';'-separated recipients. The sender name may be null (address
        /// only); credentials are used only when authentication is required; SSL means STARTTLS.
        /// An SmtpException reaches the caller.
        /// </summary>
        public static void SendMail(string senderEmail, string senderName, string recipients, string subject, string body,
            string smtpServer, int port, bool authenticationRequired, string userName, string password, bool enableSsl)
        {
            using (var message = new MailMessage())
            {
                message.From = string.IsNullOrEmpty(senderName) ? new MailAddress(senderEmail) : new MailAddress(senderEmail, senderName);
                foreach (string recipient in (recipients ?? string.Empty).Split(';'))
                {
                    if (!string.IsNullOrWhiteSpace(recipient))
                    {
                        message.To.Add(recipient.Trim());
                    }
                }
                message.Subject = subject;
                message.Body = body;
                message.SubjectEncoding = Encoding.UTF8;
                message.BodyEncoding = Encoding.UTF8;
                using (var client = new SmtpClient(smtpServer, port))
                {
                    client.EnableSsl = enableSsl;
                    client.UseDefaultCredentials = false;
                    if (authenticationRequired)
                    {
                        client.Credentials = new NetworkCredential(userName, password);
                    }
                    client.Send(message);
                }
            }
        }
    }
}
