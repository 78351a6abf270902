/*
 * Scans a range of addresses for computers and records those found. Execute walks the entries of
 * the IPAddressRangeEx in order and turns each into an address. It sends one fixed UDP datagram
 * per address through ScanIPAddress, which parses the reply into a host name, domain and MAC
 * address. Each complete result goes to SaveIPScanResult, which merges it into the shared
 * FoundComputerList by MAC address and creates or updates the database record. Execute and
 * ScanIPAddress poll the static CancelScanEvent without blocking at many steps, so a cancel stops
 * the scan between steps rather than only between addresses.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using SC.Common;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// ComputerScan
    /// </summary>
    internal class ComputerScan : ComputerAction
    {
        /// <summary>
        /// The _ IP address range
        /// </summary>
        private IPAddressRangeEx _ipAddressRange;
        /// <summary>
        /// Initializes a new instance of the <see cref="ComputerScan" /> class.
        /// </summary>
        /// <param name="consoleIP">The console IP.</param>
        /// <param name="consoleLoginName">Name of the console login.</param>
        /// <param name="ipAddressRange">The IP address range.</param>
        public ComputerScan(string consoleIP, string consoleLoginName, IPAddressRangeEx ipAddressRange)
            : base(consoleIP, consoleLoginName)
        {
            // A null range is allowed here; Execute checks for it and reports it when the scan
            // runs.
            _ipAddressRange = ipAddressRange;
        }

        /// <summary>
        /// Gets the IP address range.
        /// </summary>
        /// <value>The IP address range.</value>
        public IPAddressRangeEx IPAddressRange { get { return _ipAddressRange; } }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public override void Execute()
        {
            // Without a range, the action ends at once with a not-cancelled finish that carries
            // the ArgumentNullException.
            if (_ipAddressRange == null)
            {
                OnComputerActionFinished(this, new ComputerActionFinishedEventArgs(false, new ArgumentNullException("IPAddressRange"), base._consoleLoginName, base._consoleIP));
                return;
            }

            Logger.Instance.Info(String.Format("Thread [{0}] scan {1} IP address.", Thread.CurrentThread.ManagedThreadId, _ipAddressRange.IPCount));

            // This flag is set by any of the three cancel exits below and is passed on in the
            // single finish event at the end.
            bool isCancelled = false;
            for (int index = 0; index < _ipAddressRange.IPCount; index++)
            {
                // WaitOne with a zero timeout only tests whether the event is set, so a scan that
                // has not been cancelled carries on at once.
                if (CancelScanEvent.WaitOne(0, false))
                {
                    isCancelled = true;
                    break;
                }

                string name = _ipAddressRange.IPAddressList[index];
                // When the entry is already an address the result equals it; otherwise the entry
                // was a name, and an empty result means it could not be resolved.
                string ip = ConvertNameToIP(name);
                if (ip != name)
                {
                    if (!String.IsNullOrEmpty(ip))
                    {
                        Logger.Instance.Info(String.Format("Thread [{0}] obtain an IP address {1} by {2}.", Thread.CurrentThread.ManagedThreadId, ip, name));
                    }
                    else
                    {
                        // An unresolved name is logged as an admin event and raised as an
                        // exception event, and the loop moves to the next entry without scanning.
                        BusinessFacade businessFacade = new BusinessFacade(base._consoleLoginName, base._consoleIP);
                        businessFacade.LogAdminEvent(AdminEventCategoryEnum.Event, AdminEventEnum.FailedToScan, String.Format("\"{0}\": Scan failed. Failed to obtain an IP address.", name));
                        OnComputerActionException(this, new ComputerActionExceptionEventArgs(new Exception(String.Format("Failed to obtain an IP address by {0}.", name))));
                        continue;
                    }
                }

                // Name resolution can take time, so cancellation is checked again before the start
                // event is raised.
                if (CancelScanEvent.WaitOne(0, false))
                {
                    isCancelled = true;
                    break;
                }

                base.OnComputerActionStart(this, new ComputerActionStartEventArgs(ip));
                Logger.Instance.Info(string.Format("Thread [{0}] was scanning: {1}", Thread.CurrentThread.ManagedThreadId, ip));

                // The name is passed only when the entry differed from its address, and
                // ScanIPAddress picks its message format by whether the name is null or empty.
                var result = ScanIPAddress(base._consoleIP, base._consoleLoginName, ip, name == ip ? null : name);
                if (result.IsCancelled)
                {
                    isCancelled = true;
                    break;
                }

                // A result with no exception and no client info means the host gave no usable
                // reply; this includes a timeout, because the socket catch below does not set
                // Exception.
                if (result.Exception == null)
                {
                    var ci = result.RemoteInstallClientInfo;
                    if (ci != null)
                    {
                        Logger.Instance.Info(String.Format("IP {0} was found, computer name was {1}, domain/workgroup was {2}.", ip, ci.HostName, ci.Domain));
                            
                        // A failure to save one computer is reported as an exception event so that
                        // the rest of the range is still scanned.
                        try
                        {
                            SaveIPScanResult(base._consoleIP, base._consoleLoginName, ci);
                        }
                        catch (Exception ex)
                        {
                            OnComputerActionException(this, new ComputerActionExceptionEventArgs(ex));
                        }
                    }
                    else
                    {
                        Logger.Instance.Info(String.Format("IP {0} was not found.", ip));
                    }
                }
                else
                {
                    OnComputerActionException(this, new ComputerActionExceptionEventArgs(result.Exception));
                }
            }

            if (isCancelled)
            {
                Logger.Instance.Info(String.Format("Thread [{0}] scan task was cancelled.", Thread.CurrentThread.ManagedThreadId));
            }

            Logger.Instance.Info(String.Format("Thread [{0}] scan task exited.", Thread.CurrentThread.ManagedThreadId));

            // The finish event carries no exception even when single addresses failed; those
            // failures were already raised one by one as exception events.
            OnComputerActionFinished(this, new ComputerActionFinishedEventArgs(isCancelled, null, base._consoleLoginName, base._consoleIP));
        }

        /// <summary>
        /// Scans the IP address.
        /// </summary>
        /// <param name="consoleIP">The console IP.</param>
        /// <param name="consoleLoginName">Name of the console login.</param>
        /// <param name="ip">The ip.</param>
        /// <param name="name">The name.</param>
        /// <returns>IPScanResult.</returns>
        public static IPScanResult ScanIPAddress(string consoleIP, string consoleLoginName, string ip, string name)
        {
            // The same result object is returned on every path, and GetCancelledIPScan only sets
            // its cancel flag, so an exception stored earlier is kept.
            IPScanResult ipScanResult = new IPScanResult();
            if (CancelScanEvent.WaitOne(0, false))
            {
                return ipScanResult.GetCancelledIPScan();
            }

            // The request is a fixed byte sequence sent the same way to every host.
            byte[] request = new byte[] { 0, 0, 0, 16, 0, 1, 0, 0, 0, 0, 0, 0, 32, 67, 75, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65,
                65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 0, 0, 33, 0, 1 };
            byte[] response = new byte[512];
            int bytesRead = 0;
            // The reply is read as rows of 18 bytes, and each of these 18 arrays holds one byte
            // position across all rows.
            byte[][] columns = new byte[18][];
            if (CancelScanEvent.WaitOne(0, false))
            {
                return ipScanResult.GetCancelledIPScan();
            }

            // IPAddress.Parse throws for text that is not an address, and this happens before the
            // try block, so such an exception leaves this method.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(ip), 137);
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);
                sock.SendTo(request, request.Length, SocketFlags.None, endPoint);
                EndPoint tempRemoteEP = new IPEndPoint(IPAddress.Any, 0);
                // Mono restarts a blocking receive with the whole ReceiveTimeout after each interruption (e.g. a
                // garbage collection), so a silent host could be waited for forever: the 3 s are waited for with Poll.
                if (!sock.Poll(3000000, SelectMode.SelectRead))
                {
                    // A silent host ends here as a timeout SocketException, which the next catch
                    // logs.
                    throw new SocketException((int)SocketError.TimedOut);
                }
                // Each datagram is received into the 512-byte buffer, and any bytes beyond that
                // size are not read.
                bytesRead = sock.ReceiveFrom(response, ref tempRemoteEP);
            }
            catch (SocketException ex)
            {
                // A socket error seen after a cancel is treated as a cancel and is not logged.
                if (CancelScanEvent.WaitOne(0, false))
                {
                    return ipScanResult.GetCancelledIPScan();
                }

                Logger.Instance.Info("There was a problem scanning {0} ({1}) (this might be normal): {2}", endPoint, name, ex);

                // When the scan was started from an address with no name, the message shows the
                // address alone; otherwise it shows the name in quotes followed by the address.
                if (String.IsNullOrEmpty(name))
                {
                    BusinessFacade clientBusinessFacade = new BusinessFacade(consoleLoginName, consoleIP);
                    // The exception message gets a full stop added only when it does not already
                    // end with one.
                    clientBusinessFacade.LogAdminEvent(AdminEventCategoryEnum.Event, AdminEventEnum.FailedToScan, String.Format("[{0}]: Scan failed. {1}", ip, ex.Message.EndsWith(".") ? ex.Message : String.Format("{0}.", ex.Message)));
                }
                else
                {
                    BusinessFacade clientBusinessFacade = new BusinessFacade(consoleLoginName, consoleIP);
                    clientBusinessFacade.LogAdminEvent(AdminEventCategoryEnum.Event, AdminEventEnum.FailedToScan, String.Format("\"{0}\" [{1}]: Scan failed. {2}", name, ip, ex.Message.EndsWith(".") ? ex.Message : String.Format("{0}.", ex.Message)));
                }
            }
            catch (Exception ex)
            {
                if (CancelScanEvent.WaitOne(0, false))
                {
                    return ipScanResult.GetCancelledIPScan();
                }

                Logger.Instance.Info("There was a problem scanning {0} ({1}) (this might be normal): {2}", endPoint, name, ex);

                if (String.IsNullOrEmpty(name))
                {
                    BusinessFacade clientBusinessFacade = new BusinessFacade(consoleLoginName, consoleIP);
                    clientBusinessFacade.LogAdminEvent(AdminEventCategoryEnum.Event, AdminEventEnum.FailedToScan, String.Format("[{0}]: Scan failed. {1}", ip, ex.Message.EndsWith(".") ? ex.Message : String.Format("{0}.", ex.Message)));
                }
                else
                {
                    BusinessFacade clientBusinessFacade = new BusinessFacade(consoleLoginName, consoleIP);
                    clientBusinessFacade.LogAdminEvent(AdminEventCategoryEnum.Event, AdminEventEnum.FailedToScan, String.Format("\"{0}\" [{1}]: Scan failed. {2}", name, ip, ex.Message.EndsWith(".") ? ex.Message : String.Format("{0}.", ex.Message)));
                }

                // Only non-socket failures are stored on the result, so Execute reports them as
                // exception events, while socket failures are only logged.
                ipScanResult.Exception = new Exception(string.Format("Failed to scan {0}.", ip), ex);
            }
            finally
            {
                // The socket is closed on every path, including the early returns on cancel inside
                // the catch blocks.
                sock.Close();
            }

            if (CancelScanEvent.WaitOne(0, false))
            {
                return ipScanResult.GetCancelledIPScan();
            }

            // The three values stay empty unless a row below matches, and the check further down
            // needs all three to be filled.
            string hostName = "", domain = "", macAddress = "";
            try
            {
                // A bytesRead of 0 means no reply was received, and parsing is skipped.
                if (bytesRead > 0)
                {
                    // The count byte gives the names; the row after them starts with the MAC address.
                    int rowCount = response[56] + 1;
                    for (int j = 0; j < 18; j++)
                    {
                        columns[j] = new byte[rowCount];
                        for (int n = 0; n < rowCount; n++)
                        {
                            // Row n, column j is found at offset 57 + 18n + j; for example, row 1,
                            // column 0 is response[75]. Only rows 0 to 24 fit in 512 bytes,
                            // because row 24 ends at offset 506, so a larger count makes indexing
                            // throw into the catch below.
                            columns[j][n] = response[57 + (18 * n) + j];
                        }
                    }

                    for (int n = 0; n < rowCount; n++)
                    {
                        // Convert.ToString(b, 16) gives lowercase hex without leading zeros, so
                        // "0" means byte 0, "4" means 0x04 and "44" means 0x44.
                        if (Convert.ToString(columns[15][n], 16) == "0")
                        {
                            // Each matching row overwrites hostName, so the last row with these
                            // flag bytes wins.
                            if (Convert.ToString(columns[16][n], 16) == "4" || Convert.ToString(columns[16][n], 16) == "44")
                            {
                                Byte[] hostNameBytes = new byte[15];
                                for (int i = 0; i < 15; i++)
                                {
                                    hostNameBytes[i] = columns[i][n];
                                }
                                // The first 15 bytes of the row are decoded with the system
                                // default code page, and Trim removes padding spaces.
                                hostName = Encoding.Default.GetString(hostNameBytes).Trim();
                            }
                        }

                        if (Convert.ToString(columns[15][n], 16) == "0")
                        {
                            // The upper-casing lets the test match 0xC4, which Convert gives as
                            // "c4".
                            if (Convert.ToString(columns[16][n], 16) == "84" || Convert.ToString(columns[16][n], 16).ToUpper(CultureInfo.CurrentCulture) == "C4")
                            {

                                Byte[] domainBytes = new byte[15];
                                for (int i = 0; i < 15; i++)
                                {
                                    domainBytes[i] = columns[i][n];
                                }
                                domain = Encoding.Default.GetString(domainBytes).Trim();
                            }

                        }

                        // The first row whose columns 15, 16 and 17 are all zero gives the MAC
                        // address from its first six bytes, for example "00-1A-2B-3C-4D-5E".
                        if (Convert.ToString(columns[15][n], 16) == "0" && Convert.ToString(columns[16][n], 16) == "0" && Convert.ToString(columns[17][n], 16) == "0")
                        {
                            for (int i = 0; i < 6; i++)
                            {
                                if (i < 5)
                                {
                                    macAddress += Convert.ToString(columns[i][n], 16).PadLeft(2, '0').ToUpper(CultureInfo.CurrentCulture) + "-";
                                }

                                if (i == 5)
                                {
                                    macAddress += Convert.ToString(columns[i][n], 16).PadLeft(2, '0').ToUpper(CultureInfo.CurrentCulture);
                                }
                            }

                            // Setting n to rowCount ends the loop after the first MAC row, so rows
                            // after it are not read for names either.
                            n = rowCount;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (CancelScanEvent.WaitOne(0, false))
                {
                    return ipScanResult.GetCancelledIPScan();
                }

                Logger.Instance.Info("There was a problem scanning {0} ({1}) (this might be normal): {2}", endPoint, name, ex);

                if (String.IsNullOrEmpty(name))
                {
                    BusinessFacade clientBusinessFacade = new BusinessFacade(consoleLoginName, consoleIP);
                    clientBusinessFacade.LogAdminEvent(AdminEventCategoryEnum.Event, AdminEventEnum.FailedToScan, String.Format("[{0}]: Scan failed. {1}", ip, ex.Message.EndsWith(".") ? ex.Message : String.Format("{0}.", ex.Message)));
                }
                else
                {
                    BusinessFacade clientBusinessFacade = new BusinessFacade(consoleLoginName, consoleIP);
                    clientBusinessFacade.LogAdminEvent(AdminEventCategoryEnum.Event, AdminEventEnum.FailedToScan, String.Format("\"{0}\" [{1}]: Scan failed. {2}", name, ip, ex.Message.EndsWith(".") ? ex.Message : String.Format("{0}.", ex.Message)));
                }

                // A parsing failure is stored on the result, and the empty fields then keep the
                // client info from being built.
                ipScanResult.Exception = new Exception(string.Format("Failed to obtain {0}'s information.", ip), ex);
            }

            // A reply that lacks any one of the three values gives a result with no client info,
            // which Execute logs as not found.
            if (macAddress.Length > 0 && hostName.Length > 0 && domain.Length > 0)
            {
                if (CancelScanEvent.WaitOne(0, false))
                {
                    return ipScanResult.GetCancelledIPScan();
                }

                // A host name that fails validation is turned into an error instead of a found
                // computer.
                if (!Validation.IsValidHostname(hostName))
                {
                    ipScanResult.Exception = new Exception(string.Format("{0}'s computer name [{1}] is invalid.", ip, hostName));
                }
                else
                {
                    ipScanResult.RemoteInstallClientInfo = new RemoteInstallClientInfo
                    {
                        HostName = hostName,
                        IPAddress = ip,
                        MacAddress = macAddress,
                        Domain = domain,
                        LastDetectionTime = DateTime.Now,
                        IsManagedClient = false,
                        ServerAddress = string.Empty,
                        ManagedClientVersion = string.Empty,
                        SolsalixVersion = string.Empty,
                        MbaeVersion = string.Empty,
                        Status = (byte)RemoteComputerStatusEnum.Found,
                        ExecutionResult = string.Empty,
                        IsModified = true
                    };

                    // The cancel state is checked once more here, so a cancel that came during
                    // parsing is reported while the found client is kept.
                    ipScanResult.IsCancelled = CancelScanEvent.WaitOne(0, false);
                }
            }

            return ipScanResult;
        }

        /// <summary>
        /// Saves the IP scan result.
        /// </summary>
        /// <param name="consoleIP">The console IP.</param>
        /// <param name="consoleLoginName">Name of the console login.</param>
        /// <param name="client">The client.</param>
        public static void SaveIPScanResult(string consoleIP, string consoleLoginName, RemoteInstallClientInfo client)
        {
            // FoundComputerList is keyed by MAC address, so a computer that changes address is
            // updated here and never added twice.
            if (SCWebService.FoundComputerList.TryAdd(client.MacAddress, client))
            {
                BusinessFacade clientBusinessFacade = new BusinessFacade(consoleLoginName, consoleIP);
                clientBusinessFacade.CreateRemoteInstallClient(client);
            }
            else
            {
                RemoteInstallClientInfo installClient;
                if (SCWebService.FoundComputerList.TryGetValue(client.MacAddress, out installClient))
                {
                    // An existing entry counts as modified only when its host name, domain or
                    // address has changed.
                    installClient.IsModified = installClient.HostName != client.HostName
                        || installClient.Domain != client.Domain
                        || installClient.IPAddress != client.IPAddress;

                    if (installClient.IsModified)
                    {
                        installClient.HostName = client.HostName;
                        installClient.Domain = client.Domain;
                        installClient.IPAddress = client.IPAddress;
                        // The detection time of an existing entry is updated only together with a
                        // real change.
                        installClient.LastDetectionTime = client.LastDetectionTime;
                        BusinessFacade clientBusinessFacade = new BusinessFacade(consoleLoginName, consoleIP);
                        clientBusinessFacade.ModifyRemoteInstallClient(true, installClient);
                    }
                    else
                    {
                        // An entry with no change is still flagged as modified, but no database
                        // write is made for it.
                        installClient.IsModified = true;
                    }
                }
            }
        }

        /// <summary>
        /// IPScanResult
        /// </summary>
        public class IPScanResult
        {
            /// <summary>
            /// Gets or sets the remote install client information.
            /// </summary>
            /// <value>The remote install client information.</value>
            public RemoteInstallClientInfo RemoteInstallClientInfo { get; set; }
            /// <summary>
            /// Gets or sets a value indicating whether this instance is cancelled.
            /// </summary>
            /// <value><c>true</c> if this instance is cancelled; otherwise, <c>false</c>.</value>
            public bool IsCancelled { get; set; }
            /// <summary>
            /// Gets or sets the exception.
            /// </summary>
            /// <value>The exception.</value>
            public Exception Exception { get; set; }
            /// <summary>
            /// Gets the cancelled IP scan.
            /// </summary>
            /// <returns></returns>
            public IPScanResult GetCancelledIPScan()
            {
                // The flag is set on this instance, which is then returned, so a caller can write
                // return result.GetCancelledIPScan() as a one-step exit.
                this.IsCancelled = true;
                return this;
            }
        }
    }
}
