/*
 * Web methods that manage client groups and the list of computers found by a scan. Each method
 * first validates the session through Session.Current, which also returns the caller's user name,
 * IP and permissions or group list. Most mutating calls then allow the "Admin" user or a required
 * permission, check group existence and access against UserCache.Current, write through a per-call
 * BusinessFacade, and only afterwards mirror the change into the in-memory UserCache, ClientCache
 * or FoundComputerList. Because the database step runs first, a database failure leaves the caches
 * unchanged. Every failure is logged and rethrown as a SOAP server fault through
 * WebServiceHelper.RaiseException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Web.Services;
using System.Web.Services.Protocols;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Design;
using SC.Common;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService
{
	/// <summary>
	/// SC Web Service
	/// </summary>
	public partial class SCWebService : WebService
	{
		#region Web Methods

		/// <summary>
		/// Clears the scan result.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		[WebMethod]
		public void ClearScanResult(string sessionID)
		{
			// The whole body sits in one try so that every failure, including the validation
			// throws below, leaves the method as a SOAP fault rather than a raw exception.
			try
			{
				// Validate session
				string clientIP;
				string userName;
				SCHelper.AdminPermission permission;
				// A false result means the session is unknown or expired. On success it fills
				// clientIP, userName and permission, which feed the permission check and the
				// facade.
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// Check permission
				if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(SCHelper.FunctionEnum.RMTM))
				{
					// Reached only when the user name is not "Admin" (compared case-insensitively)
					// and the permission set lacks RMTM. A plain Exception carries no custom
					// number, so it falls to the generic fault below.
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// Computer remote task running
				if (_computerActionThreadCount > 0)
				{
					// Any running computer action (a thread count above zero) blocks clearing. The
					// message names the running action through GetActionName, and the error code
					// lets the client tell this case apart.
					throw new MyException(string.Format(GlobalStrings.AlreadyRunningScan_Message, GetActionName()), (int)MyExceptionCode.ComputerActionAlreadyRunningError);
				}

				var businessFacade = new BusinessFacade(userName, clientIP);
				// The database is cleared before the in-memory list, so if this call throws,
				// FoundComputerList keeps its entries.
				businessFacade.ClearScanResult();
				// The lock on FoundComputerList serialises this clear with the removal block in
				// RemoveScanResult, which locks the same object.
				lock (FoundComputerList)
				{
					FoundComputerList.Clear();
				}
			}
			catch (MyException ex)
			{
				// MyException carries its own Number, which is passed on in the fault so the
				// client can react to specific codes such as an expired session.
				Logger.Instance.Error(ex, "Error clearing scan result: {0}", ex);
				throw WebServiceHelper.RaiseException("ClearScanResult", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (SqlException ex)
			{
				Logger.Instance.Error(ex, "Error clearing scan result: {0}", ex);
				// Several SQL error numbers that mean the server could not be reached are
				// collapsed into the single SQLServerConnectionFailed code. Any other SqlException
				// is reported with its message and no number.
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("ClearScanResult", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				throw WebServiceHelper.RaiseException("ClearScanResult", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error clearing scan result: {0}", ex);
				// The catch-all handles the unauthorized-access Exception and anything unexpected.
				throw WebServiceHelper.RaiseException("ClearScanResult", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Removes the scan result.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <param name="clientInfos"></param>
		/// <returns></returns>
		[WebMethod]
		public int RemoveScanResult(string sessionID, List<RemoteInstallClientInfo> clientInfos)
		{
			// The same session check, RMTM permission rule and running-action guard as
			// ClearScanResult apply before anything is removed.
			try
			{
				// Validate session
				string clientIP;
				string userName;
				SCHelper.AdminPermission permission;
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// Check permission
				if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(SCHelper.FunctionEnum.RMTM))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// Computer remote task running
				if (_computerActionThreadCount > 0)
				{
					throw new MyException(string.Format(GlobalStrings.AlreadyRunningScan_Message, GetActionName()), (int)MyExceptionCode.ComputerActionAlreadyRunningError);
				}

				// A null or empty list skips all work, and the method just reports how many
				// computers are still in the list.
				if (clientInfos != null)
				{
					int count = clientInfos.Count;
					if (count > 0)
					{
						// The lock is held across the database delete as well as the in-memory
						// removal, so a concurrent clear waits until both have finished.
						lock (FoundComputerList)
						{
							List<Guid> guids = new List<Guid>();
							for (int i = 0; i < count; i++)
							{
								// The database rows are addressed by each client's ID.
								guids.Add(clientInfos[i].ID);
							}
							if (guids.Count > 0)
							{
								var businessFacade = new BusinessFacade(userName, clientIP);
								// All selected computers are deleted from the database in one
								// batch call before the in-memory list is touched.
								businessFacade.BatchDeleteRemoteInstallComputer(guids);
							}

							RemoteInstallClientInfo client;
							for (int i = 0; i < count; i++)
							{
								// The in-memory list is keyed by MacAddress, not by ID. TryRemove
								// on a key that is not present does nothing, so clients missing
								// from the list are silently skipped.
								FoundComputerList.TryRemove(clientInfos[i].MacAddress, out client);
							}
						}
					}
				}
				// The remaining count is read after the lock is released. For example, with 5
				// entries and 2 matching MAC addresses removed, the result is 3.
				return FoundComputerList.Count;
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error removing scan result: {0}", ex);
				throw WebServiceHelper.RaiseException("RemoveScanResult", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (SqlException ex)
			{
				Logger.Instance.Error(ex, "Error removing scan result: {0}", ex);
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("RemoveScanResult", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				throw WebServiceHelper.RaiseException("RemoveScanResult", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error removing scan result: {0}", ex);
				throw WebServiceHelper.RaiseException("RemoveScanResult", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Cancels the Computer Remote Task.
		/// </summary>
		public void CancelComputerRemoteTask()
		{
			// Every exception is logged and swallowed, so a caller never sees a failure from
			// cancelling.
			try
			{
				// Nothing happens unless an action thread is running and a current action other
				// than NoAction is recorded.
				if (_computerActionThreadCount > 0)
				{
					if (_computerAction != ComputerActionEnum.NoAction)
					{
					    Logger.Instance.Info("Cancel computer remote task...");

						// A plain scan is stopped only by signalling the cancel event; no
						// processes are closed for it.
						if (_computerAction == ComputerActionEnum.ScanComputer)
						{
							ComputerAction.CancelScanEvent.Set();
						}
						else
						{
							// Each listed action below signals the same CancelScanEvent. An action
							// not listed skips the signal but still reaches the process closing
							// further down.
							if (_computerAction == ComputerActionEnum.ScanAndTest)
							{
								ComputerAction.CancelScanEvent.Set();
							}

							if (_computerAction == ComputerActionEnum.NoScanAndTest)
							{
                                ComputerAction.CancelScanEvent.Set();
							}
							else if (_computerAction == ComputerActionEnum.InstallTest)
							{
								ComputerAction.CancelScanEvent.Set();
							}
							else if (_computerAction == ComputerActionEnum.Install)
							{
								ComputerAction.CancelScanEvent.Set();
							}
							else if (_computerAction == ComputerActionEnum.Uninstall)
							{
								ComputerAction.CancelScanEvent.Set();
							}

						    // For every non-scan action, the external processes are ended by name
						    // after the signal, regardless of which branch ran.
						    Logger.Instance.Info("Close process: net.exe");
							Utility.CloseProcess("net");

						    Logger.Instance.Info("Close process: remoteserviceinstall.exe");
						    Utility.CloseProcess("remoteserviceinstall");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error canceling computer remote task: {0}", ex);
			}
		}

		/// <summary>
		/// Users the no groups.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <returns></returns>
		[WebMethod]
		public bool UserNoGroups(string sessionID)
		{
			try
			{
				// Validate session
				string clientIP;
				string userName;
                Guid userID;
			    List<Guid> adminGroupIDList;
				// This overload returns the user's ID and admin group IDs instead of a permission
				// set. No permission check follows, so any valid session may call this method.
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out userID, out adminGroupIDList))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

			    // The result is true when UserCache reports no group IDs visible to this user. For
			    // example, an empty list gives true, and a list of 3 gives false.
			    return UserCache.Current.GetBufferredClientGroupID(userID, adminGroupIDList).Count == 0;
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error in UserNoGroups: {0}", ex);
				throw WebServiceHelper.RaiseException("UserNoGroups", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (SqlException ex)
			{
				// The SqlException and catch-all handlers reuse the same connection-error mapping
				// as the other methods.
				Logger.Instance.Error(ex, "Error removing scan result: {0}", ex);
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("UserNoGroups", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				throw WebServiceHelper.RaiseException("UserNoGroups", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error removing scan result: {0}", ex);
				throw WebServiceHelper.RaiseException("UserNoGroups", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Gets the client group info.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <param name="isManualAccess">Manual Access</param>
		/// <returns></returns>
		[WebMethod]
		public ClientGroupInfo GetClientGroupInfo(string sessionID, bool isManualAccess)
		{
			try
			{
				// Validate session
				string clientIP;
				string userName;
                Guid userID;
                List<Guid> adminGroupIDList;
                // isManualAccess is passed straight to ValidateSession, which alone decides how it
                // affects validation.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName, out userID, out adminGroupIDList))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

                // The group IDs the user may see come from the cache. The facade then builds the
                // group info restricted to those IDs.
                List<Guid> bufferredClientGroupID = UserCache.Current.GetBufferredClientGroupID(userID, adminGroupIDList);

				var businessFacade = new BusinessFacade(userName, clientIP);
                return businessFacade.GetClientGroupInfo(bufferredClientGroupID);
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error getting client group info: {0}", ex);
				throw WebServiceHelper.RaiseException("GetClientGroupInfo", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (SqlException ex)
			{
				Logger.Instance.Error(ex, "Error getting client group info: {0}", ex);
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("GetClientGroupInfo", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				throw WebServiceHelper.RaiseException("GetClientGroupInfo", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error getting client group info: {0}", ex);
				throw WebServiceHelper.RaiseException("GetClientGroupInfo", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Creates the top client group.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <param name="clientGroupInfo">The client group info.</param>
		/// <returns>The top client group ID.</returns>
		[WebMethod]
		public Guid CreateClientGroup(string sessionID, ClientGroupInfo clientGroupInfo)
		{
			try
			{
				// Validate session
				string clientIP;
				string userName;
				Guid userID;
			    SCHelper.AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out userID, out permission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// Check permission
				if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(SCHelper.FunctionEnum.ClNT))
				{
					// Creating groups requires the ClNT permission unless the user is "Admin".
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// The parent ID must still appear in UserCache's list of all groups; otherwise the
				// request fails with the parent-removed message.
				if (!UserCache.Current.AllGroupIDList.Contains(clientGroupInfo.PID))
				{
					throw new Exception(GlobalStrings.ParentGroupRemoved_Message);
				}

				// The user must be allowed to access the parent group. The message names the group
				// being created, not the parent.
				if (!UserCache.Current.CanAccessGroup(userID, clientGroupInfo.PID))
				{
					throw new Exception(string.Format(GlobalStrings.UnauthorizedAccessGroup_Message, clientGroupInfo.GroupName));
				}

                var businessFacade = new BusinessFacade(userName, clientIP);
                // The database insert supplies the new group's ID.
                Guid newGroupID = businessFacade.CreateClientGroup(clientGroupInfo);

                // The cache is updated only after the insert succeeds, recording the parent link
                // so that later AllGroupIDList and CanAccessGroup checks see the new group.
                UserCache.Current.AddGroup(newGroupID, clientGroupInfo.PID);
			    
				return newGroupID;
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error creating client group: {0}", ex);
				throw WebServiceHelper.RaiseException("CreateClientGroup", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (SqlException ex)
			{
				Logger.Instance.Error(ex, "Error creating client group: {0}", ex);
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("CreateClientGroup", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				throw WebServiceHelper.RaiseException("CreateClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error creating client group: {0}", ex);
				throw WebServiceHelper.RaiseException("CreateClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Imports the AD organizational unit to a client group.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <param name="domain">The domain.</param>
		/// <param name="ou">The OU.</param>
		/// <param name="parent"></param>
		[WebMethod]
		public void ImportOUToClientGroup(string sessionID, ADDomain domain, OrganizationUnit ou, ClientGroupInfo parent)
		{
			try
			{
				// Entry logging runs inside the try, so the finally block always pairs it with an
				// exit log. The {3} placeholder receives the method name.
				Logger.Instance.Debug("Entering \"{3}\" with parameters: domain - \"{0}\", ou - \"{1}\", parent - \"{2}\"",
					domain.Name, ou.Name, parent.GroupName, "ImportOUToClientGroup");

				// Validate session
				string clientIP;
				string userName;
				Guid userID;
			    SCHelper.AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out userID, out permission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// Check permission
				if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(SCHelper.FunctionEnum.ClNT))
				{
					// Importing an OU counts as group management, so it uses the same ClNT
					// permission as create, rename and delete.
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// Server is in domain
				if (!AppHelper.ServerIsInDomain)
				{
					throw new Exception(GlobalStrings.ServerNotInDomain_Message);
				}

				// The target parent must exist in the cache and be accessible to the user; these
				// checks mirror CreateClientGroup.
				if (!UserCache.Current.AllGroupIDList.Contains(parent.ID))
				{
					throw new Exception(GlobalStrings.ParentGroupRemoved_Message);
				}

				if (!UserCache.Current.CanAccessGroup(userID, parent.ID))
				{
					throw new Exception(string.Format(GlobalStrings.UnauthorizedAccessParentGroup_Message, parent.GroupName));
				}

				// Get domain admin info
				Logger.Instance.Debug("Get domain admin info");
				string domainAdminUserName;
				string domainAdminPassword;
				// The domain admin credentials are looked up for this session. A null or empty
				// user name stops the import with MyException number 1008.
				GetDomainAdminInfo(sessionID, out domainAdminUserName, out domainAdminPassword);
				if (string.IsNullOrEmpty(domainAdminUserName))
				{
					throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008);
				}

				List<ClientInfo> clients = null;
				// Formatting today's date as a short date and parsing it back drops the time part.
				// For example, a current time of 14:35 becomes 00:00 of the same day.
				DateTime lastOUSynchronizeReportingTime = DateTime.Parse(DateTime.Now.ToShortDateString());
				try
				{
                    // The facade fills this list through the ref argument with the groups the
                    // import added or deleted, each tagged with an Operation.
                    List<ClientGroupInfo> clientGroups = new List<ClientGroupInfo>();
					var businessFacade = new BusinessFacade(userName, clientIP);
                    clients = businessFacade.ImportOUToClientGroup(domain, domainAdminUserName, domainAdminPassword, ou, parent, false, lastOUSynchronizeReportingTime, ref clientGroups);

					Logger.Instance.Debug("Recieved client list from business layer: {0}", clients.Count());
				    // Each reported group operation is mirrored into UserCache: Add registers the
				    // group under its parent, Delete removes it, and any other operation is
				    // ignored.
				    for (int i = clientGroups.Count, j = 0; j < i; j++)
				    {
                        Logger.Instance.Debug("Executing operation \"{0}\" for \"{1}\"", clientGroups[j].Operation, clientGroups[j].GroupName);
				        switch (clientGroups[j].Operation)
				        {
				            case OperationEnum.Add:
                                UserCache.Current.AddGroup(clientGroups[j].ID, clientGroups[j].PID);
				                break;
                            case OperationEnum.Delete:
                                UserCache.Current.DeleteGroup(clientGroups[j].ID);
				                break;
				        }
				    }
				}
				catch (COMException ex)
				{
					// Exceptions thrown in this inner catch propagate to the outer handlers below,
					// so they are logged again and become faults. A MyException keeps number 1008
					// in that fault.
					Logger.Instance.Error(ex, "Error importing OU to client group: {0}", ex);

					// This specific COM error code is reported as the OU having been removed, with
					// the original exception kept as the inner exception.
					if (ex.ErrorCode == -2147016656)
					{
						throw new Exception(GlobalStrings.OURemoved_Message, ex);
					}

					// A server-down code is reported as the named domain being unreachable.
					if (ex.ErrorCode == (int)ADErrorCode.AD_SERVERDOWN)
					{
						throw new Exception(string.Format(GlobalStrings.DomainNotAccessible_Message, domain.Name), ex);
					}

					// Every other COM error is reported with the domain-admin-missing message and
					// number 1008.
					throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008, ex);
				}

				// Move Client Cache Record
				if (clients != null)
				{
					// Client cache updates happen only after the import and its group updates have
					// succeeded.
					if (clients.Count > 0)
					{
						foreach (ClientInfo c in clients)
						{
							// A client with an empty ClientVersion is treated as new and added to
							// ClientCache.
							if (string.IsNullOrEmpty(c.ClientVersion))
							{
								ClientCache.Current.AddClientToCache(c);
							}
							else
							{
								// A client with a version is looked up by x_ID. If it is found, it
								// is moved to its new group and takes the new DomainHostUUID; if
								// it is not cached, it is skipped.
								ClientInfo originalClient;
								if (ClientCache.Current.GetClientByID(c.x_ID, out originalClient))
								{
									ClientCache.Current.MoveClientToGroup(originalClient, c.GroupID.Value);
									originalClient.DomainHostUUID = c.DomainHostUUID;
								}
							}
						}
					}
				}
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error importing OU to client group: {0}", ex);
				throw WebServiceHelper.RaiseException("ImportOUToClientGroup", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (SqlException ex)
			{
				Logger.Instance.Error(ex, "Error importing OU to client group: {0}", ex);
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("ImportOUToClientGroup", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				throw WebServiceHelper.RaiseException("ImportOUToClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error importing OU to client group: {0}", ex);
				throw WebServiceHelper.RaiseException("ImportOUToClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			finally
			{
                // The exit is logged on every path, including after a fault has been thrown.
                Logger.Instance.Debug("Exiting \"{0}\"", "ImportOUToClientGroup");
			}
		}

		/// <summary>
		/// Modifies the name of the client group.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <param name="renameGroup">The client group info.</param>
		/// <param name="groupName">New group name.</param>
		[WebMethod]
		public void ModifyClientGroupName(string sessionID, ClientGroupInfo renameGroup, string groupName)
		{
			try
			{
				// Validate session
				string clientIP;
				string userName;
				Guid userID;
			    SCHelper.AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out userID, out permission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// Check permission
				if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(SCHelper.FunctionEnum.ClNT))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// The group being renamed is checked by ID against all known groups and reported
				// by its old name if missing.
				if (!UserCache.Current.AllGroupIDList.Contains(renameGroup.ID))
				{
					throw new Exception(string.Format(GlobalStrings.NotExistsClientGroup_Message, renameGroup.GroupName));
				}

				// Access is checked on the group itself, whereas DeleteClientGroupInfo checks the
				// parent.
				if (!UserCache.Current.CanAccessGroup(userID, renameGroup.ID))
				{
                    throw new Exception(string.Format(GlobalStrings.UnauthorizedAccessGroup_Message, renameGroup.GroupName));
                }

                var businessFacade = new BusinessFacade(userName, clientIP);
                // Only the database is updated; UserCache is not touched after a rename.
                businessFacade.ModifyClientGroupName(renameGroup, groupName, null);   
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error modifying client group name: {0}", ex);
				throw WebServiceHelper.RaiseException("ModifyClientGroupName", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (SqlException ex)
			{
				Logger.Instance.Error(ex, "Error modifying client group name: {0}", ex);
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("ModifyClientGroupName", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				throw WebServiceHelper.RaiseException("ModifyClientGroupName", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (ChangeConflictException ex)
            {
                // The LINQ to SQL update conflict is reported to the client with the
                // group-does-not-exist message. This catch must stay before the catch-all, because
                // C# rejects a handler for a derived type placed after one for its base type.
                Logger.Instance.Error(ex, "Error modifying client group name (the group may have been deleted by another user): {0}", ex);
                throw WebServiceHelper.RaiseException("ModifyClientGroupName", string.Format(GlobalStrings.NotExistsClientGroup_Message, renameGroup.GroupName), ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error modifying client group name: {0}", ex);
				throw WebServiceHelper.RaiseException("ModifyClientGroupName", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Deletes the client group info.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <param name="clientGroup">The unique client group instance.</param>
		[WebMethod]
		public void DeleteClientGroupInfo(string sessionID, ClientGroupInfo clientGroup)
		{
			try
			{
				// Validate session
				string clientIP;
				string userName;
				Guid userID;
			    SCHelper.AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out userID, out permission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// Check permission
				if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(SCHelper.FunctionEnum.ClNT))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// A null group is rejected only after the session and permission checks have
				// passed.
				if (clientGroup == null)
				{
					throw new Exception(GlobalStrings.ClientGroupNull_Message);
				}

				// Deletion is refused while the OU synchronisation flag is set.
				if (_isSynchronizingOU)
				{
					throw new Exception(GlobalStrings.OUSynchronizing_Message);
				}

				// A group already absent from the cache returns quietly, so deleting the same
				// group twice succeeds.
				if (!UserCache.Current.AllGroupIDList.Contains(clientGroup.ID))
				{
					return;
				}

                // Access is checked on the parent (PID), not on the group being deleted.
                if (!UserCache.Current.CanAccessGroup(userID, clientGroup.PID))
				{
                    throw new Exception(string.Format(GlobalStrings.UnauthorizedAccessParentGroup_Message, clientGroup.GroupName));
                }

                var businessFacade = new BusinessFacade(userName, clientIP);
                // Child IDs are read before the delete, while the subtree is still stored. The
                // list later drives the UserCache purge.
                var childrenGroupIDList = businessFacade.GetChildGroupByGroupID(clientGroup.ID, true);
				// The delete returns the clients it removed, and each of them is dropped from
				// ClientCache by x_ID.
				var result = businessFacade.DeleteClientGroupInfo(clientGroup, true);

				if (result != null && result.Count > 0)
				{
					foreach (var deleteClientInfo in result)
					{
						ClientCache.Current.RemoveClientFromCache(deleteClientInfo.x_ID);
					}
				}

			    // When the child list is null or empty, UserCache is left unchanged.
			    if (childrenGroupIDList != null && childrenGroupIDList.Count != 0)
                    UserCache.Current.DeleteGroups(childrenGroupIDList);
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error deleting client group: {0}", ex);
				throw WebServiceHelper.RaiseException("DeleteClientGroupInfo", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (SqlException ex)
			{
				Logger.Instance.Error(ex, "Error deleting client group: {0}", ex);
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("DeleteClientGroupInfo", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				throw WebServiceHelper.RaiseException("DeleteClientGroupInfo", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error deleting client group: {0}", ex);
				throw WebServiceHelper.RaiseException("DeleteClientGroupInfo", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Moves the clients to group.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <param name="clientInfo">The client info list.</param>
		/// <param name="clientGroupInfo">The destination client group info.</param>
		[WebMethod]
		public void MoveClientsToGroup(string sessionID, ClientInfo[] clientInfo, ClientGroupInfo clientGroupInfo)
		{
			try
			{
				// Validate session
				string clientIP;
				string userName;
				Guid userID;
				SCHelper.AdminPermission permission;
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out userID, out permission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// Check permission
				if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(SCHelper.FunctionEnum.ClTM))
				{
					// Moving clients or groups needs the ClTM permission rather than ClNT.
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// ValidateClientsExist runs before any access check on the destination or on the
				// clients' current groups.
				ValidateClientsExist(clientInfo);

				// A null destination skips this check and is later passed on as a null group ID.
				if (clientGroupInfo != null && !UserCache.Current.CanAccessGroup(userID, clientGroupInfo.ID))
				{
					throw new Exception(string.Format(GlobalStrings.UnauthorizedAccessGroup_Message, clientGroupInfo.GroupName));
				}

				if (clientInfo != null)
				{
					// Each non-null client is checked against the group ClientCache says it is in
					// now. Clients that are not cached or have no group pass. One denied client
					// fails the whole call before anything moves.
					foreach (ClientInfo c in clientInfo)
					{
						if (c == null)
						{
							continue;
						}

						ClientInfo cachedClient;
						if (ClientCache.Current.GetClientByID(c.x_ID, out cachedClient) && cachedClient.GroupID.HasValue
							&& !UserCache.Current.CanAccessGroup(userID, cachedClient.GroupID.Value))
						{
							throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
						}
					}
				}

				var businessFacade = new BusinessFacade(userName, clientIP);
				// The database is updated first and the cache second, each receiving its own list
				// built from the array.
				businessFacade.MoveClientsToGroup(clientInfo.ToList(), clientGroupInfo);

				// A null destination becomes a null Guid? group ID in the cache.
				ClientCache.Current.MoveClientsToGroup(clientInfo.ToList(), clientGroupInfo == null ? (Guid?)null : clientGroupInfo.ID);
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error moving clients to group: {0}", ex);
				throw WebServiceHelper.RaiseException("MoveClientsToGroup", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (SqlException ex)
			{
				Logger.Instance.Error(ex, "Error moving clients to group: {0}", ex);
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("MoveClientsToGroup", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				throw WebServiceHelper.RaiseException("MoveClientsToGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error moving clients to group: {0}", ex);
				throw WebServiceHelper.RaiseException("MoveClientsToGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Moves the client group.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <param name="childClientGroupInfo">The child client group info list.</param>
		/// <param name="parentClientGroupInfo">The parent client group info.</param>
		[WebMethod]
		public void MoveClientGroup(string sessionID, ClientGroupInfo childClientGroupInfo, ClientGroupInfo parentClientGroupInfo)
		{
			try
			{
				// Validate session
				string clientIP;
				string userName;
				Guid userID;
			    SCHelper.AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out userID, out permission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// Check permission
				if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(SCHelper.FunctionEnum.ClTM))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// Both the group being moved and its new parent must still exist in the cache.
				if (!UserCache.Current.AllGroupIDList.Contains(childClientGroupInfo.ID))
				{
					throw new Exception(string.Format(GlobalStrings.NotExistsClientGroup_Message, childClientGroupInfo.GroupName));
				}

				if (!UserCache.Current.AllGroupIDList.Contains(parentClientGroupInfo.ID))
				{
					throw new Exception(string.Format(GlobalStrings.NotExistsClientGroup_Message, parentClientGroupInfo.GroupName));
				}

				// The user needs access to the group's current parent and to the new parent.
				if (!UserCache.Current.CanAccessGroup(userID, childClientGroupInfo.PID))
				{
					throw new Exception(string.Format(GlobalStrings.UnauthorizedAccessParentGroup_Message, childClientGroupInfo.GroupName));
				}

				if (!UserCache.Current.CanAccessGroup(userID, parentClientGroupInfo.ID))
				{
					throw new Exception(string.Format(GlobalStrings.UnauthorizedAccessGroup_Message, parentClientGroupInfo.GroupName));
				}

                var businessFacade = new BusinessFacade(userName, clientIP);
				// The database move runs first, and the cache follows only if it succeeds.
				businessFacade.MoveGroup(childClientGroupInfo, parentClientGroupInfo);
                UserCache.Current.MoveGroup(childClientGroupInfo, parentClientGroupInfo);
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error moving client to group: {0}", ex);
				throw WebServiceHelper.RaiseException("MoveClientGroup", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (SqlException ex)
			{
				Logger.Instance.Error(ex, "Error moving client to group: {0}", ex);
				if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("MoveClientGroup", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				throw WebServiceHelper.RaiseException("MoveClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error moving client to group: {0}", ex);
				throw WebServiceHelper.RaiseException("MoveClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Gets the History Record settings.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <returns></returns>
		[WebMethod]
		public HistoryRecordSettings GetHistoryRecordSettings(string sessionID)
		{
			try
			{
				// Validate session
				string clientIP;
				string userName;
				// This overload returns only the IP and user name, and no permission check
				// follows.
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// The shared settings object from AppHelper is returned as it is.
				return AppHelper.HistoryRecordSettings;
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error getting history record settings: {0}", ex);
				// There is no SqlException handler here; any other failure reaches the catch-all
				// below.
				throw WebServiceHelper.RaiseException("GetHistoryRecordSettings", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error getting history record settings: {0}", ex);
				throw WebServiceHelper.RaiseException("GetHistoryRecordSettings", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		#endregion
	}
}
