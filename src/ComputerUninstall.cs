/*
 * Uninstalls client software from a batch of remote Windows computers, one at a time, on the
 * thread that calls Execute. For each requested computer it finds the live entry in
 * SCWebService.FoundComputerList by MAC address. It connects to that machine's C$ share, copies
 * two tools into a freshly named folder, and starts the uninstaller, either through a
 * service-controller program run on this server or through WMI. It then reads result files back
 * over the share and records status, message and versions on the entry through BusinessFacade.
 * Between steps it polls CancelScanEvent and the entry's status. A domain-qualified login that
 * worked on one computer is carried forward to the next, and the finish event returns the client
 * IDs collected for removal.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Security.Principal;
using SC.Common;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SC.Common.Net;

namespace DALRITRO.Server.WindowsService
{
    class ComputerUninstall : ComputerAction
    {
        /// <summary>
        /// Computers requested for uninstallation; only their MacAddress is used to look up the
        /// live entry, and their HostName to spot duplicates among earlier items.
        /// </summary>
        private RemoteInstallClientInfo[] _clients;
        private string _originAdminName;
        private string _adminPassword;
        /// <summary>
        /// Optional local-account credentials; only when both this and _localAdminPassword are
        /// non-empty does the non-WMI path run the controller batch under them instead of the
        /// domain logic.
        /// </summary>
        private string _localAdminName;
        private string _localAdminPassword;
        /// <summary>
        /// Selects the WMI launch path, which runs scuninstall.exe remotely and skips the local
        /// service-controller log file entirely.
        /// </summary>
        private bool _useWMI;
        /// <summary>
        /// When set, client IDs read from each result file are gathered and handed to the finish
        /// event.
        /// </summary>
        private bool _isRemoveClientsAndLogs;

        /// <summary>
        /// Only stores the arguments; no connection or validation happens until Execute runs.
        /// </summary>
        public ComputerUninstall(string consoleIP, string consoleLoginName, RemoteInstallClientInfo[] clients, string adminName, 
            string adminPassword, string localAdminName, string localAdminPassword, bool useWMI, bool isRemoveClientsAndLogs)
            : base(consoleIP, consoleLoginName)
        {
            _clients = clients;
            _originAdminName = adminName;
            _adminPassword = adminPassword;
            _localAdminName = localAdminName;
            _localAdminPassword = localAdminPassword;
            _useWMI = useWMI;
            _isRemoveClientsAndLogs = isRemoveClientsAndLogs;
        }

        /// <summary>
        /// Walks the client list in order and returns only after every client is processed or
        /// cancellation is seen. Each client ends with its entry persisted through
        /// ModifyRemoteInstallClient, except for clients whose cancellation is reported through
        /// CancelComputerAction. A `continue` or `break` inside the try still runs the finally
        /// block, so share cleanup and cancel reporting happen on every exit path from a client.
        /// </summary>
        public override void Execute()
        {
            // One facade serves the whole run, for StartComputerAction, ModifyRemoteInstallClient
            // and CancelComputerAction on every client.
            BusinessFacade business = new BusinessFacade(_consoleLoginName, _consoleIP);
            string localMachineDomain = string.Empty;
            string localMachineNetBiosDomain = string.Empty;
            // The server's DNS and NetBIOS domain names are only looked up when the server is
            // domain-joined; they later decide whether the admin account belongs to this server's
            // own domain.
            if (AppHelper.ServerIsInDomain)
            {
                localMachineDomain = ClientHostInfo.GetDomain();
                localMachineNetBiosDomain = ClientHostInfo.GetNetBiosDomain();
            }
            Logger.Instance.Info("Local machine domain name: {0}", localMachineDomain);
            Logger.Instance.Info("Local machine net bios domain name: {0}", localMachineNetBiosDomain);
            bool isCanceled = false;
            int clientCount = _clients.Length;
            // Holds the position reached when cancellation breaks the loop, so the cancel pass at
            // the end starts from the client that was being worked on.
            int index = 0; //record cancel location
            bool hasUninstallResult;
            // Tracks only the current client; it is reset at the top of each iteration and decides
            // both the cancel message and whether the remote folder may be deleted.
            bool hasStartedUninstaller = false;
            // Survives across iterations: once a domain-qualified retry succeeds, it holds that
            // name so later clients in the same domain connect with it first.
            string connectUsername = _originAdminName;
            string adminName;
            bool isConnectWithIPAddress;
            // Collects client IDs from result files; it is only filled when
            // _isRemoveClientsAndLogs is set and the ID parses as a GUID.
            List<ClientInfo> removeClientList = new List<ClientInfo>();

            for (int i = 0; i < clientCount; i++)
            {
                index = i;
                hasUninstallResult = false;
                hasStartedUninstaller = false;
                // WaitOne with a zero timeout only polls the event and never blocks; this check is
                // repeated between every costly step below.
                if (CancelScanEvent.WaitOne(0, false))
                {
                    isCanceled = true;
                    break;
                }
                RemoteInstallClientInfo client;
                // Clients missing from the found-computer list are skipped silently. All status
                // changes go to the looked-up shared entry, not to the element of _clients.
                if (SCWebService.FoundComputerList.TryGetValue(_clients[i].MacAddress, out client))
                {
                    bool isConnected = false;
                    bool isCopied = false;
                    // A new GUID, with dashes turned into underscores, gives each attempt its own
                    // folder name on the remote C: drive, so parallel or repeated runs cannot
                    // collide.
                    string targetFolder = string.Format("scclientuninstall_{0}", Guid.NewGuid().ToString().Replace("-", "_"));
                    try
                    {
                        // An entry already marked UninstallCancelling is skipped before any work,
                        // and its finally block reports the cancellation.
                        if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                        {
                            continue;
                        }
                        client.Status = (byte)RemoteComputerStatusEnum.Uninstalling;
                        client.ExecutionResult = "Uninstalling...";
                        OnComputerActionStart(this, new ComputerActionStartEventArgs(client.IPAddress));

                        Logger.Instance.Info("Thread [{0}] was uninstalling: {1}", System.Threading.Thread.CurrentThread.ManagedThreadId, client.IPAddress);
                        if (CancelScanEvent.WaitOne(0, false))
                        {
                            isCanceled = true;
                            break;
                        }
                        // These paired checks recur after each step: the event stops the whole run
                        // through `break`, while the entry's own UninstallCancelling status
                        // abandons only this client through `continue`.
                        if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                        {
                            continue;
                        }
                        business.StartComputerAction(client.ID, RemoteComputerActionEnum.Uninstall);

                        if (CancelScanEvent.WaitOne(0, false))
                        {
                            isCanceled = true;
                            break;
                        }
                        if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                        {
                            continue;
                        }
                        bool isUninstall = true;
                        // Earlier list items with the same host name are treated as the same
                        // machine. If one of them has left UninstallQueue, its outcome and version
                        // fields are copied and no second uninstall runs. For example, items 0 and
                        // 3 with different MACs but host "PC1": item 3 takes item 0's result.
                        for (int j = 0; j < i; j++)
                        {
                            RemoteInstallClientInfo c;
                            if ((_clients[j].HostName == client.HostName) && SCWebService.FoundComputerList.TryGetValue(_clients[j].MacAddress, out c))
                            {
                                if (c.Status != (byte)RemoteComputerStatusEnum.UninstallQueue)
                                {
                                    client.Status = c.Status;
                                    client.ExecutionResult = c.ExecutionResult;
                                    client.IsManagedClient = c.IsManagedClient;
                                    client.SolsalixVersion = c.SolsalixVersion;
                                    client.MbaeVersion = c.MbaeVersion;
                                    client.ManagedClientVersion = c.ManagedClientVersion;
                                    client.ServerAddress = c.ServerAddress;
                                    isUninstall = false;
                                    Logger.Instance.Info("IP {0} find the same {1} 's execution result.",client.IPAddress,c.HostName);
                                    break;
                                }
                            }
                        }
                        if (isUninstall)
                        {
                            isConnectWithIPAddress = true;
                            adminName = _originAdminName;
                            string currentAdminName = adminName;
                            // A name with neither "\" nor "@" is treated as a bare account and
                            // first qualified with the client's IP address, as a machine-local
                            // login. A name that is already qualified is used unchanged and never
                            // retried.
                            if (adminName.IndexOf("\\") == -1
                                && adminName.IndexOf("@") == -1)
                            {
                                currentAdminName = string.Format(@"{0}\{1}", client.IPAddress, adminName);
                                // Reuses a domain name learned earlier. Suppose "admin" failed as
                                // "<ip>\admin" but later worked as "DOM\admin". Then a later
                                // client whose Domain is "DOM" connects directly as "DOM\admin".
                                // It also skips the IP attempt and the retry.
                                if (adminName != connectUsername && !string.IsNullOrEmpty(client.Domain) && connectUsername.StartsWith(client.Domain))
                                {
                                    currentAdminName = connectUsername;
                                    isConnectWithIPAddress = false;
                                }
                            }
                            else
                            {
                                isConnectWithIPAddress = false;
                            }
                            string solsalixVersion = null, serverAddress = null;
                            string managedClientVersion = null, mbaeVersion = null;
                            Guid clientID;
                            int result;
                            // A result of 0 means the share connection succeeded; otherwise the
                            // returned text is the error output, which becomes the client's
                            // failure message.
                            string serverConnectedResult = NetUse.ConnectToShare(client.IPAddress, _adminPassword, currentAdminName, out result);
                            if (CancelScanEvent.WaitOne(0, false))
                            {
                                isCanceled = true;
                                break;
                            }
                            if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                            {
                                continue;
                            }
                            isConnected = result == 0;
                            if (!isConnected)
                            {
                                Logger.Instance.Info("Failed to connect to {0}: {1}", client.IPAddress, serverConnectedResult.Replace(Environment.NewLine, " "));
                                //try to connect with domain user name
                                if (isConnectWithIPAddress && !string.IsNullOrEmpty(client.Domain))
                                {
                                    // The retry is only made when the first attempt used the
                                    // IP-qualified form and the client reports a domain. A success
                                    // is remembered in connectUsername, and in adminName, which is
                                    // passed to the controller.
                                    currentAdminName = string.Format(@"{0}\{1}", client.Domain, adminName);
                                    string retryConnectResult = NetUse.ConnectToShare(client.IPAddress, _adminPassword, currentAdminName, out result);
                                    if (CancelScanEvent.WaitOne(0, false))
                                    {
                                        isCanceled = true;
                                        break;
                                    }
                                    if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                                    {
                                        continue;
                                    }
                                    isConnected = result == 0;
                                    if (isConnected)
                                    {
                                        adminName = connectUsername = currentAdminName;
                                    }
                                    else
                                    {
                                        Logger.Instance.Info("Failed to connect to {0}: {1}", client.IPAddress, retryConnectResult.Replace(Environment.NewLine, " "));
                                    }
                                }
                            }
                            else
                            {
                                // When the first attempt used the carried-forward domain name,
                                // adminName switches to it so the controller receives the same
                                // qualified account; otherwise adminName stays the bare name.
                                if(currentAdminName == connectUsername)
                                {
                                    adminName = connectUsername;
                                }
                            }

                            if (isConnected)
                            {
                                // Cleared so that, in WMI mode, an empty value rather than
                                // connection text reaches the result comparison if no result file
                                // line replaces it.
                                serverConnectedResult = "";
                                if (CancelScanEvent.WaitOne(0, false))
                                {
                                    isCanceled = true;
                                    break;
                                }
                                if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                                {
                                    continue;
                                }
                                // The folder is reached through the C$ administrative share of the
                                // connection just made; the same path is rebuilt in the finally
                                // block for deletion.
                                string remoteFolder = string.Format(@"\\{0}\C$\{1}", client.IPAddress, targetFolder);
                                if (!Directory.Exists(remoteFolder))
                                {
                                    Directory.CreateDirectory(remoteFolder);
                                }

                                // Set before any file is copied, so a copy that fails partway
                                // still leads the finally block to remove the folder.
                                isCopied = true;
                                if (CancelScanEvent.WaitOne(0, false))
                                {
                                    isCanceled = true;
                                    break;
                                }
                                if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                                {
                                    continue;
                                }
                                string sourceFile = Path.Combine(AppHelper.Path, @"Tools\clientinstallservice.exe");
                                string targetFile = string.Format(@"{0}\clientinstallservice.exe", remoteFolder);
                                // Both tools are copied with overwrite enabled, which matters only
                                // if the folder already existed.
                                File.Copy(sourceFile, targetFile, true);

                                if (CancelScanEvent.WaitOne(0, false))
                                {
                                    isCanceled = true;
                                    break;
                                }
                                if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                                {
                                    continue;
                                }
                                sourceFile = Path.Combine(AppHelper.Path, @"Tools\scuninstall.exe");
                                targetFile = string.Format(@"{0}\scuninstall.exe", remoteFolder);
                                File.Copy(sourceFile, targetFile, true);
                                if (CancelScanEvent.WaitOne(0, false))
                                {
                                    isCanceled = true;
                                    break;
                                }
                                if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                                {
                                    continue;
                                }
                                // Set before the launch is attempted, so once any launch starts, a
                                // later cancel leaves the remote folder in place and reports that
                                // uninstallation could not be stopped.
                                hasStartedUninstaller = true;
                                //execute uninstallation program
                                string tempFile = Path.Combine(AppHelper.TempPath, string.Format("svclog_{0}.txt", Guid.NewGuid().ToString().Replace("-", "_")));
                                if (!_useWMI)
                                {
                                    string parameters;
                                    // Without a full local admin credential pair, the launch
                                    // depends on the account: a domain account of this server's
                                    // domain first tries the batch-file route, and any other
                                    // account, or a failure there, goes straight to running the
                                    // controller directly.
                                    if (string.IsNullOrEmpty(_localAdminName) || string.IsNullOrEmpty(_localAdminPassword))
                                    {
                                        bool isDomainAdminName = false;
                                        DomainUser du;
                                        string domain = null;
                                        string admin = null;
                                        bool isFailFirstExec = false;
                                        if (ComputerAction.IsDomainUser(currentAdminName, out du))
                                        {
                                            domain = du.DomainName;
                                            admin = du.UserName;
                                            // Case-insensitive match against either the DNS or the
                                            // NetBIOS form, because the admin name's domain may be
                                            // written either way.
                                            isDomainAdminName = (string.Compare(domain, localMachineDomain, true) == 0) || (string.Compare(domain, localMachineNetBiosDomain, true) == 0);
                                        }
                                        if (isDomainAdminName)
                                        {
                                            // The batch text quotes the controller path, IP, admin
                                            // name, the folder's clientinstallservice.exe path,
                                            // host name and log path. The password slot is the
                                            // literal %1, which expands to the batch's first
                                            // argument, so the password itself is not written into
                                            // the file.
                                            parameters = string.Format(@"""{5}"" ""{0}"" ""{1}"" ""{2}"" ""C:\{3}\clientinstallservice.exe"" ""{6}"" ""{4}""", client.IPAddress, adminName, "%1", targetFolder, tempFile, Path.Combine(AppHelper.Path, @"Tools\remoteserviceinstall.exe"), client.HostName);
                                            Logger.Instance.Info("Start remote service controller: {0}", parameters);
                                            string batFile = Path.Combine(AppHelper.TempPath, string.Format("scuninstall_{0}.bat", Guid.NewGuid().ToString().Replace("-", "_")));
                                            File.WriteAllText(batFile, parameters, Encoding.Default);
                                            Logger.Instance.Info("Remote install service controller: {0}\t{1}", domain, admin);
                                            try
                                            {
                                                bool isCurrentUser = false;
                                                LogonUser logonUser = Utility.GetLogonUser();
                                                if (logonUser != null)
                                                {
                                                    Logger.Instance.Info("Current Windows logon user: {0}", logonUser.UserName);
                                                    // The account name is compared with the current
                                                    // Windows logon user without regard to case; a match
                                                    // runs the batch in that session, otherwise it runs
                                                    // under the domain credentials.
                                                    isCurrentUser = string.Compare(logonUser.UserName, admin, true) == 0;
                                                }
                                                if (isCurrentUser)
                                                {
                                                    Logger.Instance.Info("Execute program under current logon user.");
                                                    result = Utility.ExecuteProgramUnderLogonUser(batFile, _adminPassword, 10);
                                                }
                                                else
                                                {
                                                    Logger.Instance.Info("Execute program under specified user.");
                                                    result = Utility.ExecuteProgramUnderUser(batFile, _adminPassword, domain, admin, _adminPassword, 10);
                                                }
                                                Logger.Instance.Info("Execute {0}: {1}", batFile, result);
                                                // A non-zero exit code marks the first attempt as
                                                // failed and clears isDomainAdminName, which sends
                                                // control into the direct-controller fallback below.
                                                if (result != 0)
                                                {
                                                    isFailFirstExec = true;
                                                    isDomainAdminName = false;
                                                    if (File.Exists(tempFile) && !_useWMI)
                                                    {
                                                        string logContent = File.ReadAllText(tempFile);
                                                        Logger.Instance.Info("IP Address {0} first execution result: {1}{2}", client.IPAddress, Environment.NewLine, logContent);
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                // An exception here also clears isDomainAdminName so
                                                // the fallback still runs; the error is logged
                                                // rather than rethrown.
                                                isDomainAdminName = false;
                                                Logger.Instance.Error(e.ToString());
                                                if (File.Exists(tempFile) && !_useWMI)
                                                {
                                                    string logContent = File.ReadAllText(tempFile);
                                                    Logger.Instance.Info("IP Address {0} first execution result: {1}{2}", client.IPAddress, Environment.NewLine, logContent);
                                                }
                                            }
                                        }
                                        if (CancelScanEvent.WaitOne(0, false))
                                        {
                                            isCanceled = true;
                                            break;
                                        }
                                        if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                                        {
                                            continue;
                                        }
                                        // Reached for accounts outside this server's domain and
                                        // after a failed batch attempt. Here the controller runs
                                        // directly with the password in its argument list.
                                        if (!isDomainAdminName)
                                        {
                                            parameters = string.Format(@"""{0}"" ""{1}"" ""{2}"" ""C:\{3}\clientinstallservice.exe"" ""{5}"" ""{4}""", client.IPAddress, adminName, _adminPassword, targetFolder, tempFile, client.HostName);
                                            Logger.Instance.Info("Remote install service controller: system");
                                            try
                                            {
                                                Utility.ExecuteProgram(Path.Combine(AppHelper.Path, @"Tools\remoteserviceinstall.exe"), parameters, 10);
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.Instance.Error(e.ToString());
                                                if (File.Exists(tempFile) && !_useWMI)
                                                {
                                                    string logContent = File.ReadAllText(tempFile);
                                                    Logger.Instance.Info("IP Address {0} second execution result: {1}{2}", client.IPAddress, Environment.NewLine, logContent);
                                                }
                                                // If the batch route had already failed, the generic
                                                // message replaces the second exception; otherwise
                                                // the original exception is rethrown unchanged.
                                                if (isFailFirstExec)
                                                {
                                                    throw new Exception("Failed to start service control program.");
                                                }
                                                throw;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The same batch layout as the domain route, but run under
                                        // the supplied local account. A non-zero exit code here
                                        // throws at once, with no fallback.
                                        parameters = string.Format(@"""{5}"" ""{0}"" ""{1}"" ""{2}"" ""C:\{3}\clientinstallservice.exe"" ""{6}"" ""{4}""", client.IPAddress, adminName, "%1", targetFolder, tempFile, Path.Combine(AppHelper.Path, @"Tools\remoteserviceinstall.exe"), client.HostName);
                                        Logger.Instance.Info("Start remote service controller: {0}", parameters);
                                        string batFile = Path.Combine(AppHelper.TempPath, string.Format("scuninstall_{0}.bat", Guid.NewGuid().ToString().Replace("-", "_")));
                                        File.WriteAllText(batFile, parameters, Encoding.Default);

                                        Logger.Instance.Info("Execute program under specified user: {0}", _localAdminName);
                                        DomainUser du;
                                        // Splits the local admin name into domain and user parts
                                        // for ExecuteProgramUnderUser; the boolean result is not
                                        // consulted.
                                        ComputerAction.IsDomainUser(_localAdminName, out du);
                                        result = Utility.ExecuteProgramUnderUser(batFile, _adminPassword, du.DomainName, du.UserName, _localAdminPassword, 10);
                                        Logger.Instance.Info(string.Format("Execute {0}: {1}", batFile, result));
                                        if (CancelScanEvent.WaitOne(0, false))
                                        {
                                            isCanceled = true;
                                            break;
                                        }
                                        if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                                        {
                                            continue;
                                        }
                                        if (result != 0)
                                        {
                                            throw new Exception("Failed to start service control program.");
                                        }
                                    }
                                }
                                else
                                {
                                    Logger.Instance.Info("Use WMI to connect {0}: {1}", client.IPAddress, currentAdminName);
                                    WMIManager wmiManager = null;
                                    try
                                    {
                                        // COM error RpcServerUnavailable is turned into a message
                                        // pointing at the firewall, and access denial becomes a
                                        // plain "Unauthorized access"; other errors propagate
                                        // unchanged to the client's catch block.
                                        wmiManager = new WMIManager(client.IPAddress, currentAdminName, _adminPassword);
                                    }
                                    catch (System.Runtime.InteropServices.COMException comException)
                                    {
                                        if (comException.ErrorCode == WMIManager.RpcServerUnavailable)
                                        {
                                            throw new Exception("The RPC server is unavailable. Please allow WMI through Windows Firewall.", comException);
                                        }
                                        throw;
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
                                        isCanceled = true;
                                        break;
                                    }
                                    if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                                    {
                                        continue;
                                    }

                                    // WMI starts scuninstall.exe from the copied folder directly,
                                    // instead of going through the service controller.
                                    string remoteFileName = "scuninstall.exe";
                                    string remoteFile = string.Format(@"C:\{0}\{1}", targetFolder, remoteFileName);
                                    Logger.Instance.Info("Use WMI to execute {0} on {1}", remoteFile, client.IPAddress);
                                    bool isSucceed = wmiManager.ExecuteRemoteProcess(remoteFile);
                                    Logger.Instance.Info("Start {0}: {1}", remoteFile, isSucceed);
                                    if (isSucceed)
                                    {
                                        int errorCount = 0;
                                        // Polls once a second until the remote process is gone,
                                        // cancellation is seen, or the entry turns
                                        // UninstallCancelling. A `break` from here only leaves
                                        // this polling loop; the checks after it then stop the
                                        // client or the run.
                                        do
                                        {
                                            if (CancelScanEvent.WaitOne(0, false))
                                            {
                                                isCanceled = true;
                                                break;
                                            }
                                            if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                                            {
                                                break;
                                            }
                                            try
                                            {
                                                if (wmiManager.RemoteProcessIsRunning(remoteFileName))
                                                {
                                                    System.Threading.Thread.Sleep(1000);
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }
                                            catch (System.Runtime.InteropServices.COMException comException)
                                            {
                                                // An unreachable RPC server aborts polling at once
                                                // with a firewall hint, because further polls could
                                                // not succeed.
                                                if (comException.ErrorCode == WMIManager.RpcServerUnavailable)
                                                {
                                                    throw new System.Runtime.InteropServices.COMException("The RPC server is unavailable. Please allow WMI through Windows Firewall.", comException);
                                                }
                                                throw;
                                            }
                                            catch (Exception ex)
                                            {
                                                // Other poll errors are tolerated up to nine times
                                                // in total, not consecutively, since errorCount is
                                                // never reset: the tenth error is rethrown and fails
                                                // the client.
                                                errorCount++;
                                                if (errorCount < 10)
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
                                                isCanceled = true;
                                                break;
                                            }
                                        } while (client.Status != (byte)RemoteComputerStatusEnum.UninstallCancelling);
                                    }
                                    else
                                    {
                                        // A false return from ExecuteRemoteProcess fails the
                                        // client through the catch block below without waiting.
                                        throw new Exception("Failed to use WMI to start uninstallation program.");
                                    }
                                }
                                if (CancelScanEvent.WaitOne(0, false))
                                {
                                    isCanceled = true;
                                    break;
                                }
                                if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                                {
                                    continue;
                                }
                                
                                // In non-WMI mode a missing controller log means the controller
                                // never produced output. WMI mode has no such log and goes
                                // straight to the remote result file.
                                if (File.Exists(tempFile) || _useWMI)
                                {
                                    if (!_useWMI)
                                    {
                                        Logger.Instance.Info("Service control program log file: {0}", tempFile);
                                        serverConnectedResult = File.ReadAllText(tempFile, Encoding.Default);
                                        Logger.Instance.Info("IP Address {0} remote service control log: {1}", client.IPAddress, serverConnectedResult);
                                        // The text is split on both CR and LF characters, so only
                                        // what follows the final line-break character is compared
                                        // with "Passed"; a log ending in a line break yields an
                                        // empty final element.
                                        string[] lines = serverConnectedResult.Split(Environment.NewLine.ToCharArray());
                                        serverConnectedResult = lines[lines.Length - 1];
                                    }
                                    if (serverConnectedResult == "Passed" || _useWMI)
                                    {
                                        // The uninstaller's result file in the shared folder must
                                        // hold at least 7 lines. Index 0 is the result text, 2 to
                                        // 5 the versions and server address, and 6 the client ID.
                                        string remoteResultFile = string.Format(@"{0}\uninstallresult.txt", remoteFolder);
                                        if (File.Exists(remoteResultFile))
                                        {
                                            hasUninstallResult = true;
                                            string[] lines = File.ReadAllLines(remoteResultFile);
                                            if (lines == null || lines.Length < 7)
                                            {
                                                throw new Exception("Uninstallation result is invalid.");
                                            }
                                            serverConnectedResult = lines[0].Replace(Environment.NewLine, " ");
                                            solsalixVersion = lines[2];
                                            serverAddress = lines[3];
                                            managedClientVersion = lines[4];
                                            mbaeVersion = lines[5];
                                            if (_isRemoveClientsAndLogs)
                                            {
                                                string solsalixClient = lines[6];
                                                if (solsalixClient != null)
                                                {
                                                    solsalixClient = solsalixClient.Trim();
                                                    if (solsalixClient.Length > 0)
                                                    {
                                                        // Only a non-blank value that parses as a GUID is
                                                        // queued for removal, paired with the host name.
                                                        if (Guid.TryParse(solsalixClient, out clientID))
                                                        {
                                                            removeClientList.Add(new ClientInfo()
                                                            {
                                                                x_ID = clientID,
                                                                HostName = client.HostName
                                                            });
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A controller that passed but left no result file is
                                            // reported as an interrupted uninstallation.
                                            serverConnectedResult = "Uninstallation was interrupted due to loss of connectivity.";
                                            Logger.Instance.Error("Failed to find result file: {0}", remoteResultFile);
                                        }
                                    }

                                    // The uninstaller's own execution log is copied into this
                                    // server's log whenever it exists, whatever the outcome.
                                    string localLogFile = string.Format(@"{0}\execution.log", remoteFolder);
                                    if (File.Exists(localLogFile))
                                    {
                                        string logContent = File.ReadAllText(localLogFile);
                                        Logger.Instance.Info("IP Address {0} execution log: {1}{2}", client.IPAddress, Environment.NewLine, logContent);
                                    }
                                }
                                else
                                {
                                    // Reached only in non-WMI mode, when the controller log at
                                    // tempFile was never written.
                                    serverConnectedResult = ("Service control program failed to execute, output file was not found.");
                                }
                            }
                            else
                            {
                                // Connection failed: the net use error text, flattened onto one
                                // line, becomes the failure reason.
                                serverConnectedResult = serverConnectedResult.Replace(Environment.NewLine, " ");
                            }

                            if (CancelScanEvent.WaitOne(0, false))
                            {
                                isCanceled = true;
                                break;
                            }
                            if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                            {
                                continue;
                            }
                            string rawResult = null;
                            // Only the exact text "Passed", from the result file's first line or
                            // from the connection stage, counts as success; success clears every
                            // version and server field because the software is gone.
                            if (serverConnectedResult == "Passed")
                            {
                                client.Status = (byte)RemoteComputerStatusEnum.FinishedWaitingForReboot;
                                client.ExecutionResult = "Uninstalled successfully and pending reboot.";
                                client.IsManagedClient = false;
                                client.SolsalixVersion = "";
                                client.MbaeVersion = "";
                                client.CoreClientVersion = "";
                                client.ManagedClientVersion = "";
                                client.ServerAddress = "";
                            }
                            else
                            {
                                rawResult = serverConnectedResult;
                                // Any other text is mapped by GetProperErrorMessage before
                                // display. Version data from a result file is kept so the entry
                                // still shows what remains installed.
                                serverConnectedResult = GetProperErrorMessage(serverConnectedResult, null, null, null, false);
                                client.Status = (byte)RemoteComputerStatusEnum.Failed;
                                client.ExecutionResult = string.Format("Uninstallation failed. {0}", serverConnectedResult);
                                if (hasUninstallResult)
                                {
                                    client.IsManagedClient = !string.IsNullOrEmpty(serverAddress);
                                    client.SolsalixVersion = solsalixVersion;
                                    client.MbaeVersion = mbaeVersion;
                                    client.ManagedClientVersion = managedClientVersion;
                                    client.ServerAddress = serverAddress;
                                }
                            }
                            if (rawResult != null)
                            {
                                Logger.Instance.Info("IP {0} uninstallation result: {1}", client.IPAddress, rawResult);
                            }
                            // The raw text is always logged on failure, and the displayed message
                            // is logged as well when the two differ.
                            if (rawResult != null && rawResult != client.ExecutionResult)
                            {
                                Logger.Instance.Info("IP {0} uninstallation result: {1}", client.IPAddress, client.ExecutionResult);
                            }
                        }
                        // Persists the final state; paths that `continue` or `break` above skip
                        // this, leaving cancellation to be reported in the finally block.
                        business.ModifyRemoteInstallClient(false, client);
                    }
                    catch (Exception ex)
                    {
                        // Any exception marks the client Failed with the exception message and
                        // persists it; the run goes on to the next client.
                        OnComputerActionException(this, new ComputerActionExceptionEventArgs(ex));
                        client.Status = (byte)RemoteComputerStatusEnum.Failed;
                        client.ExecutionResult = string.Format("Uninstallation failed. {0}", ex.Message);
                        business.ModifyRemoteInstallClient(false, client);
                    }
                    finally
                    {
                        // Cleanup needs the share connection. The remote folder is deleted unless
                        // the client is cancelling after launch, since the uninstaller may still
                        // be running from it, and a deletion error is only logged.
                        if (isConnected)
                        {
                            if (isCopied)
                            {
                                if (client.Status != (byte)RemoteComputerStatusEnum.UninstallCancelling || !hasStartedUninstaller)
                                {
                                    string remoteFolder = string.Format(@"\\{0}\C$\{1}", client.IPAddress, targetFolder);
                                    Logger.Instance.Info("Delete folder: {0}", remoteFolder);
                                    try
                                    {
                                        System.IO.Directory.Delete(remoteFolder, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Instance.Error(ex, "There was an error deleting that folder: {0}", ex);
                                    }
                                }
                            }
                            // The C$ connection is dropped whenever it was made, whatever happened
                            // above.
                            Utility.GetProgramExecuteResult("net.exe", string.Format(@"use \\{0}\C$ /delete", client.IPAddress));
                        }
                        // A client abandoned mid-way has its cancellation reported here. The
                        // message depends on whether the uninstaller had been launched, and a
                        // reporting error is only logged.
                        if (client.Status == (byte)RemoteComputerStatusEnum.UninstallCancelling)
                        {
                            if (!hasStartedUninstaller)
                            {
                                client.ExecutionResult = "The uninstallation task was cancelled.";
                            }
                            else
                            {
                                client.ExecutionResult = "Client software uninstallation was in progress. It could not be stopped remotely. The task on Management Server was cancelled.";
                            }
                            try
                            {
                                business.CancelComputerAction(client.ID, RemoteComputerActionEnum.Uninstall, client.ExecutionResult);
                            }
                            catch (Exception iex)
                            {
                                Logger.Instance.Error(iex.ToString());
                            }
                        }
                    }
                }
            }
            // After a run-wide cancel, every client from the stopped position onward, the current
            // one included, is marked UninstallCancelling and reported. For example, with 5
            // clients stopped at index 2 after launch, client 2 gets the in-progress message and
            // clients 3 and 4 get the plain cancel message.
            if (isCanceled)
            {
                for (int i = index; i < clientCount; i++)
                {
                    RemoteInstallClientInfo client;
                    if (SCWebService.FoundComputerList.TryGetValue(_clients[i].MacAddress, out client))
                    {
                        client.Status = (byte)RemoteComputerStatusEnum.UninstallCancelling;
                        // hasStartedUninstaller describes only the client at index, so any later
                        // client always gets the plain cancel message.
                        if (!hasStartedUninstaller || i > index)
                        {
                            client.ExecutionResult = "The uninstallation task was cancelled.";
                        }
                        else
                        {
                            client.ExecutionResult = "Client software uninstallation was in progress. It could not be stopped remotely. The task on Management Server was cancelled.";
                        }
                        try
                        {
                            business.CancelComputerAction(client.ID, RemoteComputerActionEnum.Uninstall, client.ExecutionResult);
                        }
                        catch (Exception iex)
                        {
                            Logger.Instance.Error(iex.ToString());
                        }
                    }
                }
                Logger.Instance.Info("Thread [{0}] uninstallation task was cancelled.", System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
            Logger.Instance.Info("Thread [{0}] uninstallation task exited.", System.Threading.Thread.CurrentThread.ManagedThreadId);
            // Signals completion with the cancel flag and the client IDs gathered from result
            // files; the list is empty when removal was not requested.
            OnComputerActionFinished(this, new ComputerActionFinishedEventArgs(isCanceled, null, _consoleLoginName, _consoleIP, removeClientList));
        }
    }
}
