using System;
using System.Threading;
using SC.Common;
using SC.Common.Net;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// Deep scan without the NetBIOS discovery ("Serial Client IP Detection"): tests each address
    /// or name of the range directly with the given credentials, and keeps the shared found-computer
    /// list and the database in step as <see cref="ComputerScanAndTest"/> does.
    /// </summary>
    class ComputerDirectTest : ComputerAction
    {
        private IPAddressRangeEx _ipAddressRange;
        private string _adminName;
        private string _adminPassword;
        private string _localAdminName;
        private string _localAdminPassword;
        private bool _useWMI;
        private string[] _versions;
        private string _workingAdminName;

        public ComputerDirectTest(string consoleIP, string consoleLoginName, IPAddressRangeEx ipAddressRange, string adminName, string adminPassword, string localAdminName, string localAdminPassword, bool useWMI)
            : base(consoleIP, consoleLoginName)
        {
            _ipAddressRange = ipAddressRange;
            _adminName = adminName;
            _adminPassword = adminPassword;
            _localAdminName = localAdminName;
            _localAdminPassword = localAdminPassword;
            _useWMI = useWMI;
        }

        public IPAddressRangeEx IPAddressRange
        {
            get { return _ipAddressRange; }
        }

        public override void Execute()
        {
            // A missing range is reported through the finished event, not thrown, and counts as
            // not cancelled.
            if (_ipAddressRange == null)
            {
                OnComputerActionFinished(this, new ComputerActionFinishedEventArgs(false, new ArgumentNullException("IPAddressRange"), _consoleLoginName, _consoleIP));
                return;
            }

            Logger.Instance.Info(string.Format("Thread [{0}] test {1} IP address directly.", Thread.CurrentThread.ManagedThreadId, _ipAddressRange.IPCount));

            bool isCancelled = false;
            for (int i = 0; i < _ipAddressRange.IPCount; i++)
            {
                // WaitOne(0) only polls, so cancellation is seen between entries without waiting.
                if (CancelScanEvent.WaitOne(0, false))
                {
                    isCancelled = true;
                    break;
                }

                string entry = _ipAddressRange.IPAddressList[i];
                try
                {
                    string ipAddress = ConvertNameToIP(entry);
                    // An entry that yields no address is logged as a failed detection and skipped,
                    // and the range goes on.
                    if (string.IsNullOrEmpty(ipAddress))
                    {
                        BusinessFacade businessFacade = new BusinessFacade(_consoleLoginName, _consoleIP);
                        businessFacade.LogAdminEvent(AdminEventCategoryEnum.RemoteInstall, AdminEventEnum.RemoteInstallWizardDetectionFailed, string.Format("\"{0}\": Detection failed. Failed to obtain an IP address.", entry));
                        OnComputerActionException(this, new ComputerActionExceptionEventArgs(new Exception(string.Format("Failed to obtain an IP address by {0}.", entry))));
                        continue;
                    }

                    // Checked again after the lookup, so a cancel during it stops before this
                    // computer is reported as started.
                    if (CancelScanEvent.WaitOne(0, false))
                    {
                        isCancelled = true;
                        break;
                    }

                    OnComputerActionStart(this, new ComputerActionStartEventArgs(ipAddress));
                    // The name is passed only when the entry was a name rather than the address
                    // itself; it is used only in log messages. A true result means cancelled.
                    if (TestComputer(ipAddress, entry == ipAddress ? null : entry))
                    {
                        isCancelled = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // An error on one entry is reported and the range goes on.
                    OnComputerActionException(this, new ComputerActionExceptionEventArgs(ex));
                }
            }

            if (isCancelled)
            {
                Logger.Instance.Info(string.Format("Thread [{0}] scan task was cancelled.", Thread.CurrentThread.ManagedThreadId));
            }

            Logger.Instance.Info(string.Format("Thread [{0}] scan task exited.", Thread.CurrentThread.ManagedThreadId));
            // Raised exactly once per run, whether the range was cancelled or completed, with no
            // error.
            OnComputerActionFinished(this, new ComputerActionFinishedEventArgs(isCancelled, null, _consoleLoginName, _consoleIP));
        }

        /// <summary>
        /// Tests one computer without the NetBIOS probe, over its admin share with the credentials
        /// (as <see cref="ComputerTest.TestIPAddress"/> does), and records it in
        /// <see cref="SCWebService.FoundComputerList"/> and the database with status Success or
        /// Failed as <see cref="ComputerScanAndTest"/> does. Its host name, domain and MAC (the
        /// list's key) come from the computer itself through WMI. Returns true when cancelled.
        /// </summary>
        private bool TestComputer(string ipAddress, string name)
        {
            // The versions and domains are looked up once, for the first computer. The domain
            // entries are empty when the server is not in a domain.
            if (_versions == null)
            {
                bool inDomain = AppHelper.ServerIsInDomain;
                _versions = new[] { AppHelper.GetSccommVersion(), AppHelper.GetCoreclientVersion(), AppHelper.GetMbaeVersion(),
                    inDomain ? ClientHostInfo.GetDomain() : string.Empty, inDomain ? ClientHostInfo.GetNetBiosDomain() : string.Empty };
                // Passed by ref to TestIPAddress below, so what it leaves there is used for every
                // later computer in the range.
                _workingAdminName = _adminName;
            }

            // The computer's name, domain and MAC through WMI, with the credentials as the test uses them.
            string hostName, domain, macAddress;
            BusinessFacade facade = new BusinessFacade(_consoleLoginName, _consoleIP);
            try
            {
                string account = _adminName.IndexOf('\\') >= 0 || _adminName.IndexOf('@') >= 0 ? _adminName : ipAddress + "\\" + _adminName;
                new WMIManager(ipAddress, account, _adminPassword).GetComputerSystem(out hostName, out domain, out macAddress);
            }
            catch (Exception ex)
            {
                // Without WMI there is no MAC to key the list, so the computer is neither listed
                // nor stored, and the range goes on.
                Logger.Instance.Info(string.Format("IP {0} was not found: {1}", ipAddress, ex.Message));
                facade.LogAdminEvent(AdminEventCategoryEnum.RemoteInstall, AdminEventEnum.RemoteInstallWizardDetectionFailed,
                    string.Format("{0}[{1}]: Detection failed. Failed to obtain the computer's name and MAC address. {2}",
                        name == null ? string.Empty : "\"" + name + "\" ", ipAddress, ex.Message));
                return false;
            }

            RemoteInstallClientInfo client = new RemoteInstallClientInfo
            {
                HostName = hostName,
                IPAddress = ipAddress,
                MacAddress = macAddress,
                Domain = domain,
                LastDetectionTime = DateTime.Now,
                ServerAddress = string.Empty,
                ManagedClientVersion = string.Empty,
                SolsalixVersion = string.Empty,
                MbaeVersion = string.Empty,
                ExecutionResult = string.Empty,
                IsModified = true
            };
            RemoteInstallClientInfo stored;
            if (SCWebService.FoundComputerList.TryGetValue(macAddress, out stored) && stored.Status >= 99)
            {
                // An ignored computer is not tested; only what was found is saved.
                ComputerScan.SaveIPScanResult(_consoleIP, _consoleLoginName, client);
                return false;
            }

            // Without the first two versions nothing can be tested, so each computer is recorded
            // as Failed.
            if (_versions[0].Length == 0 || _versions[1].Length == 0)
            {
                client.Status = (byte)RemoteComputerStatusEnum.Failed;
                client.ExecutionResult = "Detection failed. Failed to get client installation version.";
            }
            else
            {
                // The _versions order must match these parameters: indices 0 to 2 are the three
                // versions, 3 and 4 the domains.
                ComputerTest.IPTestResult result = ComputerTest.TestIPAddress(client, _adminName, ref _workingAdminName, _adminPassword, false,
                    _versions[0], _versions[1], _versions[2], _versions[3], _versions[4], _localAdminName, _localAdminPassword, _useWMI);
                // Cancelled during the test: nothing is stored for this computer.
                if (result.IsCancelled)
                {
                    return true;
                }

                string testResultInfo = result.Exception == null ? result.TestResultInfo : result.Exception.Message;
                // An exception's message replaces the result text, so only an exact "Passed"
                // counts as success.
                if (testResultInfo == "Passed")
                {
                    client.Status = (byte)RemoteComputerStatusEnum.Success;
                    // A client version found on a passing computer means an older client is
                    // installed.
                    client.ExecutionResult = string.IsNullOrEmpty(result.ManagedClientVersion) ? "Detection passed."
                        : "Detection passed. Client software installed on the remote machine was an older version, you can perform an upgrade installation.";
                    client.IsManagedClient = !string.IsNullOrEmpty(result.ManagedClientVersion);
                }
                else
                {
                    bool hasAddress = !string.IsNullOrEmpty(result.ServerAddress);
                    client.Status = (byte)RemoteComputerStatusEnum.Failed;
                    // Without a reported server address, whether it points to this server is
                    // passed as unknown (null).
                    client.ExecutionResult = "Detection failed. " + GetProperErrorMessage(testResultInfo, hasAddress ? IsThisServerAddress(result.ServerAddress) : (bool?)null,
                        hasAddress ? IsThisServerPort(result.ServerPort) : (bool?)null, result.ClientRegisterInfo, false);
                    client.IsManagedClient = hasAddress;
                    client.ServerAddress = result.ServerAddress ?? string.Empty;
                }
                // Without the result file, the three version fields keep the empty strings set
                // above.
                if (result.IsGetTestResultFile)
                {
                    client.ManagedClientVersion = result.ManagedClientVersion;
                    client.SolsalixVersion = result.SOLSALIXVersion;
                    client.MbaeVersion = result.MBAEVersion;
                }
            }
            // Capped at 256 characters: 253 kept plus "..." makes 256.
            if (client.ExecutionResult.Length > 256)
            {
                client.ExecutionResult = client.ExecutionResult.Substring(0, 253) + "...";
            }
            // Last cancel check before the shared list and the database are touched.
            if (CancelScanEvent.WaitOne(0, false))
            {
                return true;
            }

            // The list is keyed by MAC. A new MAC is added and created in the database.
            if (SCWebService.FoundComputerList.TryAdd(macAddress, client))
            {
                facade.CreateRemoteInstallClient(client);
            }
            else if (SCWebService.FoundComputerList.TryGetValue(macAddress, out stored))
            {
                // The shared entry is updated in place so other holders of it see the new values,
                // then saved as modified.
                stored.HostName = client.HostName;
                stored.Domain = client.Domain;
                stored.IPAddress = client.IPAddress;
                stored.LastDetectionTime = client.LastDetectionTime;
                stored.IsManagedClient = client.IsManagedClient;
                stored.ServerAddress = client.ServerAddress;
                stored.ManagedClientVersion = client.ManagedClientVersion;
                stored.SolsalixVersion = client.SolsalixVersion;
                stored.MbaeVersion = client.MbaeVersion;
                stored.Status = client.Status;
                stored.ExecutionResult = client.ExecutionResult;
                stored.IsModified = true;
                facade.ModifyRemoteInstallClient(null, stored);
            }
            // Only failures become admin events; passed computers are just stored.
            if (client.Status == (byte)RemoteComputerStatusEnum.Failed)
            {
                facade.LogAdminEvent(AdminEventCategoryEnum.RemoteInstall, AdminEventEnum.RemoteInstallWizardDetectionFailed,
                    string.Format("\"{0}\" [{1}]: {2}", client.HostName, ipAddress, client.ExecutionResult));
            }
            return false;
        }
    }
}
