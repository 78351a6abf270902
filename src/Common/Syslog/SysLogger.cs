using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SC.Common.Syslog
{
    /// <summary>
    /// Transport to the syslog server.
    /// </summary>
    public enum SyslogProtocol
    {
        Udp = 0,
        Tcp = 1
    }

    /// <summary>
    /// Layout of a syslog message: BSD (RFC 3164) or structured (RFC 5424).
    /// </summary>
    public enum SyslogPayloadFormat
    {
        Rfc3164 = 0,
        Rfc5424 = 1
    }

    /// <summary>
    /// Sends the application's log lines (see <see cref="Logger"/>) to the configured syslog server, over UDP or
    /// TCP (one message a line). Messages are queued and sent by one background thread, so a slow or absent
    /// server never holds up the caller; a message that cannot be sent is dropped.
    /// </summary>
    public class SysLogger
    {
        private const int DefaultPort = 514;
        private const int QueueLimit = 10000;

        private static readonly SysLogger _instance = new SysLogger();

        private readonly BlockingCollection<string> _queue = new BlockingCollection<string>(QueueLimit);
        private readonly object _syncRoot = new object();
        private Thread _thread;
        private volatile bool _enabled;
        private byte _facility;
        private byte _severity;
        private string _applicationName;
        private SyslogProtocol _protocol;
        private SyslogPayloadFormat _payloadFormat;
        private string _serverAddress;
        private int _port;
        private UdpClient _udpClient;
        private TcpClient _tcpClient;

        /// <summary>
        /// The one syslog sender of the process.
        /// </summary>
        public static SysLogger Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Sets where and how messages go. Every message gets the given facility and severity; port 0 means 514.
        /// Nothing is sent unless enabled and a server address is given.
        /// </summary>
        public void Configure(byte facility, byte severity, string applicationName, SyslogProtocol protocol, int port,
            string serverAddress, bool enabled, SyslogPayloadFormat payloadFormat)
        {
            lock (_syncRoot)
            {
                _facility = Math.Min(facility, (byte)23);
                _severity = Math.Min(severity, (byte)7);
                _applicationName = string.IsNullOrEmpty(applicationName) ? "SC" : applicationName.Replace(' ', '_');
                _protocol = protocol;
                _port = port > 0 ? port : DefaultPort;
                _serverAddress = serverAddress;
                _payloadFormat = payloadFormat;
                CloseConnections();
                _enabled = enabled && !string.IsNullOrEmpty(serverAddress);
                if (_enabled && _thread == null)
                {
                    _thread = new Thread(SendLoop) { IsBackground = true, Name = "SysLogger" };
                    _thread.Start();
                }
            }
        }

        /// <summary>
        /// Queues one message for the syslog server; does nothing while syslog is not enabled.
        /// </summary>
        public void Send(string message)
        {
            if (_enabled)
            {
                _queue.TryAdd(message);
            }
        }

        private void SendLoop()
        {
            foreach (string message in _queue.GetConsumingEnumerable())
            {
                lock (_syncRoot)
                {
                    if (!_enabled)
                    {
                        continue;
                    }
                    byte[] payload = Encoding.UTF8.GetBytes(FormatMessage(message));
                    try
                    {
                        SendPayload(payload);
                    }
                    catch (Exception)
                    {
                        CloseConnections();
                        try
                        {
                            // A dropped TCP connection is opened again once.
                            SendPayload(payload);
                        }
                        catch (Exception ex)
                        {
                            CloseConnections();
                            Logger.Instance.Debug("Could not send to the syslog server {0}:{1}: {2}", _serverAddress, _port, ex.Message);
                        }
                    }
                }
            }
        }

        private string FormatMessage(string message)
        {
            int priority = _facility * 8 + _severity;
            string text = message.Replace("\r", "").Replace('\n', ' ');
            string host = Dns.GetHostName();
            if (_payloadFormat == SyslogPayloadFormat.Rfc5424)
            {
                return string.Format(CultureInfo.InvariantCulture, "<{0}>1 {1:yyyy-MM-ddTHH:mm:ss.fffZ} {2} {3} {4} - - {5}",
                    priority, DateTime.UtcNow, host, _applicationName, Process.GetCurrentProcess().Id, text);
            }
            DateTime now = DateTime.Now;
            return string.Format(CultureInfo.InvariantCulture, "<{0}>{1:MMM} {2,2} {1:HH:mm:ss} {3} {4}: {5}",
                priority, now, now.Day, host, _applicationName, text);
        }

        private void SendPayload(byte[] payload)
        {
            if (_protocol == SyslogProtocol.Tcp)
            {
                if (_tcpClient == null)
                {
                    _tcpClient = new TcpClient();
                    _tcpClient.Connect(_serverAddress, _port);
                }
                NetworkStream stream = _tcpClient.GetStream();
                stream.Write(payload, 0, payload.Length);
                stream.WriteByte((byte)'\n');
            }
            else
            {
                if (_udpClient == null)
                {
                    _udpClient = new UdpClient();
                }
                _udpClient.Send(payload, payload.Length, _serverAddress, _port);
            }
        }

        private void CloseConnections()
        {
            if (_tcpClient != null)
            {
                _tcpClient.Close();
                _tcpClient = null;
            }
            if (_udpClient != null)
            {
                _udpClient.Close();
                _udpClient = null;
            }
        }
    }
}
