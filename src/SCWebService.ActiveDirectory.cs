/*
 * Lets a caller with a valid session change data-cleanup and OU-polling settings, delete client
 * logs and client security logs, read policy names and heartbeat values from in-memory caches, and
 * browse or synchronise Active Directory organisational units. Every web method validates the
 * session ID before doing any work, which yields the caller's name and address and, in the
 * overload with four parameters, an AdminPermission. The methods that change settings, delete logs
 * or start a sync also require either the user Admin or one specific function permission. Work
 * goes to a BusinessFacade built per call with the caller's identity, or to an ADHelper opened
 * with credentials from GetDomainAdminInfo. GetOUTree reads the full domain OU tree from shared
 * cache fields for up to one hour, and both GetOUTree and RefreshOUTree refill those fields. Each
 * method logs a failure and rethrows it as a server fault through WebServiceHelper.RaiseException.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Services;
using Microsoft.Web.Services3;
using SC.Common;
using SC.Common.SCHelper;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;

#endregion

namespace DALRITRO.Server.WindowsService
{
    public partial class SCWebService : WebService
    {
        #region HistoryRecordSettings

        /// <summary>
        /// Stores new automatic cleanup settings and records an admin event that describes them in
        /// words. The caller needs the DataCleanup permission unless the user is Admin.
        /// </summary>
        [WebMethod]
        public void SetHistoryRecordSettings(string sessionID, HistoryRecordSettings settings)
        {
            try
            {
                string       userName, clientIP;
                AdminPermission permission;

                // The overload with four parameters also returns the caller's AdminPermission,
                // which the check below needs. A failed validation raises a MyException with
                // SessionIDExpired, so the first catch block passes that number on in the fault.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                // User names are compared case-insensitively. The user Admin bypasses the
                // per-function permission check, while other users need DataCleanup.
                if (string.Compare(userName, "Admin", true) != 0 &&
                    !permission.HasPermission(FunctionEnum.DataCleanup))
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);

                // Collects the sentences of the admin event text. It is only used when at least
                // one cleanup kind is enabled.
                StringBuilder operationLogContent = new StringBuilder();

                // The settings are stored before the branch, so a request that turns both cleanup
                // kinds off is also stored, not only logged. A null settings object ends in a
                // fault through the general catch block, at the latest when IsAutoClearLog is
                // read.
                AppHelper.HistoryRecordSettings = settings;

                // With both cleanup kinds off, only a short "disable" event is logged. The method
                // then returns without building the clear-time text, so ClearTime is not read on
                // this path.
                if (!settings.IsAutoClearLog && !settings.IsAutoClearClient)
                {   
                    BusinessFacade bf = new BusinessFacade(userName, clientIP);
                    bf.LogAdminEvent(AdminEventCategoryEnum.System, AdminEventEnum.UpdateDataCleanupSettinng,
                                     "Disable cleanup setting.");

                    return;
                }
                else
                {
                    // The sentences are appended in a fixed order. For example, log cleanup
                    // enabled with DataKeptDays 30 and SystemLogsKeptDays 7, and client cleanup
                    // off, gives "Enable cleanup setting. Delete logs and reports older than 30
                    // day(s). Delete client system logs older than 7 day(s)." followed by the
                    // clear-time sentence.
                    operationLogContent.Append("Enable cleanup setting.");

                    if (settings.IsAutoClearLog)
                    {
                        operationLogContent.Append(
                            string.Format(
                                " Delete logs and reports older than {0} day(s). Delete client system logs older than {1} day(s).",
                                settings.DataKeptDays, settings.SystemLogsKeptDays));
                    }

                    if (settings.IsAutoClearClient)
                    {
                        operationLogContent.Append(
                            string.Format(
                                " Delete obsolete clients when client has not accessed server for {0} day(s).",
                                settings.ClientsKeptDays));
                    }

                    // The clear time is shown in the server culture's long time format with the
                    // seconds removed. For patterns written with a single h or H, the hour is also
                    // padded to two digits.
                    string longTimePattern = DateTimeFormatInfo.CurrentInfo.LongTimePattern;
                    string timePattern     = string.Empty;

                    // A 12-hour pattern such as "h:mm:ss tt" becomes "hh:mm tt". The replacement
                    // only changes the text when the exact "h:mm:ss" sequence occurs.
                    if (longTimePattern.Contains("h"))
                    {
                        timePattern = longTimePattern.Replace("h:mm:ss", "hh:mm");
                    }

                    // This check runs after the 12-hour one, so a pattern containing both letters
                    // keeps this result. If the pattern has neither letter, timePattern stays
                    // empty, and DateTime.ToString then uses its default general format.
                    if (longTimePattern.Contains("H"))
                    {
                        timePattern = longTimePattern.Replace("H:mm:ss", "HH:mm");
                    }

                    // Only the time of day is printed, so the date is just a fixed base. ClearTime
                    // is used as hours after midnight: for example, 14 gives "14:00" with
                    // "H:mm:ss", or "02:00 PM" with "h:mm:ss tt".
                    DateTime midnight      = new DateTime(2000, 1, 1, 0, 0, 0);
                    string   clearTimeText = midnight.AddHours(settings.ClearTime).ToString(timePattern);

                    operationLogContent.Append(string.Format(" Perform cleanup process at {0}.", clearTimeText));
                    // The event is logged only after the whole text has been built. A formatting
                    // failure above therefore leaves the new settings stored but unlogged.
                    BusinessFacade bf = new BusinessFacade(userName, clientIP);
                    bf.LogAdminEvent(AdminEventCategoryEnum.System, AdminEventEnum.UpdateDataCleanupSettinng,
                                     operationLogContent.ToString());
                }
            }
            catch (MyException me)
            {
                // A MyException keeps its Number in the fault, so a client can tell an expired
                // session apart from other errors. The general catch below raises faults without a
                // number.
                Logger.Instance.Error(me, "Error setting history record settings: {0}", me);
                throw WebServiceHelper.RaiseException("SetHistoryRecordSettings", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error setting history record settings: {0}", ex);
                // Any other failure, including the unauthorized-access exception thrown above and
                // errors from LogAdminEvent, reaches the caller as a fault with only its message
                // and source.
                throw WebServiceHelper.RaiseException("SetHistoryRecordSettings", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        #endregion

        #region CheckOUInterval

        /// <summary>
        /// Returns the OU check interval held in AppHelper. Only a valid session is required, with
        /// no permission check.
        /// </summary>
        [WebMethod]
        public int GetCheckOUInterval(string sessionID)
        {
            try
            {
                string clientIP, userName;

                // The overload with three parameters returns no permission, so any logged-in user
                // can read the interval.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                return AppHelper.CheckOUInterval;
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "Error getting check OU interval: {0}", me);
                throw WebServiceHelper.RaiseException("GetCheckOUInterval", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException se)
            {
                Logger.Instance.Error(se, "Error getting check OU interval: {0}", se);

                // Several SQL error numbers that all mean the database could not be reached are
                // folded into one SQLServerConnectionFailed code. The caller then needs to handle
                // only one number for a lost database. The same list is repeated in each
                // SqlException handler of this class.
                if (se.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    se.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                    throw WebServiceHelper.RaiseException("GetCheckOUInterval", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source,
                                                          WebServiceHelper.FaultCode.ServerFault);

                // Any other SQL error is passed on without a number, the same way as a general
                // exception.
                throw WebServiceHelper.RaiseException("GetCheckOUInterval", se.Message, se.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting check OU interval: {0}", ex);
                throw WebServiceHelper.RaiseException("GetCheckOUInterval", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }


        /// <summary>
        /// Stores a new OU check interval, first through the business layer and then in AppHelper.
        /// The value is not range-checked here.
        /// </summary>
        [WebMethod]
        public void SetCheckOUInterval(string sessionID, int interval)
        {
            try
            {
                string       userName, clientIP;
                AdminPermission permission;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                // The domain check runs before the permission check. A server outside a domain
                // therefore reports that condition even to users who lack ClientGroup.
                if (!AppHelper.ServerIsInDomain)
                    throw new Exception(GlobalStrings.ServerNotInDomain3_Message);

                if (string.Compare(userName, "Admin", true) != 0 &&
                    !permission.HasPermission(FunctionEnum.ClientGroup))
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);

                // The value is persisted before the in-memory copy is updated. If persisting
                // throws, AppHelper.CheckOUInterval keeps its old value.
                new BusinessFacade(userName, clientIP).SetCheckOUInterval(interval);

                AppHelper.CheckOUInterval = interval;
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "Error setting check OU interval: {0}", me);
                throw WebServiceHelper.RaiseException("SetCheckOUInterval", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException se)
            {
                Logger.Instance.Error(se, "Error setting check OU interval: {0}", se);

                if (se.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    se.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                    throw WebServiceHelper.RaiseException("SetCheckOUInterval", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source,
                                                          WebServiceHelper.FaultCode.ServerFault);

                throw WebServiceHelper.RaiseException("SetCheckOUInterval", se.Message, se.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error setting check OU interval: {0}", ex);
                throw WebServiceHelper.RaiseException("SetCheckOUInterval", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        #endregion

        #region ClientLog

        /// <summary>
        /// Deletes the logs of the given clients. The caller needs OperationLog unless the user is
        /// Admin.
        /// </summary>
        [WebMethod]
        public void DeleteClientLog(string sessionID, ClientInfo[] clientInfoArray)
        {
            try
            {
                string       userName, clientIP;
                AdminPermission permission;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                if (string.Compare(userName, "Admin", true) != 0 &&
                    !permission.HasPermission(FunctionEnum.OperationLog))
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);

                // A null array is a silent no-op. The call still succeeds and nothing is deleted
                // or validated.
                if (clientInfoArray != null)
                {
                    // Every listed client is checked to exist before any deletion. An unknown
                    // client therefore stops the whole request instead of a part of it being
                    // deleted.
                    ValidateClientsExist(clientInfoArray);

                    BusinessFacade bf = new BusinessFacade(userName, clientIP);
                    bf.DeleteClientLog(clientInfoArray);
                }
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "Error deleting client log: {0}", me);
                throw WebServiceHelper.RaiseException("DeleteClientLog", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException se)
            {
                Logger.Instance.Error(se, "Error deleting client log: {0}", se);

                if (se.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    se.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                    throw WebServiceHelper.RaiseException("DeleteClientLog", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source,
                                                          WebServiceHelper.FaultCode.ServerFault);

                throw WebServiceHelper.RaiseException("DeleteClientLog", se.Message, se.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error deleting client log: {0}", ex);
                throw WebServiceHelper.RaiseException("DeleteClientLog", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Deletes the logs of all clients in one business call, with the same OperationLog gate as
        /// DeleteClientLog.
        /// </summary>
        [WebMethod]
        public void DeleteAllClientLog(string sessionID)
        {
            try
            {
                string       userName, clientIP;
                AdminPermission permission;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                if (string.Compare(userName, "Admin", true) != 0 &&
                    !permission.HasPermission(FunctionEnum.OperationLog))
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);

                new BusinessFacade(userName, clientIP).DeleteAllClientLog();
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "Error deleting all client logs: {0}", me);
                throw WebServiceHelper.RaiseException("DeleteAllClientLog", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException se)
            {
                Logger.Instance.Error(se, "Error deleting all client logs: {0}", se);

                if (se.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    se.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                    throw WebServiceHelper.RaiseException("DeleteAllClientLog", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source,
                                                          WebServiceHelper.FaultCode.ServerFault);

                throw WebServiceHelper.RaiseException("DeleteAllClientLog", se.Message, se.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error deleting all client logs: {0}", ex);
                throw WebServiceHelper.RaiseException("DeleteAllClientLog", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        #endregion

        #region Client Security Log

        /// <summary>
        /// Deletes every client security log in one business call. It needs OperationLog unless the
        /// user is Admin.
        /// </summary>
        [WebMethod]
        public void DeleteAllClientSecurityLog(string sessionID)
        {
            try
            {
                string       userName, clientIP;
                AdminPermission permission;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                if (string.Compare(userName, "Admin", true) != 0 &&
                    !permission.HasPermission(FunctionEnum.OperationLog))
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);

                new BusinessFacade(userName, clientIP).DeleteAllClientSecurityLog();
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "Error deleting all client security logs: {0}", me);
                throw WebServiceHelper.RaiseException("DeleteAllClientSecurityLog", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException se)
            {
                Logger.Instance.Error(se, "Error deleting all client security logs: {0}", se);

                if (se.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    se.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                    throw WebServiceHelper.RaiseException("DeleteAllClientSecurityLog", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source,
                                                          WebServiceHelper.FaultCode.ServerFault);

                throw WebServiceHelper.RaiseException("DeleteAllClientSecurityLog", se.Message, se.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error deleting all client security logs: {0}", ex);
                throw WebServiceHelper.RaiseException("DeleteAllClientSecurityLog", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Deletes the security log entries whose IDs are given, with the same OperationLog gate as
        /// the other log deletions.
        /// </summary>
        [WebMethod]
        public void DeleteClientSecurityLog(string sessionID, List<long> logIDList)
        {
            try
            {
                string       userName, clientIP;
                AdminPermission permission;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                if (string.Compare(userName, "Admin", true) != 0 &&
                    !permission.HasPermission(FunctionEnum.OperationLog))
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);

                // The ID list is passed through unchanged. Null and empty lists are not treated
                // specially here.
                new BusinessFacade(userName, clientIP).BatchDeleteClientSecurityLog(logIDList);
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "Error deleting client security log: {0}", me);
                throw WebServiceHelper.RaiseException("DeleteClientSecurityLog", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException se)
            {
                Logger.Instance.Error(se, "Error deleting client security log: {0}", se);

                if (se.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    se.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                    throw WebServiceHelper.RaiseException("DeleteClientSecurityLog", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source,
                                                          WebServiceHelper.FaultCode.ServerFault);

                throw WebServiceHelper.RaiseException("DeleteClientSecurityLog", se.Message, se.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error deleting client security log: {0}", ex);
                throw WebServiceHelper.RaiseException("DeleteClientSecurityLog", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        #endregion

        /// <summary>
        /// Looks up the policy name of one client in the client cache rather than the database.
        /// Only a valid session is required.
        /// </summary>
        [WebMethod]
        public string GetPolicyNameByClientID(string sessionID, ClientInfo clientInfo)
        {
            try
            {
                string clientIP, userName;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                ClientInfo ci;

                // Only x_ID from the passed ClientInfo is used for the lookup; a null clientInfo
                // ends in a fault through the general catch block. The returned name comes from
                // the cached client, not from the argument.
                if (ClientCache.Current.GetClientByID(clientInfo.x_ID, out ci)) return ci.x_PolicyName;

                // A client missing from the cache gives a plain exception whose message is
                // formatted with the HostName from the request. That HostName is the only other
                // field of the argument used here.
                throw new Exception(string.Format(GlobalStrings.ExcludeFailed_Message, clientInfo.HostName));
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "Error getting policy name by client ID: {0}", me);
                throw WebServiceHelper.RaiseException("GetPolicyNameByClientID", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException se)
            {
                Logger.Instance.Error(se, "Error getting policy name by client ID: {0}", se);

                if (se.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    se.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                    throw WebServiceHelper.RaiseException("GetPolicyNameByClientID", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source,
                                                          WebServiceHelper.FaultCode.ServerFault);

                throw WebServiceHelper.RaiseException("GetPolicyNameByClientID", se.Message, se.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting policy name by client ID: {0}", ex);
                throw WebServiceHelper.RaiseException("GetPolicyNameByClientID", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        #region Client OU Management

        /// <summary>
        /// Supplies the domain admin name and password for AD calls. It has no WebMethod attribute,
        /// so it is only called from the methods below.
        /// </summary>
        public void GetDomainAdminInfo(string sessionID, out string domainAdminName, out string domainAdminPass)
        {
            // A temporary domain admin stored for this session takes priority. The stored
            // server-wide credentials are read only when the session has none.
            if (!DALRITRO.Server.WindowsService.Session.Current.GetTempDomainAdmin(sessionID, out domainAdminName, out domainAdminPass))
            {
                try
                {
                    // Reading the stored credentials can raise a CryptographicException. Other
                    // exception types are not caught here and reach the calling web method's
                    // handlers.
                    domainAdminName = AppHelper.DomainAdminName;
                    domainAdminPass = AppHelper.DomainAdminPassword;
                }
                catch (CryptographicException cre)
                {
                    Logger.Instance.Error(cre,
                                          "There was an error getting the domain admin user name or password: {0}",
                                          cre);
                    // The cryptographic failure becomes a MyException with number 1008, with the
                    // original exception kept as inner, so the caller's first catch block passes
                    // 1008 on in the fault.
                    throw new MyException(GlobalStrings.SystemChange_message, 1008, cre);
                }
            }
        }

        /// <summary>
        /// Returns the domain OU tree, served from the shared cache when it is less than an hour
        /// old and otherwise read from the domain controller.
        /// </summary>
        [WebMethod]
        public OrganizationUnit GetOUTree(string sessionID)
        {
            try
            {
                string clientIP, userName;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                if (!AppHelper.ServerIsInDomain)
                    throw new Exception(GlobalStrings.ServerNotInDomain2_Message);

                string domainAdminName, domainAdminPass;
                // Credentials are resolved and checked before the cache is consulted. A missing
                // domain admin name therefore fails with 1008 even when a cached tree exists.
                GetDomainAdminInfo(sessionID, out domainAdminName, out domainAdminPass);

                if (string.IsNullOrEmpty(domainAdminName))
                    throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008);

                // The time is taken once before any AD work. A fresh fetch is stamped with the
                // time the request started, not the time the fetch finished.
                DateTime currentTime = DateTime.Now;

                // The cache serves a tree that is less than one hour old. For example, after a
                // fetch at 09:00, calls up to just before 10:00 get the cached tree, and a call at
                // 10:00 fetches again. The cache is shared by every session, whatever credentials
                // loaded it.
                if (domainOUTreeCache != null &&
                    currentTime < oldGetOUTreeTime.AddHours(1))
                {
                    Logger.Instance.Info("Get domain ou tree from cache.");
                    return domainOUTreeCache;
                }
                else
                {
                    OrganizationUnit domain    = null;
                    // The server's own domain is used as the AD address. All the credentials above
                    // are applied against it.
                    string           adAddress = ClientHostInfo.GetDomain();

                    try
                    {
                        using (ADHelper ad = new ADHelper(adAddress, domainAdminName, domainAdminPass))
                        {
                            domain               = ad.GetOUTree(true);
                            // The timestamp and tree are updated only after GetOUTree succeeds. A
                            // failed fetch leaves the older cache entry in place.
                            oldGetOUTreeTime     = currentTime;
                            domainOUTreeCache    = domain;

                            Logger.Instance.Info("Get domain ou tree from domain controller.");
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException ce)
                    {
                        // Only two AD error codes are translated. A server-down error becomes a
                        // plain exception naming the domain address, and bad credentials become
                        // MyException 1008.
                        if (ce.ErrorCode == (int)ADErrorCode.AD_SERVERDOWN)
                        {
                            throw new Exception(
                                string.Format(GlobalStrings.DomainNotAccessible_Message, adAddress), ce);
                        }
                        else if (ce.ErrorCode == (int)ADErrorCode.AD_INVALIDCREDENTIAL)
                        {
                            throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008, ce);
                        }
                        else
                        {
                            // Any other COM error is rethrown with its original stack. The outer
                            // general catch then raises it as a fault without a number.
                            throw;
                        }
                    }

                    // This point is reached only after a successful fetch inside the using block.
                    return domain;
                }
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "There was an error getting the OU tree: {0}", me);
                throw WebServiceHelper.RaiseException("GetOUTree", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error getting the OU tree: {0}", ex);
                throw WebServiceHelper.RaiseException("GetOUTree", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Reads the OU tree of a trusted domain, by name, through a connection to the server's own
        /// domain. This result is never cached.
        /// </summary>
        [WebMethod]
        public OrganizationUnit GetOUTreeByTrustedDomain(string sessionID, OrganizationUnit trustDomain)
        {
            try
            {
                string clientIP, userName;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                if (!AppHelper.ServerIsInDomain)
                    throw new Exception(GlobalStrings.ServerNotInDomain2_Message);

                string domainAdminName, domainAdminPass;
                GetDomainAdminInfo(sessionID, out domainAdminName, out domainAdminPass);

                if (string.IsNullOrEmpty(domainAdminName))
                    throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008);

                OrganizationUnit ouTree = null;
                // The connection goes to the server's own domain. trustDomain.Name selects which
                // domain's tree is read, and a null trustDomain ends in a fault.
                string           adAddress = ClientHostInfo.GetDomain();

                try
                {
                    using (ADHelper ad = new ADHelper(adAddress, domainAdminName, domainAdminPass))
                    {
                        ouTree = ad.GetOUTreeByDomainName(trustDomain.Name);
                    }
                }
                catch (System.Runtime.InteropServices.COMException ce)
                {
                    Logger.Instance.Error(ce,
                                          "There was an error getting OU tree by domain name (this or " +
                                          "another exception will be re-thrown): {0}", ce);

                    if (ce.ErrorCode == (int)ADErrorCode.AD_SERVERDOWN)
                    {
                        // Unlike GetOUTree, the server-down message names the trusted domain
                        // rather than the address that was contacted.
                        throw new Exception(
                            string.Format(GlobalStrings.DomainNotAccessible_Message, trustDomain.Name), ce);
                    }
                    else if (ce.ErrorCode == (int)ADErrorCode.AD_INVALIDCREDENTIAL)
                    {
                        throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008, ce);
                    }
                    else
                    {
                        throw;
                    }
                }

                return ouTree;
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "There was an error getting the OU tree by trusted domain: {0}", me);
                throw WebServiceHelper.RaiseException("GetOUTreeByTrustedDomain", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error getting the OU tree by trusted domain: {0}", ex);
                throw WebServiceHelper.RaiseException("GetOUTreeByTrustedDomain", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Always reads the domain OU tree from the domain controller and stores it in the shared
        /// cache. This restarts the one-hour window that GetOUTree uses.
        /// </summary>
        [WebMethod]
        public OrganizationUnit RefreshOUTree(string sessionID)
        {
            try
            {
                string clientIP, userName;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                if (!AppHelper.ServerIsInDomain)
                    throw new Exception(GlobalStrings.ServerNotInDomain2_Message);

                string domainAdminName, domainAdminPass;
                GetDomainAdminInfo(sessionID, out domainAdminName, out domainAdminPass);

                if (string.IsNullOrEmpty(domainAdminName))
                    throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008);

                OrganizationUnit domain    = null;
                string           adAddress = ClientHostInfo.GetDomain();

                try
                {
                    using (ADHelper ad = new ADHelper(adAddress, domainAdminName, domainAdminPass))
                    {
                        domain               = ad.GetOUTree(true);
                        // The cache time is the time the fetch finished. GetOUTree stamps its own
                        // fetches with the request start time instead.
                        oldGetOUTreeTime     = DateTime.Now;
                        domainOUTreeCache    = domain;

                        Logger.Instance.Info("Get domain ou tree from domain controller.");
                    }
                }
                catch (System.Runtime.InteropServices.COMException ce)
                {
                    Logger.Instance.Error(ce,
                                          "There was an error getting the OU tree from AD (this or another " +
                                          "exception will be re-thrown): {0}", ce);

                    if (ce.ErrorCode == (int)ADErrorCode.AD_SERVERDOWN)
                    {
                        throw new Exception(
                            string.Format(GlobalStrings.DomainNotAccessible_Message, adAddress), ce);
                    }
                    else if (ce.ErrorCode == (int)ADErrorCode.AD_INVALIDCREDENTIAL)
                    {
                        throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008, ce);
                    }
                    else
                    {
                        throw;
                    }
                }

                return domain;
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "There was an error refreshing the OU tree: {0}", me);
                throw WebServiceHelper.RaiseException("RefreshOUTree", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error refreshing the OU tree: {0}", ex);
                throw WebServiceHelper.RaiseException("RefreshOUTree", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Lists the users and then the groups directly under one OU, using the domain admin
        /// credentials for that OU's domain.
        /// </summary>
        [WebMethod]
        public List<ADUser> GetUserAndGroupByOU(string sessionID, OrganizationUnit ou)
        {
            try
            {
                string clientIP, userName;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                if (!AppHelper.ServerIsInDomain)
                    throw new Exception(GlobalStrings.ServerNotInDomain2_Message);

                string domainAdminName, domainAdminPass;
                GetDomainAdminInfo(sessionID, out domainAdminName, out domainAdminPass);

                if (string.IsNullOrEmpty(domainAdminName))
                    throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008);

                string userOrGroup, domainName;
                Utility.IsDomainUser(domainAdminName, out userOrGroup, out domainName);

                string adAddress;

                // The domain to contact is derived from the OU's full path when there is one.
                // Otherwise the OU's own name is used as the domain name, as for a domain root
                // node. A null ou ends in a fault.
                if (ou.FullPath != null)
                    adAddress = ADHelper.GetDomainNameFormOUPath(ou.FullPath);
                else
                    adAddress = ou.Name;

                List<ADUser> userList;

                try
                {
                    using (ADHelper ad = new ADHelper(adAddress, domainAdminName, domainAdminPass))
                    {
                        // The users come first and the groups are appended after them, so the
                        // order of the result follows that split.
                        userList = ad.GetUsersByOU(ou, true, false);
                        userList.AddRange(ad.GetGroupsByOU(ou, false));
                    }
                }
                catch (System.Runtime.InteropServices.COMException ce)
                {
                    Logger.Instance.Error(ce,
                                          "Error getting users from AD (another exception will be thrown as a result of this): {0}",
                                          ce);

                    if (ce.ErrorCode == (int)ADErrorCode.AD_SERVERDOWN)
                    {
                        throw new Exception(
                            string.Format(GlobalStrings.DomainNotAccessible_Message, adAddress), ce);
                    }

                    // Every COM error other than server-down is reported as missing or invalid
                    // domain admin credentials with number 1008. The OU tree methods rethrow
                    // unknown codes instead.
                    throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008, ce);
                }

                return userList;
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "There was an error getting users and groups by OU: {0}", me);
                throw WebServiceHelper.RaiseException("GetUserAndGroupByOU", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error getting users and groups by OU: {0}", ex);
                throw WebServiceHelper.RaiseException("GetUserAndGroupByOU", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        #endregion

        /// <summary>
        /// Returns a heartbeat value computed from the current number of online clients.
        /// </summary>
        [WebMethod]
        public int GetHeartbeatByClientNumber(string sessionID, Guid? policyID)
        {
            try
            {
                Logger.Instance.Debug("Entering GetHeartbeatByClientNumber (SCWebService)");

                string clientIP, userName;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                // A policy ID, when given, is only checked to exist in the policy cache and does
                // not change the result. A removed policy gives a MyException with the ServerError
                // number.
                if (policyID != null)
                {
                    if (PolicyCache.Current.GetPolicyByID(policyID.Value) != null)
                        return ClientCache.GetHeartbeatByClientNumber(ClientCache.Current.OnlineClientCount);
                    else
                        throw new MyException(GlobalStrings.RemovePolicy_Message, (int)WebServiceHelper.ExceptionNumber.ServerError);
                }

                // With no policy ID, the same count-based value is returned.
                return ClientCache.GetHeartbeatByClientNumber(ClientCache.Current.OnlineClientCount);
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "There was an error getting hearbeat by client number: {0}", me);
                throw WebServiceHelper.RaiseException("GetHeartbeatByClientNumber", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error getting hearbeat by client number: {0}", ex);
                throw WebServiceHelper.RaiseException("GetHeartbeatByClientNumber", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Starts an OU synchronisation on a background thread and logs an admin event. The caller
        /// needs ClientGroup unless the user is Admin.
        /// </summary>
        [WebMethod]
        public void SyncOUNow(string sessionID)
        {
            try
            {
                string userName, clientIP;
                AdminPermission permission;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);

                if (string.Compare(userName, "Admin", true) != 0 &&
                    !permission.HasPermission(FunctionEnum.ClientGroup))
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);

                // Here the domain check runs after the permission check, so unauthorized users get
                // that error first.
                if (!AppHelper.ServerIsInDomain)
                    throw new Exception(GlobalStrings.ServerNotInDomain2_Message);

                // The method group binds to the parameterless void SyncOUNow overload, because
                // ThreadStart takes no arguments. It does not bind to this web method.
                var ts = new ThreadStart(SyncOUNow);
                // As a background thread it does not keep the process alive. Its exceptions are
                // not seen by the catch blocks of this method, which returns before the sync
                // finishes.
                var t  = new Thread(ts) { IsBackground = true };
                t.Start();

                // The event is logged once the thread has started, so it records that a sync was
                // requested, whether or not the sync later succeeds.
                BusinessFacade bf = new BusinessFacade(userName, clientIP);
                bf.LogAdminEvent(AdminEventCategoryEnum.Clients, AdminEventEnum.SyncGroup, "Synchronize client group.");
            }
            catch (MyException me)
            {
                Logger.Instance.Error(me, "Error syncing OU: {0}", me);
                throw WebServiceHelper.RaiseException("SyncOUNow", me.Message, me.Number, me.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error syncing OU: {0}", ex);
                throw WebServiceHelper.RaiseException("SyncOUNow", ex.Message, ex.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }
    }
}
