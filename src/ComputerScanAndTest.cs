/*
 * Scans a range of address entries one at a time on the calling thread and works out, for each
 * computer found, whether remote installation can proceed. Each entry is resolved to an IP, probed
 * with ComputerScan.ScanIPAddress, and then either given results copied from a matching entry or
 * tested with ComputerTest.TestIPAddress. Results are merged into the shared
 * SCWebService.FoundComputerList, keyed by MAC address, and persisted through BusinessFacade.
 * CancelScanEvent is polled between steps and stops the loop, and OnComputerActionFinished is
 * raised once when the run ends.
 */
using System;
using ClientHostInfo = SC.Common.ClientHostInfo;
using Logger = SC.Common.Logger;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using System.Threading;
namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// Execute is the only entry point. CancelScanEvent and the OnComputerAction* event raisers are
    /// not declared here and come from the ComputerAction base class.
    /// </summary>
    class ComputerScanAndTest : ComputerAction
    {
        /// <summary>
        /// Address range to scan. It is not checked in the constructor, so a null value is caught
        /// only when Execute runs.
        /// </summary>
        private IPAddressRangeEx _ipAddressRange;
        /// <summary>
        /// Domain admin name. Execute copies it into a local that is passed by ref to every test in
        /// one run, so a name changed by one test carries over to the later addresses.
        /// </summary>
        private string _adminName;
        private string _adminPassword;
        /// <summary>
        /// Local admin credentials, passed unchanged to ComputerTest.TestIPAddress with the domain
        /// credentials.
        /// </summary>
        private string _localAdminName;
        private string _localAdminPassword;
        /// <summary>
        /// Flag passed unchanged to ComputerTest.TestIPAddress.
        /// </summary>
        private bool _useWMI;
        
        /// <summary>
        /// Only stores its arguments. The consoleIP and login name go to the base class and tag
        /// every BusinessFacade call and finish event.
        /// </summary>
        public ComputerScanAndTest(string consoleIP, string consoleLoginName, IPAddressRangeEx ipAddressRange, string adminName, string adminPassword, string localAdminName, string localAdminPassword, bool useWMI)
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

        /// <summary>
        /// Walks the range in order and keeps going past per-address failures. Failures from name
        /// resolution, from the scan result, or from exceptions caught in the test-and-merge step
        /// are reported through OnComputerActionException. Cancellation or the end of the range
        /// leads to a single finish event.
        /// </summary>
        public override void Execute()
        {
            // Without a range, the finish event carries a non-cancelled result plus an
            // ArgumentNullException, and nothing is scanned.
            if (_ipAddressRange == null)
            {
                this.OnComputerActionFinished(this, new ComputerActionFinishedEventArgs(false, new ArgumentNullException("IPAddressRange"), _consoleLoginName, _consoleIP));
                return;
            }

            Logger.Instance.Info(string.Format("Thread [{0}] scan {1} IP address.", Thread.CurrentThread.ManagedThreadId, _ipAddressRange.IPCount));
            //Get sccomm/coreclient/mbae version
            string sccommVersion = AppHelper.GetSccommVersion();
            Logger.Instance.Info(string.Format("sccomm version: {0}", sccommVersion));

            // The three installer versions are read once before the loop and shared by every test.
            // If the sccomm or coreclient version is empty, every found computer is marked failed
            // without testing.
            string coreClientVersion = AppHelper.GetCoreclientVersion();
            Logger.Instance.Info(string.Format("coreclient version: {0}", coreClientVersion));

            string mbaeVersion = AppHelper.GetMbaeVersion();
            Logger.Instance.Info(string.Format("mbae version: {0}", mbaeVersion));

            //Get local machine domain name
            string serverMachineDomain = string.Empty;
            string serverMachineNetbiosDomain = string.Empty;
            // Domain names are only looked up when the server is in a domain. Otherwise both stay
            // empty and are passed to the test that way.
            if (AppHelper.ServerIsInDomain)
            {
                serverMachineDomain = ClientHostInfo.GetDomain();
                serverMachineNetbiosDomain = ClientHostInfo.GetNetBiosDomain();
            }
            Logger.Instance.Info(string.Format("Local machine domain name: {0}", serverMachineDomain));
            Logger.Instance.Info(string.Format("Local machine net bios domain name: {0}", serverMachineNetbiosDomain));

            // Local copy passed by ref to TestIPAddress, so the field itself is never changed.
            string adminUserName = _adminName;
            bool isCancelled = false;
            // isCancelled records why the loop ended and is reported in the finish event.
            for (int i = 0; i < _ipAddressRange.IPCount; i++)
            {
                // WaitOne with a zero timeout only polls the event and never blocks.
                if (CancelScanEvent.WaitOne(0, false))
                {
                    isCancelled = true;
                    break;
                }

                string ipAddress = _ipAddressRange.IPAddressList[i];
                // An entry may be a host name. If conversion returns a different string, the entry
                // was a name: a non-empty result is the resolved IP, and an empty one means
                // resolution failed.
                string newIPAddress = ComputerAction.ConvertNameToIP(ipAddress);
                if (ipAddress != newIPAddress)
                {
                    if (!string.IsNullOrEmpty(newIPAddress))
                    {
                        Logger.Instance.Info(string.Format("Thread [{0}] obtain an IP address {1} by {2}.", Thread.CurrentThread.ManagedThreadId, newIPAddress, ipAddress));
                    }
                    else
                    {
                        // An unresolvable name is written to the admin event log and reported as
                        // an exception. It is then skipped without a start event.
                        BusinessFacade businessFacade = new BusinessFacade(_consoleLoginName, _consoleIP);
                        businessFacade.LogAdminEvent(AdminEventCategoryEnum.RemoteInstall, AdminEventEnum.RemoteInstallWizardDetectionFailed, string.Format("\"{0}\": Detection failed. Failed to obtain an IP address.", ipAddress));
                        this.OnComputerActionException(this, new ComputerActionExceptionEventArgs(new Exception(string.Format("Failed to obtain an IP address by {0}.", ipAddress))));
                        continue;
                    }
                }

                // Checked again so that a cancel raised during name resolution stops the run
                // before the start event for this address.
                if (CancelScanEvent.WaitOne(0, false))
                {
                    isCancelled = true;
                    break;
                }

                this.OnComputerActionStart(this, new ComputerActionStartEventArgs(newIPAddress));

                Logger.Instance.Info(string.Format("Thread [{0}] was scanning: {1}.", Thread.CurrentThread.ManagedThreadId, newIPAddress));
                // The original entry is passed as the fourth argument only when it was a name. For
                // a plain IP entry that argument is null.
                ComputerScan.IPScanResult ipScanResult = ComputerScan.ScanIPAddress(_consoleIP, _consoleLoginName, newIPAddress, ipAddress == newIPAddress ? null : ipAddress);

                if (ipScanResult.IsCancelled)
                {
                    isCancelled = true;
                    break;
                }

                // A scan exception goes to the else branch. A null client info means nothing
                // answered at that address.
                if (ipScanResult.Exception == null)
                {                    
                    RemoteInstallClientInfo remoteInstallClientInfo = ipScanResult.RemoteInstallClientInfo;
                    if (remoteInstallClientInfo != null)
                    {
                        Logger.Instance.Info(string.Format("IP {0} was found, computer name was {1}, domain/workgroup was {2}.", newIPAddress, remoteInstallClientInfo.HostName, remoteInstallClientInfo.Domain));                        
                        RemoteInstallClientInfo oldRemoteInstallClientInfo = null;
                        // An entry already stored under this MAC with Status 99 or above is not
                        // tested again. Only the fresh scan data is saved.
                        if ( SCWebService.FoundComputerList.TryGetValue(remoteInstallClientInfo.MacAddress, out oldRemoteInstallClientInfo) && oldRemoteInstallClientInfo.Status >= 99 )
                        {
                            Logger.Instance.Info(string.Format("IP {0} was ignored.", newIPAddress));

                            //update computer info to db
                            try
                            {
                                ComputerScan.SaveIPScanResult(_consoleIP, _consoleLoginName, remoteInstallClientInfo);
                            }
                            catch (Exception ex)
                            {
                                this.OnComputerActionException(this, new ComputerActionExceptionEventArgs(ex));
                            }
                        }
                        else
                        {
                            Logger.Instance.Info(string.Format("Thread [{0}] was simulating: {1}", Thread.CurrentThread.ManagedThreadId, newIPAddress));                            
                            try
                            {
                                bool isNewRemoteInstallClient = true;
                                // Reuses results from a stored entry with the same host name whose
                                // IsModified flag is set, which the merge below sets on every
                                // matched entry. The first match wins, and the remote test is
                                // skipped for this computer.
                                foreach (RemoteInstallClientInfo testedRemoteInstallClientInfo in SCWebService.FoundComputerList.Values)
                                {
                                    if (testedRemoteInstallClientInfo.IsModified && testedRemoteInstallClientInfo.HostName == remoteInstallClientInfo.HostName)
                                    {
                                        remoteInstallClientInfo.Status = testedRemoteInstallClientInfo.Status;
                                        remoteInstallClientInfo.ExecutionResult = testedRemoteInstallClientInfo.ExecutionResult;
                                        remoteInstallClientInfo.IsManagedClient = testedRemoteInstallClientInfo.IsManagedClient;
                                        remoteInstallClientInfo.MbaeVersion = testedRemoteInstallClientInfo.MbaeVersion;
                                        remoteInstallClientInfo.SolsalixVersion = testedRemoteInstallClientInfo.SolsalixVersion;
                                        remoteInstallClientInfo.ManagedClientVersion = testedRemoteInstallClientInfo.ManagedClientVersion;
                                        remoteInstallClientInfo.ServerAddress = testedRemoteInstallClientInfo.ServerAddress;
                                        isNewRemoteInstallClient = false;

                                        Logger.Instance.Info(string.Format("IP {0} find the same {1} 's execution result.", remoteInstallClientInfo.IPAddress, testedRemoteInstallClientInfo.HostName));
                                        break;
                                    }
                                }

                                if (isNewRemoteInstallClient)
                                {
                                    string rawResult = null;
                                    // Both versions must be non-empty to test. Otherwise the else
                                    // branch marks the computer failed.
                                    if (sccommVersion.Length > 0 && coreClientVersion.Length > 0)
                                    {
                                        ComputerTest.IPTestResult ipTestResult = ComputerTest.TestIPAddress(remoteInstallClientInfo, _adminName, ref adminUserName, _adminPassword, false, sccommVersion, coreClientVersion, mbaeVersion, serverMachineDomain, serverMachineNetbiosDomain, _localAdminName, _localAdminPassword, _useWMI);

                                        // This break leaves the outer for loop, so a cancelled
                                        // test result is neither stored nor persisted.
                                        if (ipTestResult.IsCancelled)
                                        {
                                            isCancelled = true;
                                            break;
                                        }

                                        // The outcome text is the test's own result string, or the
                                        // exception message if the test threw internally.
                                        string testResultInfo = string.Empty;
                                        if (ipTestResult.Exception == null)
                                        {
                                            testResultInfo = ipTestResult.TestResultInfo;
                                        }
                                        else
                                        {
                                            testResultInfo = ipTestResult.Exception.Message;
                                        }

                                        // Only the exact string "Passed" counts as success. Both
                                        // branches set Success, and only the message differs,
                                        // depending on whether a managed client version was
                                        // reported.
                                        if (testResultInfo == "Passed")
                                        {
                                            if (string.IsNullOrEmpty(ipTestResult.ManagedClientVersion))
                                            {
                                                remoteInstallClientInfo.Status = (byte)RemoteComputerStatusEnum.Success;
                                                remoteInstallClientInfo.ExecutionResult = "Detection passed.";
                                            }
                                            else
                                            {
                                                remoteInstallClientInfo.Status = (byte)RemoteComputerStatusEnum.Success;
                                                remoteInstallClientInfo.ExecutionResult = "Detection passed. Client software installed on the remote machine was an older version, you can perform an upgrade installation.";
                                            }

                                            remoteInstallClientInfo.ManagedClientVersion = ipTestResult.ManagedClientVersion;
                                            remoteInstallClientInfo.SolsalixVersion = ipTestResult.SOLSALIXVersion;
                                            remoteInstallClientInfo.MbaeVersion = ipTestResult.MBAEVersion;
                                            remoteInstallClientInfo.IsManagedClient = !string.IsNullOrEmpty(ipTestResult.ManagedClientVersion);
                                            // A passing computer always has its server address
                                            // cleared, whatever the test reported.
                                            remoteInstallClientInfo.ServerAddress = string.Empty;
                                        }
                                        else
                                        {
                                            // Keeps the unmapped failure text so it can be logged
                                            // before it is rewritten.
                                            rawResult = testResultInfo;

                                            // When the remote machine reported a server address,
                                            // GetProperErrorMessage also gets whether that address
                                            // and port belong to this server. Otherwise both are
                                            // passed as null.
                                            if (!string.IsNullOrEmpty(ipTestResult.ServerAddress))
                                            {
                                                testResultInfo = GetProperErrorMessage(testResultInfo, ComputerAction.IsThisServerAddress(ipTestResult.ServerAddress), ComputerAction.IsThisServerPort(ipTestResult.ServerPort), ipTestResult.ClientRegisterInfo, false);
                                            }
                                            else
                                            {
                                                testResultInfo = GetProperErrorMessage(testResultInfo, null, null, ipTestResult.ClientRegisterInfo, false);
                                            }

                                            remoteInstallClientInfo.ExecutionResult = string.Format("Detection failed. {0}", testResultInfo);

                                            // Client details are copied only when the test read
                                            // its result file. Otherwise the failed entry keeps
                                            // whatever scan or reuse left in those fields.
                                            if (ipTestResult.IsGetTestResultFile)
                                            {
                                                remoteInstallClientInfo.IsManagedClient = !string.IsNullOrEmpty(ipTestResult.ServerAddress);
                                                remoteInstallClientInfo.SolsalixVersion = ipTestResult.SOLSALIXVersion;
                                                remoteInstallClientInfo.MbaeVersion = ipTestResult.MBAEVersion;
                                                remoteInstallClientInfo.ManagedClientVersion = ipTestResult.ManagedClientVersion;
                                                remoteInstallClientInfo.ServerAddress = ipTestResult.ServerAddress;
                                            }
                                            remoteInstallClientInfo.Status = (byte)RemoteComputerStatusEnum.Failed;
                                        }
                                    }
                                    else
                                    {
                                        remoteInstallClientInfo.ExecutionResult = "Detection failed. Failed to get client installation version.";
                                        remoteInstallClientInfo.Status = (byte)RemoteComputerStatusEnum.Failed;
                                    }

                                    // Logs the raw failure text, then logs the final message only
                                    // if mapping changed it. For raw "X" with an unchanged result
                                    // "Detection failed. X", only the first line is logged.
                                    if (rawResult != null)
                                    {
                                        Logger.Instance.Info(string.Format("IP {0} simulation result: {1}", newIPAddress, rawResult));
                                    }

                                    if (rawResult != null && string.Format("Detection failed. {0}", rawResult) != remoteInstallClientInfo.ExecutionResult)
                                    {
                                        Logger.Instance.Info(string.Format("IP {0} simulation result: {1}", newIPAddress, remoteInstallClientInfo.ExecutionResult));
                                    }
                                }

                                // A cancel here throws away the result just computed, so it is
                                // neither added nor merged.
                                if (CancelScanEvent.WaitOne(0, false))
                                {
                                    isCancelled = true;
                                    break;
                                }

                                // TryAdd succeeds only for a MAC not yet in the list. A new
                                // computer is then persisted with CreateRemoteInstallClient.
                                if (SCWebService.FoundComputerList.TryAdd(remoteInstallClientInfo.MacAddress, remoteInstallClientInfo))
                                {
                                    Logger.Instance.Info(string.Format("Add remote client: {0}, mac address: {1}", remoteInstallClientInfo.HostName, remoteInstallClientInfo.MacAddress));

                                    BusinessFacade businessFacade = new BusinessFacade(_consoleLoginName, _consoleIP);
                                    businessFacade.CreateRemoteInstallClient(remoteInstallClientInfo);
                                }
                                else
                                {
                                    // The MAC is already known, so the stored entry is compared
                                    // with the new result field by field.
                                    if (SCWebService.FoundComputerList.TryGetValue(remoteInstallClientInfo.MacAddress, out oldRemoteInstallClientInfo))
                                    {
                                        // IsModified is true if any of these ten fields differ.
                                        // LastDetectionTime is not compared but is copied below
                                        // when something changed.
                                        oldRemoteInstallClientInfo.IsModified = oldRemoteInstallClientInfo.HostName != remoteInstallClientInfo.HostName
                                            || oldRemoteInstallClientInfo.Domain != remoteInstallClientInfo.Domain
                                            || oldRemoteInstallClientInfo.IPAddress != remoteInstallClientInfo.IPAddress
                                            || oldRemoteInstallClientInfo.ExecutionResult != remoteInstallClientInfo.ExecutionResult
                                            || oldRemoteInstallClientInfo.IsManagedClient != remoteInstallClientInfo.IsManagedClient
                                            || oldRemoteInstallClientInfo.ServerAddress != remoteInstallClientInfo.ServerAddress
                                            || oldRemoteInstallClientInfo.SolsalixVersion != remoteInstallClientInfo.SolsalixVersion
                                            || oldRemoteInstallClientInfo.MbaeVersion != remoteInstallClientInfo.MbaeVersion
                                            || oldRemoteInstallClientInfo.ManagedClientVersion != remoteInstallClientInfo.ManagedClientVersion
                                            || oldRemoteInstallClientInfo.Status != remoteInstallClientInfo.Status;

                                        if (oldRemoteInstallClientInfo.IsModified)
                                        {
                                            oldRemoteInstallClientInfo.HostName = remoteInstallClientInfo.HostName;
                                            oldRemoteInstallClientInfo.Domain = remoteInstallClientInfo.Domain;
                                            oldRemoteInstallClientInfo.IPAddress = remoteInstallClientInfo.IPAddress;
                                            oldRemoteInstallClientInfo.IsManagedClient = remoteInstallClientInfo.IsManagedClient;
                                            oldRemoteInstallClientInfo.ServerAddress = remoteInstallClientInfo.ServerAddress;
                                            oldRemoteInstallClientInfo.SolsalixVersion = remoteInstallClientInfo.SolsalixVersion;
                                            oldRemoteInstallClientInfo.MbaeVersion = remoteInstallClientInfo.MbaeVersion;
                                            oldRemoteInstallClientInfo.ManagedClientVersion = remoteInstallClientInfo.ManagedClientVersion;
                                            oldRemoteInstallClientInfo.ExecutionResult = remoteInstallClientInfo.ExecutionResult;
                                            oldRemoteInstallClientInfo.Status = remoteInstallClientInfo.Status;
                                            oldRemoteInstallClientInfo.LastDetectionTime = remoteInstallClientInfo.LastDetectionTime;

                                            // Results longer than 256 characters are cut to 253
                                            // characters plus "...". A 300-character result
                                            // becomes exactly 256.
                                            if (oldRemoteInstallClientInfo.ExecutionResult.Length > 256) oldRemoteInstallClientInfo.ExecutionResult = oldRemoteInstallClientInfo.ExecutionResult.Substring(0, 253) + "...";

                                            BusinessFacade businessFacade = new BusinessFacade(_consoleLoginName, _consoleIP);
                                            // The stored object is updated in place before being
                                            // persisted, so the shared list and the database hold
                                            // the same values.
                                            businessFacade.ModifyRemoteInstallClient(null, oldRemoteInstallClientInfo);
                                        }
                                        else
                                        {
                                            // An unchanged entry is still flagged IsModified,
                                            // which lets later computers with the same host name
                                            // reuse its results. A repeated failure is written to
                                            // the admin event log again on each such pass.
                                            oldRemoteInstallClientInfo.IsModified = true;
                                            if (oldRemoteInstallClientInfo.Status == (byte)RemoteComputerStatusEnum.Failed)
                                            {
                                                BusinessFacade businessFacade = new BusinessFacade(_consoleLoginName, _consoleIP);
                                                businessFacade.LogAdminEvent(AdminEventCategoryEnum.RemoteInstall, AdminEventEnum.RemoteInstallWizardDetectionFailed, string.Format("\"{0}\" [{1}]: {2}", oldRemoteInstallClientInfo.HostName, oldRemoteInstallClientInfo.IPAddress, oldRemoteInstallClientInfo.ExecutionResult));
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from the test, merge or persistence are reported, and
                                // scanning continues with the next address.
                                this.OnComputerActionException(this, new ComputerActionExceptionEventArgs(ex));
                            }
                        }
                    }
                    else
                    {
                        // No client info and no exception: the address simply had no computer, so
                        // nothing is stored.
                        Logger.Instance.Info(string.Format("IP {0} was not found.", newIPAddress));
                    }
                }
                else
                {
                    // A scan failure is reported and the loop moves on to the next address.
                    this.OnComputerActionException(this, new ComputerActionExceptionEventArgs(ipScanResult.Exception));
                }
            }

            if (isCancelled)
            {
                Logger.Instance.Info(string.Format("Thread [{0}] scan task was cancelled.", Thread.CurrentThread.ManagedThreadId));
            }

            Logger.Instance.Info(string.Format("Thread [{0}] scan task exited.", Thread.CurrentThread.ManagedThreadId));

            // Raised exactly once per run with no exception attached, even if individual addresses
            // failed. The flag tells listeners whether the run was cancelled.
            this.OnComputerActionFinished(this, new ComputerActionFinishedEventArgs(isCancelled, null, _consoleLoginName, _consoleIP));
        }
    }
}
