using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using SC.Common;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// Base of the remote computer workers (scan, scan and test, direct test, simulation, install,
    /// uninstall). A worker is run once on its own thread through <see cref="Execute"/> and reports
    /// only through its three events.
    /// </summary>
    internal abstract class ComputerAction
    {
        /// <summary>
        /// The global cancel signal of the running remote task. Manual-reset: every worker thread
        /// polls it, and it stays set until the next task resets it.
        /// </summary>
        public static readonly ManualResetEvent CancelScanEvent = new ManualResetEvent(false);

        /// <summary>
        /// IP address of the console that started the task.
        /// </summary>
        protected string _consoleIP;

        /// <summary>
        /// Login name of the console user that started the task.
        /// </summary>
        protected string _consoleLoginName;

        /// <summary>
        /// Raised when the worker starts on an address.
        /// </summary>
        public event EventHandler<ComputerActionStartEventArgs> ComputerActionStartEvent;

        /// <summary>
        /// Raised once when the worker has finished, cancelled or not.
        /// </summary>
        public event EventHandler<ComputerActionFinishedEventArgs> ComputerActionFinishedEvent;

        /// <summary>
        /// Raised for an error that does not stop the worker.
        /// </summary>
        public event EventHandler<ComputerActionExceptionEventArgs> ComputerActionExceptionEvent;

        protected ComputerAction(string consoleIP, string consoleLoginName)
        {
            _consoleIP = consoleIP;
            _consoleLoginName = consoleLoginName;
        }

        /// <summary>
        /// Runs the action (used as the thread start).
        /// </summary>
        public abstract void Execute();

        protected void OnComputerActionStart(object sender, ComputerActionStartEventArgs e)
        {
            // The handler is copied first: the consumer may unsubscribe while it runs.
            EventHandler<ComputerActionStartEventArgs> handler = ComputerActionStartEvent;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        protected void OnComputerActionFinished(object sender, ComputerActionFinishedEventArgs e)
        {
            EventHandler<ComputerActionFinishedEventArgs> handler = ComputerActionFinishedEvent;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        protected void OnComputerActionException(object sender, ComputerActionExceptionEventArgs e)
        {
            EventHandler<ComputerActionExceptionEventArgs> handler = ComputerActionExceptionEvent;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Returns an IPv4 address unchanged, or the first IPv4 address a host name resolves to
        /// (DNS). Returns an empty string when there is none.
        /// </summary>
        public static string ConvertNameToIP(string ipOrName)
        {
            if (string.IsNullOrWhiteSpace(ipOrName))
            {
                return string.Empty;
            }

            IPAddress address;
            if (IPAddress.TryParse(ipOrName, out address))
            {
                return address.AddressFamily == AddressFamily.InterNetwork ? ipOrName : string.Empty;
            }

            try
            {
                foreach (IPAddress resolved in Dns.GetHostAddresses(ipOrName.Trim()))
                {
                    if (resolved.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return resolved.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info("Failed to obtain an IP address by {0}: {1}", ipOrName, ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Whether the server address a client reported names this server: the configured service
        /// host, this machine's name, or one of its own (non-loopback) addresses.
        /// </summary>
        public static bool IsThisServerAddress(string serverAddress)
        {
            if (string.IsNullOrWhiteSpace(serverAddress))
            {
                return false;
            }

            string address = serverAddress.Trim();
            string serviceHost = AppHelper.GetServiceHost();
            if ((!string.IsNullOrEmpty(serviceHost) && string.Compare(address, serviceHost.Trim(), true) == 0)
                || string.Compare(address, Dns.GetHostName(), true) == 0)
            {
                return true;
            }

            try
            {
                List<IPAddress> localAddresses = new List<IPAddress>();
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation unicast in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (!IPAddress.IsLoopback(unicast.Address))
                        {
                            localAddresses.Add(unicast.Address);
                        }
                    }
                }

                IPAddress parsed;
                IPAddress[] reported = IPAddress.TryParse(address, out parsed) ? new[] { parsed } : Dns.GetHostAddresses(address);
                foreach (IPAddress one in reported)
                {
                    if (localAddresses.Contains(one))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info("Failed to compare server address {0}: {1}", address, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Whether the port a client reported is this server's service port.
        /// </summary>
        public static bool IsThisServerPort(string serverPort)
        {
            int reported, own;
            return int.TryParse((serverPort ?? string.Empty).Trim(), out reported)
                && int.TryParse((AppHelper.GetServicePort() ?? string.Empty).Trim(), out own)
                && reported == own;
        }

        /// <summary>
        /// Splits "DOMAIN\user" or "user@domain" into its parts and returns true. A bare name
        /// returns false, with the name as UserName and "." (the local computer) as DomainName.
        /// </summary>
        public static bool IsDomainUser(string account, out DomainUser user)
        {
            user = new DomainUser { DomainName = ".", UserName = account ?? string.Empty };
            if (string.IsNullOrEmpty(account))
            {
                return false;
            }

            int index = account.IndexOf('\\');
            if (index > 0 && index < account.Length - 1)
            {
                user.DomainName = account.Substring(0, index);
                user.UserName = account.Substring(index + 1);
                return true;
            }

            index = account.LastIndexOf('@');
            if (index > 0 && index < account.Length - 1)
            {
                user.UserName = account.Substring(0, index);
                user.DomainName = account.Substring(index + 1);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns the raw text of a failed remote action into the text shown to the user: one
        /// sentence per fact, followed by where the client is registered when that is known
        /// (null: unknown) and the client's registration text.
        /// </summary>
        public static string GetProperErrorMessage(string message, bool? isThisServerAddress, bool? isThisServerPort, string registrationInfo, bool isInstall)
        {
            string text = string.IsNullOrWhiteSpace(message) ? "Unknown error." : EndSentence(message.Trim());

            if (isThisServerAddress == false)
            {
                text += " The client software on the remote computer is registered to another Management Server.";
            }
            else if (isThisServerAddress == true && isThisServerPort == false)
            {
                text += " The client software on the remote computer is registered to this Management Server with another port.";
            }

            if (!string.IsNullOrWhiteSpace(registrationInfo) && text.IndexOf(registrationInfo.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
            {
                text += (isInstall ? " Registration error: " : " Registration: ") + EndSentence(registrationInfo.Trim());
            }

            return text;
        }

        private static string EndSentence(string text)
        {
            char last = text[text.Length - 1];
            return (last == '.' || last == '!' || last == '?') ? text : text + ".";
        }

        /// <summary>
        /// An account split into its domain and user name.
        /// </summary>
        public class DomainUser
        {
            public string DomainName { get; set; }

            public string UserName { get; set; }
        }
    }

    /// <summary>
    /// Arguments of <see cref="ComputerAction.ComputerActionStartEvent"/>.
    /// </summary>
    public class ComputerActionStartEventArgs : EventArgs
    {
        public ComputerActionStartEventArgs(string ip)
        {
            IP = ip;
        }

        /// <summary>
        /// The address being worked on.
        /// </summary>
        public string IP { get; private set; }
    }

    /// <summary>
    /// Arguments of <see cref="ComputerAction.ComputerActionExceptionEvent"/>.
    /// </summary>
    public class ComputerActionExceptionEventArgs : EventArgs
    {
        public ComputerActionExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    /// <summary>
    /// Arguments of <see cref="ComputerAction.ComputerActionFinishedEvent"/>.
    /// </summary>
    public class ComputerActionFinishedEventArgs : EventArgs
    {
        public ComputerActionFinishedEventArgs(bool isCancelled, Exception exception, string consoleLoginName, string consoleIP)
            : this(isCancelled, exception, consoleLoginName, consoleIP, null)
        {
        }

        public ComputerActionFinishedEventArgs(bool isCancelled, Exception exception, string consoleLoginName, string consoleIP, List<ClientInfo> clientList)
        {
            IsCancelled = isCancelled;
            Exception = exception;
            ConsoleUserName = consoleLoginName;
            ConsoleIP = consoleIP;
            ClientList = clientList;
        }

        public bool IsCancelled { get; private set; }

        /// <summary>
        /// The error that ended the action at once (a missing range), or null.
        /// </summary>
        public Exception Exception { get; private set; }

        public string ConsoleUserName { get; private set; }

        public string ConsoleIP { get; private set; }

        /// <summary>
        /// Clients to remove with their logs after an uninstall, or null.
        /// </summary>
        public List<ClientInfo> ClientList { get; private set; }
    }
}
