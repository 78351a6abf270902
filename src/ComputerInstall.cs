using System;
using System.ServiceProcess;
using System.Text;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using SC.Common;
using SC.Common.Collections;
using SC.Common.Net;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;


namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// Pushes the client installer to each selected computer in turn, records each computer's
    /// result, and marks every remaining computer as cancelled when the scan's cancel event is
    /// signalled.
    /// </summary>
    class ComputerInstall : ComputerAction
    {
        private string _originAdminName;
        private string _adminPassword;
        private string _localAdminName;
        private string _localAdminPassword;
        private string[] _filesPath;
        private RemoteInstallClientInfo[] _clients;
        private bool _useWMI;

        public ComputerInstall(string consoleIP, string consoleLoginName, RemoteInstallClientInfo[] clients,string adminName, string adminPassword,string localAdminName, string localAdminPassword,string[] filesPath,bool useWMI)
            : base(consoleIP, consoleLoginName)
        {
            this._clients = clients;
            this._originAdminName = adminName;
            this._adminPassword = adminPassword;
            this._localAdminName = localAdminName;
            this._localAdminPassword = localAdminPassword;
            this._filesPath = filesPath;
            this._useWMI = useWMI;
        }

        /// <summary>
        /// Every stage re-checks both the shared cancel event and this computer's own Cancelled
        /// status. A signalled event stops the whole run; a per-computer cancel only skips that
        /// computer. Inside the try, "continue" and "break" still run the finally block, so the
        /// share is always disconnected.
        /// </summary>
        public override void Execute()
        {

            BusinessFacade facade = new BusinessFacade(base._consoleLoginName, base._consoleIP);

            string localDomain = string.Empty;
            string localNetBiosDomain = string.Empty;
            if (AppHelper.ServerIsInDomain)
            {
                // 获取域名
                localDomain = ClientHostInfo.GetDomain();
                localNetBiosDomain = ClientHostInfo.GetNetBiosDomain();
            }
            Logger.Instance.Info(string.Format("Local machine domain name: {0}", localDomain));
            Logger.Instance.Info(string.Format("Local machine net bios domain name: {0}", localNetBiosDomain));

            // Only this flag decides whether the completion block marks the computers from
            // cancelIndex onward as cancelled.
            bool isCancelled = false;

            int clientCount = _clients.Length;
            int cancelIndex = 0;
            // This is set once the installer is about to be started on the remote machine. After
            // that, a cancel cannot stop the remote work, so the remote folder is kept and a
            // different cancel message is stored.
            bool hasStartedInstaller = false;
            // This starts as the configured name. It becomes "DOMAIN\name" after the first
            // successful domain-qualified connection, and later computers in a matching domain
            // reuse it directly.
            string domainAdminName = this._originAdminName;
            for (int i = 0; i < clientCount; i++)
            {
                cancelIndex = i;
                bool isInstalled = false;
                hasStartedInstaller = false;

                if (CancelScanEvent.WaitOne(0, false))
                {
                    isCancelled = true;
                    break;
                }

                RemoteInstallClientInfo clientInfo = null;
                // Computers no longer in the shared found list are skipped without any status
                // update or database write.
                if (!SCWebService.FoundComputerList.TryGetValue(this._clients[i].MacAddress, out clientInfo))
                {
                    continue;
                }
                bool isConnected = false;
                bool isRemoteDirCreated = false;
                // A GUID-based folder name is unique for each attempt, so a leftover folder from
                // an earlier run is never reused. The same name is used for the remote share path
                // and for the local C:\ path given to the remote service.
                string temporaryRemoteServiceDirectory = string.Format("scclientinstall_{0}", Guid.NewGuid().ToString().Replace("-", "_"));
                try
                {
                    // A "continue" this early skips ModifyRemoteInstallClient. The finally block
                    // still records the cancel.
                    if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                        continue;

                    clientInfo.Status = (byte)RemoteComputerStatusEnum.Installing;
                    clientInfo.ExecutionResult = "Installing...";
                    OnComputerActionStart(this, new ComputerActionStartEventArgs(clientInfo.IPAddress));

                    Logger.Instance.Info(string.Format("Thread [{0}] was installing: {1}", Thread.CurrentThread.ManagedThreadId, clientInfo.IPAddress));

                    if (CancelScanEvent.WaitOne(0, false))
                    {
                        isCancelled = true;
                        break;
                    }
                    if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                        continue;

                    facade.StartComputerAction(clientInfo.ID, RemoteComputerActionEnum.Push_Install);

                    if (CancelScanEvent.WaitOne(0, false))
                    {
                        isCancelled = true;
                        break;
                    }
                    if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                        continue;

                    // When an earlier entry in this batch has the same (non-empty) host name and has already
                    // been given a result, that result is copied instead of installing twice. An
                    // entry still at InstallQueue has no result yet and is
                    // ignored.
                    bool shouldInstall = true;
                    for (int j = 0; j < i; j++)
                    {
                        RemoteInstallClientInfo client;
                        if (!string.IsNullOrEmpty(clientInfo.HostName) && this._clients[j].HostName == clientInfo.HostName && SCWebService.FoundComputerList.TryGetValue(this._clients[j].MacAddress, out client))
                        {
                            if (client.Status != (byte)RemoteComputerStatusEnum.InstallQueue)
                            {
                                clientInfo.Status = client.Status;
                                clientInfo.ExecutionResult = client.ExecutionResult;
                                clientInfo.IsManagedClient = client.IsManagedClient;
                                clientInfo.ManagedClientVersion = client.ManagedClientVersion;
                                clientInfo.SolsalixVersion = client.SolsalixVersion;
                                clientInfo.MbaeVersion = client.MbaeVersion;
                                clientInfo.ServerAddress = client.ServerAddress;

                                shouldInstall = false;
                                Logger.Instance.Info(string.Format("IP {0} find the same {1} 's execution result.", clientInfo.IPAddress, client.HostName));
                                break;
                            }
                        }
                    }

                    if (shouldInstall)
                    {
                        #region 1.  Connect to remote computer's hidden shared resource

                        // This is true only when the account is a bare name that was first tried
                        // as a local account on the target. In that case a second attempt as
                        // "Domain\name" is allowed.
                        bool canRetryWithDomain = true;
                        string originAdminName = this._originAdminName;
                        string currentAdminName = originAdminName;
                        if (originAdminName.IndexOf("\\") == -1 && originAdminName.IndexOf("@") == -1)
                        {
                            currentAdminName = string.Format("{0}\\{1}", clientInfo.IPAddress, originAdminName);
                            // If an earlier computer already connected as a domain account, and
                            // this computer's domain is a prefix of that name, that account is
                            // used directly. For example, "CORP\admin" is used when Domain is
                            // "CORP", and no local attempt is made.
                            if (originAdminName != domainAdminName && !string.IsNullOrEmpty(clientInfo.Domain) && domainAdminName.StartsWith(clientInfo.Domain))
                            {
                                currentAdminName = domainAdminName;
                                canRetryWithDomain = false;
                            }
                        }
                        else
                        {
                            canRetryWithDomain = false;
                        }

                        string solsalixVersion = null;
                        string serverAddress = null;
                        string serverPort = string.Empty;
                        string registrationError = null;
                        string managedClientVersionString = null;
                        string mbaeVersionString = null;

                        int exitCode;
                        string resultText = NetUse.ConnectToShare(clientInfo.IPAddress, this._adminPassword, currentAdminName, out exitCode);
                        if (CancelScanEvent.WaitOne(0, false))
                        {
                            isCancelled = true;
                            break;
                        }
                        if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                            continue;

                        // NetUse returns the command output. Only exit code 0 counts as connected.
                        // On failure, the output text becomes the stored error message further
                        // down.
                        isConnected = (exitCode == 0);
                        if (!isConnected)
                        {
                            Logger.Instance.Info(string.Format("Failed to connect to {0}: {1}", clientInfo.IPAddress, resultText.Replace(Environment.NewLine, " ")));

                            if (canRetryWithDomain && !string.IsNullOrEmpty(clientInfo.Domain))
                            {
                                // This is the retry with the computer's own domain, for example
                                // "CORP\admin". On success it is remembered in domainAdminName for
                                // the following computers.
                                currentAdminName = string.Format("{0}\\{1}", clientInfo.Domain, originAdminName);

                                string domainConnectResult = NetUse.ConnectToShare(clientInfo.IPAddress, this._adminPassword, currentAdminName, out exitCode);
                                if (CancelScanEvent.WaitOne(0, false))
                                {
                                    isCancelled = true;
                                    break;
                                }
                                if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                                    continue;
                                isConnected = (exitCode == 0);

                                if (isConnected)
                                {
                                    originAdminName = domainAdminName = currentAdminName;
                                }
                                else
                                {
                                    Logger.Instance.Info(string.Format("Failed to connect to {0}: {1}", clientInfo.IPAddress, domainConnectResult.Replace(Environment.NewLine, " ")));
                                }
                            }
                        }
                        else if (currentAdminName == domainAdminName)
                        {
                            originAdminName = domainAdminName;
                        }

                        #endregion

                        #region 2. read execution result

                        if (isConnected)
                        {
                            // The connection output is cleared here. From now on, resultText holds the
                            // remote outcome, and the outcome counts as success only when it
                            // equals "Passed".
                            resultText = "";

                            if (CancelScanEvent.WaitOne(0, false))
                            {
                                isCancelled = true;
                                break;
                            }
                            if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                                continue;

                            string remoteDir = string.Format("\\\\{0}\\C$\\{1}", clientInfo.IPAddress, temporaryRemoteServiceDirectory);
                            if (!Directory.Exists(remoteDir))
                                Directory.CreateDirectory(remoteDir);
                            // This is set even when the folder already existed, so the finally
                            // block deletes it either way.
                            isRemoteDirCreated = true;

                            string distFile = string.Empty;
                            // A break here leaves only the file loop. The isCancelled test below
                            // is what leaves the client loop, and a per-computer cancel is handled
                            // by the Status test after it. Empty entries in the file list are
                            // skipped.
                            foreach (string file in _filesPath)
                            {
                                if (CancelScanEvent.WaitOne(0, false))
                                {
                                    isCancelled = true;
                                    break;
                                }
                                if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                                    break;

                                if (!string.IsNullOrEmpty(file))
                                {
                                    FileInfo fileInfo = new FileInfo(file);
                                    distFile = remoteDir + "\\" + fileInfo.Name;
                                    Logger.Instance.Info(string.Format("Copy file {0} to {1}' {2}", file, clientInfo.HostName, distFile));
                                    File.Copy(file, distFile, true);
                                }

                            }
                            if (isCancelled)
                                break;

                            if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                                continue;

                            if (CancelScanEvent.WaitOne(0, false))
                            {
                                isCancelled = true;
                                break;
                            }
                            if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                                continue;

#region Remote Service Install Service Support 
                            // The service executable is copied into the same temporary folder. Its
                            // local C:\ path is later registered as the remote service binary.
                            string serviceProgram = Path.Combine(AppHelper.Path, "Tools\\clientinstallservice.exe");
                            distFile = string.Format(@"{0}\clientinstallservice.exe", remoteDir);
                            File.Copy(serviceProgram, distFile, true);
#endregion                            
                            if (CancelScanEvent.WaitOne(0, false))
                            {
                                isCancelled = true;
                                break;
                            }
                            if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                                continue;

                            // scinstall.exe is the program the WMI path launches by name, and its
                            // process name is polled until it exits.
                            string appInstallProgram = Path.Combine(AppHelper.Path, "Tools\\scinstall.exe");
                            string remoteInstallProgram = string.Format(@"{0}\scinstall.exe", remoteDir);
                            File.Copy(appInstallProgram, remoteInstallProgram, true);
                            Logger.Instance.Info(string.Format("File {0} version: {1}", remoteInstallProgram, Utility.GetFileVersion(appInstallProgram)));

                            if (CancelScanEvent.WaitOne(0, false))
                            {
                                isCancelled = true;
                                break;
                            }
                            if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                                continue;

                            // From here on, the remote installer may be running and a cancel
                            // cannot undo it.
                            hasStartedInstaller = true;

                            // A local file, not a remote one. Only the legacy service controller
                            // writes it, and its last line is read as the controller's outcome.
                            string svcLogFilePath = Path.Combine(AppHelper.TempPath, string.Format("svclog_{0}.txt", Guid.NewGuid().ToString().Replace("-", "_")));

                            #region Push Install Support 
                            if (!_useWMI)
                            {
                                if (AppHelper.UseLegacyRemoteWindowsServiceInstaller)
                                {
                                    // True means a cancel was seen. The "break" leaves the whole
                                    // client loop, and the legacy helper has already set
                                    // isCancelled for an event cancel.
                                    if (LegacyRemoteServiceInstall(currentAdminName, localDomain, localNetBiosDomain, clientInfo, originAdminName, temporaryRemoteServiceDirectory, svcLogFilePath, ref isCancelled))
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        Logger.Instance.Info("Starting remote Windows service install. Machine Name[{0}] IP Address: [{1}]", clientInfo.HostName, clientInfo.IPAddress);
                                        var remoteServiceController = new WindowsServiceController("ManagedClientInstallService", clientInfo.IPAddress);

                                        // Services with both the old and the current name are
                                        // stopped and deleted first. A leftover service from an
                                        // interrupted earlier push would otherwise block the new
                                        // install.
                                        if (remoteServiceController.IsServiceInstalled())
                                        {
                                            Logger.Instance.Info("Legacy ManagedClientInstallService is found to be installed.");
                                            remoteServiceController.StopService();
                                            Logger.Instance.Info("Service Stopped.");
                                            remoteServiceController.DeleteService();
                                            Logger.Instance.Info("Service Deleted.");
                                        }

                                        remoteServiceController.SetService("mbManagedClientInstallSvc");
                                        if (remoteServiceController.IsServiceInstalled())
                                        {
                                            Logger.Instance.Info("mbManagedClientInstallSvc is found to be installed from a previous Push Install.");
                                            remoteServiceController.StopService();
                                            Logger.Instance.Info("Service Stopped.");
                                            remoteServiceController.DeleteService();
                                            Logger.Instance.Info("Service Deleted.");
                                        }

                                        Logger.Instance.Info("Installing and starting mbManagedClientInstallSvc.");
                                        remoteServiceController.InstallAndStartService(Path.Combine("C:\\", temporaryRemoteServiceDirectory, "clientinstallservice.exe"), "Draberia Managed Client Install Service");

                                        Logger.Instance.Info("Waiting for mbManagedClientInstallSvc to Exit.");
                                        // True only when the cancel event fired while waiting. The
                                        // remote service is then left in place and the client loop
                                        // ends.
                                        if (WaitForExitAndDeleteService(remoteServiceController))
                                        {
                                            isCancelled = true;
                                            break;
                                        }
                                    }
                                    catch (System.ComponentModel.Win32Exception ex)
                                    {
                                        Logger.Instance.Error(ex, "There was an error installing Windows service on remote client [{0}]:{1}{2}", clientInfo.HostName, Environment.NewLine, ex);
                                        throw;
                                    }
                                }
                            }
                            else
                            {
                                Logger.Instance.Info("Using WMI to connect to {0} as {1}", clientInfo.IPAddress, currentAdminName);
                                WMIManager manager = null;
                                try
                                {
                                    manager = new WMIManager(clientInfo.IPAddress, currentAdminName, this._adminPassword);
                                }
                                catch (COMException comException)
                                {
                                    Logger.Instance.Error(comException, "There was an error connecting to the computer with WMI: {0}", comException);
                                    // RpcServerUnavailable is HRESULT 0x800706BA (-2147023174).
                                    // It is rethrown with a firewall hint, and the outer catch
                                    // stores that message as the result.
                                    if (comException.ErrorCode == WMIManager.RpcServerUnavailable)
                                    {
                                        throw new Exception("The RPC server is unavailable. Please allow WMI through Windows Firewall.", comException);
                                    }
                                    throw;
                                }
                                catch (UnauthorizedAccessException unEx)
                                {
                                    Logger.Instance.Error(unEx, "There was an error connecting to the computer with WMI (another exception will be thrown): {0}", unEx);
                                    // The message becomes the stored result text through
                                    // ex.Message in the outer catch.
                                    throw new Exception("Unauthorized access");
                                }
                                catch (Exception ex)
                                {
                                    Logger.Instance.Error(ex, "There was an error connecting to the computer with WMI (this exception will be re-thrown): {0}", ex);
                                    throw;
                                }


                                if (CancelScanEvent.WaitOne(0, false))
                                {
                                    isCancelled = true;
                                    break;
                                }
                                if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                                    continue;

                                string installExeName = "scinstall.exe";
                                string installExePath = string.Format("C:\\{0}\\{1}", temporaryRemoteServiceDirectory, installExeName);

                                Logger.Instance.Info("Use WMI to execute {0} on {1}", installExePath, clientInfo.IPAddress);
                                bool result = manager.ExecuteRemoteProcess(installExePath);
                                Logger.Instance.Info("Start {0}: {1}", installExePath, result);

                                if (result)
                                {
                                    // This polls once a second until scinstall.exe is no longer
                                    // listed. There is no overall time limit. Non-COM errors are
                                    // tolerated up to 10 times, and the 10th is rethrown.
                                    int errorCount = 0;
                                    do
                                    {
                                        if (CancelScanEvent.WaitOne(0, false))
                                        {
                                            isCancelled = true;
                                            // This break leaves only the polling loop. The cancel
                                            // check after the push-install region is what ends the
                                            // client loop.
                                            break;
                                        }
                                        if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                                            break;
                                        try
                                        {
                                            if (manager.RemoteProcessIsRunning(installExeName))
                                            {
                                                Thread.Sleep(1000);
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        catch (COMException comException)
                                        {
                                            Logger.Instance.Error(comException, "There was an error checking if a process is running on the remote computer: {0}", comException);
                                            // A COM error with this code is rethrown with a
                                            // firewall hint. Any other COM error is rethrown
                                            // unchanged, with no retry.
                                            if (comException.ErrorCode == WMIManager.RpcServerUnavailable)
                                            {
                                                throw new COMException("The RPC server is unavailable. Please allow WMI through Windows Firewall.", comException);
                                            }
                                            throw;
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Instance.Error(ex, "There was an error checking if a process is running on the remote computer: {0}", ex);

                                            errorCount++;
                                            if (errorCount >= 10)
                                                throw;
                                        }

                                        if (CancelScanEvent.WaitOne(0, false))
                                        {
                                            isCancelled = true;
                                            break;
                                        }

                                    } while (clientInfo.Status != (byte)RemoteComputerStatusEnum.InstallCancelling);

                                }
                                else
                                {
                                    throw new Exception("Failed to use WMI to start installation program.");
                                }
                            }
                            #endregion

                            if (CancelScanEvent.WaitOne(0, false))
                            {
                                isCancelled = true;
                                break;
                            }
                            if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                                continue;

                            // The WMI path and the new service path write no controller log, so
                            // they go straight to reading installresult.txt. The legacy path needs
                            // its log file, or the controller is reported as failed.
                            if (File.Exists(svcLogFilePath) || this._useWMI || !AppHelper.UseLegacyRemoteWindowsServiceInstaller)
                            {
                                if (File.Exists(svcLogFilePath))
                                {
                                    Logger.Instance.Info(string.Format("Service control program log file: {0}", svcLogFilePath));

                                    resultText = File.ReadAllText(svcLogFilePath,Encoding.Default);
                                    Logger.Instance.Info("IP Address {0} remote service control log: {1}", clientInfo.IPAddress, resultText);

                                    // Splitting "\r\n" by characters yields empty entries. A log
                                    // ending in a newline therefore gives "" as its last element,
                                    // not "Passed".
                                    string[] lines = resultText.Split(Environment.NewLine.ToCharArray());
                                    resultText = lines[lines.Length - 1];
                                }

                                // When a controller log exists, it must end in "Passed". With no
                                // log (WMI or the new service), the remote result file alone
                                // decides.
                                if (resultText == "Passed" || !File.Exists(svcLogFilePath))
                                {

                                    string installResultFilePath = string.Format("{0}\\installresult.txt", remoteDir);

                                    // A file is read only when scinstall.exe wrote it, so its
                                    // presence marks the software as installed even if line 0
                                    // reports an error.
                                    if (File.Exists(installResultFilePath))
                                    {
                                        isInstalled = true;
                                        string[] executionResults = File.ReadAllLines(installResultFilePath);

                                        string resultMessage = string.Join(Environment.NewLine, executionResults);

                                        Logger.Instance.Info("IP Address {0} execution result: {1}{2}", clientInfo.IPAddress, Environment.NewLine, resultMessage);

                                        // Expected layout, one value per line: 0 message ("Passed"
                                        // on success), 1 registration error, 2 solsalix version, 3
                                        // server address, 4 server port, 5 managed client version,
                                        // 6 mbae version. Extra lines are ignored.
                                        if (executionResults == null || executionResults.Length < 7)
                                        {
                                            throw new Exception("Installation result is invalid.");
                                        }
                                        resultText = executionResults[0].Replace(Environment.NewLine, " ");
                                        registrationError = executionResults[1];
                                        solsalixVersion = executionResults[2];
                                        serverAddress = executionResults[3];
                                        serverPort = executionResults[4];
                                        managedClientVersionString = executionResults[5];
                                        mbaeVersionString = executionResults[6];

                                    }
                                    else
                                    {
                                        resultText = "Installation was interrupted because of loss of connectivity.";
                                    }
                                }

                                string logFilePath = string.Format("{0}\\execution.log", remoteDir);
                                if (File.Exists(logFilePath))
                                {
                                    string log = File.ReadAllText(logFilePath);
                                    Logger.Instance.Info(string.Format("IP Address {0} execution log: {1}{2}", clientInfo.IPAddress, Environment.NewLine, log));
                                }
                            }
                            else
                            {
                                resultText = "Service control program failed to execute, output file was not found.";
                            }
                        }
                        else
                        {
                            // The connection failure output from net use is stored as the result
                            // on a single line.
                            resultText = resultText.Replace(Environment.NewLine, " ");
                        }

                        #endregion

                        if (CancelScanEvent.WaitOne(0, false))
                        {
                            isCancelled = true;
                            break;
                        }
                        if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                            continue;

                        #region 3. update database
                        string innerMessage = null;
                        // This exact text is the only success marker. Any other text, including a
                        // blank one, is treated as a failure.
                        if (resultText == "Passed")
                        {
                            // A non-empty server address means the client registered with a
                            // server. Otherwise, any registration error text is appended to the
                            // result.
                            clientInfo.Status = (byte)RemoteComputerStatusEnum.InstallSucceeded;
                            clientInfo.IsManagedClient = true;
                            clientInfo.SolsalixVersion = solsalixVersion;
                            clientInfo.MbaeVersion = mbaeVersionString;
                            clientInfo.ManagedClientVersion = managedClientVersionString;
                            clientInfo.ServerAddress = serverAddress;
                            if (!string.IsNullOrEmpty(serverAddress))
                            {
                                clientInfo.ExecutionResult = "Installed successfully.";
                            }
                            else if (!string.IsNullOrEmpty(registrationError))
                            {
                                clientInfo.ExecutionResult = "Installed successfully, but registration failed. " + registrationError + ".";
                            }
                            else
                            {
                                clientInfo.ExecutionResult = "Installed successfully, but registration failed.";
                            }
                        }
                        else
                        {
                            innerMessage = resultText;
                            if (!string.IsNullOrEmpty(serverAddress))
                            {
                                // The address and port reported by the client are compared with
                                // this server, so the message can tell wrong-server registration
                                // apart from other errors.
                                resultText = GetProperErrorMessage(resultText, IsThisServerAddress(serverAddress), IsThisServerPort(serverPort), registrationError, true);
                            }
                            else
                            {
                                resultText = GetProperErrorMessage(resultText, null, null, registrationError, true);
                            }

                            clientInfo.Status = (byte)RemoteComputerStatusEnum.InstallationFailed;
                            // Messages beginning with the reboot text keep status
                            // InstallationFailed, but are worded as a successful install.
                            if (!resultText.StartsWith("Reboot is required to complete the installation"))
                                clientInfo.ExecutionResult = string.Format("Installation failed. {0}", resultText);
                            else
                                clientInfo.ExecutionResult = string.Format("Installed successfully. {0}", resultText);

                            // The installer ran and wrote its result file, so the versions it
                            // reported are kept even though the outcome was not "Passed".
                            if (isInstalled)
                            {
                                clientInfo.IsManagedClient = !string.IsNullOrEmpty(serverAddress);
                                clientInfo.SolsalixVersion = solsalixVersion;
                                clientInfo.MbaeVersion = mbaeVersionString;
                                clientInfo.ManagedClientVersion = managedClientVersionString;
                                clientInfo.ServerAddress = serverAddress;
                            }
                        }

                        if (innerMessage != null)
                        {
                            Logger.Instance.Info(string.Format("IP {0} installation result: {1}", clientInfo.IPAddress, innerMessage));
                        }
                        // The raw remote message is logged first. The rewritten text is logged as
                        // well only when it differs.
                        if (innerMessage != null && innerMessage != clientInfo.ExecutionResult)
                        {
                            Logger.Instance.Info(string.Format("IP {0} installation result: {1}", clientInfo.IPAddress, clientInfo.ExecutionResult));
                        }
                        #endregion
                    }

                    // Stored results are capped at 256 characters. 253 characters plus "..." gives
                    // 256 exactly, and anything longer is cut.
                    if (clientInfo.ExecutionResult.Length > 256)
                        clientInfo.ExecutionResult = clientInfo.ExecutionResult.Substring(0, 253) + "...";

                    facade.ModifyRemoteInstallClient(false, clientInfo);
                    continue;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "There was an error installing on a computer: {0}", ex);
                    OnComputerActionException(this, new ComputerActionExceptionEventArgs(ex));

                    // Any exception on one computer fails only that computer and the loop moves
                    // on. The message becomes the stored result.
                    clientInfo.Status = (byte)RemoteComputerStatusEnum.InstallationFailed;
                    clientInfo.ExecutionResult = string.Format("Installation failed. {0}", ex.Message);
                    facade.ModifyRemoteInstallClient(false, clientInfo);
                    continue;
                }
                finally
                {
                    if (isConnected)
                    {
                        if (isRemoteDirCreated)
                        {
                            // When a computer, or the whole task, was cancelled after the installer
                            // started, the remote folder is left, since the installer may still be
                            // using it. In every other case it is removed. A failed delete is only logged.
                            if ((clientInfo.Status != (byte)RemoteComputerStatusEnum.InstallCancelling && !isCancelled) || !hasStartedInstaller)
                            {
                                string remoteDir = string.Format("\\\\{0}\\C$\\{1}", clientInfo.IPAddress, temporaryRemoteServiceDirectory);
                                Logger.Instance.Info("Delete folder: " + remoteDir);
                                try
                                {
                                    Directory.Delete(remoteDir, true);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Instance.Error(ex, "There was an error deleting the folder: {0}", ex);
                                }
                            }
                        }

                        // The C$ connection is dropped even after an error or a cancel, so the
                        // connection is not left open after this computer.
                        Utility.GetProgramExecuteResult("net.exe", string.Format("use \"\\\\{0}\\C$\" /delete", StripQuotes(clientInfo.IPAddress)));
                    }

                    #region 4. cancel

                    // This covers a per-computer cancel seen at any stage, including one found
                    // after the push was launched.
                    if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                    {
                        if (!hasStartedInstaller)
                            clientInfo.ExecutionResult = "The installation task was cancelled.";
                        else
                            clientInfo.ExecutionResult = "Client software installation was in progress. It could not be stopped remotely. The task on Management Server was cancelled.";
                        try
                        {
                            facade.CancelComputerAction(clientInfo.ID, RemoteComputerActionEnum.Push_Install, clientInfo.ExecutionResult);
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error(ex, "There was an error canceling the computer install action: {0}", ex);
                        }
                    }

                    #endregion
                }
            }

            #region 5. complete
            // The entry at cancelIndex was in progress when the cancel arrived. Every later entry
            // is marked cancelled with the plain message, even if it was never started.
            if (isCancelled)
            {
                for (int i = cancelIndex; i < clientCount; i++)
                {
                    RemoteInstallClientInfo clientInfo = null;
                    if (SCWebService.FoundComputerList.TryGetValue(this._clients[i].MacAddress, out clientInfo))
                    {
                        clientInfo.Status = (byte)RemoteComputerStatusEnum.InstallCancelling;
                        // The "could not be stopped" wording applies only to the computer that was
                        // in progress, and only if its installer had been started.
                        if (hasStartedInstaller == false || i > cancelIndex)
                            clientInfo.ExecutionResult = "The installation task was cancelled.";
                        else
                            clientInfo.ExecutionResult = "Client software installation was in progress. It could not be stopped remotely. The task on Management Server was cancelled.";

                        try
                        {
                            facade.CancelComputerAction(clientInfo.ID, RemoteComputerActionEnum.Push_Install, clientInfo.ExecutionResult);
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error(ex, "There was an error canceling the computer install action: {0}", ex);
                        }
                    }
                }

                Logger.Instance.Info(string.Format("Thread [{0}] installation task was cancelled.", Thread.CurrentThread.ManagedThreadId));
            }

            Logger.Instance.Info(string.Format("Thread [{0}] installation task exited.", Thread.CurrentThread.ManagedThreadId));
            OnComputerActionFinished(this, new ComputerActionFinishedEventArgs(isCancelled, null, _consoleLoginName, _consoleIP));
            #endregion
        }

        /// <summary>
        /// Returns true only when the cancel event is signalled, in which case the service is left
        /// as is. Otherwise it waits up to 10 minutes, polling every 10 seconds (60 polls at most),
        /// and then removes the service whichever way the wait ended.
        /// </summary>
        private bool WaitForExitAndDeleteService(WindowsServiceController controller)
        {
            // maximum wieght last for 10 mins
            TimeSpan timeout = TimeSpan.FromMinutes(10);
            TimeSpan elapsedTime = TimeSpan.Zero;
            TimeSpan waitInterval = TimeSpan.FromSeconds(10);

            // wait for exit by polling the service using winapi
            while (!controller.IsServiceDisposed() &&
                   !controller.IsServiceStopped() &&
                   elapsedTime < timeout)
            {
                Thread.Sleep(waitInterval);
                elapsedTime += waitInterval;
                // The cancel check comes after each sleep, so a cancel can take up to 10 seconds
                // to be noticed.
                if (CancelScanEvent.WaitOne(0, false))
                {
                    return true;
                }
            }

            // clean up service
            if (controller.IsServiceStopped())
            {
                controller.DeleteService();
                Logger.Instance.Info("Deleted Remote Install Service.");
            }
            else if (controller.IsServiceDisposed())
            {
                Logger.Instance.Info("Connectivity lost before service could be deleted." +
                    " It will be cleaned up on next Push Install.");
            }
            else
            {
                Logger.Instance.Info("Timeout [10 mins] expired before service stopped. Will attempt to stop and delete the service.");
                controller.StopService();
                Logger.Instance.Info("Service Stopped.");
                controller.DeleteService();
                Logger.Instance.Info("Service Deleted.");
            }

            return false;
        }

        /// <summary>
        /// Runs remoteserviceinstall.exe locally to install and start the remote service, then
        /// writes its outcome to svcLogFilePath. Returns true only on a cancel (event or
        /// per-computer), and sets isCancelled only for the event. Failures are thrown.
        /// </summary>
        private bool LegacyRemoteServiceInstall(string adminName, string localDomain, string localNetBiosDomain, RemoteInstallClientInfo clientInfo, string originAdminName, string remoteDirName, string svcLogFilePath, ref bool isCancelled)
        {
            int exitCode;
            string arg;

            // Without a separate local admin account, the controller is run as the push account
            // when it is a domain user of this server's domain. Otherwise, or if that run fails,
            // it falls back to running the controller under the service's own account.
            if (string.IsNullOrEmpty(this._localAdminName) || string.IsNullOrEmpty(this._localAdminPassword))
            {
                bool isDomainAdminName = false;
                DomainUser domainUser;
                string domainName = null;
                string userName = null;

                // is assigned administrator account in the same domain as the related computer

                bool isFirstExecutionFailed = false;
                if (IsDomainUser(adminName, out domainUser))
                {
                    domainName = domainUser.DomainName;
                    userName = domainUser.UserName;
                    // Both the DNS and the NetBIOS form of the server's domain are accepted, with
                    // case ignored.
                    isDomainAdminName = string.Compare(domainName, localDomain, true) == 0 || string.Compare(domainName, localNetBiosDomain, true) == 0;
                }

                if (isDomainAdminName)
                {
                    // "%1" is the batch file's first argument, so the password is passed to the
                    // runner rather than written into the batch file. The runner and the quoted
                    // values must stay in this order.
                    arg = string.Format("\"{5}\" \"{0}\" \"{1}\" \"{2}\" \"C:\\{3}\\clientinstallservice.exe\" \"{6}\" \"{4}\"", StripQuotes(clientInfo.IPAddress), StripQuotes(originAdminName), "%1", remoteDirName, svcLogFilePath, Path.Combine(AppHelper.Path, "Tools\\remoteserviceinstall.exe"), StripQuotes(clientInfo.HostName));
                    Logger.Instance.Info("Start remote service controller: " + arg);
                    string svcCtrlBatFile = Path.Combine(AppHelper.TempPath, string.Format("scinstall_{0}.bat", Guid.NewGuid().ToString().Replace("-", "_")));
                    File.WriteAllText(svcCtrlBatFile, arg, Encoding.Default);

                    Logger.Instance.Info("Remote install service controller: {0}\t{1}", domainName, userName);
                    try
                    {
                        bool isSameUser = false;
                        LogonUser user = Utility.GetLogonUser();
                        if (user != null)
                        {
                            Logger.Instance.Info("Current Windows logon user: {0}", user.UserName);
                            // If the push account is the one currently logged on, its existing
                            // logon is used. Otherwise a new logon is made with the push password.
                            isSameUser = string.Compare(user.UserName, userName, true) == 0;
                        }

                        // 当前用户可能是“本地用户”或者域用户
                        if (isSameUser)
                        {
                            Logger.Instance.Info("Execute program under current logon user.");
                            exitCode = Utility.ExecuteProgramUnderLogonUser(svcCtrlBatFile, this._adminPassword, 10);

                        }
                        else
                        {
                            Logger.Instance.Info("Execute program under specified user.");
                            exitCode = Utility.ExecuteProgramUnderUser(svcCtrlBatFile, this._adminPassword, domainName, userName, this._adminPassword, 10);
                        }
                        Logger.Instance.Info("Execute {0}: {1}", svcCtrlBatFile, exitCode);

                        if (exitCode != 0)
                        {
                            isFirstExecutionFailed = true;
                            // A nonzero exit clears the domain flag, so the fallback below runs.
                            // isFirstExecutionFailed makes a later failure of that fallback report
                            // that both attempts failed.
                            isDomainAdminName = false;

                            if (File.Exists(svcLogFilePath) && !this._useWMI)
                            {
                                string resultText = File.ReadAllText(svcLogFilePath);
                                Logger.Instance.Info(string.Format("IP Address {0} first execution result: {1}{2}", clientInfo.IPAddress, Environment.NewLine, resultText));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        isDomainAdminName = false;
                        Logger.Instance.Error(ex, "Getting the currently logged in user, or running a program as that user: {0}", ex);
                        if (File.Exists(svcLogFilePath) && !this._useWMI)
                        {
                            string resultText = File.ReadAllText(svcLogFilePath);
                            Logger.Instance.Info(string.Format("IP Address {0} first execution result: {1}{2}", clientInfo.IPAddress, Environment.NewLine, resultText));
                        }
                    }


                }


                if (CancelScanEvent.WaitOne(0, false))
                {
                    isCancelled = true;
                    return true;
                }
                if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                    return true;

                if (!isDomainAdminName)
                {
                    // The fallback passes the password as a plain argument and runs under the
                    // service's own account. It is used when the domain attempt did not apply or
                    // did not succeed.
                    arg = string.Format("\"{0}\" \"{1}\" \"{2}\" \"C:\\{3}\\clientinstallservice.exe\" \"{5}\" \"{4}\"", StripQuotes(clientInfo.IPAddress), StripQuotes(originAdminName), this._adminPassword, remoteDirName, svcLogFilePath, StripQuotes(clientInfo.HostName));
                    Logger.Instance.Info("Remote install service controller: system");

                    try
                    {
                        Utility.ExecuteProgram(Path.Combine(AppHelper.Path, "Tools\\remoteserviceinstall.exe"), arg, 10);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex, "Error running remote service install: {0}", ex);

                        if (File.Exists(svcLogFilePath) && !this._useWMI)
                        {
                            string resultText = File.ReadAllText(svcLogFilePath);
                            Logger.Instance.Info(string.Format("IP Address {0} second execution result: {1}{2}", clientInfo.IPAddress, Environment.NewLine, resultText));
                        }
                        // If the domain attempt already failed, the error is wrapped into a single
                        // message. Otherwise the original error is rethrown.
                        if (isFirstExecutionFailed)
                        {
                            throw new Exception("Failed to start service control program.", ex);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                // With a separate local admin, the controller runs as that account, using the same
                // "%1" password argument as the domain path.
                arg = string.Format("\"{5}\" \"{0}\" \"{1}\" \"{2}\" \"C:\\{3}\\clientinstallservice.exe\" \"{6}\" \"{4}\"", StripQuotes(clientInfo.IPAddress), StripQuotes(originAdminName), "%1", remoteDirName, svcLogFilePath, Path.Combine(AppHelper.Path, "Tools\\remoteserviceinstall.exe"), StripQuotes(clientInfo.HostName));
                Logger.Instance.Info("Start remote service controller: " + arg);
                string svcCtrlBatFile = Path.Combine(AppHelper.TempPath, string.Format("scinstall_{0}.bat", Guid.NewGuid().ToString().Replace("-", "_")));
                File.WriteAllText(svcCtrlBatFile, arg, Encoding.Default);

                Logger.Instance.Info("Execute program under specified user: {0}", this._localAdminName);
                DomainUser domainUser;
                IsDomainUser(this._localAdminName, out domainUser);
                exitCode = Utility.ExecuteProgramUnderUser(svcCtrlBatFile, this._adminPassword, domainUser.DomainName, domainUser.UserName, this._localAdminPassword, 10);
                Logger.Instance.Info(string.Format("Execute {0}: {1}", svcCtrlBatFile, exitCode));

                if (CancelScanEvent.WaitOne(0, false))
                {
                    isCancelled = true;
                    return true;
                }
                if (clientInfo.Status == (byte)RemoteComputerStatusEnum.InstallCancelling)
                    return true;

                // Here a nonzero exit is a failure with no fallback.
                if (exitCode != 0)
                {
                    throw new Exception("Failed to start service control program.");
                }
            }

            return false;
        }

        /// <summary>
        /// Double quotes are removed because each value is placed inside a double-quoted
        /// command-line argument, where a stray quote would split it. Null stays null.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", string.Empty);
        }
    }
}
