/*
 * Handles console requests for client logs, client commands and client install packages. The
 * requests are: clear or read a client's system and security logs, send scan or other commands to
 * chosen clients or to a whole client group, send restore commands, and build a zipped client
 * installation package. Each web method first validates the session through Session.Current and
 * throws MyException with SessionIDExpired if it fails. Methods that change clients or build
 * packages also check a function permission, unless the user name is "Admin" in any letter case.
 * The work itself goes to a fresh BusinessFacade. Command paths afterwards flag each targeted
 * client in ClientCache. Errors are logged, then raised through WebServiceHelper.RaiseException as
 * server faults.
 */
namespace DALRITRO.Server.WindowsService
{
    #region Using directives
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.IO;
    using System.Web.Services.Protocols;
    using System.Web.Services;
    using DALRITRO.Server.WindowsService;
    using DALRITRO.Server.Business;
    using DALRITRO.Server.Business.Licensing;
    using DALRITRO.Server.Model;
    using SC.Common;
    using Microsoft.Web.Services3;
    using SCHelper = SC.Common.SCHelper;
    #endregion

    public partial class SCWebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Delete client system log table
        /// </summary>
        [WebMethod]
        public void DeleteSystemLog(string sessionID, Guid clientID)
        {
            // Clears the system log of one cached client. It needs a valid session, plus the
            // ViewInformation permission for any user other than "Admin".
            try
            {
                string userName, ip;
                SCHelper.AdminPermission adminPermission;
                // This overload hands back the caller's IP, user name and permission set. These
                // feed the permission check and the BusinessFacade that records who did the
                // deletion.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out adminPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The comparison ignores case, so "admin" or "ADMIN" also skips the permission
                // check.
                if (string.Compare(userName, "Admin", true) != 0 && !adminPermission.HasPermission(SCHelper.FunctionEnum.ViewInformation))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                ClientInfo client;

                // The client must already be in ClientCache. Otherwise a plain Exception is
                // thrown, which reaches the last catch and becomes a fault with no error number.
                if (ClientCache.Current.GetClientByID(clientID, out client))
                {
                    new BusinessFacade(userName, ip).DeleteSystemLog(client);
                }
                else
                {
                    throw new Exception(GlobalStrings.ClearSystemLog_Message);
                }
            }
            catch (MyException ex)
            {
                // MyException keeps its own number in the fault, so a SessionIDExpired timeout
                // reaches the caller with that code and not as a generic error.
                Logger.Instance.Error(ex, "Error deleting system log for {0}: {1}", clientID, ex);
                throw WebServiceHelper.RaiseException("DeleteSystemLog", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Logger.Instance.Error(ex, "Error deleting system log for {0}: {1}", clientID, ex);
                // Connection-type SQL error numbers all collapse into the single
                // SQLServerConnectionFailed code. Any other SQL error is raised without a number.
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("DeleteSystemLog", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("DeleteSystemLog", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                // Catches the unauthorized-access and unknown-client exceptions thrown above, as
                // well as anything else. All are reported without an error number.
                Logger.Instance.Error(ex, "Error deleting system log for {0}: {1}", clientID, ex);
                throw WebServiceHelper.RaiseException("DeleteSystemLog", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Retrieval client system log
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public List<ClientSystemLogInfo> GetSystemLogByClientID(string sessionID, Guid clientID, ClientSystemLogSearchFilter filter, int topRows, bool isManualAccess)
        {
            // Returns a client's system log, limited by topRows and by the registered licenses.
            // Only the session is checked here, with isManualAccess passed into the validation; no
            // function permission is required.
            try
            {
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The facade is built from WebServiceHelper.GetUserName() and not from session
                // output, because this ValidateSession overload returns none.
                IEnumerable<ClientSystemLogInfo> result = new BusinessFacade(WebServiceHelper.GetUserName()).GetSystemLogByClientID(clientID, filter);

                // Zero or a negative topRows means no limit. The cut is applied before the license
                // filters below, so fewer than topRows rows can come back. For example, with
                // topRows 50, if 20 of the first 50 rows have Source "MBAE" and only DrabeRia3 is
                // registered, 30 rows are returned.
                if (topRows > 0)
                {
                    result = result.Take(topRows);
                }

                LicenseManager licenseManager = LicenseManager.CreateObject();
                // Without a DrabeRia3 registration, only rows whose Source is "MBAE" (any case)
                // are kept.
                if (!licenseManager.GetIsProductRegistered(ProductSettings.GetProductCode(SCHelper.LicenseTypeEnum.DrabeRia3)))
                {
                    result = result.Where(it => String.Equals(it.Source, "MBAE", StringComparison.InvariantCultureIgnoreCase));
                }

                // Without a DrabeRiaAntiExploit registration, "MBAE" rows are dropped. With
                // neither product registered, the two filters together leave an empty list.
                if (!licenseManager.GetIsProductRegistered(ProductSettings.GetProductCode(SCHelper.LicenseTypeEnum.DrabeRiaAntiExploit)))
                {
                    result = result.Where(it => !String.Equals(it.Source, "MBAE", StringComparison.InvariantCultureIgnoreCase));
                }

                // The Take and Where steps are chained lazily. ToList runs them here, inside the
                // try, so errors raised while enumerating are still mapped to faults.
                return result.ToList();
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error getting system log for {0}: {1}", clientID, ex);
                throw WebServiceHelper.RaiseException("GetSystemLogByClientID", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting system log for {0}: {1}", clientID, ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetSystemLogByClientID", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetSystemLogByClientID", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting system log for {0}: {1}", clientID, ex);
                throw WebServiceHelper.RaiseException("GetSystemLogByClientID", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Delete client security log table
        /// </summary>
        [WebMethod]
        public void DeleteSecurityLog(string sessionID, Guid clientID)
        {
            // Clears one cached client's security log. The session and permission rules match
            // DeleteSystemLog, including the ViewInformation permission.
            try
            {
                string userName, ip;
                SCHelper.AdminPermission adminPermission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out adminPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                if (string.Compare(userName, "Admin", true) != 0 && !adminPermission.HasPermission(SCHelper.FunctionEnum.ViewInformation))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                ClientInfo client;

                // An unknown client raises the same ClearSystemLog_Message text that the
                // system-log path uses.
                if (ClientCache.Current.GetClientByID(clientID, out client))
                {
                    new BusinessFacade(userName, ip).DeleteSecurityLog(client);
                }
                else
                {
                    throw new Exception(GlobalStrings.ClearSystemLog_Message);
                }
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error deleting security log for {0}: {1}", clientID, ex);
                throw WebServiceHelper.RaiseException("DeleteSecurityLog", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Logger.Instance.Error(ex, "Error deleting security log for {0}: {1}", clientID, ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("DeleteSecurityLog", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("DeleteSecurityLog", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error deleting security log for {0}: {1}", clientID, ex);
                throw WebServiceHelper.RaiseException("DeleteSecurityLog", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Retrieval client security log list by condition
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public List<ClientSecurityLogInfo> GetSecurityLogListByCondition(string sessionID, ClientSecurityLogSearchFilter filter, string sortBy, bool descend, int indexPage, int pageRows, bool isManualAccess, int topRows)
        {
            // Returns one page of security log rows. Sorting (sortBy, descend) and paging
            // (indexPage, pageRows) are done in the facade; topRows then trims that page further.
            try
            {
                string userName, ip;
                Guid userID;
                // This overload also returns the user's ID, which decides below whether the user
                // counts as having all-groups access.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out ip, out userName, out userID))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                LicenseManager licenseManager = LicenseManager.CreateObject();
                bool isSOLSALIX = licenseManager.GetIsProductRegistered(ProductSettings.GetProductCode(SCHelper.LicenseTypeEnum.DrabeRia3));
                bool isMBAE = licenseManager.GetIsProductRegistered(ProductSettings.GetProductCode(SCHelper.LicenseTypeEnum.DrabeRiaAntiExploit));
                // showMBAE is true only when DrabeRia3 is registered and DrabeRiaAntiExploit is
                // not.
                bool showMBAE = isSOLSALIX && !isMBAE;
                // Chooses the product filter from the two license flags. Only DrabeRiaAntiExploit
                // registered gives "Anti-Malware". Only DrabeRia3 registered gives "Anti-Exploit".
                // Both or neither gives an empty string. The facade decides what each value does
                // to the query.
                string productFilter = isMBAE && !isSOLSALIX ? "Anti-Malware" : (showMBAE ? "Anti-Exploit" : string.Empty);

                // The admin flag comes from the user's all-groups role in UserCache, not from the
                // "Admin" user name used elsewhere.
                bool isAdmin = UserCache.Current.isAllGroupsRole(userID);
                List<ClientSecurityLogInfo> securityLogs = new BusinessFacade(WebServiceHelper.GetUserName()).
                                             GetSecurityLogListByCondition(filter, sortBy, descend,
                                                                           indexPage, pageRows, productFilter, isAdmin);

                // Only exactly zero means no limit. Enumerable.Take returns an empty sequence for
                // a negative count, so topRows -1 yields an empty list here, while
                // GetSystemLogByClientID treats -1 as no limit.
                if (topRows != 0)
                {
                    return securityLogs.Take(topRows).ToList();
                }
                else
                    return securityLogs;
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error getting security log list by condition: {0}", ex);
                throw WebServiceHelper.RaiseException("GetSecurityLogListByCondition", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting security log list by condition: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetSecurityLogListByCondition", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetSecurityLogListByCondition", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting security log list by condition: {0}", ex);
                throw WebServiceHelper.RaiseException("GetSecurityLogListByCondition", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Retrieval client security log count by condition
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public int GetSecurityLogCountByCondition(string sessionID, ClientSecurityLogSearchFilter filter, bool isManualAccess)
        {
            // Counts security log rows for a filter. productFilter and isAdmin are derived exactly
            // as in GetSecurityLogListByCondition, so both calls hand the facade the same product
            // filter and admin flag. No paging or topRows applies to the count.
            try
            {
                string userName, ip;
                Guid userID;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out ip, out userName, out userID))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                LicenseManager licenseManager = LicenseManager.CreateObject();
                bool isSOLSALIX = licenseManager.GetIsProductRegistered(ProductSettings.GetProductCode(SCHelper.LicenseTypeEnum.DrabeRia3));
                bool isMBAE = licenseManager.GetIsProductRegistered(ProductSettings.GetProductCode(SCHelper.LicenseTypeEnum.DrabeRiaAntiExploit));
                bool showMBAE = isSOLSALIX && !isMBAE;
                string productFilter = isMBAE && !isSOLSALIX ? "Anti-Malware" : (showMBAE ? "Anti-Exploit" : string.Empty);

                bool isAdmin = UserCache.Current.isAllGroupsRole(userID);
                return new BusinessFacade(WebServiceHelper.GetUserName()).
                                             GetSecurityLogCountByCondition(filter, productFilter, isAdmin);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error getting security log count by condition: {0}", ex);
                throw WebServiceHelper.RaiseException("GetSecurityLogCountByCondition", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting security log count by condition: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetSecurityLogCountByCondition", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetSecurityLogCountByCondition", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting security log count by condition: {0}", ex);
                throw WebServiceHelper.RaiseException("GetSecurityLogCountByCondition", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Validate whether clients exist
        /// </summary>
        /// <param name="clients"></param>
        private void ValidateClientsExist(ClientInfo[] clients)
        {
            // A null or empty array throws ArgumentNullException. In the web methods that call
            // this, that exception ends in the generic catch and becomes a fault without a number.
            if (clients == null || clients.Length == 0)
            {
                throw new ArgumentNullException("clients");
            }

            int count = clients.Length;
            int notFoundCount = 0;
            StringBuilder errMessageBuilder = new StringBuilder();
            List<Guid> clientIDList = new List<Guid>();

            // clientIDList holds only IDs already found missing. A missing client listed twice is
            // therefore counted and named once. Clients found in ClientCache are not tracked and
            // are simply passed over.
            for (int i = 0; i < count; i++)
            {
                if (!clientIDList.Contains(clients[i].x_ID) && !ClientCache.Current.ClientExists(clients[i].x_ID))
                {
                    clientIDList.Add(clients[i].x_ID);
                    notFoundCount++;

                    // The 11th distinct missing client stops the loop before its host name is
                    // added, so the message names at most 10 hosts. For example, with 12 missing
                    // clients the loop breaks at count 11 and the message holds 10 names followed
                    // by "...".
                    if (notFoundCount > 10)
                    {
                        break;
                    }

                    // Each name is followed by a comma, so the list needs trimming afterwards.
                    errMessageBuilder.AppendFormat("{0},", clients[i].HostName);
                }
            }

            if (notFoundCount > 0)
            {
                // Removes the trailing comma. When notFoundCount is above zero, the first missing
                // client was always appended, so the builder cannot be empty here.
                errMessageBuilder.Length--;

                if (notFoundCount > 10)
                {
                    errMessageBuilder.Append("...");
                }

                // The second format argument is "was" for exactly one missing client and "were"
                // otherwise, including the truncated case.
                throw new Exception(
                    string.Format(GlobalStrings.ClientNotFound_Message, errMessageBuilder.ToString(), notFoundCount == 1 ? "was" : "were"));
            }
        }

        /// <summary>
        /// Sends command to one or more clients. Clients are passed in together as an array.
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public Boolean SendCommandToClients(string sessionID, CommandTypeEnum commandType, bool isRemoveThreats, ClientInfo[] clientInfoArray)
        {
            // Sends one command to an explicit set of clients. The command is refused before
            // anything is sent if any of the clients is missing from ClientCache.
            try
            {
                string userName, ip;
                SCHelper.AdminPermission adminPermission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out adminPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // A user other than "Admin" needs StartManualScan for a Scan command. Any other
                // command type needs DownloadDefinitions instead.
                if (string.Compare(userName, "Admin", true) != 0)
                {
                    if (commandType == CommandTypeEnum.Scan)
                    {
                        if (!adminPermission.HasPermission(SCHelper.FunctionEnum.StartManualScan))
                        {
                            throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                        }
                    }
                    else if (!adminPermission.HasPermission(SCHelper.FunctionEnum.DownloadDefinitions))
                    {
                        throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                    }
                }

                // Runs after the permission check, so an unauthorized caller gets the access error
                // even when the client list is empty or unknown.
                ValidateClientsExist(clientInfoArray);

                // Passes a null group path, since these clients are addressed one by one and not
                // through a group.
                return SendCommand(commandType, isRemoveThreats, null, clientInfoArray, userName, ip);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error sending command to clients: {0}", ex);
                throw WebServiceHelper.RaiseException("SendCommandToClients", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Logger.Instance.Error(ex, "Error sending command to clients: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("SendCommandToClients", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("SendCommandToClients", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error sending command to clients: {0}", ex);
                throw WebServiceHelper.RaiseException("SendCommandToClients", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Sends command to a client group. The clientGroupInfo can describe a group of clients plus
        /// all their subgroups.
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public Boolean SendCommandToClientGroup(string sessionID, CommandTypeEnum commandType, bool isRemoveThreats, ClientGroupInfo clientGroupInfo)
        {
            // Sends one command to every installed client of a client group. The group must exist
            // and be accessible to the user, and the group must hold at least one installed
            // client.
            try
            {
                string userName, ip;
                Guid userID;
                SCHelper.AdminPermission adminPermission;
                List<Guid> adminGroupIDList;
                // This overload also returns the user's ID and admin group list. These are needed
                // for the group access checks and the client filtering below.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out userID, out adminPermission, out adminGroupIDList))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // Unknown groups are rejected early, using the group name the caller supplied in
                // the message.
                if (!UserCache.Current.AllGroupIDList.Contains(clientGroupInfo.ID))
                {
                    throw new Exception(string.Format(GlobalStrings.NotExistsClientGroup_Message, clientGroupInfo.GroupName));
                }

                // One fixed group ID bypasses the CanAccessGroup check. For that group, access is
                // narrowed further down by filtering its clients rather than by refusing the
                // request.
                if (string.Compare(clientGroupInfo.ID.ToString(), "00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1", true) != 0
                    && !UserCache.Current.CanAccessGroup(userID, clientGroupInfo.ID))
                {
                    throw new Exception(string.Format(GlobalStrings.UnauthorizedAccessGroup_Message, clientGroupInfo.GroupName));
                }
                // Same command permission rule as SendCommandToClients: StartManualScan for Scan,
                // DownloadDefinitions for everything else.
                if (string.Compare(userName, "Admin", true) != 0)
                {
                    if (commandType == CommandTypeEnum.Scan)
                    {
                        if (!adminPermission.HasPermission(SCHelper.FunctionEnum.StartManualScan))
                        {
                            throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                        }
                    }
                    else if (!adminPermission.HasPermission(SCHelper.FunctionEnum.DownloadDefinitions))
                    {
                        throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                    }
                }

                BusinessFacade businessFacade = new BusinessFacade(userName, ip);

                // An empty path is reported as a MyException with ClientGroupNotExists, so that
                // code reaches the caller.
                String groupFullPath = businessFacade.GetGroupFullPath(clientGroupInfo.ID);
                if (String.IsNullOrEmpty(groupFullPath))
                {
                    throw new MyException(String.Format(GlobalStrings.NotExistsClientGroup_Message, clientGroupInfo.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                IList<ClientInfo> clientInfoList = businessFacade.GetClientInfosByClientGroup(clientGroupInfo.ID);
                // For the fixed group, a user without the all-groups role only reaches clients
                // whose GroupID is among the groups returned by GetBufferredClientGroupID.
                // GroupID.Value is read for every client in the list.
                if (String.Compare(clientGroupInfo.ID.ToString(), "00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1", true) == 0
                    && !UserCache.Current.isAllGroupsRole(userID))
                {
                    List<Guid> allAccessGroup = UserCache.Current.GetBufferredClientGroupID(userID, adminGroupIDList);
                    clientInfoList = clientInfoList.Where(clients => allAccessGroup.Contains(clients.GroupID.Value)).ToList();
                }

                // A client counts as installed when either SolsalixVersion or ClientVersion is
                // non-null. Only installed clients are sent the command.
                List<ClientInfo> installedClients = new List<ClientInfo>();
                for (int i = 0; i < clientInfoList.Count; i++)
                {
                    if (clientInfoList[i].SolsalixVersion != null || clientInfoList[i].ClientVersion != null)
                    {
                        installedClients.Add(clientInfoList[i]);
                    }
                }

                // An empty group and a group whose clients are all uninstalled get different
                // messages, but both carry the ServerError number.
                if (clientInfoList == null || clientInfoList.Count <= 0)
                {
                    throw new MyException(String.Format(GlobalStrings.GroupHasNoClient2_Message, clientGroupInfo.GroupName), (int)WebServiceHelper.ExceptionNumber.ServerError);
                }
                else if (installedClients.Count <= 0)
                {
                    throw new MyException(String.Format(GlobalStrings.SOLSALIXNotInstalled_Message, clientGroupInfo.GroupName), (int)WebServiceHelper.ExceptionNumber.ServerError);
                }

                // The group's full path is passed along with the installed clients, unlike the
                // per-client path, which passes null.
                return SendCommand(commandType, isRemoveThreats, groupFullPath, installedClients.ToArray(), userName, ip);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error sending command to client group: {0}", ex);
                throw WebServiceHelper.RaiseException("SendCommandToClientGroup", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Logger.Instance.Error(ex, "Error sending command to client group: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("SendCommandToClientGroup", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("SendCommandToClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error sending command to client group: {0}", ex);
                throw WebServiceHelper.RaiseException("SendCommandToClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Shared by both command web methods. The facade sends the command and returns, through
        /// clientIDList, the IDs that received it. Each of those IDs is then flagged in
        /// ClientCache. A null list flags nothing, and the facade's result is returned unchanged.
        /// </summary>
        private bool SendCommand(CommandTypeEnum commandType, bool isRemoveThreats, string clientGroupFullPath, ClientInfo[] clientInfoArray, string userName, string ip)
        {
            List<Guid> clientIDList;

            Boolean returnResult = new BusinessFacade(userName, ip).SendCommand(commandType, isRemoveThreats, clientGroupFullPath, clientInfoArray, out clientIDList);

            if (clientIDList != null)
            {
                int cntClients = clientIDList.Count;

                for (int i = 0; i < cntClients; i++)
                {
                    ClientCache.Current.SetCommandFlagToClient(clientIDList[i]);
                }
            }

            return returnResult;
        }

        /// <summary>
        /// Sends restore command to one or more clients. Clients are passed in together as an array.
        /// </summary>
        /// 
        [WebMethod]
        public void SendRestoreCommandToClients(string sessionID, bool isAllClient, List<ClientInfo> clientInfo, List<string> threatPath)
        {
            // Sends a restore command for the given threat paths, either to an explicit client
            // list or to every installed client in ClientCache. The RestoreQuarantineFiles
            // permission is required unless the user is "Admin".
            try
            {
                string userName, ip;
                SCHelper.AdminPermission adminPermission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out adminPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                if (string.Compare(userName, "Admin", true) != 0 && !adminPermission.HasPermission(SCHelper.FunctionEnum.RestoreQuarantineFiles))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // With isAllClient false, the supplied list is checked with ValidateClientsExist.
                // With isAllClient true, the supplied list is ignored and replaced by all cached
                // clients.
                if (!isAllClient)
                    ValidateClientsExist(clientInfo.ToArray());
                else
                {
                    clientInfo = ClientCache.Current.GetAllClient();

                    int count = clientInfo.Count;

                    // Keeps only clients that have SolsalixVersion or ClientVersion, the same
                    // installed test as the group command.
                    if (clientInfo != null && count != 0)
                    {
                        List<ClientInfo> installedClients = new List<ClientInfo>();
                        for (int i = 0; i < count; i++)
                        {
                            if (clientInfo[i].SolsalixVersion != null || clientInfo[i].ClientVersion != null)
                            {
                                installedClients.Add(clientInfo[i]);
                            }
                        }
                        clientInfo = installedClients;
                    }
                }

                // Every client in the final list is flagged after the facade call. Unlike
                // SendCommand, the facade returns no list of recipients here.
                new BusinessFacade(userName, ip).SendRestoreCommand(clientInfo, threatPath);
                {
                    // These braces only open a scope for the second count variable.
                    int count = clientInfo.Count;

                    for (int i = 0; i < count; i++)
                    {
                        ClientCache.Current.SetCommandFlagToClient(clientInfo[i].x_ID);
                    }
                }
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error sending restore command to clients: {0}", ex);
                throw WebServiceHelper.RaiseException("SendRestoreCommandToClients", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Logger.Instance.Error(ex, "Error sending restore command to clients: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("SendRestoreCommandToClients", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("SendRestoreCommandToClients", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error sending restore command to clients: {0}", ex);
                throw WebServiceHelper.RaiseException("SendRestoreCommandToClients", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }


        /// <summary>
        /// Picks an unused file path of the form TempPath\tmpNNNNN.ext. For example, extensionName
        /// "msi" may give "&lt;TempPath&gt;\tmp48213.msi". The extension is passed without its dot.
        /// The file is not created here.
        /// </summary>
        private static string GetTempFileName(string extensionName)
        {
            // Seeding from a new Guid's hash gives each call its own sequence, even when two calls
            // come in the same clock tick.
            System.Random randomNum = new Random(Guid.NewGuid().GetHashCode());

            int rndNum;
            string fileName = string.Empty;

            string tempPath = AppHelper.TempPath;

            do
            {
                // Next has an exclusive upper bound, so the number runs from 10000 to 99998 and is
                // always five digits.
                rndNum = randomNum.Next(10000, 99999);

                fileName = tempPath + @"\tmp" + rndNum.ToString() + "." + extensionName;
            } while (File.Exists(fileName));

            return fileName;
        }

        /// <summary>
        /// Picks an unused directory path under TempPath named tmp plus five digits. It draws
        /// numbers the same way as GetTempFileName and does not create the directory.
        /// </summary>
        private string GetTempDirectoryName()
        {
            System.Random randomNum = new Random(Guid.NewGuid().GetHashCode());

            int rndNum;
            string directoryName = string.Empty;

            string tempPath = AppHelper.TempPath;

            do
            {
                rndNum = randomNum.Next(10000, 99999);

                // Path.Combine: under Mono no program can run in a folder whose name holds a '\' (msi2xml runs here).
                directoryName = Path.Combine(tempPath, "tmp" + rndNum.ToString());
            } while (Directory.Exists(directoryName));

            return directoryName;
        }

        /// <summary>
        /// create client install package
        /// </summary>
        [WebMethod]
        public byte[] CreateClientInstallPackage(string sessionID, bool isSingleExeFile, bool isSignleMsiFile, PolicyInfo policy, ClientGroupInfo clientGroup, bool isNoStartMenuIcon, bool enableSOLSALIX, bool enableMBAE, bool enableMELRETRO)
        {
            // Builds a client setup package for the chosen options and returns it as
            // zip-compressed bytes. It then records an admin event describing the policy and group
            // used.
            try
            {
                string userName, ip;
                SCHelper.AdminPermission adminPermission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out adminPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // Exporting a package needs the ExportInstallPackage permission unless the user is
                // "Admin".
                if (string.Compare(userName, "Admin", true) != 0 && !adminPermission.HasPermission(SCHelper.FunctionEnum.ExportInstallPackage))
                {
                    throw new System.Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                Logger.Instance.Info("IP " + ip + " begin to create client installation package.");

                // The shared _installingPolicyID field holds the chosen policy's ID while the
                // package is built. The finally block resets it to null whether the build succeeds
                // or throws.
                if (policy != null)
                {
                    _installingPolicyID = policy.PolicyContent.x_ID;
                }


                // create client install packate
                byte[] mbSetup = WinZip.CompressFiles(CreateClientInstallPackage(isSingleExeFile, isSignleMsiFile, policy, clientGroup == null ? (Guid?)null : clientGroup.ID, isNoStartMenuIcon, enableSOLSALIX, enableMBAE, enableMELRETRO));

                // write AdminLog
                string policyAndClientGroupString = "";
                // Builds the admin-log suffix. For example, policy "Default" in group "Sales"
                // gives ` with policy "Default" in group "Sales".`. With neither chosen, only "."
                // is added.
                if (policy != null)
                {
                    policyAndClientGroupString = " with policy \"" + policy.PolicyContent.Name + "\"";

                }
                if (clientGroup != null)
                {
                    policyAndClientGroupString = policyAndClientGroupString + " in group \"" + clientGroup.GroupName + "\"";
                }

                policyAndClientGroupString = policyAndClientGroupString + ".";

                // The admin event is logged only after the package has been built and compressed,
                // so a failed build leaves no event.
                new BusinessFacade(userName, ip).LogAdminEvent(AdminEventCategoryEnum.Client, AdminEventEnum.AdminCreateClientInstallPackage, "Create client installation package" + policyAndClientGroupString);

                Logger.Instance.Info("IP " + ip + " client installation package creation is complete.");

                return mbSetup;
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error creating client install package: {0}", ex);
                throw WebServiceHelper.RaiseException("CreateClientInstallPackage", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.Linq.ChangeConflictException ex)
            {
                // A LINQ change conflict during the build is reported with NotExistsPolicy_Message
                // in place of the exception's own text, and without an error number.
                Logger.Instance.Error(ex, "Error creating client install package (the policy may have been removed by another user): {0}", ex);
                throw WebServiceHelper.RaiseException("CreateClientInstallPackage", GlobalStrings.NotExistsPolicy_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error creating client install package: {0}", ex);
                throw WebServiceHelper.RaiseException("CreateClientInstallPackage", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            finally
            {
                // Runs on every exit path, so _installingPolicyID never keeps a value after this
                // request ends.
                _installingPolicyID = null;
            }
        }
    }
}
