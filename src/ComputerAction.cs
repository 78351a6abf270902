using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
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
            if (IPAddress.TryParse(ipOrName, out address) && address.AddressFamily == AddressFamily.InterNetwork)
            {
                return ipOrName;
            }

            return Utility.GetIpByHostName(ipOrName.Trim());
        }

        /// <summary>
        /// Whether the server address a client reported names this server: the configured service
        /// host, or a name or address of this computer (also after resolving the name).
        /// </summary>
        public static bool IsThisServerAddress(string serverAddress)
        {
            if (string.IsNullOrWhiteSpace(serverAddress))
            {
                return false;
            }

            string address = serverAddress.Trim();
            string serviceHost = AppHelper.GetServiceHost();
            if (!string.IsNullOrEmpty(serviceHost) && string.Compare(address, serviceHost.Trim(), true) == 0)
            {
                return true;
            }

            string[] ownAddresses = Utility.GetAllComputerAddress();
            if (ownAddresses.Contains(address, StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }

            string ip = Utility.GetIpByHostName(address);
            return ip.Length > 0 && ownAddresses.Contains(ip);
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
        /// Splits "DOMAIN\user" or "user@domain" (Utility.IsDomainUser) and returns true for a domain
        /// account. For a local account the domain is "." (this computer) when none is named.
        /// </summary>
        public static bool IsDomainUser(string account, out DomainUser user)
        {
            string userName, domainName;
            bool isDomainUser = Utility.IsDomainUser(account, out userName, out domainName);
            user = new DomainUser { UserName = userName, DomainName = domainName.Length > 0 ? domainName : "." };
            return isDomainUser;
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
