/*
 * Starts and cancels remote installation tests, installations and uninstallations of client
 * software on computers held in FoundComputerList. Each Execute method checks the session and
 * permission and decodes the password. Then, under _syncObject, it claims the single action slot
 * (_computerActionThreadCount), marks the matching cached computers, writes an admin event and a
 * database status update, and starts a background worker whose start, finish and exception events
 * go to shared handlers. Each Cancel method acts only when the running action has the matching
 * kind; it flags queued or in-progress computers as cancelling and closes local processes when the
 * computer at _executingIP is among them. GetActionName turns _computerAction into the word used
 * in the "already running" fault, and every failure is logged and rethrown through
 * WebServiceHelper.RaiseException.
 */
using SC.Common;
using SC.Common.SCHelper;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Services;

namespace DALRITRO.Server.WindowsService
{
    public partial class SCWebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Execute installtation test, thread safe for multiple thread case.
        /// </summary>
        /// <param name="sessionID">The session ID.</param>
        /// <param name="clientInfos">The client infos.</param>
        /// <param name="adminName">Name of the admin.</param>
        /// <param name="adminPassword">The admin password.</param>
        /// <param name="useWMI">if set to <c>true</c> [use WMI].</param>
        /// <returns>The installation test's client count</returns>
        [WebMethod]
        public int ExecuteComputerInstallationTest(string sessionID, List<RemoteInstallClientInfo> clientInfos, string adminName, string adminPassword, bool useWMI)
        {
            // Returns one of three values: the number of requested clients left after
            // already-installed ones are dropped, -1 when the discovery cache is empty, or 0 for
            // an empty request. Every failure, including the session and permission checks, leaves
            // through one of the three catch blocks below as a raised fault.
            try
            {
                string clientIP; string userName; AdminPermission permission;
                // ValidateSession fills the caller's IP, user name and permission set. These are
                // reused for the admin event log and the BusinessFacade calls, and are handed to
                // the worker as the requesting client.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                {
                    // The timeout is raised as MyException so its code number reaches the fault;
                    // the permission failure below is a plain Exception and reaches the client
                    // without a code.
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)MyExceptionCode.SessionTimedOutError);
                }

                //Verify the permission, must be admin or have computerScan(write)/computerInstall permission.
                if (string.Compare(userName, "Admin", true) != 0
                    && !permission.HasPermission(FunctionEnum.ComputerScanWrite)
                    && !permission.HasPermission(FunctionEnum.ComputerInstallWrite))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // A null adminName throws here and is reported through the general catch, before
                // any shared state or cached computer is touched.
                adminName = adminName.Trim();
                // The password arrives as Base64 of UTF-8 bytes; it is decoded before anything is
                // marked as running, so a value that is not valid Base64 only fails this call.
                adminPassword = Encoding.UTF8.GetString(Convert.FromBase64String(adminPassword));
                // Starts as the requested size and is reduced later by the number of skipped
                // computers; this is the value returned to the caller.
                int clientCount = clientInfos.Count;

                // Unlocked fast check: when any action is already running, the call fails at once
                // without waiting on the lock.
                if (_computerActionThreadCount == 0)
                {
                    // All three Execute methods lock the same _syncObject, so a test, an install
                    // and an uninstall cannot be started together.
                    lock (_syncObject)
                    {
                        // Rechecked because the unlocked read can be stale; only a thread that
                        // sees 0 while holding _syncObject may go on to claim the slot.
                        if (_computerActionThreadCount == 0)
                        {
                            // An empty request takes no action: nothing is marked, the slot stays
                            // free and 0 is returned.
                            if (clientCount > 0)
                            {
                                // IDs are taken from the request entries, not from the cached
                                // entries, and are used only for the database status update.
                                List<Guid> testedClientIDList = new List<Guid>();
                                List<string> testedMacAddress = new List<string>();

                                // Positions in clientInfos of computers whose cached status is
                                // Installed or later in the enum order; they are removed after the
                                // loop so the worker never gets them.
                                List<int> removeIndex = new List<int>();
                                // This check sits inside the non-empty branch, so -1 (empty cache)
                                // stays distinct from 0 (empty request) for the caller.
                                if (FoundComputerList.Count == 0)
                                {
                                    return -1;
                                }

                                // sb builds the comma-separated host names for the admin event
                                // text, and hostnameList keeps that text free of duplicates.
                                StringBuilder sb = new StringBuilder();
                                List<string> hostnameList = new List<string>();
                                for (int i = 0; i < clientCount; i++)
                                {
                                    Logger.Instance.Info("Simulate Install Client:{0}", clientInfos[i].ID);

                                    RemoteInstallClientInfo computer;
                                    // Lookup is by MAC address. A request entry whose MAC is not
                                    // cached is neither marked nor removed: it stays in the list
                                    // handed to the worker and in the returned count, but its ID
                                    // is not in the database update.
                                    if (FoundComputerList.TryGetValue(clientInfos[i].MacAddress, out computer))
                                    {
                                        // Status is compared as a byte, so this relies on the enum
                                        // order: every value below Installed is treated as
                                        // eligible.
                                        if (computer.Status < (byte)RemoteComputerStatusEnum.Installed)
                                        {
                                            computer.Status = (byte)RemoteComputerStatusEnum.Simulating;
                                            computer.ExecutionResult = "In queue for simulation.";
                                            Logger.Instance.Info("Execute computer installation test. client ID: {0}, cache client ID:{1}, mac address: {2}, hostname: {3}, IP: {4}",
                                                clientInfos[i].ID, computer.ID, clientInfos[i].MacAddress, clientInfos[i].HostName, clientInfos[i].IPAddress);
                                            testedClientIDList.Add(clientInfos[i].ID);
                                            testedMacAddress.Add(clientInfos[i].MacAddress);

                                            // A name is let in while 10 are held, so up to 11
                                            // distinct host names reach the event text. Later
                                            // names are skipped without being tracked.
                                            if (hostnameList.Count <= 10)
                                            {
                                                if (!hostnameList.Contains(clientInfos[i].HostName))
                                                {
                                                    hostnameList.Add(clientInfos[i].HostName);
                                                    sb.AppendFormat("{0},", clientInfos[i].HostName);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The index is saved instead of removing the entry
                                            // now, because removing inside the loop would shift
                                            // the positions the loop still reads by i.
                                            removeIndex.Add(i);
                                            testedMacAddress.Add(clientInfos[i].MacAddress);
                                        }
                                    }
                                }

                                // Example: 8 requested with 3 already installed gives 5. That
                                // value is returned and is also used for the "..." check below.
                                clientCount = clientCount - removeIndex.Count;
                                // Removal runs from the highest saved index down. With indices [1,
                                // 3] in a list of five, removing 3 first keeps index 1 valid;
                                // removing 1 first would move the entry at 3 to position 2.
                                for (int i = removeIndex.Count - 1; i >= 0; i--)
                                {
                                    clientInfos.RemoveAt(removeIndex[i]);
                                }

                                // sb is empty only when no computer was eligible; then no admin
                                // event is written, but the status update and the worker start
                                // still follow.
                                if (sb.Length > 0)
                                {
                                    // Drops the trailing comma left by the last AppendFormat.
                                    sb.Length--;
                                    // The suffix depends on the remaining client count, not on how
                                    // many names were collected. With 15 remaining clients that
                                    // have distinct host names, 11 names are shown followed by
                                    // "...".
                                    if (clientCount > 10)
                                    { sb.Append("..."); }

                                    // The event text lists the collected hosts and adds "Enable
                                    // WMI." only when useWMI is set.
                                    new BusinessFacade(userName, clientIP).LogAdminEvent(
                                        AdminEventCategoryEnum.Operation,
                                        AdminEventEnum.RemoteNetworkSimulation,
                                        string.Format("Simulate remote installation on [{0}]. {1}",
                                        sb.ToString(), (useWMI ? "Enable WMI." : "")));
                                }

                                // The database update runs before the slot is claimed, so a
                                // SqlException here leaves no action marked as running and is
                                // mapped by the SqlException catch.
                                new BusinessFacade(userName, clientIP).BatchUpdateRemoteInstallComputerStatus(testedClientIDList, RemoteComputerStatusEnum.Simulating);
                                // Puts the shared cancel event back to non-signaled before the
                                // worker starts, so a signal left over from an earlier action is
                                // not still set when this one runs.
                                ComputerAction.CancelScanEvent.Reset();
                                // Setting the count to 1 marks this action as running. It has to
                                // happen inside the lock and before the worker starts, or a
                                // concurrent Execute call could pass the unlocked check above. Nothing
                                // in this method sets it back to 0.
                                _computerActionThreadCount = 1;
                                // The Cancel methods and GetActionName read this field to decide
                                // whether a cancel applies and how to name the busy action.
                                _computerAction = ComputerActionEnum.InstallTest;
                                // This array lists the MAC addresses the running action covers. It
                                // also includes computers that were skipped above because
                                // they were already installed, so it can hold more entries than
                                // the list passed to the worker.
                                _remoteClientMacAddressInAction = testedMacAddress.ToArray();
                                // The logged count is the MAC array length, which includes skipped
                                // installed computers, not the number of entries handed to the
                                // worker.
                                Logger.Instance.Info(string.Format("Start {0} thread to test {1} IP.", _computerActionThreadCount, testedMacAddress.Count));

                                string serverAccountName;
                                string serverAccountPassword;
                                // The server's local process account and password are passed to the
                                // worker together with the administrator credentials.
                                AppHelper.GetServerAccount(out serverAccountName, out serverAccountPassword);
                                // The worker receives a new array built from the filtered list,
                                // together with both credential pairs, so later changes to the
                                // clientInfos list do not alter what it holds.
                                ComputerTest executor = new ComputerTest(clientIP, userName, clientInfos.ToArray(), adminName, adminPassword,
                                    serverAccountName, serverAccountPassword, useWMI);

                                // All three handlers are attached before the thread starts, so
                                // every event the worker raises has a subscriber. The same
                                // handlers are shared by tests, installs and uninstalls.
                                executor.ComputerActionStartEvent += new EventHandler<ComputerActionStartEventArgs>(ComputerScanStartEventHandler);
                                executor.ComputerActionFinishedEvent += new EventHandler<ComputerActionFinishedEventArgs>(ComputerScanFinishedEventHandler);
                                executor.ComputerActionExceptionEvent += new EventHandler<ComputerActionExceptionEventArgs>(ComputerScanExceptionEventHandler);

                                // Execute runs on its own thread, so this web method returns the
                                // count while the test is still in progress.
                                Thread thrExecute = new Thread(new ThreadStart(executor.Execute));
                                // As a background thread it does not keep the service process
                                // alive at shutdown.
                                thrExecute.IsBackground = true;
                                thrExecute.Start();
                            }
                        }
                        else
                        {
                            // This branch is reached only when another caller took the slot
                            // between the unlocked read and the lock. It gives the same fault as
                            // the fast path below.
                            throw new MyException(string.Format(GlobalStrings.AlreadyRunningScan_Message, GetActionName()), (int)MyExceptionCode.ComputerActionAlreadyRunningError);
                        }
                    }
                }
                else
                {
                    // Fast path when the slot is already taken; GetActionName reads
                    // _computerAction to name the running action in the message.
                    throw new MyException(string.Format(GlobalStrings.AlreadyRunningScan_Message, GetActionName()), (int)MyExceptionCode.ComputerActionAlreadyRunningError);
                }

                return clientCount;
            }
            catch (MyException mex)
            {
                Logger.Instance.Error(mex, "Error executing computer installation test: {0}", mex);
                // mex.Number is forwarded as the fault code, so a session timeout and an
                // already-running action reach the client as distinct numbers.
                throw WebServiceHelper.RaiseException("ExecuteComputerInstallationTest", mex.Message, mex.Number, mex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sex)
            {
                Logger.Instance.Error(sex, "Error executing computer installation test: {0}", sex);
                // The listed connection-level SQL errors are all reported as DBConnectError; any
                // other SqlException keeps only its message and source.
                if (sex.Number == (int)ServerErrorCodes.CanntConnetToDB || sex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("ExecuteComputerInstallationTest", sex.Message, (int)MyExceptionCode.DBConnectError, sex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                throw WebServiceHelper.RaiseException("ExecuteComputerInstallationTest", sex.Message, sex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error executing computer installation test: {0}", ex);
                // Covers every other failure, such as the unauthorized check, a null argument or a
                // password that is not valid Base64, and raises it without a code number.
                throw WebServiceHelper.RaiseException("ExecuteComputerInstallationTest", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Cancels the computer test.
        /// </summary>
        /// <param name="sessionID">The session ID.</param>
        /// <param name="clientInfos">The client infos.</param>
        [WebMethod]
        public void CancelComputerTest(string sessionID, List<RemoteInstallClientInfo> clientInfos)
        {
            // The listed computers are marked as cancelling only when an installation test is the
            // running action. An admin event is written in every case that gets past the checks.
            // The method neither takes _syncObject nor frees the action slot.
            try
            {
                string clientIP; string userName; AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)MyExceptionCode.SessionTimedOutError);
                }

                //Verify the permission, must be admin or have computerScan(write)/computerInstall permission.
                if (string.Compare(userName, "Admin", true) != 0
                    && !permission.HasPermission(FunctionEnum.ComputerScanWrite)
                    && !permission.HasPermission(FunctionEnum.ComputerInstallWrite))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // sb and hostnameList are created outside the action check, so the logging step
                // below runs even when no test is running.
                StringBuilder sb = new StringBuilder();
                List<string> hostnameList = new List<string>();
                // Both fields are read without the lock; with no action running, or with a
                // different kind running, no computer is changed.
                if (_computerActionThreadCount > 0 && _computerAction == ComputerActionEnum.InstallTest)
                {
                    RemoteInstallClientInfo computer;
                    // The request list is only read here; unlike the Execute methods, nothing is
                    // removed from it.
                    int clientCount = clientInfos.Count;
                    bool isSameIP = false;
                    for (int i = 0; i < clientCount; i++)
                    {
                        if (FoundComputerList.TryGetValue(clientInfos[i].MacAddress, out computer))
                        {
                            // Only computers that are queued (Simulating) or in progress
                            // (InSimulation) are switched; finished or other entries keep their
                            // status and are left out of the event text.
                            if (computer.Status == (byte)RemoteComputerStatusEnum.Simulating
                                || computer.Status == (byte)RemoteComputerStatusEnum.InSimulation)
                            {
                                computer.Status = (byte)RemoteComputerStatusEnum.SimulateCancelling;
                                // A computer whose IP equals _executingIP gets the "being
                                // cancelled" text and triggers the process shutdown below; every
                                // other match is reported as already cancelled.
                                if (computer.IPAddress == _executingIP)
                                {
                                    isSameIP = true;
                                    computer.ExecutionResult = "The simulation task is being cancelled.";
                                }
                                else
                                {
                                    computer.ExecutionResult = "The simulation task was cancelled.";
                                }

                                // Once more than 11 names are collected, later names still go into
                                // hostnameList, so the "..." check below counts every
                                // distinct host and not only the shown ones.
                                if (hostnameList.Count <= 10)
                                {
                                    if (!hostnameList.Contains(computer.HostName))
                                    {
                                        hostnameList.Add(computer.HostName);
                                        sb.AppendFormat("{0},", computer.HostName);
                                    }
                                }
                                else
                                {
                                    if (!hostnameList.Contains(computer.HostName))
                                    {
                                        hostnameList.Add(computer.HostName);
                                    }
                                }
                            }
                        }
                    }

                    // Utility.CloseProcess is called for "net" and "remoteserviceinstall", the
                    // processes the log lines name. It runs once per call, however many cancelled
                    // computers share the executing IP.
                    if (isSameIP)
                    {
                        Logger.Instance.Info("Close process: net.exe");
                        Utility.CloseProcess("net");
                        Logger.Instance.Info("Close process: remoteserviceinstall.exe");
                        Utility.CloseProcess("remoteserviceinstall");
                    }
                }

                if (sb.Length > 0)
                {
                    sb.Length--;
                    // Here the suffix uses the distinct host count. With 14 distinct cancelled
                    // hosts, 11 names are shown followed by "...".
                    if (hostnameList.Count > 10)
                    { sb.Append("..."); }

                    new BusinessFacade(userName, clientIP).LogAdminEvent(
                        AdminEventCategoryEnum.Operation,
                        AdminEventEnum.RemoteNetworkSimulation,
                        string.Format("Remote simulation task was cancelled on [{0}].", sb.ToString()));
                }
                else
                {
                    // This event is written also when no test is running or none of the listed
                    // computers could be cancelled, so each accepted cancel request leaves an
                    // entry.
                    new BusinessFacade(userName, clientIP).LogAdminEvent(
                        AdminEventCategoryEnum.Operation,
                        AdminEventEnum.RemoteNetworkSimulation,
                        "Remote simulation task was cancelled.");
                }
            }
            catch (MyException mex)
            {
                Logger.Instance.Error(mex, "Error canceling computer test: {0}", mex);
                // Cancel has no SqlException branch, so a database error from the event log is
                // raised through the general catch without a code number.
                throw WebServiceHelper.RaiseException("CancelComputerTest", mex.Message, mex.Number, mex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error canceling computer test: {0}", ex);
                throw WebServiceHelper.RaiseException("CancelComputerTest", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Executes the computer scan installation.
        /// </summary>
        /// <param name="sessionID">The session ID.</param>
        /// <param name="clientInfos">The client infos.</param>
        /// <param name="adminName">Name of the admin.</param>
        /// <param name="adminPassword">The admin password.</param>
        /// <param name="policyID">The policy ID.</param>
        /// <param name="isNoStartMenuIcon">if set to <c>true</c> [is no start menu icon].</param>
        /// <param name="enableSOLSALIX">if set to <c>true</c> [enable SOLSALIX].</param>
        /// <param name="enableMBAE">if set to <c>true</c> [enable MBAE].</param>
        /// <param name="enableMELRETRO">if set to <c>true</c> [enable MELRETRO].</param>
        /// <param name="useWMI">if set to <c>true</c> [use WMI].</param>
        /// <returns></returns>
        [WebMethod]
        public int ExecuteComputerInstall(string sessionID, List<RemoteInstallClientInfo> clientInfos, string adminName, string adminPassword, Guid? policyID, Guid? groupID,
            bool isNoStartMenuIcon, bool enableSOLSALIX, bool enableMBAE, bool enableMELRETRO, bool useWMI)
        {
            // Follows the same flow as the installation test, with three differences: it needs
            // install write permission, it builds the client install package, and it marks
            // computers as InstallQueue. The returned count and the -1 for an empty cache follow
            // the same rules.
            try
            {
                string clientIP; string userName; AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)MyExceptionCode.SessionTimedOutError);
                }

                //Verify the permission, must be admin or have computerInstall permission.
                if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(FunctionEnum.ComputerInstallWrite))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // A null adminName throws here and is reported by the general catch, before the
                // slot is claimed or the package is built.
                adminName = adminName.Trim();
                // The password arrives as Base64 of UTF-8 bytes; it is decoded before anything is
                // marked as running, so a value that is not valid Base64 only fails this call.
                adminPassword = Encoding.UTF8.GetString(Convert.FromBase64String(adminPassword));
                int clientCount = clientInfos.Count;

                if (_computerActionThreadCount == 0)
                {
                    lock (_syncObject)
                    {
                        if (_computerActionThreadCount == 0)
                        {
                            PolicyInfo policy = null;
                            // When no policy ID is given, policy stays null and is passed as null
                            // to the package build.
                            if (policyID != null)
                            {
                                policy = PolicyCache.Current.GetPolicyByID(policyID.Value);
                            }

                            // The package is built while the lock is held and before the client
                            // count is checked, so it is built even for an empty request or an
                            // empty discovery cache. The returned array goes unchanged to the
                            // worker.
                            string[] ext = CreateClientInstallPackage(false, false, policy, groupID, isNoStartMenuIcon, enableSOLSALIX, enableMBAE, enableMELRETRO);
                            if (clientCount > 0)
                            {
                                List<Guid> installedClientIDList = new List<Guid>();
                                List<string> installedMacAddress = new List<string>();

                                List<int> removeIndex = new List<int>();
                                // The -1 return comes after the package build, so that build has
                                // already happened when the cache is found empty.
                                if (FoundComputerList.Count == 0)
                                {
                                    return -1;
                                }

                                StringBuilder sb = new StringBuilder();
                                List<string> hostnameList = new List<string>();
                                for (int i = 0; i < clientCount; i++)
                                {
                                    Logger.Instance.Info("Push Install Client:{0}", clientInfos[i].ID);

                                    RemoteInstallClientInfo computer;
                                    if (FoundComputerList.TryGetValue(clientInfos[i].MacAddress, out computer))
                                    {
                                        // Same eligibility rule as the test: entries below
                                        // Installed in the enum order are queued, and the others
                                        // are dropped from the worker list.
                                        if (computer.Status < (byte)RemoteComputerStatusEnum.Installed)
                                        {
                                            computer.Status = (byte)RemoteComputerStatusEnum.InstallQueue;
                                            computer.ExecutionResult = "In queue for installation.";
                                            Logger.Instance.Info("Execute computer installation. client ID: {0}, cache client ID: {1} mac address: {2}, hostname: {3}, IP: {4}",
                                                clientInfos[i].ID, computer.ID, clientInfos[i].MacAddress, clientInfos[i].HostName, clientInfos[i].IPAddress);
                                            installedClientIDList.Add(clientInfos[i].ID);
                                            installedMacAddress.Add(clientInfos[i].MacAddress);

                                            // Up to 11 distinct host names are collected, as in
                                            // the test method.
                                            if (hostnameList.Count <= 10)
                                            {
                                                if (!hostnameList.Contains(clientInfos[i].HostName))
                                                {
                                                    hostnameList.Add(clientInfos[i].HostName);
                                                    sb.AppendFormat("{0},", clientInfos[i].HostName);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            removeIndex.Add(i);
                                            installedMacAddress.Add(clientInfos[i].MacAddress);
                                        }
                                    }
                                }

                                clientCount = clientCount - removeIndex.Count;
                                for (int i = removeIndex.Count - 1; i >= 0; i--)
                                {
                                    // Highest index first, so the earlier saved positions still
                                    // point at the intended entries.
                                    clientInfos.RemoveAt(removeIndex[i]);
                                }

                                if (sb.Length > 0)
                                {
                                    sb.Length--;
                                    // As in the test method, "..." depends on the remaining client
                                    // count rather than on the number of collected names.
                                    if (clientCount > 10)
                                    { sb.Append("..."); }

                                    new BusinessFacade(userName, clientIP).LogAdminEvent(
                                        AdminEventCategoryEnum.Operation,
                                        AdminEventEnum.RemoteNetworkInstall,
                                        string.Format("Install client software remotely on [{0}]. {1}",
                                        sb.ToString(), (useWMI ? "Enable WMI." : "")));
                                }

                                // InstallQueue is written for the eligible request IDs before the
                                // slot is claimed, so a database failure leaves the slot free.
                                new BusinessFacade(userName, clientIP).BatchUpdateRemoteInstallComputerStatus(installedClientIDList, RemoteComputerStatusEnum.InstallQueue);
                                ComputerAction.CancelScanEvent.Reset();
                                // Claims the slot while _syncObject is still held; the value stays
                                // 1 after this call returns.
                                _computerActionThreadCount = 1;
                                _computerAction = ComputerActionEnum.Install;
                                _remoteClientMacAddressInAction = installedMacAddress.ToArray();
                                Logger.Instance.Info(string.Format("Start {0} thread to install {1} IP.", _computerActionThreadCount, installedMacAddress.Count));

                                string serverAccountName;
                                string serverAccountPassword;
                                AppHelper.GetServerAccount(out serverAccountName, out serverAccountPassword);
                                // ext is the result of the package build above; the worker also
                                // receives the admin credentials, the server account and useWMI.
                                ComputerInstall executor = new ComputerInstall(clientIP, userName, clientInfos.ToArray(), adminName, adminPassword,
                                    serverAccountName, serverAccountPassword, ext, useWMI);

                                executor.ComputerActionStartEvent += new EventHandler<ComputerActionStartEventArgs>(ComputerScanStartEventHandler);
                                executor.ComputerActionFinishedEvent += new EventHandler<ComputerActionFinishedEventArgs>(ComputerScanFinishedEventHandler);
                                executor.ComputerActionExceptionEvent += new EventHandler<ComputerActionExceptionEventArgs>(ComputerScanExceptionEventHandler);

                                Thread thrExecute = new Thread(new ThreadStart(executor.Execute));
                                thrExecute.IsBackground = true;
                                thrExecute.Start();

                                // _installingPolicyID is set only after the worker has started and
                                // only for a non-null ID; a call without a policy leaves any
                                // earlier value in place.
                                if (policyID != null)
                                {
                                    _installingPolicyID = policyID;
                                }
                            }
                        }
                        else
                        {
                            throw new MyException(string.Format(GlobalStrings.AlreadyRunningScan_Message, GetActionName()), (int)MyExceptionCode.ComputerActionAlreadyRunningError);
                        }
                    }
                }
                else
                {
                    throw new MyException(string.Format(GlobalStrings.AlreadyRunningScan_Message, GetActionName()), (int)MyExceptionCode.ComputerActionAlreadyRunningError);
                }

                return clientCount;
            }
            catch (MyException mex)
            {
                Logger.Instance.Error(mex, "Error executing computer install: {0}", mex);
                // mex.Number carries codes such as session timeout or already-running through to
                // the fault.
                throw WebServiceHelper.RaiseException("ExecuteComputerInstall", mex.Message, mex.Number, mex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sex)
            {
                Logger.Instance.Error(sex, "Error executing computer install: {0}", sex);
                // Connection-level SQL errors, for example from the status update, become
                // DBConnectError; other SQL errors are raised without a code.
                if (sex.Number == (int)ServerErrorCodes.CanntConnetToDB || sex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("ExecuteComputerInstall", sex.Message, (int)MyExceptionCode.DBConnectError, sex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                throw WebServiceHelper.RaiseException("ExecuteComputerInstall", sex.Message, sex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error executing computer install: {0}", ex);
                throw WebServiceHelper.RaiseException("ExecuteComputerInstall", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Cancels the computer install.
        /// </summary>
        /// <param name="sessionID">The session ID.</param>
        /// <param name="clientInfos">The client infos.</param>
        [WebMethod]
        public void CancelComputerInstall(string sessionID, List<RemoteInstallClientInfo> clientInfos)
        {
            // Counterpart of the test cancel for Install actions: InstallQueue and Installing
            // entries become InstallCancelling. It uses the same message and process-closing
            // rules, and writes the same kind of event even when nothing matched.
            try
            {
                string clientIP; string userName; AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)MyExceptionCode.SessionTimedOutError);
                }

                //Verify the permission, must be admin or have computerInstall permission.
                if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(FunctionEnum.ComputerInstallWrite))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                StringBuilder sb = new StringBuilder();
                List<string> hostnameList = new List<string>();
                // Read without the lock; a cancel sent while a test or uninstall is running
                // changes no computer but still logs the generic event below.
                if (_computerActionThreadCount > 0 && _computerAction == ComputerActionEnum.Install)
                {
                    RemoteInstallClientInfo computer;
                    int clientCount = clientInfos.Count;
                    bool isSameIP = false;
                    for (int i = 0; i < clientCount; i++)
                    {
                        if (FoundComputerList.TryGetValue(clientInfos[i].MacAddress, out computer))
                        {
                            // Computers that have already finished installing, or were never
                            // queued, keep their status and are left out of the event text.
                            if (computer.Status == (byte)RemoteComputerStatusEnum.InstallQueue
                                || computer.Status == (byte)RemoteComputerStatusEnum.Installing)
                            {
                                computer.Status = (byte)RemoteComputerStatusEnum.InstallCancelling;
                                // A match means the cancelled computer is the one at _executingIP;
                                // only that case sets isSameIP and the "being cancelled" text.
                                if (computer.IPAddress == _executingIP)
                                {
                                    isSameIP = true;
                                    computer.ExecutionResult = "The installation task is being cancelled.";
                                }
                                else
                                {
                                    computer.ExecutionResult = "The installation task was cancelled.";
                                }

                                if (hostnameList.Count <= 10)
                                {
                                    if (!hostnameList.Contains(computer.HostName))
                                    {
                                        hostnameList.Add(computer.HostName);
                                        sb.AppendFormat("{0},", computer.HostName);
                                    }
                                }
                                else
                                {
                                    if (!hostnameList.Contains(computer.HostName))
                                    {
                                        hostnameList.Add(computer.HostName);
                                    }
                                }
                            }
                        }
                    }

                    // Closes the two named processes once, however many matching computers were
                    // found.
                    if (isSameIP)
                    {
                        Logger.Instance.Info("Close process: net.exe");
                        Utility.CloseProcess("net");
                        Logger.Instance.Info("Close process: remoteserviceinstall.exe");
                        Utility.CloseProcess("remoteserviceinstall");
                    }
                }

                if (sb.Length > 0)
                {
                    sb.Length--;
                    // The distinct host count decides the suffix, so 12 distinct hosts give 11
                    // names followed by "...".
                    if (hostnameList.Count > 10)
                    { sb.Append("..."); }

                    new BusinessFacade(userName, clientIP).LogAdminEvent(
                        AdminEventCategoryEnum.Operation,
                        AdminEventEnum.RemoteNetworkInstall,
                        string.Format("Remote installation task was cancelled on [{0}].", sb.ToString()));
                }
                else
                {
                    // The generic text is used when nothing was cancelled or no install was
                    // running.
                    new BusinessFacade(userName, clientIP).LogAdminEvent(
                        AdminEventCategoryEnum.Operation,
                        AdminEventEnum.RemoteNetworkInstall,
                        "Remote installation task was cancelled.");
                }
            }
            catch (MyException mex)
            {
                Logger.Instance.Error(mex, "Error canceling computer install: {0}", mex);
                throw WebServiceHelper.RaiseException("CancelComputerInstall", mex.Message, mex.Number, mex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error canceling computer install: {0}", ex);
                throw WebServiceHelper.RaiseException("CancelComputerInstall", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Executes the computer scan uninstallation.
        /// </summary>
        /// <param name="sessionID">The session ID.</param>
        /// <param name="clientInfos">The client infos.</param>
        /// <param name="adminName">Name of the admin.</param>
        /// <param name="adminPassword">The admin password.</param>
        /// <param name="useWMI">if set to <c>true</c> [use WMI].</param>
        /// <returns></returns>
        [WebMethod]
        public int ExecuteComputerUninstall(string sessionID, List<RemoteInstallClientInfo> clientInfos, string adminName, string adminPassword, bool useWMI, bool isRemoveClientAndLog)
        {
            // Mirrors the install flow without a package build. isRemoveClientAndLog is only
            // passed through to the worker, and the marked status is UninstallQueue. The returned
            // count and -1 follow the same rules.
            try
            {
                string clientIP; string userName; AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)MyExceptionCode.SessionTimedOutError);
                }

                //Verify the permission, must be admin or have computerInstall permission.
                if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(FunctionEnum.ComputerInstallWrite))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // A null adminName fails here and is reported by the general catch before any
                // computer is marked.
                adminName = adminName.Trim();
                // The password arrives as Base64 of UTF-8 bytes; it is decoded before anything is
                // marked as running, so a value that is not valid Base64 only fails this call.
                adminPassword = Encoding.UTF8.GetString(Convert.FromBase64String(adminPassword));
                int clientCount = clientInfos.Count;

                if (_computerActionThreadCount == 0)
                {
                    lock (_syncObject)
                    {
                        if (_computerActionThreadCount == 0)
                        {
                            if (clientCount > 0)
                            {
                                List<Guid> uninstalledClientIDList = new List<Guid>();
                                List<string> uninstalledMacAddress = new List<string>();

                                List<int> removeIndex = new List<int>();
                                // As in the other Execute methods, -1 is returned only for a
                                // non-empty request against an empty cache.
                                if (FoundComputerList.Count == 0)
                                {
                                    return -1;
                                }

                                StringBuilder sb = new StringBuilder();
                                List<string> hostnameList = new List<string>();
                                for (int i = 0; i < clientCount; i++)
                                {
                                    Logger.Instance.Info("Uninstall Client:{0}", clientInfos[i].ID);

                                    RemoteInstallClientInfo computer;
                                    if (FoundComputerList.TryGetValue(clientInfos[i].MacAddress, out computer))
                                    {
                                        if (computer.Status < (byte)RemoteComputerStatusEnum.Installed)
                                        {
                                            computer.Status = (byte)RemoteComputerStatusEnum.UninstallQueue;
                                            computer.ExecutionResult = "In queue for uninstallation.";
                                            Logger.Instance.Info("Execute computer uninstallation. client ID: {0}, cache client ID:{1} mac address: {2}, hostname: {3}, IP: {4}",
                                                clientInfos[i].ID, computer.ID, clientInfos[i].MacAddress, clientInfos[i].HostName, clientInfos[i].IPAddress);
                                            uninstalledClientIDList.Add(clientInfos[i].ID);
                                            uninstalledMacAddress.Add(clientInfos[i].MacAddress);

                                            if (hostnameList.Count <= 10)
                                            {
                                                if (!hostnameList.Contains(clientInfos[i].HostName))
                                                {
                                                    hostnameList.Add(clientInfos[i].HostName);
                                                    sb.AppendFormat("{0},", clientInfos[i].HostName);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            removeIndex.Add(i);
                                            uninstalledMacAddress.Add(clientInfos[i].MacAddress);
                                        }
                                    }
                                }

                                clientCount = clientCount - removeIndex.Count;
                                // Removal from the end keeps the saved indices valid while entries
                                // are taken out.
                                for (int i = removeIndex.Count - 1; i >= 0; i--)
                                {
                                    clientInfos.RemoveAt(removeIndex[i]);
                                }

                                if (sb.Length > 0)
                                {
                                    sb.Length--;
                                    if (clientCount > 10)
                                    { sb.Append("..."); }

                                    new BusinessFacade(userName, clientIP).LogAdminEvent(
                                        AdminEventCategoryEnum.Operation,
                                        AdminEventEnum.RemoteNetworkUninstall,
                                        string.Format("Uninstall client software remotely on [{0}]. {1}",
                                        sb.ToString(), (useWMI ? "Enable WMI." : "")));
                                }

                                // Runs before the slot is claimed; a connection failure here is
                                // mapped to DBConnectError and leaves no action running.
                                new BusinessFacade(userName, clientIP).BatchUpdateRemoteInstallComputerStatus(uninstalledClientIDList, RemoteComputerStatusEnum.UninstallQueue);
                                ComputerAction.CancelScanEvent.Reset();
                                // Claims the shared slot for the uninstall; the Cancel methods
                                // compare _computerAction, set next, with Uninstall.
                                _computerActionThreadCount = 1;
                                _computerAction = ComputerActionEnum.Uninstall;
                                _remoteClientMacAddressInAction = uninstalledMacAddress.ToArray();
                                Logger.Instance.Info(string.Format("Start {0} thread to uninstall {1} IP.", _computerActionThreadCount, uninstalledMacAddress.Count));

                                string serverAccountName;
                                string serverAccountPassword;
                                AppHelper.GetServerAccount(out serverAccountName, out serverAccountPassword);
                                // The worker gets the filtered array, both credential pairs,
                                // useWMI and isRemoveClientAndLog.
                                ComputerUninstall executor = new ComputerUninstall(clientIP, userName, clientInfos.ToArray(), adminName, adminPassword,
                                    serverAccountName, serverAccountPassword, useWMI, isRemoveClientAndLog);

                                executor.ComputerActionStartEvent += new EventHandler<ComputerActionStartEventArgs>(ComputerScanStartEventHandler);
                                executor.ComputerActionFinishedEvent += new EventHandler<ComputerActionFinishedEventArgs>(ComputerScanFinishedEventHandler);
                                executor.ComputerActionExceptionEvent += new EventHandler<ComputerActionExceptionEventArgs>(ComputerScanExceptionEventHandler);

                                Thread thrExecute = new Thread(new ThreadStart(executor.Execute));
                                thrExecute.IsBackground = true;
                                thrExecute.Start();
                            }
                        }
                        else
                        {
                            throw new MyException(string.Format(GlobalStrings.AlreadyRunningScan_Message, GetActionName()), (int)MyExceptionCode.ComputerActionAlreadyRunningError);
                        }
                    }
                }
                else
                {
                    throw new MyException(string.Format(GlobalStrings.AlreadyRunningScan_Message, GetActionName()), (int)MyExceptionCode.ComputerActionAlreadyRunningError);
                }

                return clientCount;
            }
            catch (MyException mex)
            {
                Logger.Instance.Error(mex, "Error executing computer uninstall: {0}", mex);
                throw WebServiceHelper.RaiseException("ExecuteComputerUninstall", mex.Message, mex.Number, mex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sex)
            {
                Logger.Instance.Error(sex, "Error executing computer uninstall: {0}", sex);
                // The same connection-level SQL numbers as the other Execute methods are reported
                // as DBConnectError.
                if (sex.Number == (int)ServerErrorCodes.CanntConnetToDB || sex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("ExecuteComputerUninstall", sex.Message, (int)MyExceptionCode.DBConnectError, sex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                throw WebServiceHelper.RaiseException("ExecuteComputerUninstall", sex.Message, sex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error executing computer uninstall: {0}", ex);
                throw WebServiceHelper.RaiseException("ExecuteComputerUninstall", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Cancels the computer uninstall.
        /// </summary>
        /// <param name="sessionID">The session ID.</param>
        /// <param name="clientInfos">The client infos.</param>
        [WebMethod]
        public void CancelComputerUninstall(string sessionID, List<RemoteInstallClientInfo> clientInfos)
        {
            // Counterpart of the other cancels for Uninstall actions: UninstallQueue and
            // Uninstalling entries become UninstallCancelling, and an event is logged whether or
            // not anything matched.
            try
            {
                string clientIP; string userName; AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)MyExceptionCode.SessionTimedOutError);
                }

                //Verify the permission, must be admin or have computerInstall permission.
                if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(FunctionEnum.ComputerInstallWrite))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                StringBuilder sb = new StringBuilder();
                List<string> hostnameList = new List<string>();
                // Applies only while an uninstall holds the slot; with any other action kind
                // running, the loop is skipped.
                if (_computerActionThreadCount > 0 && _computerAction == ComputerActionEnum.Uninstall)
                {
                    RemoteInstallClientInfo computer;
                    int clientCount = clientInfos.Count;
                    bool isSameIP = false;
                    for (int i = 0; i < clientCount; i++)
                    {
                        if (FoundComputerList.TryGetValue(clientInfos[i].MacAddress, out computer))
                        {
                            // Only computers still waiting or in progress for the uninstall are
                            // switched; others keep their status.
                            if (computer.Status == (byte)RemoteComputerStatusEnum.UninstallQueue
                                || computer.Status == (byte)RemoteComputerStatusEnum.Uninstalling)
                            {
                                computer.Status = (byte)RemoteComputerStatusEnum.UninstallCancelling;
                                if (computer.IPAddress == _executingIP)
                                {
                                    isSameIP = true;
                                    computer.ExecutionResult = "The uninstallation task is being cancelled.";
                                }
                                else
                                {
                                    computer.ExecutionResult = "The uninstallation task was cancelled.";
                                }

                                if (hostnameList.Count <= 10)
                                {
                                    if (!hostnameList.Contains(computer.HostName))
                                    {
                                        hostnameList.Add(computer.HostName);
                                        sb.AppendFormat("{0},", computer.HostName);
                                    }
                                }
                                else
                                {
                                    if (!hostnameList.Contains(computer.HostName))
                                    {
                                        hostnameList.Add(computer.HostName);
                                    }
                                }
                            }
                        }
                    }

                    // Closes the named processes once per call when one of the cancelled computers
                    // matches _executingIP.
                    if (isSameIP)
                    {
                        Logger.Instance.Info("Close process: net.exe");
                        Utility.CloseProcess("net");
                        Logger.Instance.Info("Close process: remoteserviceinstall.exe");
                        Utility.CloseProcess("remoteserviceinstall");
                    }
                }

                if (sb.Length > 0)
                {
                    sb.Length--;
                    // The distinct host count decides the suffix, as in the other cancel methods.
                    if (hostnameList.Count > 10)
                    { sb.Append("..."); }

                    new BusinessFacade(userName, clientIP).LogAdminEvent(
                        AdminEventCategoryEnum.Operation,
                        AdminEventEnum.RemoteNetworkUninstall,
                        string.Format("Remote uninstallation task was cancelled on [{0}].", sb.ToString()));
                }
                else
                {
                    // The generic event keeps a record of the request even when no uninstall was
                    // running.
                    new BusinessFacade(userName, clientIP).LogAdminEvent(
                        AdminEventCategoryEnum.Operation,
                        AdminEventEnum.RemoteNetworkUninstall,
                        "Remote uninstallation task was cancelled.");
                }
            }
            catch (MyException mex)
            {
                Logger.Instance.Error(mex, "Error canceling computer uninstall: {0}", mex);
                throw WebServiceHelper.RaiseException("CancelComputerUninstall", mex.Message, mex.Number, mex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error canceling computer uninstall: {0}", ex);
                throw WebServiceHelper.RaiseException("CancelComputerUninstall", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets the name of the action.
        /// </summary>
        /// <returns>The action name</returns>
        private string GetActionName()
        {
            // The three scan kinds share the word "scan". Any other enum value leaves the empty
            // string, which then fills the placeholder of the "already running" message.
            string actionName = string.Empty;
            switch (_computerAction)
            {
                case ComputerActionEnum.ScanComputer:
                case ComputerActionEnum.ScanAndTest:
                case ComputerActionEnum.NoScanAndTest:
                    actionName = "scan";
                    break;
                case ComputerActionEnum.InstallTest:
                    actionName = "simulation";
                    break;
                case ComputerActionEnum.Install:
                    actionName = "installation";
                    break;
                case ComputerActionEnum.Uninstall:
                    actionName = "uninstallation";
                    break;
            }

            return actionName;
        }
    }
}
