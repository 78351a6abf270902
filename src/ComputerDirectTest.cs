using System;
using System.Threading;
using SC.Common;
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
            if (_ipAddressRange == null)
            {
                OnComputerActionFinished(this, new ComputerActionFinishedEventArgs(false, new ArgumentNullException("IPAddressRange"), _consoleLoginName, _consoleIP));
                return;
            }

            Logger.Instance.Info(string.Format("Thread [{0}] test {1} IP address directly.", Thread.CurrentThread.ManagedThreadId, _ipAddressRange.IPCount));

            bool isCancelled = false;
            for (int i = 0; i < _ipAddressRange.IPCount; i++)
            {
                if (CancelScanEvent.WaitOne(0, false))
                {
                    isCancelled = true;
                    break;
                }

                string entry = _ipAddressRange.IPAddressList[i];
                try
                {
                    string ipAddress = ConvertNameToIP(entry);
                    if (string.IsNullOrEmpty(ipAddress))
                    {
                        BusinessFacade businessFacade = new BusinessFacade(_consoleLoginName, _consoleIP);
                        businessFacade.LogAdminEvent(AdminEventCategoryEnum.RemoteInstall, AdminEventEnum.RemoteInstallWizardDetectionFailed, string.Format("\"{0}\": Detection failed. Failed to obtain an IP address.", entry));
                        OnComputerActionException(this, new ComputerActionExceptionEventArgs(new Exception(string.Format("Failed to obtain an IP address by {0}.", entry))));
                        continue;
                    }

                    if (CancelScanEvent.WaitOne(0, false))
                    {
                        isCancelled = true;
                        break;
                    }

                    OnComputerActionStart(this, new ComputerActionStartEventArgs(ipAddress));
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
            OnComputerActionFinished(this, new ComputerActionFinishedEventArgs(isCancelled, null, _consoleLoginName, _consoleIP));
        }

        /// <summary>
        /// Tests one computer without the NetBIOS probe, over its admin share with the credentials
        /// (as <see cref="ComputerTest.TestIPAddress"/> does), and records it in
        /// <see cref="SCWebService.FoundComputerList"/> and the database with status 6 (passed) or
        /// 7 (failed) as <see cref="ComputerScanAndTest"/> does. Its host name, domain and MAC (the
        /// list's key) must then come from the computer itself. Returns true when cancelled.
        /// </summary>
        private bool TestComputer(string ipAddress, string name)
        {
            // Stands in for the direct test of a remote Windows computer (admin share, service
            // manager or WMI).
            throw new NotImplementedException("#19");
        }
    }
}
