/*
 * Runs remote computer scans for an authenticated console session and reports their progress.
 * ExecuteComputerScanByOU checks the session, gathers computer names from Active Directory
 * organization units and passes them, cut into ranges, to ExecuteComputerScan. ExecuteComputerScan
 * starts one background thread per range under _syncObject. Workers report back through the start,
 * finished and exception handlers, and the last one to finish writes the task summary, logs the
 * admin event and resets the shared action state. GetComputerScanResult, GetComputerScanSummary
 * and CancelComputerScan read or signal that shared state while workers run, and
 * SetRemoteInstallClientAsIgnoreObject changes ignore status only while no action runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Linq;

using SC.Common;
using DALRITRO.Server.Model;
using DALRITRO.Server.Business;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService
{
	public partial class SCWebService
	{
		/// <summary>
		/// Execute server scan by organization unit.
		/// </summary>
		/// <param name="sessionID">Session id.</param>
		/// <param name="ouList">The list of OUs to be scanned.</param>
		/// <param name="isDeepScan">True: scan clients with credential; false: scan clients without credential. </param>
		/// <param name="adminName">Administartor's name.</param>
		/// <param name="adminPassword">Administrator's password.</param>
		/// <param name="useWMI">Remote client install action: use wmi or not.</param>
		[System.Web.Services.WebMethod]
		public void ExecuteComputerScanByOU(string sessionID, List<OrganizationUnit> ouList,
			bool isDeepScan, string adminName, string adminPassword, bool useWMI, bool skipScan)
		{
			// Every failure below is caught at the end and rethrown as a server fault through
			// WebServiceHelper.RaiseException, so callers of this web method receive faults rather
			// than raw exceptions.
			try
			{
				string userName;
				string ip;
				SCHelper.AdminPermission permission;
				// The session check runs first: an unknown or expired session raises MyException
				// with SessionIDExpired before any permission or domain work is done.
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out permission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// A user named Admin, compared case-insensitively, skips the permission check; any
				// other user needs the IsAbleExecuteScan function right.
				if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(SCHelper.FunctionEnum.IsAbleExecuteScan))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				if (!AppHelper.ServerIsInDomain)
				{
					throw new Exception(GlobalStrings.ServerNotInDomain2_Message);
				}

				string domainDefinedUser;
				string domainDefinedPassword;
				// The domain account stored for the session is used for every Active Directory
				// query below, so a missing user name stops the request with error 1008.
				GetDomainAdminInfo(sessionID, out domainDefinedUser, out domainDefinedPassword);
				if (string.IsNullOrEmpty(domainDefinedUser))
				{
					throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008);
				}

				// This check comes after the domain lookups, so a request without a domain account
				// fails with 1008 even when the OU list is also empty.
				if (ouList == null || ouList.Count == 0)
				{
					throw new ArgumentException(GlobalStrings.OrganizationEmpty_Message);
				}

				string userDomain, userNoDomain;
				// userDomain starts as the domain part of the stored account and serves only as a
				// fallback: each OU with a FullPath replaces it with the domain parsed from that
				// path, and that value carries over to later OUs that have no path.
				SC.Common.Utility.IsDomainUser(domainDefinedUser, out userNoDomain, out userDomain);

				List<string> computerList = new List<string>();
				StringBuilder orgUnitsNameList = new StringBuilder();
				int ouCount = ouList.Count;
				for (int index = 0; index < ouCount; index++)
				{
					if (ouList[index].FullPath != null)
					{
						userDomain = ADHelper.GetDomainNameFormOUPath(ouList[index].FullPath);
					}
					// A new ADHelper is opened and disposed for each OU because each OU may belong
					// to a different domain.
					using (ADHelper adHelper = new ADHelper(userDomain, domainDefinedUser, domainDefinedPassword))
					{
						try
						{
							// Names from all OUs are appended in order and duplicates are not
							// removed.
							computerList.AddRange(adHelper.GetComputerNamesByOU(ouList[index], true));
							// Only the first ten OU paths go into the log text; the trimming step
							// below completes it.
							if (index < 10)
							{
								orgUnitsNameList.AppendFormat("{0},", ouList[index].FullPath);
							}
						}
						catch (System.Runtime.InteropServices.COMException exception)
						{
							// Each known COM error code selects its own message, and any other
							// code is reported as the missing-domain-admin error 1008; every one
							// of them aborts the whole request rather than skipping the OU.
							if (exception.ErrorCode == -2147016656)
							{
								//0x80072030(-2147016656)
								throw new Exception(string.Format(GlobalStrings.RemovedOU_Message, ouList[index].Name), exception);
							}
							else if (exception.ErrorCode == (int)ADErrorCode.AD_SERVERDOWN)
							{
								//0x8007203A(-2147016646)
								throw new Exception(String.Format(GlobalStrings.DomainNotAccessible_Message, userDomain), exception);
							}
							else
							{
								throw new MyException(GlobalStrings.DomainAdminMissing2_Message,
									1008, exception);
							}
						}
					}
				}

				// An empty result across all OUs is an argument error, and the wording is chosen
				// by count: "OUs do" for several OUs, "OU does" for one.
				if (computerList.Count == 0)
				{
					if (ouCount > 1)
					{
						throw new ArgumentException(string.Format(GlobalStrings.OUNotContainComputer_Message, "OUs do"));
					}
					else
					{
						throw new ArgumentException(string.Format(GlobalStrings.OUNotContainComputer_Message, "OU does"));
					}
				}

				if (orgUnitsNameList.Length > 0)
				{
					// Drops the trailing comma. Example: with 12 OUs the first ten give
					// "A,...,J,", which is trimmed to "A,...,J" and then becomes "A,...,J..."
					// because more than ten were passed.
					orgUnitsNameList.Length--;
					if (ouCount > 10)
					{
						orgUnitsNameList.Append("...");
					}
				}
				string orgUnits = orgUnitsNameList.ToString();

				// The computer names are cut into ranges using the configured scan thread number,
				// and the number of ranges returned becomes the number of worker threads.
				IPAddressRangeEx[] ipRanges = IPAddressRangeEx.CutIPAddress(computerList, AppHelper.GetComputerScanThreadNumber());
				if (ipRanges == null || ipRanges.Length == 0)
				{
					// No ranges means there is nothing to scan, so the request returns quietly
					// without starting threads or logging.
					return;
				}
				else
				{
					string adminLog;
					// Only the deep-scan log text mentions serial client IP detection, because
					// skipScan is used only in that mode.
					if (isDeepScan)
					{
						adminLog = string.Format("Scan remote computer with credential provided. Organization unit: {0}.{1}{2}",
							orgUnits, (useWMI ? " Enable WMI." : ""),
							(skipScan ? " Enable Serial Client IP Detection." : ""));
					}
					else
					{
						adminLog = string.Format("Scan remote computer. Organization unit: {0}. {1}",
							orgUnits, (useWMI ? "Enable WMI." : ""));
					}

					string devLog = string.Format("Start {0} threads to scan: {1}", ipRanges.Length, orgUnits);

					// adminPassword arrives as Base64 of UTF-8 text and is decoded here; malformed
					// Base64 throws a FormatException, which the general catch turns into a fault.
					if (ExecuteComputerScan(ipRanges, isDeepScan, adminName.Trim(),
							Encoding.UTF8.GetString(Convert.FromBase64String(adminPassword)),
							userName, ip, useWMI, skipScan,
							adminLog, devLog))
					{
						// The task info is updated only when a worker was started. IPCount is the
						// number of computer names gathered, which the finished handler later
						// compares with the computers found.
						ComputerScanTaskInfo.StartTaskTime = DateTime.Now;
						ComputerScanTaskInfo.OrganizationUnit = orgUnits;
						ComputerScanTaskInfo.IPCount = computerList.Count;
						ComputerScanTaskInfo.ScanMode = ComputerScanModeEnum.OU;
					}
				}
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error executing computer scan by OU: {0}", ex);
				// MyException keeps its own error number in the fault.
				throw WebServiceHelper.RaiseException("ExecuteComputerScanByOU", ex.Message,
				   ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				Logger.Instance.Error(ex, "Error executing computer scan by OU: {0}", ex);
				// SQL errors meaning the database cannot be reached are all reported under the
				// single SQLServerConnectionFailed code, and other SQL errors go out without a
				// number.
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("ExecuteComputerScanByOU", ex.Message,
						(int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException("ExecuteComputerScanByOU", ex.Message,
						ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error executing computer scan by OU: {0}", ex);
				throw WebServiceHelper.RaiseException("ExecuteComputerScanByOU", ex.Message,
				   ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Starts one background worker per range when no action is running and returns true once a
		/// worker has started; null or empty ranges return false and leave the service idle. Throws
		/// ComputerActionAlreadyRunningError when a scan, install or uninstall is still active.
		/// </summary>
		private bool ExecuteComputerScan(IPAddressRangeEx[] ipRanges, bool isDeepScan, string adminName,
			string adminPassword, string userName, string ip, bool useWMI, bool skipScan,
			string adminLog, string devLog)
		{
			bool isSuccessful = false;

			// The read outside the lock turns busy requests away cheaply, and the read inside
			// _syncObject ensures that only one caller claims the idle state.
			if (_computerActionThreadCount == 0)
			{
				lock (_syncObject)
				{
					if (_computerActionThreadCount == 0)
					{
						if (ipRanges != null)
						{
							if (FoundComputerList != null)
							{
								int count = FoundComputerList.Count;
								// Clearing IsModified on every known computer marks the start of a
								// run. From here on, IsModified means "seen by this run", which is
								// what the result and summary queries count.
								for (int index = 0; index < count; index++)
								{
									FoundComputerList.ElementAt(index).Value.IsModified = false;
								}
							}

							if (isDeepScan)
							{
								if (!skipScan)
								{
									// In every mode the shared cancel event is reset before the
									// mode is set and threads start, so a cancel left from an
									// earlier run does not stop the new workers.
									ComputerAction.CancelScanEvent.Reset();
									_computerAction = ComputerActionEnum.ScanAndTest;
								}
								else
								{
									ComputerAction.CancelScanEvent.Reset();
									_computerAction = ComputerActionEnum.NoScanAndTest;
								}

								// ExecuteScanAndTest is logged for both deep modes, while the
								// plain scan logs ExecuteAutoScan.
								new BusinessFacade(userName, ip).LogAdminEvent(AdminEventCategoryEnum.Settings,
									AdminEventEnum.ExecuteScanAndTest, adminLog);
							}
							else
							{
								ComputerAction.CancelScanEvent.Reset();
								_computerAction = ComputerActionEnum.ScanComputer;
								new BusinessFacade(userName, ip).LogAdminEvent(AdminEventCategoryEnum.Settings,
									AdminEventEnum.ExecuteAutoScan, adminLog);
							}
							// The thread count is set inside the lock before any thread starts;
							// the finished handler decrements it, and the decrement that reaches
							// zero triggers the end-of-task work.
							_computerActionThreadCount = ipRanges.Length;
							// Clearing _isNotScan changes how GetComputerScanResult answers a
							// NoAction poll.
							_isNotScan = false;
							Logger.Instance.Info(devLog);

							Thread[] threadList = new Thread[_computerActionThreadCount];

							for (int index = 0; index < _computerActionThreadCount; index++)
							{
								ComputerAction computerAction = null;
								if (isDeepScan)
								{
									string domainDefinedUser;
									string domainDefinedPassword;
									// In deep modes the server account is read once per range and
									// passed to each worker along with the console-supplied
									// credentials.
									AppHelper.GetServerAccount(out domainDefinedUser, out domainDefinedPassword);
									if (!skipScan)
									{
										// skipScan selects ComputerDirectTest instead of
										// ComputerScanAndTest, and both take the same arguments.
										computerAction = new ComputerScanAndTest(ip, userName, ipRanges[index],
											adminName, adminPassword, domainDefinedUser, domainDefinedPassword, useWMI);
									}
									else
									{
										computerAction = new ComputerDirectTest(ip, userName, ipRanges[index],
											adminName, adminPassword, domainDefinedUser, domainDefinedPassword, useWMI);
									}
								}
								else
								{
									computerAction = new ComputerScan(ip, userName, ipRanges[index]);
								}

								// Handlers are attached before the thread starts, so no start or
								// finish event is raised without a listener.
								computerAction.ComputerActionStartEvent += ComputerScanStartEventHandler;
								computerAction.ComputerActionFinishedEvent += ComputerScanFinishedEventHandler;
								computerAction.ComputerActionExceptionEvent += ComputerScanExceptionEventHandler;
								threadList[index] = new Thread(computerAction.Execute);
								// Background threads do not keep the process alive if the service
								// stops during a scan.
								threadList[index].IsBackground = true;
								threadList[index].Start();
								isSuccessful = true;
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

			return isSuccessful;
		}

		private void ComputerScanStartEventHandler(object sender, ComputerActionStartEventArgs e)
		{
			// Records the address a worker has just started on, which GetComputerScanResult
			// reports; with several workers, the last one to start wins.
			_executingIP = e.IP;
		}

		/// <summary>
		/// Runs on the worker's thread when that worker finishes. Detaching the three handlers
		/// first means the finished action object no longer refers to this service.
		/// </summary>
		private void ComputerScanFinishedEventHandler(object sender, ComputerActionFinishedEventArgs e)
		{
			((ComputerAction)sender).ComputerActionStartEvent -= ComputerScanStartEventHandler;
			((ComputerAction)sender).ComputerActionFinishedEvent -= ComputerScanFinishedEventHandler;
			((ComputerAction)sender).ComputerActionExceptionEvent -= ComputerScanExceptionEventHandler;

			// The last thread is told under the lock, and it keeps the count at 1 until it has reset
			// the action state, so the block runs once and no new action starts meanwhile.
			bool isLastThread;
			lock (_syncObject)
			{
				_computerActionThreadCount--;
				isLastThread = _computerActionThreadCount == 0;
				if (isLastThread)
				{
					_computerActionThreadCount = 1;
				}
			}

			if (isLastThread)
			{
				// Only scan modes write the task summary; install, simulation and uninstall take
				// the end-of-task path below without it.
				if (_computerAction == ComputerActionEnum.ScanComputer
					|| _computerAction == ComputerActionEnum.ScanAndTest
					|| _computerAction == ComputerActionEnum.NoScanAndTest)
				{
					//Save computerScanTaskInfo
					ComputerScanTaskInfo.FinishTaskTime = System.DateTime.Now;
					StringBuilder sb = new StringBuilder();
					sb.AppendFormat("Scan time: {0} to {1}{2}",
						ComputerScanTaskInfo.StartTaskTime, ComputerScanTaskInfo.FinishTaskTime, Environment.NewLine);

					// Computers found are those marked IsModified during this run.
					int foundCount = (from computer in FoundComputerList
									  where computer.Value.IsModified
									  select computer).Count();
					// Example: 50 names gathered (IPCount) and 42 computers marked give 8 not
					// found, which adds the pointer to the Admin Logs.
					int lostConnectionCount = ComputerScanTaskInfo.IPCount - foundCount;
					sb.AppendFormat("IP addresses scanned: {0}{1}Computers found: {2}{1}Computers not found: {3}{1}",
						ComputerScanTaskInfo.IPCount, Environment.NewLine, foundCount, lostConnectionCount);
					if (lostConnectionCount > 0)
					{
						sb.AppendFormat("{0}Please see the Admin Logs for further information.", Environment.NewLine);
					}

					ComputerScanTaskInfo.Description = sb.ToString();

					// The summary is stored through the business layer and also kept in
					// ComputerScanTaskInfo.Description for GetComputerScanSummary.
					new BusinessFacade(WebServiceHelper.GetUserName()).UpdateComputerScanTask(ComputerScanTaskInfo);
				}

				string actionName = string.Empty;
				AdminEventEnum adminEvent = AdminEventEnum.ExecuteAutoScan;
				// Maps the finished action to its log wording and admin event; NoAction or any
				// other value keeps the empty name and ExecuteAutoScan.
				switch (_computerAction)
				{
					case ComputerActionEnum.ScanComputer:
						actionName = "scan";
						adminEvent = AdminEventEnum.ExecuteAutoScan;
						break;
					case ComputerActionEnum.ScanAndTest:
					case ComputerActionEnum.NoScanAndTest:
						actionName = "scan";
						adminEvent = AdminEventEnum.ExecuteScanAndTest;
						break;
					case ComputerActionEnum.InstallTest:
						actionName = "simulation";
						adminEvent = AdminEventEnum.ExecuteSimulation;
						break;
					case ComputerActionEnum.Install:
						actionName = "installation";
						adminEvent = AdminEventEnum.ExecuteInstallAction;
						break;
					case ComputerActionEnum.Uninstall:
						actionName = "uninstallation";
						adminEvent = AdminEventEnum.ExecuteUninstallAction;
						break;
				}

				// Client removal uses the client list carried in the event of the last worker to
				// finish.
				if (_computerAction == ComputerActionEnum.Uninstall && e.ClientList != null && e.ClientList.Count > 0)
				{
					RemoveClientsAndLogs(e.ConsoleUserName, e.ConsoleIP, e.ClientList.ToArray());
				}

				actionName = string.Format("Remote {0} task finished.", actionName);
				new BusinessFacade(e.ConsoleUserName, e.ConsoleIP).LogAdminEvent(
					AdminEventCategoryEnum.Settings, adminEvent, actionName);

				Logger.Instance.Info(actionName);

				// The install or uninstall notification lists the computers in
				// _remoteClientMacAddressInAction, using the host name where the MAC is still
				// known and the raw MAC otherwise.
				if (_computerAction == ComputerActionEnum.Install || _computerAction == ComputerActionEnum.Uninstall)
				{
					// Push install/uninstall alert naming the computers of the task.
					string clients = string.Join(", ", (_remoteClientMacAddressInAction ?? new string[0]).Select(mac =>
					{
						RemoteInstallClientInfo computer;
						return FoundComputerList.TryGetValue(mac, out computer) ? computer.HostName : mac;
					}));
					Notification_.NotificationEngine.Current.AddNotificationItem(new Notification_.PushInstallOrUninstallItem(
						Notification_.NotificationEngine.Current, _computerAction == ComputerActionEnum.Install, clients));
				}

				//All threads have finished. Reset values
				_executingIP = string.Empty;
				_computerAction = ComputerActionEnum.NoAction;
				_installingPolicyID = null;
				_computerActionThreadCount = 0;
			}
		}

		/// <summary>
		/// Worker exceptions are only logged and do not change the thread count, which only the
		/// finished handler decrements.
		/// </summary>
		private void ComputerScanExceptionEventHandler(object sender, ComputerActionExceptionEventArgs e)
		{
			if (e.Exception != null)
			{
				Logger.Instance.Error(e.Exception, "Computer scan error: {0}", e.Exception);
			}
		}

		/// <summary>
		/// Cancel computer scan.
		/// </summary>
		/// <param name="sessionID"></param>
		[System.Web.Services.WebMethod]
		public void CancelComputerScan(string sessionID)
		{
			// Uses the same session and permission checks as starting a scan.
			try
			{
				string userName;
				string ip;
				SCHelper.AdminPermission permission;
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out permission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(SCHelper.FunctionEnum.IsAbleExecuteScan))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// The running state is read without the lock; when no action is running, or the
				// action is an install, simulation or uninstall, the call does nothing.
				if (_computerActionThreadCount > 0)
				{
					if (_computerAction == ComputerActionEnum.ScanAndTest ||
						_computerAction == ComputerActionEnum.NoScanAndTest)
					{
						new BusinessFacade(userName, ip).LogAdminEvent(AdminEventCategoryEnum.Settings,
							AdminEventEnum.ExecuteScanAndTest, "Remote scan task was cancelled.");

						if (_computerAction == ComputerActionEnum.ScanAndTest)
						{
							// Both deep modes signal the same shared event that
							// ExecuteComputerScan reset before starting.
							ComputerAction.CancelScanEvent.Set();
						}
						else
						{
							ComputerAction.CancelScanEvent.Set();
						}

						// Deep modes also close processes named net and remoteserviceinstall
						// through Utility.CloseProcess.
						Logger.Instance.Info("Close process: net.exe");
						Utility.CloseProcess("net");
						Logger.Instance.Info("Close process: remoteserviceinstall.exe");
						Utility.CloseProcess("remoteserviceinstall");
					}
					else if (_computerAction == ComputerActionEnum.ScanComputer)
					{
						new BusinessFacade(userName, ip).LogAdminEvent(AdminEventCategoryEnum.Settings,
							AdminEventEnum.ExecuteAutoScan, "Remote scan task was cancelled.");

						ComputerAction.CancelScanEvent.Set();
					}
				}
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error canceling computer scan: {0}", ex);
				throw WebServiceHelper.RaiseException("CancelComputerScan", ex.Message,
				   ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error canceling computer scan: {0}", ex);
				throw WebServiceHelper.RaiseException("CancelComputerScan", ex.Message,
				   ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		[System.Web.Services.WebMethod]
		public ComputerScanResult GetComputerScanResult(string sessionID, List<string> alreadyResult,
			ComputerActionEnum action, bool isGetAllResult)
		{
			// The console polls this method. alreadyResult holds the MACs the caller already
			// shows, and action is the caller's view of what is running. alreadyResult must not be
			// null, because a null list raises an exception that the general catch turns into a
			// fault.
			try
			{
				string userName;
				string ip;
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// Loads the stored task and known computers on first use, double-checked under
				// _syncObjectForScanTask so that concurrent first polls load only once.
				if (ComputerScanTaskInfo == null)
				{
					lock (_syncObjectForScanTask)
					{
						if (ComputerScanTaskInfo == null)
						{
							InitComputerScanTask();
						}
					}
				}

				ComputerScanResult scanResult = new ComputerScanResult();
				scanResult.ComputerList = new List<RemoteInstallClientInfo>();
				scanResult.IsShowAllScanResult = false;
				scanResult.ExecutingIP = _executingIP;
				scanResult.AllScanResultCount = FoundComputerList.Count;
				scanResult.TotalAddresses = ComputerScanTaskInfo.IPCount;
				// ActionIsFinished is true only when no worker thread is counted.
				scanResult.ActionIsFinished = _computerActionThreadCount == 0;
				scanResult.Action = _computerAction;

				int foundComputerCount;
				// While the caller believes a scan is running, it receives only computers seen in
				// this run that it does not hold yet, so each poll is incremental.
				if (action == ComputerActionEnum.ScanComputer ||
					action == ComputerActionEnum.ScanAndTest ||
					action == ComputerActionEnum.NoScanAndTest)
				{
					foundComputerCount = FoundComputerList.Count;
					RemoteInstallClientInfo clientInfo;
					for (int index = 0; index < foundComputerCount; index++)
					{
						clientInfo = FoundComputerList.ElementAt(index).Value;
						if (clientInfo.IsModified && !alreadyResult.Contains(clientInfo.MacAddress))
						{
							scanResult.ComputerList.Add(clientInfo);
						}
					}
				}
				else if (action == ComputerActionEnum.NoAction)
				{
					// When the caller thinks nothing is running, it also receives the stored
					// address range, and the list depends on the server's own current action.
					scanResult.ScanStartIP = ComputerScanTaskInfo.StartIP;
					scanResult.ScanEndIP = ComputerScanTaskInfo.EndIP;
					foundComputerCount = FoundComputerList.Count;
					// If a scan is in fact running, every computer seen so far is sent in full.
					if (scanResult.Action == ComputerActionEnum.ScanComputer ||
						scanResult.Action == ComputerActionEnum.ScanAndTest ||
						scanResult.Action == ComputerActionEnum.NoScanAndTest)
					{
						RemoteInstallClientInfo clientInfo;
						for (int index = 0; index < foundComputerCount; index++)
						{
							clientInfo = FoundComputerList.ElementAt(index).Value;
							if (clientInfo.IsModified)
							{
								scanResult.ComputerList.Add(clientInfo);
							}
						}
					}
					else if (_isNotScan | isGetAllResult)
					{
						// With _isNotScan or an explicit isGetAllResult request, every known
						// computer is returned; IsShowAllScanResult reflects only _isNotScan, not
						// the caller's request.
						scanResult.IsShowAllScanResult = _isNotScan;
						for (int index = 0; index < foundComputerCount; index++)
						{
							scanResult.ComputerList.Add(FoundComputerList.ElementAt(index).Value);
						}
					}
					else
					{
						// Otherwise only the computers seen in the last run are returned.
						RemoteInstallClientInfo clientInfo;
						for (int index = 0; index < foundComputerCount; index++)
						{
							clientInfo = FoundComputerList.ElementAt(index).Value;
							if (clientInfo.IsModified)
							{
								scanResult.ComputerList.Add(clientInfo);
							}
						}
					}
				}
				else if (_remoteClientMacAddressInAction != null)
				{
					// For install, simulation or uninstall views, the computers named in
					// _remoteClientMacAddressInAction are returned, skipping MACs that are no
					// longer known.
					foundComputerCount = _remoteClientMacAddressInAction.Length;
					RemoteInstallClientInfo clientInfo;
					for (int index = 0; index < foundComputerCount; index++)
					{
						if (FoundComputerList.TryGetValue(_remoteClientMacAddressInAction[index], out clientInfo))
						{
							scanResult.ComputerList.Add(clientInfo);
						}
					}
				}

				// Each MAC the caller holds that is no longer a key of FoundComputerList comes
				// back as a bare entry with IsRemoved set, so the console can drop it.
				foundComputerCount = alreadyResult.Count;
				for (int index = 0; index < foundComputerCount; index++)
				{
					if (!FoundComputerList.Keys.Contains(alreadyResult[index]))
					{
						scanResult.ComputerList.Add(new RemoteInstallClientInfo() 
							{ MacAddress = alreadyResult[index], IsRemoved = true });
					}
				}

				return scanResult;
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error getting computer scan result: {0}", ex);
				throw WebServiceHelper.RaiseException("GetComputerScanResult", ex.Message,
				   ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				Logger.Instance.Error(ex, "Error getting computer scan results: {0}", ex);
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("GetComputerScanResult", ex.Message,
						(int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException("GetComputerScanResult", ex.Message,
						ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error getting computer scan results: {0}", ex);
				throw WebServiceHelper.RaiseException("GetComputerScanResult", ex.Message,
				   ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		[System.Web.Services.WebMethod]
		public string GetComputerScanSummary(string sessionID)
		{
			try
			{
				string userName;
				string ip;
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// Depends on ComputerScanTaskInfo having been loaded, as GetComputerScanResult
				// does on its first call, and returns the text built when the last scan finished.
				return ComputerScanTaskInfo.Description;
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error getting computer scan summary: {0}", ex);
				throw WebServiceHelper.RaiseException("GetComputerScanSummary", ex.Message,
				   ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error getting computer scan summary: {0}", ex);
				throw WebServiceHelper.RaiseException("GetComputerScanSummary", ex.Message,
				   ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Loads the shared scan state: it resets client status in storage, fills FoundComputerList
		/// keyed by MAC address, and takes the stored task info or builds a default one.
		/// </summary>
		public void InitComputerScanTask()
		{
			BusinessFacade businessFacade = new BusinessFacade(WebServiceHelper.GetUserName());
			businessFacade.ResetRemoteInstallClientStatus();
			List<RemoteInstallClientInfo> clientList = businessFacade.GetRemoteInstallClientInfo();
			if (clientList != null)
			{
				int count = clientList.Count;
				for (int index = 0; index < count; index++)
				{
					// TryAdd keeps the first entry for a MAC, so later duplicates from the list
					// and entries already present are ignored.
					FoundComputerList.TryAdd(clientList[index].MacAddress, clientList[index]);
				}
			}

			ComputerScanTaskInfo computerScanTaskInfo = businessFacade.GetComputerScanTaskInfo();
			if (computerScanTaskInfo != null)
			{
				ComputerScanTaskInfo = computerScanTaskInfo;
			}
			else
			{
				string protocolIP = AppHelper.GetServiceHost();
				// An invalid service host, or the loopback address, falls back to the machine's
				// local IPv4 address.
				if (!Validation.IsValidIPAddress(protocolIP) || protocolIP == "127.0.0.1")
				{
					protocolIP = Utility.GetLocalIPV4Address();
				}

				string startIP = "192.168.1.1";
				string endIP = "192.168.1.254";
				if (protocolIP.Length > 0)
				{
					string subnetPrefix = protocolIP.Substring(0, protocolIP.LastIndexOf(".") + 1);
					startIP = string.Format("{0}1", subnetPrefix);
					endIP = string.Format("{0}254", subnetPrefix);
				}
				// MinValue and MaxValue times mark a task that has never run.
				ComputerScanTaskInfo = new ComputerScanTaskInfo()
				{
					StartIP = startIP,
					EndIP = endIP,
					StartTaskTime = DateTime.MinValue,
					FinishTaskTime = DateTime.MaxValue
				};
			}
		}

		[System.Web.Services.WebMethod]
		public List<Byte> SetRemoteInstallClientAsIgnoreObject(string sessionID,
			List<RemoteInstallClientInfo> clientInfos, bool isIngore)
		{
			// Marks or unmarks known computers as ignored and returns their resulting status
			// bytes. Admin or users with scan or uninstall rights may call it, and only while no
			// action is running.
			try
			{
				string userName;
				string ip;
				SCHelper.AdminPermission permission;
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out permission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				if (string.Compare(userName, "Admin", true) != 0
					&& !permission.HasPermission(SCHelper.FunctionEnum.IsAbleExecuteScan)
					&& !permission.HasPermission(SCHelper.FunctionEnum.IsAbleExecuteUninstall))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				List<byte> returnValue = new List<byte>();

				// Read without the lock; a running action is reported as
				// ComputerActionAlreadyRunningError.
				if (_computerActionThreadCount == 0)
				{
					if (clientInfos.Count > 0)
					{
						StringBuilder hostName = new StringBuilder();
						List<string> hostNameList = new List<string>();
						RemoteInstallClientInfo foundComputer;
						byte status;
						for (int index = 0; index < clientInfos.Count; index++)
						{
							// Entries whose MAC is unknown are skipped and add nothing to the
							// result, so the returned list can be shorter than clientInfos.
							if (FoundComputerList.TryGetValue(clientInfos[index].MacAddress, out foundComputer))
							{
								// 255 means no change. Ignoring adds 99 to a status below 99, and
								// un-ignoring subtracts 99 from a status of 99 or more; for
								// example, status 3 becomes 102 when ignored and 3 again when
								// un-ignored, while ignoring 102 again leaves it unchanged and
								// returns 102.
								status = 255;
								if (isIngore)
								{
									if (foundComputer.Status < 99)
									{
										status = (byte)(foundComputer.Status + 99);
									}
								}
								else if (foundComputer.Status >= 99)
								{
									status = (byte)(foundComputer.Status - 99);
								}

								if (status != 255)
								{
									// The in-memory entry and the stored record are updated
									// together, with one business call per changed computer.
									foundComputer.Status = status;
									new BusinessFacade(userName, ip).SetRemoteInstallClientAsIgnoreObject(foundComputer.ID, isIngore, status);

									returnValue.Add(status);
									// Host names are collected without repeats and only while the
									// list holds ten or fewer, which keeps the admin log short.
									if (hostNameList.Count <= 10 && !hostNameList.Contains(foundComputer.HostName))
									{
										hostNameList.Add(foundComputer.HostName);
										hostName.AppendFormat("{0},", foundComputer.HostName);
									}
								}
								else
								{
									returnValue.Add(foundComputer.Status);
								}
							}
						}

						// Nothing is logged when no status changed. Otherwise the trailing comma
						// is trimmed and "..." is added when more than ten clients were passed,
						// giving text such as "Ignore devices [pc1,pc2]."
						if (hostName.Length > 0)
						{
							hostName.Length--;
							if (clientInfos.Count > 10)
							{
								hostName.Append("...");
							}

							new BusinessFacade(userName, ip).LogAdminEvent(AdminEventCategoryEnum.Settings,
								isIngore ? AdminEventEnum.IgnoreDevices : AdminEventEnum.DoNotIgnoreDevices,
								string.Format("{0} [{1}].", isIngore ? "Ignore " + (clientInfos.Count > 1 ?
									"devices" : "device") : "Do not ignore " + (clientInfos.Count > 1 ? "devices" : "device"), hostName.ToString()));
						}
					}
				}
				else
				{
					throw new MyException(string.Format(GlobalStrings.AlreadyRunningScan_Message, GetActionName()), (int)MyExceptionCode.ComputerActionAlreadyRunningError);
				}

				return returnValue;
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error setting remote client install as ignore object: {0}", ex);
				throw WebServiceHelper.RaiseException("SetRemoteInstallClientAsIgnoreObject", ex.Message,
				   ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				Logger.Instance.Error(ex, "Error setting remote client install as ignore object: {0}", ex);
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("SetRemoteInstallClientAsIgnoreObject", ex.Message,
						(int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException("SetRemoteInstallClientAsIgnoreObject", ex.Message,
						ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error setting remote client install as ignore object: {0}", ex);
				throw WebServiceHelper.RaiseException("SetRemoteInstallClientAsIgnoreObject", ex.Message,
				   ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}
	}
}
