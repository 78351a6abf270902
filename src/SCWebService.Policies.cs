/*
 * Exposes SOAP web methods that administer security policies: moving a client group's
 * agent-equipped clients onto a policy, reordering policy priorities, setting a policy's
 * deployment, checking whether a policy can be deleted, and adding ignore or exclusion paths to
 * policies. Nearly every public method follows the same path: validate the session, accept the
 * login "Admin" or a required permission, do the work through BusinessFacade and the shared
 * PolicyCache, ClientCache and UserCache singletons, and finally turn any exception into a SOAP
 * fault with WebServiceHelper.RaiseException. Methods that change stored policy data write the
 * database through BusinessFacade before touching the cache, then flag the caller's session with
 * RefreshPolicy. The client-based methods look up each client's current policy in ClientCache,
 * group the requested paths by that policy, and then call a per-policy helper once per policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Services;
using Microsoft.Web.Services3;

using SC.Common;
using DALRITRO.Server.Model;
using DALRITRO.Server.Business;
using SCHelper = SC.Common.SCHelper;
using SC.Common.Collections;

namespace DALRITRO.Server.WindowsService
{
	partial class SCWebService
	{
		/// <summary>
		/// Set the policy to all clients in the specific client group
		/// </summary>
		/// <param name="clientGroupInfo">Which client group to be set the policy</param>
		/// <param name="policyInfo">Need to want ot set policy information</param>
		[WebMethod()]
		public void SetPolicyToClientGroup
		(
			string sessionID,
			ClientGroupInfo clientGroupInfo,
			PolicyContentInfo policyInfo
		)
		{
			// Every failure below, including the validation failures, reaches one of the catch
			// blocks and leaves the method as a SOAP fault, never as a raw exception.
			try
			{
				string clientIP, loginName;
				Guid userID;
				SCHelper.AdminPermission userPermission;
				List<Guid> userGroupIDs;
				#region Validate
				// This overload also returns the user's ID and group IDs; the group IDs are needed
				// later to narrow the client list for the fixed group.
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(
					sessionID, out clientIP, out loginName, out userID, out userPermission, out userGroupIDs))
				{
					// MyException carries a number that the first catch block copies into the
					// fault, so the caller can tell an expired session from other errors.
					throw new MyException(
						GlobalStrings.SessionTimeout_Message,
						(int)WebServiceHelper.ExceptionNumber.SessionInvalid);
				}
				// The comparison ignores case, so "admin" or "ADMIN" also passes without the
				// SetClient permission; plain Exception is used here, so the fault carries no
				// number.
				if (!(string.Compare(loginName, "Admin", true) == 0 ||
					userPermission.HasPermission(SCHelper.FunctionEnum.SetClient)))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}
				// IndexOf returns -1 when the cached list of all group IDs lacks this ID, which
				// rejects groups that were deleted or never existed.
				if (UserCache.Current.AllGroupIDList.IndexOf(clientGroupInfo.ID) < 0)
				{
					throw new Exception(
						string.Format(GlobalStrings.NotExistsClientGroup_Message,
						clientGroupInfo.GroupName));
				}
				// The per-group access check is skipped only for one fixed group ID.
				// Guid.ToString() gives lowercase hex, so the case-insensitive comparison is what
				// lets it match the uppercase literal.
				if (string.Compare(clientGroupInfo.ID.ToString(),
					"00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1", true) != 0)
				{
					if (UserCache.Current.CanAccessGroup(userID, clientGroupInfo.ID) == false)
					{
						throw new Exception(
							string.Format(GlobalStrings.UnauthorizedAccessGroup_Message,
							clientGroupInfo.GroupName));
					}
				}
				#endregion

				// The facade is built from the validated login and IP, so database work and audit
				// entries are attributed to this caller.
				BusinessFacade businessFacade = new BusinessFacade(loginName, clientIP);
				//Retrieve the full group name by group id.
				string groupName = businessFacade.GetGroupFullPath(clientGroupInfo.ID);
				// A null or empty full path is treated the same as an unknown group and ends in
				// the NotExistsClientGroup fault at the bottom.
				if (!string.IsNullOrEmpty(groupName))
				{
					IList<ClientInfo> clientList =
						businessFacade.GetClientInfosByClientGroup(clientGroupInfo.ID);
					// For the fixed group, a user outside the all-groups role keeps only the
					// clients whose GroupID is among the groups that user may access; other users
					// get the unfiltered list.
					if (string.Compare(clientGroupInfo.ID.ToString(),
							"00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1", true) == 0 && !UserCache.Current.isAllGroupsRole(userID))
					{
						List<Guid> allAccessGroup = UserCache.Current.GetBufferredClientGroupID(userID, userGroupIDs);
						clientList = clientList.Where(clients => (
							   allAccessGroup.Contains(clients.GroupID.Value))).ToList();
					}
					// A null list, an empty list, and a list with no agent-equipped clients all
					// end in the same GroupHasNoClient fault.
					if (clientList != null)
					{
						int count = clientList.Count;
						if (count > 0)
						{
							//Remove the CLIENT without agent installed
							IList<Guid> realClientList = new List<Guid>();
							// A client counts as real when either version field is set. Example:
							// with three clients, where one has ClientVersion, one has only
							// ManagedClientVersion and one has neither, two IDs are kept.
							for (int i = 0; i < count; i++)
							{
								if (clientList[i].ClientVersion != null ||
									clientList[i].ManagedClientVersion != null)
								{
									realClientList.Add(clientList[i].x_ID);
								}
							}
							if (realClientList.Count > 0)
							{
								// The policy is checked and applied first; the audit entry is
								// written only if this call returns without throwing.
								this.SetPolicyToClient(realClientList, policyInfo);

								// The logged text uses the full group path from GetGroupFullPath,
								// not the short GroupName sent by the client.
								new BusinessFacade(loginName, clientIP).LogAdminEvent(
									AdminEventCategoryEnum.ClientGroup,
									AdminEventEnum.SetPolicyToClientGroup,
									string.Format("Switch client group [{0}] to policy [{1}].",
									groupName, policyInfo.Name));
							}
							else
							{
								throw new MyException(
									string.Format(
									GlobalStrings.GroupHasNoClient_Message,
									clientGroupInfo.GroupName),
									(int)WebServiceHelper.ExceptionNumber.ServerError);
							}
						}
						else
						{
							throw new MyException(
								string.Format(GlobalStrings.GroupHasNoClient_Message,
								clientGroupInfo.GroupName),
								(int)WebServiceHelper.ExceptionNumber.ServerError);
						}
					}
					else
					{
						throw new MyException(
							string.Format(GlobalStrings.GroupHasNoClient_Message,
							clientGroupInfo.GroupName),
							(int)WebServiceHelper.ExceptionNumber.ServerError);
					}
				}
				else
				{
					throw new MyException(
						string.Format(GlobalStrings.NotExistsClientGroup_Message,
						clientGroupInfo.GroupName),
						(int)WebServiceHelper.ExceptionNumber.ServerError);
				}
			}
			catch (MyException ex)
			{
				// The logger's format placeholder receives the exception object itself.
				Logger.Instance.Error(ex, "Error setting policy for client group: {0}", ex);
				// This overload of RaiseException keeps the MyException number, such as
				// SessionInvalid or ServerError, in the fault.
				throw WebServiceHelper.RaiseException(
					"SetPolicyToClientGroup", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				Logger.Instance.Error(ex, "Error setting policy for client group: {0}", ex);
				// These five SQL error numbers, all connection or server-level failures, are
				// reported under the single SQLServerErr number; any other SQL error is raised
				// without a number.
				if (ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotFoundSQL ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotAccess ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNoUser ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.NetBiosError ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.DuplicateServer)
				{
					throw WebServiceHelper.RaiseException(
						"SetPolicyToClientGroup", ex.Message,
						(int)WebServiceHelper.ExceptionNumber.SQLServerErr,
						ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException(
						"SetPolicyToClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch (Exception ex)
			{
				// This block catches the plain Exceptions thrown for authorization and
				// group-access failures, along with anything unexpected.
				Logger.Instance.Error(ex, "Error setting policy for client group: {0}", ex);
				throw WebServiceHelper.RaiseException(
					"SetPolicyToClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Checks that the policy still exists in PolicyCache and is enabled before changing
		/// anything, so a missing or disabled policy throws MyException and no client's policy ID
		/// is touched. It then hands all client IDs, the policy ID and the policy version to
		/// ClientCache in one call.
		/// </summary>
		private void SetPolicyToClient(IList<Guid> clientList, PolicyContentInfo policyInfo)
		{
			ValidatePolicyDeployment(policyInfo.x_ID);

			ClientCache.Current.ResetClientPolicyID(
				clientList,
				policyInfo.x_ID, policyInfo.x_Version,
				true);
		}

		/// <summary>
		/// Saves new priorities through BusinessFacade, then updates the cached PolicyContent of
		/// each listed policy, and finally flags the session to refresh policies. Requires the
		/// ModifyPolicyList permission unless the login is Admin.
		/// </summary>
		[WebMethod()]
		public void ResetPolicyPriority
		(
			string sessionID,
			SerializableDictionary<Guid, int> newPolivyPriority
		)
		{
			try
			{
				string clientIP, loginName;
				SCHelper.AdminPermission userPermission;
				// This overload returns no user ID or group IDs, because this method applies no
				// per-group checks.
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(
					sessionID, out clientIP, out loginName, out userPermission))
				{
					throw new MyException(
						GlobalStrings.SessionTimeout_Message,
						(int)WebServiceHelper.ExceptionNumber.SessionInvalid);
				}
				if (!(string.Compare(loginName, "Admin", true) == 0 ||
					userPermission.HasPermission(SCHelper.FunctionEnum.ModifyPolicyList)))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				BusinessFacade businessFacade = new BusinessFacade(loginName, clientIP);
				// The database is written first, so if it throws, the catch blocks run and the
				// cached priorities keep their old values.
				businessFacade.ResetPolicyPriority(newPolivyPriority, true);

				// Only priorities that differ are assigned. Example: given {A:1, B:2} while the
				// cache holds A=2 and B=2, only A is set, to 1.
				foreach (Guid policyID in newPolivyPriority.Keys)
				{
					if (PolicyCache.Current.GetPolicyByID(policyID).PolicyContent.Priority
						!=
						newPolivyPriority[policyID])
					{
						PolicyCache.Current.GetPolicyByID(policyID).PolicyContent.Priority =
							newPolivyPriority[policyID];
					}
				}

				// This marks the caller's session with RefreshPolicy after both the database and
				// the cache have been updated.
				DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshPolicy);
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error resetting policy priority: {0}", ex);
				throw WebServiceHelper.RaiseException(
					"ResetPolicyPriority", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(System.Data.Linq.ChangeConflictException ex)
			{
				// LINQ to SQL raises ChangeConflictException when rows being updated have changed
				// or are gone; the fault replaces its text with the NotExistsPolicies message.
				Logger.Instance.Error(ex,
					"Error resetting policy priority (one or more of the policies may have been removed by another user): {0}",
					ex);
				throw WebServiceHelper.RaiseException(
					"ResetPolicyPriority",
					GlobalStrings.NotExistsPolicies_Message,
					ex.Source,
					WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				Logger.Instance.Error(ex, "Error resetting policy priority: {0}", ex);
				// These are the same five connection-level SQL numbers, mapped to SQLServerErr as
				// in the other methods.
				if (ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotFoundSQL ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotAccess ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNoUser ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.NetBiosError ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.DuplicateServer)
				{
					throw WebServiceHelper.RaiseException(
						"ResetPolicyPriority", ex.Message,
						(int)WebServiceHelper.ExceptionNumber.SQLServerErr,
						ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException(
						"ResetPolicyPriority", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error resetting policy priority: {0}", ex);
				throw WebServiceHelper.RaiseException(
					"ResetPolicyPriority", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Shared precondition check used before a policy is applied or deployed. A policy missing
		/// from PolicyCache gives the RemovePolicy message, a disabled one gives the DisablePolicy
		/// message, and both are MyException with ServerError, so callers' first catch block keeps
		/// that number in the fault.
		/// </summary>
		private void ValidatePolicyDeployment(Guid policyID)
		{
			#region Check Policy Validate
			PolicyInfo policyInfo = PolicyCache.Current.GetPolicyByID(policyID);
			if (policyInfo != null)
			{
				if (!policyInfo.PolicyContent.IsEnabled)
				{
					throw new MyException(GlobalStrings.DisablePolicy_Message, (int)WebServiceHelper.ExceptionNumber.ServerError);
				}
			}
			else
			{
				throw new MyException(GlobalStrings.RemovePolicy_Message, (int)WebServiceHelper.ExceptionNumber.ServerError);
			}
			#endregion
		}

		/// <summary>
		/// Deploys a policy: checks the session and AddPolicy permission, checks whether the user
		/// may target all clients, confirms the policy exists and is enabled, then writes the
		/// deployment to the database and to PolicyCache before flagging the session to refresh
		/// policies.
		/// </summary>
		[WebMethod()]
		public void SetPolicyDeployment
		(
			string sessionID,
			PolicyContentInfo policyInfo,
			PolicyDeploymentInfo deploymentInfo
		)
		{
			try
			{
				string clientIP, loginName;
				SCHelper.AdminPermission userPermission;
				Guid userID;
				// This overload returns the user ID, which the all-clients role check below needs.
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(
					sessionID, out clientIP, out loginName, out userID, out userPermission))
				{
					throw new MyException(
						GlobalStrings.SessionTimeout_Message,
						(int)WebServiceHelper.ExceptionNumber.SessionInvalid);
				}
				if (!(string.Compare(loginName, "Admin", true) == 0 ||
					userPermission.HasPermission(SCHelper.FunctionEnum.AddPolicy)))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// This check does not look at the login name, so even the Admin login is refused
				// an all-clients deployment unless its user is in the all-groups role.
				if (!UserCache.Current.isAllGroupsRole(userID) && deploymentInfo.IsAllClients)
				{
					throw new Exception(GlobalStrings.CannotDeployToAllClients_Message);
				}
				// Validation runs before the facade is created, so a missing or disabled policy
				// causes no database write.
				ValidatePolicyDeployment(policyInfo.x_ID);

				// The database is updated before the cache, so a failed database call leaves the
				// cached deployment unchanged.
				BusinessFacade businessFacade = new BusinessFacade(loginName, clientIP);
				businessFacade.SetPolicyDeployment(policyInfo, deploymentInfo);
				// The cache receives the same policy ID and version along with the deployment that
				// was just stored.
				PolicyCache.Current.SetPolicyDeployment(
					policyInfo.x_ID, policyInfo.x_Version, deploymentInfo);
				DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshPolicy);
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error setting policy deployment: {0}", ex);
				throw WebServiceHelper.RaiseException(
					"SetPolicyDeployment", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.Linq.ChangeConflictException ex)
			{
				Logger.Instance.Error(ex,
					"Error setting policy deployment (the policy may have been removed by another user): {0}",
					ex);
				throw WebServiceHelper.RaiseException(
					"SetPolicyDeployment",
					GlobalStrings.NotExistsPolicy_Message,
					ex.Source,
					WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				Logger.Instance.Error(ex, "Error setting policy deployment: {0}", ex);
				if (ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotFoundSQL ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotAccess ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNoUser ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.NetBiosError ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.DuplicateServer)
				{
					throw WebServiceHelper.RaiseException(
						"SetPolicyDeployment", ex.Message,
						(int)WebServiceHelper.ExceptionNumber.SQLServerErr,
						ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException(
						"SetPolicyDeployment", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error setting policy deployment: {0}", ex);
				throw WebServiceHelper.RaiseException(
					"SetPolicyDeployment", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Convenience overload for callers that need only the yes/no answer; it discards the
		/// status code.
		/// </summary>
		private bool CanDeletePoicy(Guid policyID)
		{
			int notImportent;
			return CanDeletePoicy(policyID, out notImportent);
		}

		/// <summary>
		/// Sets status to Installing when the policy matches _installingPolicyID, to UsingByClient
		/// when PolicyCache refuses deletion, and to Nomal otherwise. The installing check runs
		/// first, so it wins even when the cache would allow deletion.
		/// </summary>
		private bool CanDeletePoicy(Guid policyID, out int status)
		{
			status = (int)PolicyWillDeleteStatus.Nomal;
			// _installingPolicyID is an instance field of this class, so this answer depends on
			// state shared with the code that sets it.
			if (_installingPolicyID != null && _installingPolicyID == policyID)
			{
				status = (int)PolicyWillDeleteStatus.Installing;
				return false;
			}
			// Whether a policy is still in use is decided entirely by PolicyCache; status changes
			// only when that answer is false.
			bool ret = PolicyCache.Current.CanDeletePoicy(policyID);
			if (ret == false)
			{
				status = (int)PolicyWillDeleteStatus.UsingByClient;
			}
			return ret;
		}

		/// <summary>
		/// Web method that answers whether a policy can be deleted. It validates only the session,
		/// and it throws for the default policy instead of returning false.
		/// </summary>
		[WebMethod()]
		public bool CanDeletePoicy
		(
			string sessionID,
			Guid policyID
		)
		{
			try
			{
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID))
				{
					throw new MyException(
						GlobalStrings.SessionTimeout_Message,
						(int)WebServiceHelper.ExceptionNumber.SessionInvalid);
				}
				// The default policy produces a MyException whose message is formatted with
				// "removed or disabled", so the caller receives a numbered ServerError fault
				// instead of a false result.
				if (PolicyCache.Current.IsDefaultPolicy(policyID))
				{
					throw new MyException(string.Format(
						GlobalStrings.OperationDefaultPolicy_Message,
						"removed or disabled"),
						(int)WebServiceHelper.ExceptionNumber.ServerError);
				}

				int notImportent;
				// The status code is dropped here; only the boolean reaches the caller.
				return CanDeletePoicy(policyID, out notImportent);
			}
			catch (MyException ex)
			{
				// This method has no SQL or change-conflict catch block, so those errors fall
				// through to the general catch below and are raised without a number.
				Logger.Instance.Error(ex, "Error checking if the policy {0} can be deleted: {1}", policyID, ex);
				throw WebServiceHelper.RaiseException(
					"CanDeletePoicy", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error checking if the policy {0} can be deleted: {1}", policyID, ex);
				throw WebServiceHelper.RaiseException(
					"CanDeletePoicy", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Add ignore object to policy
		/// </summary>
		/// <param name="policyID"></param>
		/// <param name="objectPath"></param>
		[WebMethod()]
		public void AddIgnoreObjectToPolicy
		(
			string sessionID,
			Guid policyID,
			string[] objectPath
		)
		{
			// Only the session and AddPolicy checks happen here; the actual change is done by the
			// helper.
			try
			{
				string clientIP, loginName;
				SCHelper.AdminPermission userPermission;
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(
					sessionID, out clientIP, out loginName, out userPermission))
				{
					throw new MyException(
						GlobalStrings.SessionTimeout_Message,
						(int)WebServiceHelper.ExceptionNumber.SessionInvalid);
				}
				if (!(string.Compare(loginName, "Admin", true) == 0 ||
					userPermission.HasPermission(SCHelper.FunctionEnum.AddPolicy)))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// Permission and session checks are done here. The helper receives the already
				// validated login and client IP for logging and processing.
				this.AddSOLSALIXIgnoreObjectToPolicy(
					sessionID, loginName, clientIP, policyID, objectPath);
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error adding ignored object to policy {0}: {1}", policyID, ex);
				throw WebServiceHelper.RaiseException(
					"AddIgnoreObjectToPolicy", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.Linq.ChangeConflictException ex)
			{
				// A change conflict is reported with the NotExistsPolicy message in place of the
				// LINQ exception text.
				Logger.Instance.Error(ex,
					"Error adding ignored object to policy {0} (the policy may have been removed by another user): {1}",
					policyID,
					ex);
				throw WebServiceHelper.RaiseException(
					"AddIgnoreObjectToPolicy",
					GlobalStrings.NotExistsPolicy_Message,
					ex.Source,
					WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				Logger.Instance.Error(ex, "Error adding ignored object to policy {0}: {1}", policyID, ex);
				// As in the other methods, connection-level SQL failures become SQLServerErr and
				// the rest keep only their message.
				if (ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotFoundSQL ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotAccess ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNoUser ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.NetBiosError ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.DuplicateServer)
				{
					throw WebServiceHelper.RaiseException(
						"AddIgnoreObjectToPolicy", ex.Message,
						(int)WebServiceHelper.ExceptionNumber.SQLServerErr,
						ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException(
						"AddIgnoreObjectToPolicy", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error adding ignored object to policy {0}: {1}", policyID, ex);
				throw WebServiceHelper.RaiseException(
					"AddIgnoreObjectToPolicy", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Add exclusion object to policy
		/// </summary>
		/// <param name="policyID"></param>
		/// <param name="objectPath"></param>
		[WebMethod()]
		public void AddExclusionObjectToPolicy
		(
			string sessionID,
			Guid policyID,
			string[] objectPath
		)
		{
			// Same session and AddPolicy checks as the ignore-object method; only the helper
			// called differs.
			try
			{
				string clientIP, loginName;
				SCHelper.AdminPermission userPermission;
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(
					sessionID, out clientIP, out loginName, out userPermission))
				{
					throw new MyException(
						GlobalStrings.SessionTimeout_Message,
						(int)WebServiceHelper.ExceptionNumber.SessionInvalid);
				}
				if (!(string.Compare(loginName, "Admin", true) == 0 ||
					userPermission.HasPermission(SCHelper.FunctionEnum.AddPolicy)))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// Calls the overload with login and client IP, not this web method itself. The argument
				// lists differ, so the call does not recurse.
				this.AddExclusionObjectToPolicy(
					sessionID, loginName, clientIP, policyID, objectPath);
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error adding exclusion object to policy {0}: {1}", policyID, ex);
				throw WebServiceHelper.RaiseException(
					"AddExclusionObjectToPolicy", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.Linq.ChangeConflictException ex)
			{
				Logger.Instance.Error(ex,
					"Error adding exclusion object to policy {0} (the policy may have been deleted by another user): {1}",
					policyID,
					ex);
				// A change conflict reaches the caller as the NotExistsPolicy message, whatever
				// text the LINQ exception held.
				throw WebServiceHelper.RaiseException(
					"AddExclusionObjectToPolicy",
					GlobalStrings.NotExistsPolicy_Message,
					ex.Source,
					WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				Logger.Instance.Error(ex, "Error adding exclusion object to policy {0}: {1}", policyID, ex);
				if (ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotFoundSQL ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotAccess ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNoUser ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.NetBiosError ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.DuplicateServer)
				{
					throw WebServiceHelper.RaiseException(
						"AddExclusionObjectToPolicy", ex.Message,
						(int)WebServiceHelper.ExceptionNumber.SQLServerErr,
						ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException(
						"AddExclusionObjectToPolicy", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error adding exclusion object to policy {0}: {1}", policyID, ex);
				throw WebServiceHelper.RaiseException(
					"AddExclusionObjectToPolicy", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Takes parallel arrays where objectPath[i] belongs to clientInfoArray[i]. It finds each
		/// client's current policy in ClientCache, groups the paths by policy, and adds each group
		/// to its policy in a single helper call. Any client missing from the cache aborts the call
		/// before any policy is changed.
		/// </summary>
		[WebMethod()]
		public void AddIgnoreObjectToClientPolicy
		(
			string sessionID,
			ClientInfo[] clientInfoArray,
			string[] objectPath
		)
		{
			try
			{
				string clientIP, loginName;
				SCHelper.AdminPermission userPermission;
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(
					sessionID, out clientIP, out loginName, out userPermission))
				{
					throw new MyException(
						GlobalStrings.SessionTimeout_Message,
						(int)WebServiceHelper.ExceptionNumber.SessionInvalid);
				}
				if (!(string.Compare(loginName, "Admin", true) == 0 ||
					userPermission.HasPermission(SCHelper.FunctionEnum.AddPolicy)))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// Null arrays end the call quietly, after the session and permission checks, with
				// no fault.
				if (clientInfoArray == null || objectPath == null) return;
				int count = clientInfoArray.Length;
				// Arrays of different lengths cannot be paired index by index, so the call also
				// returns quietly without changing anything.
				if (count != objectPath.Length) return;

				//because onr policy can be effect to more thean one clients
				//We group by the clients effect to the same policy
				Dictionary<Guid, List<string>> policyAndPathList = new Dictionary<Guid, List<string>>();
				//Check the clients
				ClientInfo cachedClient;
				int badClientCount = 0;
				StringBuilder badMachineName = new StringBuilder();
				List<Guid> unknownClientIDs = new List<Guid>();
				for (int i = 0; i < count; i++)
				{
					// unknownClientIDs holds only IDs already found missing from the cache, so each
					// unknown client is counted once. A known client that repeats in the array
					// adds its path again for every occurrence.
					if (!unknownClientIDs.Contains(clientInfoArray[i].x_ID))
					{
						if (ClientCache.Current.GetClientByID(clientInfoArray[i].x_ID, out cachedClient))
						{
							// The grouping key is the policy recorded on the cached client, not
							// anything in the ClientInfo sent by the caller. Example: clients A
							// and B on policy P and C on Q, with paths a, b, c, give {P:[a,b],
							// Q:[c]}.
							if (policyAndPathList.ContainsKey(cachedClient.x_PolicyID.Value))
							{
								policyAndPathList[cachedClient.x_PolicyID.Value].Add(objectPath[i]);
							}
							else
							{
								List<string> pathList = new List<string>();
								pathList.Add(objectPath[i]);
								policyAndPathList.Add(cachedClient.x_PolicyID.Value, pathList);
							}
						}
						else
						{
							unknownClientIDs.Add(clientInfoArray[i].x_ID);
							badClientCount++;
							// Only the first ten unknown host names are collected; the eleventh
							// unknown client stops the scan without adding its name.
							if (badClientCount > 10)
							{
								break;
							}
							else
							{
								badMachineName.AppendFormat("{0},", clientInfoArray[i].HostName);
							}
						}
					}
				}
				if (badClientCount > 0)
				{
					// Removes the trailing comma. Example: two unknown hosts build "h1,h2," which
					// becomes "h1,h2"; with eleven unknown clients, ten names remain and "..." is
					// appended.
					badMachineName.Length--;
					if (badClientCount > 10)
					{
						badMachineName.Append("...");
					}
					// The count chooses the verb suffix, " has" for one client and "s have" for
					// more, and is passed as the second format argument.
					throw new Exception(string.Format(
						GlobalStrings.ExcludeObject_Message,
						badMachineName.ToString(),
						(badClientCount == 1 ? " has" : "s have")));
				}
				//Update files
				count = policyAndPathList.Count;
				// Keys and Values of a Dictionary enumerate in matching order, so ElementAt(i) on
				// each gives a policy and its own path list.
				for (int i = 0; i < count; i++)
				{
					// If one helper call throws, the loop stops and the remaining policies are not
					// processed.
					AddSOLSALIXIgnoreObjectToPolicy(sessionID, loginName, clientIP,
						policyAndPathList.Keys.ElementAt(i),
						policyAndPathList.Values.ElementAt(i).ToArray());
				}
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, "Error adding ignore object to client policy: {0}",
					ex);
				throw WebServiceHelper.RaiseException(
					"AddIgnoreObjectToClientPolicy", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.Linq.ChangeConflictException ex)
			{
				Logger.Instance.Error(ex,
					"Error adding ignore object to client policy (the policy may have been removed by another user): {0}",
					ex);
				throw WebServiceHelper.RaiseException(
					"AddIgnoreObjectToClientPolicy",
					GlobalStrings.NotExistsPolicy_Message,
					ex.Source,
					WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				Logger.Instance.Error(ex, "Error adding ignore object to client policy: {0}", ex);
				if (ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotFoundSQL ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotAccess ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNoUser ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.NetBiosError ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.DuplicateServer)
				{
					throw WebServiceHelper.RaiseException(
						"AddIgnoreObjectToClientPolicy", ex.Message,
						(int)WebServiceHelper.ExceptionNumber.SQLServerErr,
						ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException(
						"AddIgnoreObjectToClientPolicy", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Error adding ignore object to client policy: {0}", ex);
				throw WebServiceHelper.RaiseException(
					"AddIgnoreObjectToClientPolicy", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		#region MELRETRO

		[WebMethod()]
		public void AddMELRETROExclusionToPolicy
		(
			string sessionID,
			Guid policyID,
			string[] objectPath
		)
		{
			// Every catch block uses this format string, which has two placeholders: the policy ID
			// and the exception.
			string msgFormat = "Error adding ignored object to policy {0}: {1}";
			// Reflection supplies this method's own name, which becomes the method name in every
			// fault raised below.
			string methodName = MethodBase.GetCurrentMethod().Name;
			
			try
			{
				string clientIP, loginName;
				SCHelper.AdminPermission userPermission;

				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(
					sessionID, out clientIP, out loginName, out userPermission))
				{
					throw new MyException(
						GlobalStrings.SessionTimeout_Message,
						(int)WebServiceHelper.ExceptionNumber.SessionInvalid);
				}

				if (!(string.Compare(loginName, "Admin", true) == 0 ||
					userPermission.HasPermission(SCHelper.FunctionEnum.AddPolicy)))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// All path handling for this policy is delegated, passing the validated login and
				// client IP.
				this.AddMELRETROExclusionToPolicyObject(sessionID,
					loginName, clientIP, policyID, objectPath);
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, msgFormat, policyID, ex);
				
				throw WebServiceHelper.RaiseException(
					methodName, ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.Linq.ChangeConflictException ex)
			{
				// The note is appended to the policy ID so it fills the first placeholder, leaving
				// the exception for the second.
				Logger.Instance.Error(ex,
					msgFormat,
					policyID + " (the policy may have been removed by another user)", ex);
				
				throw WebServiceHelper.RaiseException(
					methodName,
					GlobalStrings.NotExistsPolicy_Message,
					ex.Source,
					WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				// Connection-level SQL numbers map to SQLServerErr; other SQL errors keep only
				// their message.
				Logger.Instance.Error(ex, msgFormat, policyID, ex);
				
				if (ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotFoundSQL ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotAccess ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNoUser ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.NetBiosError ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.DuplicateServer)
				{
					throw WebServiceHelper.RaiseException(
						methodName, ex.Message,
						(int)WebServiceHelper.ExceptionNumber.SQLServerErr,
						ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException(
						methodName, ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, msgFormat, policyID, ex);
				
				throw WebServiceHelper.RaiseException(
					methodName, ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Works like AddIgnoreObjectToClientPolicy, but adds exclusions through
		/// AddMELRETROExclusionToPolicyObject and takes its fault name from reflection.
		/// </summary>
		[WebMethod()]
		public void AddMELRETROExclusionToClientPolicy
		(
			string sessionID,
			ClientInfo[] clientInfoArray,
			string[] objectPath
		)
		{
			// This format string has one placeholder, which the catch blocks fill with the
			// exception.
			string msgFormat = "Error adding exclusion object to client policy: {0}";
			string methodName = MethodBase.GetCurrentMethod().Name;
			
			try
			{
				// Here the input checks come before session validation, so null or mismatched
				// arrays return without any session or permission check being made.
				if (clientInfoArray == null || objectPath == null) return;
				
				int count = clientInfoArray.Length;
				
				if (count != objectPath.Length) return;

				string clientIP, loginName;
				SCHelper.AdminPermission userPermission;
				
				if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(
					sessionID, out clientIP, out loginName, out userPermission))
				{
					throw new MyException(
						GlobalStrings.SessionTimeout_Message,
						(int)WebServiceHelper.ExceptionNumber.SessionInvalid);
				}

				if (!(string.Compare(loginName, "Admin", true) == 0 ||
					userPermission.HasPermission(SCHelper.FunctionEnum.AddPolicy)))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				//because onr policy can be effect to more thean one clients
				//We group by the clients effect to the same policy
				Dictionary<Guid, List<string>> policyAndPathList =
					new Dictionary<Guid, List<string>>();
				
				//Check the clients
				ClientInfo cachedClient;
				int badClientCount = 0;
				StringBuilder badMachineName = new StringBuilder();
				List<Guid> unknownClientIDs = new List<Guid>();
				
				// Groups paths by each cached client's policy; unknown clients are recorded once
				// each, and the scan stops at the eleventh.
				for (int i = 0; i < count; i++)
				{
					if (!unknownClientIDs.Contains(clientInfoArray[i].x_ID))
					{
						if (ClientCache.Current.GetClientByID(clientInfoArray[i].x_ID, out cachedClient))
						{
							if (policyAndPathList.ContainsKey(cachedClient.x_PolicyID.Value))
							{
								policyAndPathList[cachedClient.x_PolicyID.Value].Add(objectPath[i]);
							}
							else
							{
								List<string> pathList = new List<string>();
								pathList.Add(objectPath[i]);
								policyAndPathList.Add(cachedClient.x_PolicyID.Value, pathList);
							}
						}
						else
						{
							unknownClientIDs.Add(clientInfoArray[i].x_ID);
							badClientCount++;
							if (badClientCount > 10)
							{
								break;
							}
							else
							{
								badMachineName.AppendFormat("{0},", clientInfoArray[i].HostName);
							}
						}
					}
				}
				
				if (badClientCount > 0)
				{
					// Drops the trailing comma left by the last host name appended; more than ten
					// unknown clients also get "...".
					badMachineName.Length--;
					
					if (badClientCount > 10)
					{
						badMachineName.Append("...");
					}
					
					// Throwing here means no policy receives any path when even one client is
					// unknown.
					throw new Exception(string.Format(
						GlobalStrings.ExcludeObject_Message,
						badMachineName.ToString(),
						(badClientCount == 1 ? " has" : "s have")));
				}
				
				//Update files
				count = policyAndPathList.Count;
				
				// Each policy and its path list are applied in one helper call per policy, paired
				// by Dictionary's matching key and value order.
				for (int i = 0; i < count; i++)
				{
					AddMELRETROExclusionToPolicyObject(sessionID, loginName, clientIP,
						policyAndPathList.Keys.ElementAt(i),
						policyAndPathList.Values.ElementAt(i).ToArray());
				}
			}
			catch (MyException ex)
			{
				Logger.Instance.Error(ex, msgFormat, ex);
				
				throw WebServiceHelper.RaiseException(
					methodName, ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.Linq.ChangeConflictException ex)
			{
				// The conflict note and the exception text are joined into one string that fills
				// the single placeholder.
				Logger.Instance.Error(ex,
					msgFormat,
					" (the policy may have been removed by another user) - " + ex);
				
				throw WebServiceHelper.RaiseException(
					methodName,
					GlobalStrings.NotExistsPolicy_Message,
					ex.Source,
					WebServiceHelper.FaultCode.ServerFault);
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				Logger.Instance.Error(ex, msgFormat, ex);
				
				// As elsewhere, the five connection-level SQL numbers are reported as
				// SQLServerErr.
				if (ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotFoundSQL ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNotAccess ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.ServerNoUser ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.NetBiosError ||
					ex.Number == (int)WebServiceHelper.ExceptionNumber.DuplicateServer)
				{
					throw WebServiceHelper.RaiseException(
						methodName, ex.Message,
						(int)WebServiceHelper.ExceptionNumber.SQLServerErr,
						ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException(
						methodName, ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, msgFormat, ex);
				
				throw WebServiceHelper.RaiseException(
					methodName, ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		#endregion
	}
}
