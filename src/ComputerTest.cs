/*
 * Runs a simulated client installation against a list of remote computers and records a pass or
 * failure for each one. Execute walks the requested clients in order, finds each one's live entry
 * in SCWebService.FoundComputerList by MAC address and marks it as in simulation. It then either
 * copies the result of an earlier client with the same host name or calls TestIPAddress.
 * TestIPAddress connects to the machine's C$ share, copies helper programs and a version file into
 * a fresh folder, starts the test through a service controller or WMI, reads back a result file,
 * and then removes the folder and the share connection. Both methods poll the class-level
 * CancelScanEvent and the entry's SimulateCancelling status between steps, and Execute stores each
 * outcome through BusinessFacade before raising a finished event.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SC.Common;
using SC.Common.Net;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// ComputerAction subclass that holds the credentials and client list for one simulation run.
    /// Execute is the entry point, and the nested IPTestResult carries what TestIPAddress found for
    /// one machine.
    /// </summary>
    internal class ComputerTest : ComputerAction
    {
        /// <summary>
        /// Requested clients. Only MacAddress and HostName are read from these entries; the live
        /// state comes from the matching FoundComputerList entry.
        /// </summary>
        RemoteInstallClientInfo[] _clients;
        /// <summary>
        /// Passed to TestIPAddress as the original account name. A bare name without a backslash or
        /// @ is prefixed there with the target IP or the machine's domain.
        /// </summary>
        string _adminName;
        string _adminPassword;
        /// <summary>
        /// When both the local admin name and password are non-empty, the non-WMI path runs the
        /// controller batch file under this account instead of choosing between the domain login
        /// and system.
        /// </summary>
        string _localAdminName;
        string _localAdminPassword;
        /// <summary>
        /// Selects starting sctest.exe through WMI instead of running the remoteserviceinstall.exe
        /// controller.
        /// </summary>
        bool _useWMI;

        /// <summary>
        /// Stores the arguments only; no connection or validation happens until Execute. consoleIP
        /// and consoleLoginName go to the base class and are later used for the BusinessFacade and
        /// the finished event.
        /// </summary>
        public ComputerTest(string consoleIP, string consoleLoginName, RemoteInstallClientInfo[] clients, string adminName, string adminPassword, string localAdminName, string localAdminPassword, bool useWMI) : base(consoleIP, consoleLoginName)
        {
            _clients = clients;
            _adminName = adminName;
            _adminPassword = adminPassword;
            _localAdminName = localAdminName;
            _localAdminPassword = localAdminPassword;
            _useWMI = useWMI;
        }

        public override void Execute()
        {
            // Created once with the console's login name and IP and used for every status write of
            // the run.
            BusinessFacade facade = new BusinessFacade(this._consoleLoginName, this._consoleIP);

            string localDomain = string.Empty;
            string localNetBiosDomain = string.Empty;

            // Both stay empty when the server is not in a domain. TestIPAddress compares the admin
            // account's domain against them to decide whether the controller may run under that
            // account.
            if (AppHelper.ServerIsInDomain)
            {
                localDomain = SC.Common.ClientHostInfo.GetDomain();
                localNetBiosDomain = SC.Common.ClientHostInfo.GetNetBiosDomain();
            }

            Logger.Instance.Info(string.Format("Local machine domain name: {0}", localDomain));
            Logger.Instance.Info(string.Format("Local machine net bios domain name: {0}", localNetBiosDomain));

            bool shouldCancel = false;

            // ipCount and executeIndex bound the cancellation sweep after the loop, where
            // executeIndex holds the index of the client being handled when the loop stopped.
            int ipCount = _clients.Length;
            int executeIndex = 0;

            // Passed by ref to every TestIPAddress call. A domain-qualified name that worked for
            // one machine, for example CORP\admin after admin failed, is therefore tried first on
            // later machines that report the same domain.
            var adminUserName = _adminName;

            //current default version.
            string curSccommVersion = AppHelper.GetSccommVersion();
            Logger.Instance.Info(string.Format("sccomm version: {0}", curSccommVersion));
            string curSolsalixVersion = AppHelper.GetCoreclientVersion();
            Logger.Instance.Info(string.Format("coreclient version: {0}", curSolsalixVersion));
            // The mbae version may be empty. Only the sccomm and coreclient versions are required
            // before a test is attempted.
            string curMbaeVersion = AppHelper.GetMbaeVersion();
            Logger.Instance.Info(string.Format("mbae version: {0}", curMbaeVersion));

            for (int i = 0; i < ipCount; i++)
            {
                // Recorded before the cancel check, so a cancel detected here includes the current
                // client in the sweep after the loop.
                executeIndex = i;

                // WaitOne with a zero timeout only polls the event and never blocks. The same
                // non-blocking check is repeated between every slow step below.
                if (CancelScanEvent.WaitOne(0, false))
                {
                    shouldCancel = true;
                    break;
                }

                RemoteInstallClientInfo clientInfo;

                // Clients whose MAC address is not in FoundComputerList are skipped with no status
                // write. The entry found here is the shared object from that list, so its Status
                // can change while this thread works on it.
                if (DALRITRO.Server.WindowsService.SCWebService.FoundComputerList.TryGetValue(_clients[i].MacAddress, out clientInfo))
                {
                    try
                    {
                        // A client already flagged SimulateCancelling is not started. Because
                        // continue inside try still runs finally, that block records the client as
                        // cancelled.
                        if (clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                        {
                            continue;
                        }

                        clientInfo.Status = (Byte)RemoteComputerStatusEnum.InSimulation;
                        clientInfo.ExecutionResult = "Simulating...";

                        // Raised before any network work, so listeners learn which IP is being
                        // simulated.
                        OnComputerActionStart(this, new ComputerActionStartEventArgs(clientInfo.IPAddress));

                        Logger.Instance.Info(string.Format("Thread [{0}] was simulating: {1}", Thread.CurrentThread.ManagedThreadId, clientInfo.IPAddress));

                        if (CancelScanEvent.WaitOne(0, false))
                        {
                            shouldCancel = true;
                            break;
                        }

                        // Status is re-read after each step because SimulateCancelling can be set
                        // on the shared entry while the previous step ran.
                        if (clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                        {
                            continue;
                        }

                        // Registers the TestComputer action for this client with the business
                        // layer before the remote test. Every cancel path later reports against
                        // the same action through CancelComputerAction.
                        facade.StartComputerAction(clientInfo.ID, RemoteComputerActionEnum.TestComputer);

                        if (CancelScanEvent.WaitOne(0, false))
                        {
                            shouldCancel = true;
                            break;
                        }

                        if (clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                        {
                            continue;
                        }

                        // Only clients earlier in the list are scanned (j < i). If one has the
                        // same non-empty host name and its live entry's status is not Simulating,
                        // its recorded outcome is copied and no remote test runs, so a machine
                        // listed under two addresses is tested once.
                        bool shouldTestIPAddress = true;

                        for (int j = 0; j < i; j++)
                        {
                            RemoteInstallClientInfo info;

                            if (!string.IsNullOrEmpty(clientInfo.HostName)
                                &&
                                _clients[j].HostName == clientInfo.HostName
                                &&
                                DALRITRO.Server.WindowsService.SCWebService.FoundComputerList.TryGetValue(_clients[j].MacAddress, out info)
                                &&
                                info.Status != (Byte)RemoteComputerStatusEnum.Simulating
                               )
                            {
                                //如果已经远程安装了，则不需要再测试
                                clientInfo.Status = info.Status;
                                clientInfo.ExecutionResult = info.ExecutionResult;
                                clientInfo.IsManagedClient = info.IsManagedClient;
                                clientInfo.SolsalixVersion = info.SolsalixVersion;
                                clientInfo.MbaeVersion = info.MbaeVersion;
                                clientInfo.ManagedClientVersion = info.ManagedClientVersion;
                                clientInfo.ServerAddress = info.ServerAddress;

                                shouldTestIPAddress = false;
                                Logger.Instance.Info(string.Format("IP {0} find the same {1} 's execution result.", clientInfo.IPAddress, info.HostName));
                                break;
                            }
                        }

                        if (shouldTestIPAddress)
                        {
                            string oriExecutionResult = null;

                            // A test is only attempted when both the sccomm and coreclient
                            // versions were found, because they are written into version.dat on
                            // the target. For example, an empty coreclient version goes straight
                            // to the failure message in the else branch.
                            if (curSccommVersion.Length > 0
                                &&
                                curSolsalixVersion.Length > 0)
                            {
                                // Passes true for single-cancel support, so TestIPAddress also
                                // stops on this entry's SimulateCancelling status. The call may
                                // change adminUserName for the following clients.
                                IPTestResult testResult = ComputerTest.TestIPAddress(clientInfo, _adminName, ref adminUserName, _adminPassword,
                                                                    true, curSccommVersion, curSolsalixVersion, curMbaeVersion, localDomain,
                                                                    localNetBiosDomain, _localAdminName, _localAdminPassword, _useWMI);

                                // Checked before IsCancelled. A result cancelled through this
                                // entry's own status only skips this client, while any other
                                // cancelled result stops the whole run.
                                if (clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                                {
                                    continue;
                                }

                                if (testResult.IsCancelled)
                                {
                                    shouldCancel = true;
                                    break;
                                }

                                string executionResult = string.Empty;

                                // An exception from TestIPAddress is reported by its message.
                                // Otherwise TestResultInfo holds the first line of testresult.txt
                                // or a connection or controller message.
                                if (testResult.Exception == null)
                                {
                                    executionResult = testResult.TestResultInfo;
                                }
                                else
                                {
                                    executionResult = testResult.Exception.Message;
                                }


                                // Only the exact text "Passed" counts as success. Even then, a
                                // non-empty ManagedClientVersion means client software is already
                                // on the machine, so the entry is stored as Failed with the
                                // upgrade hint. IsManagedClient is set from that same check.
                                if (executionResult == "Passed")
                                {
                                    if (string.IsNullOrEmpty(testResult.ManagedClientVersion))
                                    {
                                        clientInfo.Status = (byte)RemoteComputerStatusEnum.Success;
                                        clientInfo.ExecutionResult = "Simulation passed.";
                                    }
                                    else
                                    {
                                        clientInfo.Status = (byte)RemoteComputerStatusEnum.Failed;
                                        clientInfo.ExecutionResult = "Simulation failed. Client software installed on the remote machine was an older version, you can perform an upgrade installation.";
                                    }

                                    clientInfo.ManagedClientVersion = testResult.ManagedClientVersion;
                                    clientInfo.SolsalixVersion = testResult.SOLSALIXVersion;
                                    clientInfo.MbaeVersion = testResult.MBAEVersion;
                                    clientInfo.IsManagedClient = (!string.IsNullOrEmpty(testResult.ManagedClientVersion));
                                    // ServerAddress is cleared on every Passed outcome, even when
                                    // a managed client version was reported.
                                    clientInfo.ServerAddress = string.Empty;
                                }
                                else
                                {
                                    // The raw result is kept for the log before it is rewritten
                                    // into the user-facing message.
                                    oriExecutionResult = executionResult;

                                    string serverAddress = testResult.ServerAddress;
                                    string serverPort = testResult.ServerPort;

                                    // When the remote machine reported a server address,
                                    // GetProperErrorMessage also receives whether that address and
                                    // port belong to this server. With no address, null is passed
                                    // for both.
                                    if (!string.IsNullOrEmpty(serverAddress))
                                    {
                                        executionResult = GetProperErrorMessage(executionResult, ComputerAction.IsThisServerAddress(serverAddress), ComputerAction.IsThisServerPort(serverPort), testResult.ClientRegisterInfo, false);
                                    }
                                    else
                                    {
                                        executionResult = GetProperErrorMessage(executionResult, null, null, testResult.ClientRegisterInfo, false);
                                    }

                                    clientInfo.Status = (Byte)RemoteComputerStatusEnum.Failed;
                                    clientInfo.ExecutionResult = string.Format("Simulation failed. {0}", executionResult);

                                    // Version and server details are only taken over when
                                    // testresult.txt was actually read. Otherwise they are
                                    // blanked, so values already on the entry are not kept beside
                                    // a fresh failure.
                                    if (testResult.IsGetTestResultFile)
                                    {
                                        // Here IsManagedClient follows the reported server
                                        // address, not the managed client version as in the Passed
                                        // branch.
                                        clientInfo.IsManagedClient = !string.IsNullOrEmpty(serverAddress);
                                        clientInfo.SolsalixVersion = testResult.SOLSALIXVersion;
                                        clientInfo.MbaeVersion = testResult.MBAEVersion;
                                        clientInfo.ManagedClientVersion = testResult.ManagedClientVersion;
                                        clientInfo.ServerAddress = serverAddress;
                                    }
                                    else
                                    {
                                        clientInfo.IsManagedClient = false;
                                        clientInfo.SolsalixVersion = "";
                                        clientInfo.MbaeVersion = "";
                                        clientInfo.ManagedClientVersion = "";
                                        clientInfo.ServerAddress = "";
                                    }
                                }
                            }
                            else
                            {
                                clientInfo.ExecutionResult = "Simulation failed. Failed to get client installation version.";
                                clientInfo.Status = (byte)RemoteComputerStatusEnum.Failed;
                            }

                            if (oriExecutionResult != null)
                            {
                                Logger.Instance.Info(string.Format("IP {0} simulation result: {1}", clientInfo.IPAddress, oriExecutionResult));
                            }

                            // The stored text is logged as well only when it differs from the raw
                            // result, so the log shows both the original and the rewritten
                            // message.
                            if (oriExecutionResult != null && oriExecutionResult != clientInfo.ExecutionResult)
                            {
                                Logger.Instance.Info(string.Format("IP {0} simulation result: {1}", clientInfo.IPAddress, clientInfo.ExecutionResult));
                            }
                        }

                        // Keeps ExecutionResult at 256 characters or fewer. A 300-character text
                        // becomes its first 253 characters plus "...", exactly 256. This applies
                        // to copied, passed and failed results alike.
                        if (clientInfo.ExecutionResult.Length > 256)
                        {
                            clientInfo.ExecutionResult = clientInfo.ExecutionResult.Substring(0, 253) + "...";
                        }

                        // Persists the entry after every outcome for this client, including one
                        // copied from a duplicate host name.
                        facade.ModifyRemoteInstallClient(false, clientInfo);

                    }
                    catch (Exception ex)
                    {
                        // Any exception in the per-client work, including one from the facade
                        // calls, is reported to listeners and stored as a failure with its
                        // message. The loop then moves on to the next client.
                        OnComputerActionException(this, new ComputerActionExceptionEventArgs(ex));

                        clientInfo.Status = (Byte)RemoteComputerStatusEnum.Failed;
                        clientInfo.ExecutionResult = string.Format("Simulation failed. {0}", ex.Message);

                        facade.ModifyRemoteInstallClient(false, clientInfo);
                    }
                    finally
                    {
                        // Runs after every exit from the try, including continue and break. A
                        // client whose status became SimulateCancelling at any point gets the
                        // cancelled text and a CancelComputerAction call, and errors from that
                        // call are only logged so the run goes on.
                        if (clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                        {
                            clientInfo.ExecutionResult = "The simulation task was cancelled.";

                            try
                            {
                                facade.CancelComputerAction(clientInfo.ID, RemoteComputerActionEnum.TestComputer, clientInfo.ExecutionResult);
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error(ex.ToString());
                            }
                        }
                    }
                }
            }

            // After a run-wide cancel, every client from the interrupted one to the end is flagged
            // SimulateCancelling and reported cancelled. For example, with 5 clients and the
            // cancel seen at index 2, clients 2, 3 and 4 are updated; ones missing from
            // FoundComputerList are skipped.
            if (shouldCancel)
            {
                for (int i = executeIndex; i < ipCount; i++)
                {
                    RemoteInstallClientInfo clientInfo;

                    if (DALRITRO.Server.WindowsService.SCWebService.FoundComputerList.TryGetValue(_clients[i].MacAddress, out clientInfo))
                    {
                        clientInfo.Status = (Byte)RemoteComputerStatusEnum.SimulateCancelling;
                        clientInfo.ExecutionResult = "The simulation task was cancelled.";

                        try
                        {
                            facade.CancelComputerAction(clientInfo.ID, RemoteComputerActionEnum.TestComputer, clientInfo.ExecutionResult);
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error(ex.ToString());
                        }
                    }
                }

                Logger.Instance.Info(string.Format("Thread [{0}] simulation task was cancelled.", Thread.CurrentThread.ManagedThreadId));
            }

            Logger.Instance.Info(string.Format("Thread [{0}] simulation task exited.", Thread.CurrentThread.ManagedThreadId));

            // Raised once at the end, whether the run completed or was cancelled; shouldCancel
            // tells listeners which.
            OnComputerActionFinished(this, new ComputerActionFinishedEventArgs(shouldCancel, null, _consoleLoginName, _consoleIP));
        }

        /// <summary>
        /// 扫描指定IP
        /// </summary>
        public static IPTestResult TestIPAddress(RemoteInstallClientInfo clientInfo, string originAdminName, ref string newAdminName, string adminPassword,
                                 bool isSupportSignleCancel, string curSccommVersion, string curSolsalixVersion, string curMbaeVersion,
                                 string localDomain, string localNetBiosDomain, string localAdminName, string localAdminPassword, bool useWMI)
        {
            // The same result object is returned on every path. GetCancelledIPTest only sets
            // IsCancelled, and every cancel return comes before the fields are filled near the
            // end, so a cancelled result carries null texts and versions.
            IPTestResult result = new IPTestResult();

            string managedClientVersion = null;
            string solsalixVersion = null;
            string mbaeVersion = null;

            // Runs before any network work. The run-wide event is always checked, and this entry's
            // SimulateCancelling status only when isSupportSignleCancel is true.
            if (CancelScanEvent.WaitOne(0, false))
            {
                return result.GetCancelledIPTest();
            }

            if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
            {
                return result.GetCancelledIPTest();
            }

            // These flags drive the cleanup in finally. isConnectOK starts true, so an exception
            // raised inside the try before the share connection is attempted still leads to the
            // share disconnect.
            bool isRemoteFolderCreated = false;
            bool isConnectOK = true;
            bool hasStartedTest = false;
            // Allows one second connection attempt using the machine's reported domain. It is
            // cleared when the name already carries a domain, or when a reused domain name from an
            // earlier call is tried.
            bool canRetryWithDomain = true;

            // Becomes IsGetTestResultFile, which the caller uses to decide whether to keep the
            // reported versions.
            bool isGetOutputFileRun = false;

            // A new GUID-based name per call, with hyphens turned into underscores, keeps separate
            // tests on the same machine from sharing a folder. The same name is used as
            // \\ip\C$\name from here and as C:\name on the target.
            string remoteFolderName = string.Format("scclientinstall_{0}", Guid.NewGuid().ToString().Replace("-", "_"));

            try
            {
                //约定DomainName\UserName一定为域名，因此如果用户名中没有域前缀的，需要设置。
                string tempAdminName = originAdminName;

                if (originAdminName.IndexOf("\\") == -1
                    &&
                    originAdminName.IndexOf("@") == -1)
                {
                    tempAdminName = string.Format("{0}\\{1}", clientInfo.IPAddress, originAdminName);

                    //如果扫描时指定的域名和机器报告的域名不符，更新域名
                    if (originAdminName != newAdminName
                        &&
                        !string.IsNullOrEmpty(clientInfo.Domain)
                        &&
                        newAdminName.StartsWith(clientInfo.Domain)
                       )
                    {
                        // When an earlier call already switched newAdminName to a name that begins
                        // with this machine's reported domain, for example CORP\admin for domain
                        // CORP, that name is tried first and no further domain retry follows.
                        tempAdminName = newAdminName;
                        canRetryWithDomain = false;
                    }
                }
                else
                {
                    canRetryWithDomain = false;
                }

                string connectRet = null;
                string clientRegInfo = null;
                string serverAddress = null;
                string serverPort = string.Empty;

                int retCodeValue;

                // ConnectToShare returns a message text and reports success through retCodeValue;
                // only 0 counts as connected.
                string connectToShareRet = NetUse.ConnectToShare(clientInfo.IPAddress, adminPassword, tempAdminName, out retCodeValue);

                if (CancelScanEvent.WaitOne(0, false))
                {
                    return result.GetCancelledIPTest();
                }

                if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                {
                    return result.GetCancelledIPTest();
                }

                isConnectOK = (retCodeValue == 0);

                if (!isConnectOK)
                {
                    Logger.Instance.Info(string.Format("Failed to connect to {0}: {1}", clientInfo.IPAddress, connectToShareRet.Replace(Environment.NewLine, " ")));

                    //检查域用户是否存在
                    if (canRetryWithDomain && !string.IsNullOrEmpty(clientInfo.Domain))
                    {
                        // Second attempt with the bare name qualified by the machine's reported
                        // domain, for example CORP\admin. On success both originAdminName and the
                        // caller's newAdminName take this value, so later machines in the same run
                        // start with it.
                        tempAdminName = string.Format("{0}\\{1}", clientInfo.Domain, originAdminName);

                        string domainConnectToShareRet = NetUse.ConnectToShare(clientInfo.IPAddress, adminPassword, tempAdminName, out retCodeValue);

                        if (CancelScanEvent.WaitOne(0, false))
                        {
                            return result.GetCancelledIPTest();
                        }

                        if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                        {
                            return result.GetCancelledIPTest();
                        }

                        isConnectOK = (retCodeValue == 0);

                        if (isConnectOK)
                        {
                            originAdminName = newAdminName = tempAdminName;
                        }
                        else
                        {
                            Logger.Instance.Info(string.Format("Failed to connect to {0}: {1}", clientInfo.IPAddress, domainConnectToShareRet.Replace(Environment.NewLine, " ")));
                        }
                    }
                }
                else
                {
                    // When the reused domain name from the caller worked, it also becomes
                    // originAdminName, which the controller command lines below pass as the
                    // account.
                    if (tempAdminName == newAdminName)
                    {
                        originAdminName = newAdminName;
                    }
                }


                if (isConnectOK)
                {
                    // Starts empty. On the WMI path it stays empty unless testresult.txt is read
                    // or its absence is reported.
                    connectRet = "";
                    //复制文件到目标机器
                    if (CancelScanEvent.WaitOne(0, false))
                    {
                        return result.GetCancelledIPTest();
                    }

                    if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                    {
                        return result.GetCancelledIPTest();
                    }

                    // Folder on the target's C$ administrative share. Once it exists,
                    // isRemoteFolderCreated lets finally delete it.
                    string remoteHostFolder = string.Format(@"\\{0}\C$\{1}", clientInfo.IPAddress, remoteFolderName);

                    if (!Directory.Exists(remoteHostFolder))
                    {
                        Directory.CreateDirectory(remoteHostFolder);
                    }

                    isRemoteFolderCreated = true;

                    if (CancelScanEvent.WaitOne(0, false))
                    {
                        return result.GetCancelledIPTest();
                    }

                    if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                    {
                        return result.GetCancelledIPTest();
                    }

                    string svcExeFile = System.IO.Path.Combine(AppHelper.Path, "Tools\\clientinstallservice.exe");
                    string remoteFile = string.Format("{0}\\clientinstallservice.exe", remoteHostFolder);
                    // Copies overwrite any existing file of the same name.
                    // clientinstallservice.exe and sctest.exe both come from the Tools folder
                    // under AppHelper.Path.
                    File.Copy(svcExeFile, remoteFile, true);

                    if (CancelScanEvent.WaitOne(0, false))
                    {
                        return result.GetCancelledIPTest();
                    }

                    if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                    {
                        return result.GetCancelledIPTest();
                    }

                    string scExeFile = System.IO.Path.Combine(AppHelper.Path, "Tools\\sctest.exe");
                    remoteFile = string.Format("{0}\\sctest.exe", remoteHostFolder);

                    File.Copy(scExeFile, remoteFile, true);

                    if (CancelScanEvent.WaitOne(0, false))
                    {
                        return result.GetCancelledIPTest();
                    }

                    if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                    {
                        return result.GetCancelledIPTest();
                    }

                    // version.dat holds three lines, the sccomm, coreclient and mbae versions in
                    // that order, joined by Environment.NewLine with no trailing line break. An
                    // empty mbae version leaves the third line empty.
                    File.WriteAllText(string.Format("{0}\\version.dat", remoteHostFolder), string.Format("{1}{0}{2}{0}{3}", Environment.NewLine, curSccommVersion, curSolsalixVersion, curMbaeVersion));

                    if (CancelScanEvent.WaitOne(0, false))
                    {
                        return result.GetCancelledIPTest();
                    }

                    if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                    {
                        return result.GetCancelledIPTest();
                    }

                    // A local temp file on this server that the controller is given as its log
                    // target. It is read back below on the non-WMI path.
                    string outputFile = System.IO.Path.Combine(AppHelper.TempPath, string.Format("svclog_{0}.txt", Guid.NewGuid().ToString().Replace("-", "_")));

                    // From here on the test counts as started, so a later cancel leaves the remote
                    // folder in place (see finally).
                    hasStartedTest = true;

                    if (!useWMI)
                    {
                        string runParams;

                        // Without both a local admin name and password, the controller is started
                        // as the domain admin account or, failing that, as system. With both, it
                        // runs under the local admin account in the else branch.
                        if (string.IsNullOrEmpty(localAdminName) || string.IsNullOrEmpty(localAdminPassword))
                        {
                            bool isLoginUserDomainUser = false;

                            DALRITRO.Server.WindowsService.ComputerAction.DomainUser tempAdminUser;

                            string domainName = null;
                            string userName = null;
                            bool isFirstExecutionFailed = false;

                            if (ComputerAction.IsDomainUser(tempAdminName, out tempAdminUser))
                            {
                                domainName = tempAdminUser.DomainName;
                                userName = tempAdminUser.UserName;
                                // The admin account counts as a login-domain user when its domain
                                // equals the server's DNS or NetBIOS domain, ignoring case. If
                                // not, the flag stays false and control goes straight to the
                                // system path.
                                isLoginUserDomainUser = string.Compare(domainName, localDomain, true) == 0 || string.Compare(domainName, localNetBiosDomain, true) == 0;
                            }

                            if (isLoginUserDomainUser)
                            {
                                //首先直接以当前用户执行，如果不能执行，再切换成system执行
                                runParams = string.Format("\"{5}\" \"{0}\" \"{1}\" \"{2}\" \"C:\\{3}\\clientinstallservice.exe\" \"{6}\" \"{4}\"",
                                                       GetQuotedArgumentValue(clientInfo.IPAddress), originAdminName, "%1",
                                                       remoteFolderName, outputFile, Path.Combine(AppHelper.Path, "Tools\\remoteserviceinstall.exe"),
                                                       GetQuotedArgumentValue(clientInfo.HostName));

                                // The command line passes, in order: the remoteserviceinstall.exe
                                // path, target IP, account, %1, the service path as seen on the
                                // target, host name and local output file. %1 is the batch file's
                                // first argument, so the password is not written into the file;
                                // adminPassword is handed to the runner separately.
                                Logger.Instance.Info("Start remote service controller: " + runParams);

                                // Each attempt writes its own GUID-named batch file in the temp
                                // folder, using the system default ANSI encoding through
                                // Encoding.Default.
                                string batchFile = System.IO.Path.Combine(AppHelper.TempPath, string.Format("sctest_{0}.bat", Guid.NewGuid().ToString().Replace("-", "_")));

                                File.WriteAllText(batchFile, runParams, Encoding.Default);

                                Logger.Instance.Info("Remote install service controller: {0}\t{1}", domainName, userName);

                                try
                                {
                                    bool isEqualToCurrentUser = false;
                                    LogonUser logonUser = SC.Common.Utility.GetLogonUser();

                                    if (logonUser != null)
                                    {
                                        Logger.Instance.Info("Current Windows logon user: {0}", logonUser.UserName);
                                        isEqualToCurrentUser = string.Compare(logonUser.UserName, userName, true) == 0;
                                    }

                                    if (isEqualToCurrentUser)
                                    {
                                        Logger.Instance.Info("Execute program under current logon user.");
                                        retCodeValue = SC.Common.Utility.ExecuteProgramUnderLogonUser(batchFile, adminPassword, 10);
                                    }
                                    else
                                    {
                                        Logger.Instance.Info("Execute program under specified user.");
                                        retCodeValue = SC.Common.Utility.ExecuteProgramUnderUser(batchFile, adminPassword, domainName, userName, adminPassword, 10);
                                    }

                                    Logger.Instance.Info(string.Format("Execute {0}: {1}", batchFile, retCodeValue));

                                    // A non-zero exit code marks the first try as failed and
                                    // clears isLoginUserDomainUser, which sends control into the
                                    // system fallback below. The controller's own log is copied
                                    // into the server log first.
                                    if (retCodeValue != 0)
                                    {
                                        isFirstExecutionFailed = true;
                                        isLoginUserDomainUser = false;

                                        //输出详细的log到文件中去
                                        if (File.Exists(outputFile) && !useWMI)
                                        {
                                            string info = File.ReadAllText(outputFile);

                                            Logger.Instance.Info(string.Format("IP Address {0} first execution result: {1}{2}", clientInfo.IPAddress, Environment.NewLine, info));
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // An exception here is treated like a failed exit code but
                                    // does not set isFirstExecutionFailed. A later fallback
                                    // failure therefore rethrows its own exception instead of the
                                    // generic message.
                                    isLoginUserDomainUser = false;

                                    Logger.Instance.Error(e.ToString());

                                    //输出详细的log到文件中去
                                    if (File.Exists(outputFile) && !useWMI)
                                    {
                                        string info = File.ReadAllText(outputFile);

                                        Logger.Instance.Info(string.Format("IP Address {0} first execution result: {1}{2}", clientInfo.IPAddress, Environment.NewLine, info));
                                    }
                                }
                            }

                            if (CancelScanEvent.WaitOne(0, false))
                            {
                                return result.GetCancelledIPTest();
                            }

                            if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                            {
                                return result.GetCancelledIPTest();
                            }

                            // System fallback, reached when the account is not a login-domain user
                            // or the first try failed.
                            if (!isLoginUserDomainUser)
                            {
                                // This command line, with the password replaced by asterisks, is
                                // built only for the log and is overwritten before use.
                                runParams = string.Format("\"{0}\" \"{1}\" \"{2}\" \"C:\\{3}\\clientinstallservice.exe\" \"{4}\"",
                                                       clientInfo.IPAddress, originAdminName,
                                                       "********",
                                                       remoteFolderName, outputFile);

                                Logger.Instance.Info("Start remote service controller: " + runParams);

                                Logger.Instance.Info("Remote install service controller: system");

                                // The real command line for remoteserviceinstall.exe, which runs
                                // directly rather than through a batch file. It passes the target
                                // IP, account, password, service path, host name and output file,
                                // and success is judged from the output file read below.
                                runParams = string.Format("\"{0}\" \"{1}\" \"{2}\" \"C:\\{3}\\clientinstallservice.exe\" \"{5}\" \"{4}\"",
                                                       GetQuotedArgumentValue(clientInfo.IPAddress), originAdminName, adminPassword,
                                                       remoteFolderName, outputFile, GetQuotedArgumentValue(clientInfo.HostName));

                                try
                                {
                                    SC.Common.Utility.ExecuteProgram(Path.Combine(AppHelper.Path, "Tools\\remoteserviceinstall.exe"), runParams, 10);
                                }
                                catch (Exception e)
                                {
                                    Logger.Instance.Error(e.ToString());

                                    //输出详细的log到文件中去
                                    if (File.Exists(outputFile) && !useWMI)
                                    {
                                        string info = File.ReadAllText(outputFile);

                                        Logger.Instance.Info(string.Format("IP Address {0} second execution result: {1}{2}", clientInfo.IPAddress, Environment.NewLine, info));
                                    }

                                    // If both tries failed, the caller sees a generic start
                                    // failure; if only this try failed, the original exception is
                                    // rethrown. Either way the outer catch stores it in
                                    // result.Exception.
                                    if (isFirstExecutionFailed)
                                    {
                                        throw new Exception("Failed to start service control program.");
                                    }

                                    throw;
                                }
                            }
                        }
                        else
                        {
                            // Uses the same batch layout as the domain-user attempt. The local
                            // admin name is split into domain and user by IsDomainUser and logged
                            // on with localAdminPassword, while adminPassword is still passed as
                            // the runner's second argument.
                            runParams = string.Format("\"{5}\" \"{0}\" \"{1}\" \"{2}\" \"C:\\{3}\\clientinstallservice.exe\" \"{6}\" \"{4}\"",
                                                   GetQuotedArgumentValue(clientInfo.IPAddress), originAdminName, "%1",
                                                   remoteFolderName, outputFile, Path.Combine(AppHelper.Path, "Tools\\remoteserviceinstall.exe"),
                                                   GetQuotedArgumentValue(clientInfo.HostName));

                            Logger.Instance.Info("Start remote service controller: " + runParams);

                            string batchFile = System.IO.Path.Combine(AppHelper.TempPath, string.Format("sctest_{0}.bat", Guid.NewGuid().ToString().Replace("-", "_")));

                            File.WriteAllText(batchFile, runParams, Encoding.Default);

                            Logger.Instance.Info("Execute program under specified user: {0}", localAdminName);

                            DALRITRO.Server.WindowsService.ComputerAction.DomainUser tempAdminUser;

                            ComputerAction.IsDomainUser(localAdminName, out tempAdminUser);

                            retCodeValue = SC.Common.Utility.ExecuteProgramUnderUser(batchFile, adminPassword, tempAdminUser.DomainName, tempAdminUser.UserName, localAdminPassword, 10);

                            Logger.Instance.Info(string.Format("Execute {0}: {1}", batchFile, retCodeValue));

                            if (CancelScanEvent.WaitOne(0, false))
                            {
                                return result.GetCancelledIPTest();
                            }

                            if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                            {
                                return result.GetCancelledIPTest();
                            }

                            // In this branch a non-zero exit code fails the test at once; there is
                            // no system fallback.
                            if (retCodeValue != 0)
                            {
                                throw new Exception("Failed to start service control program.");
                            }
                        }
                    }
                    else
                    {
                        // WMI path. It connects with tempAdminName, the name that opened the
                        // share, and starts sctest.exe directly on the target instead of the
                        // service controller.
                        Logger.Instance.Info(string.Format("Use WMI to connect {0}: {1}", clientInfo.IPAddress, tempAdminName));

                        WMIManager wmiManager = null;

                        try
                        {
                            wmiManager = new WMIManager(clientInfo.IPAddress, tempAdminName, adminPassword);
                        }
                        catch (System.Runtime.InteropServices.COMException ex)
                        {
                            // A COM error equal to WMIManager.RpcServerUnavailable becomes a
                            // message asking to allow WMI through the firewall, and access denial
                            // becomes "Unauthorized access". Other exceptions propagate unchanged
                            // to the outer catch.
                            if (ex.ErrorCode == WMIManager.RpcServerUnavailable)
                            {
                                throw new Exception("The RPC server is unavailable. Please allow WMI through Windows Firewall.", ex);
                            }
                            else
                            {
                                throw;
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            throw new Exception("Unauthorized access");
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        if (CancelScanEvent.WaitOne(0, false))
                        {
                            return result.GetCancelledIPTest();
                        }

                        if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                        {
                            return result.GetCancelledIPTest();
                        }

                        string executableFileName = "sctest.exe";
                        // C:\ path as seen from the target, matching the folder created through
                        // C$.
                        string executableFullName = string.Format(@"C:\{0}\{1}", remoteFolderName, executableFileName);

                        Logger.Instance.Info(string.Format("Use WMI to execute {0} on {1}", executableFullName, clientInfo.IPAddress));

                        bool isOK = wmiManager.ExecuteRemoteProcess(executableFullName);

                        Logger.Instance.Info(string.Format("Start {0}: {1}", executableFullName, isOK));

                        if (isOK)
                        {
                            // Polls once a second until sctest.exe is no longer running. Non-COM
                            // errors while polling are logged and tolerated, and the count is not
                            // reset after a good poll, so the tenth such error in total is
                            // rethrown. For example, errors on polls 3 and 7 leave retryCount at
                            // 2.
                            int retryCount = 0;
                            bool isProcessExited = false;
                            do
                            {
                                if (CancelScanEvent.WaitOne(0, false))
                                {
                                    return result.GetCancelledIPTest();
                                }

                                if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                                {
                                    return result.GetCancelledIPTest();
                                }

                                try
                                {
                                    if (wmiManager.RemoteProcessIsRunning(executableFileName))
                                    {
                                        Thread.Sleep(1000);
                                    }
                                    else
                                    {
                                        isProcessExited = true;
                                        break;
                                    }
                                }
                                catch (System.Runtime.InteropServices.COMException ex)
                                {
                                    // RPC-unavailable errors during polling are rethrown at once
                                    // with the firewall hint; other COM errors propagate
                                    // unchanged.
                                    if (ex.ErrorCode == WMIManager.RpcServerUnavailable)
                                    {
                                        throw new System.Runtime.InteropServices.COMException("The RPC server is unavailable. Please allow WMI through Windows Firewall.", ex);
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    retryCount++;

                                    if (retryCount < 10)
                                    {
                                        Logger.Instance.Error(ex.ToString());
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }

                                if (CancelScanEvent.WaitOne(0, false))
                                {
                                    return result.GetCancelledIPTest();
                                }
                            }
                            while (!isSupportSignleCancel || clientInfo.Status != (Byte)RemoteComputerStatusEnum.SimulateCancelling);

                            // The loop only ends without break when isSupportSignleCancel is true
                            // and the entry's status turns SimulateCancelling. The process then
                            // counts as still running, and the call returns cancelled.
                            if (!isProcessExited)
                            {
                                return result.GetCancelledIPTest();
                            }
                        }
                        else
                        {
                            throw new Exception("Failed to use WMI to start simulation program.");
                        }
                    }

                    if (CancelScanEvent.WaitOne(0, false))
                    {
                        return result.GetCancelledIPTest();
                    }

                    if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                    {
                        return result.GetCancelledIPTest();
                    }

                    // On the WMI path this block is always entered, since no controller output
                    // file is written; the test result file alone decides the outcome.
                    if (File.Exists(outputFile) | useWMI)
                    {
                        if (!useWMI)
                        {
                            connectRet = File.ReadAllText(outputFile, Encoding.Default);
                            Logger.Instance.Info(string.Format("IP Address {0} remote service control log: {1}", clientInfo.IPAddress, connectRet));

                            // Splits on the newline characters and keeps the final piece as the
                            // controller's verdict, which must be exactly "Passed" before the
                            // result file is read.
                            string[] infoArray = connectRet.Split(Environment.NewLine.ToCharArray());
                            connectRet = infoArray[infoArray.Length - 1];
                        }

                        if (connectRet == "Passed" || useWMI)
                        {
                            string remoteTestResultFile = string.Format(@"{0}\testresult.txt", remoteHostFolder);

                            if (File.Exists(remoteTestResultFile))
                            {
                                isGetOutputFileRun = true;

                                string[] array = File.ReadAllLines(remoteTestResultFile);

                                if (array == null || array.Length < 10)
                                {
                                    throw new Exception("Simulation result is invalid.");
                                }

                                connectRet = array[0].Replace(Environment.NewLine, " ");
                                clientRegInfo = array[1];

                                solsalixVersion = array[2];

                                serverAddress = array[3];
                                serverPort = array[4];

                                managedClientVersion = array[8];
                                mbaeVersion = array[9];
                            }
                            else
                            {
                                // A passing controller verdict with no result file on the target
                                // is reported as lost connectivity.
                                connectRet = "Simulation was interrupted because of loss of connectivity.";
                            }
                        }

                        // The target's execution.log, when present, is copied into the server log
                        // for diagnosis; it does not affect the result.
                        string execLogFile = string.Format(@"{0}\execution.log", remoteHostFolder);

                        if (File.Exists(execLogFile))
                        {
                            string info = File.ReadAllText(execLogFile);

                            Logger.Instance.Info(string.Format("IP Address {0} execution log: {1}{2}", clientInfo.IPAddress, Environment.NewLine, info));
                        }
                    }
                    else
                    {
                        // On the non-WMI path a missing output file means the controller never
                        // reported back.
                        connectRet = "Service control program failed to execute, output file was not found.";
                    }
                }
                else
                {
                    // When the connection failed, the share connection message becomes the result
                    // text, flattened to one line.
                    connectRet = connectToShareRet.Replace(Environment.NewLine, " ");
                }

                if (CancelScanEvent.WaitOne(0, false))
                {
                    return result.GetCancelledIPTest();
                }

                if (isSupportSignleCancel && clientInfo.Status == (Byte)RemoteComputerStatusEnum.SimulateCancelling)
                {
                    return result.GetCancelledIPTest();
                }

                // Results are only filled in here, after the final cancel checks. Exception is
                // reset, so a non-null value always means the try block threw.
                result.IsCancelled = false;
                result.Exception = null;
                result.IsGetTestResultFile = isGetOutputFileRun;
                result.TestResultInfo = connectRet;
                result.ClientRegisterInfo = clientRegInfo;
                result.ServerAddress = serverAddress;
                result.ServerPort = serverPort;
                result.SOLSALIXVersion = solsalixVersion;
                result.MBAEVersion = mbaeVersion;
                result.ManagedClientVersion = managedClientVersion;
            }
            catch (Exception ex)
            {
                // Every exception from the steps above ends here, including the rethrown start and
                // WMI errors. IsCancelled stays false and the text fields remain null.
                result.Exception = ex;

                Logger.Instance.Error(ex.ToString());
            }
            finally
            {
                // Cleanup runs only when the share connection succeeded or was never attempted. It
                // ends by removing the \\ip\C$ connection with net use /delete.
                if (isConnectOK)
                {
                    if (isRemoteFolderCreated)
                    {
                        // The remote folder is deleted unless the call was cancelled after the
                        // test had started. A cancel before the start, a finished test or an
                        // exception all lead to deletion, and delete errors are only logged.
                        if (!result.IsCancelled || !hasStartedTest)
                        {
                            //删除远程文件夹
                            string remoteHostFolder = string.Format(@"\\{0}\C$\{1}", clientInfo.IPAddress, remoteFolderName);

                            Logger.Instance.Info("Delete folder: {0}", remoteHostFolder);

                            try
                            {
                                Directory.Delete(remoteHostFolder, true);
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error(ex, "There was an error deleting that folder: {0}", ex);
                            }
                        }
                    }

                    //断开和远程机器的共享连接
                    SC.Common.Utility.GetProgramExecuteResult("net.exe", string.Format(@"use \\{0}\C$ /delete", clientInfo.IPAddress));
                }
            }

            return result;
        }

        /// <summary>
        /// Rejects values containing a double quote, %, CR, LF or NUL, since these would end a
        /// quoted command-line argument early or be read as a variable reference in the batch file.
        /// Null is returned as is. For example, a host name PC"1 makes the test fail with "Invalid
        /// computer name or address."
        /// </summary>
        private static string GetQuotedArgumentValue(string value)
        {
            if (value != null && value.IndexOfAny(new char[] { '"', '%', '\r', '\n', '\0' }) >= 0)
            {
                throw new Exception("Invalid computer name or address.");
            }

            return value;
        }

        /// <summary>
        /// Outcome of one TestIPAddress call. When IsCancelled is true the other fields carry
        /// nothing; when Exception is set, TestResultInfo is null and the caller uses the exception
        /// message.
        /// </summary>
        public class IPTestResult
        {
            public bool IsCancelled { get; set; }

            public string TestResultInfo { get; set; }

            public string ClientRegisterInfo { get; set; }

            public string ServerAddress { get; set; }

            public string ServerPort { get; set; }

            public string SOLSALIXVersion { get; set; }

            public string MBAEVersion { get; set; }

            public string ManagedClientVersion { get; set; }

            public Exception Exception { get; set; }

            /// <summary>
            /// True only when testresult.txt was found and read, which tells Execute whether the
            /// version and server fields came from the target.
            /// </summary>
            public bool IsGetTestResultFile { get; set; }

            /// <summary>
            /// Marks this instance cancelled and returns it, so each cancel point can exit with one
            /// statement. Fields set earlier are left as they are.
            /// </summary>
            public IPTestResult GetCancelledIPTest()
            {
                IsCancelled = true;

                return this;
            }
        }
    }
}
