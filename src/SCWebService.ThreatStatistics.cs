/*
 * Exposes statistics queries as web methods on the partial SCWebService class: top-N rankings of
 * clients and users, threat-on-machine listings and counts, policy deployment counts, server
 * status, detection and correction trends, command statistics, and daily or weekly detection
 * counts. Every method first validates the session through Session.Current. Group-scoped methods
 * then create a BusinessFacade, and most of them confirm the group exists before the facade runs
 * the query. Failures are logged through Logger.Instance and rethrown as faults built by
 * WebServiceHelper.RaiseException, with SQL connection errors mapped to one shared code. The class
 * holds no fields here; shared state lives in Session.Current, ClientCache.Current and
 * Logger.Instance.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Data.SqlClient;

using Microsoft.Web.Services3;

using DALRITRO.Server.Model;
using SC.Common;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;



namespace DALRITRO.Server.WindowsService
{
	public partial class SCWebService : System.Web.Services.WebService
	{
        /// <summary>
        /// Returns the clients of a group ranked by exploit count between startTime and endTime.
        /// topNumber is forwarded as is, so the size of the result is set by the caller and the
        /// facade, not by the 10 in the name. isContainsChild is passed through to the facade
        /// alongside the group ID. The order of steps here is the pattern most methods below reuse:
        /// validate the session, create the facade, confirm the group, run the query, and turn any
        /// exception into a fault.
        /// </summary>
        [WebMethod]
        public List<ThreatStatisticInfo> GetTop10ClientWithMostExploits(string sessionID, DateTime startTime, DateTime endTime, int topNumber, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            // The session and group checks sit inside the try as well, so every failure, including
            // the method's own rejections, leaves through one of the catch blocks as a raised
            // fault.
            try
            {
                // Only needed as targets for the out parameters of ValidateSession.
                string clientIP, userName;
                // ValidateSession reports a bad or expired session by returning false rather than
                // throwing, so this test is the only thing that rejects it; isManualAccess is
                // forwarded unchanged.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    // Thrown as MyException so the first catch below forwards
                    // ServerErrorCodes.SessionIDExpired as the fault number, giving the caller a
                    // distinct code for an expired session.
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                
                // The facade is created only after the session passes, so a rejected session never
                // reaches the group lookup or the query.
                BusinessFacade bf = new BusinessFacade(WebServiceHelper.GetUserName());

                // A null group throws NullReferenceException on group.ID; that is not a
                // MyException, so it ends in the general catch and is raised without any numeric
                // code.
                if (!bf.GroupExists(group.ID))
                {
                    // The missing group is reported by the GroupName the caller sent, paired with
                    // BusinessErrorCodes.ClientGroupNotExists as the fault number.
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }
                
                // The facade that checked the group also runs the ranking; startTime and endTime
                // are passed unchanged, with no truncation to whole days.
                return bf.GetTop10ClientWithMostExploits(startTime, endTime, topNumber, group.ID, isContainsChild);
            }
            catch (MyException exc)
            {
                // Catch blocks are tried top to bottom, so MyException and SqlException must stay
                // above catch (Exception) to keep their error codes; MyException's own Number is
                // forwarded.
                Logger.Instance.Error(exc, "Error getting the top 10 clients with the most exploits: {0}", exc);

                throw WebServiceHelper.RaiseException("GetTop10ClientWithMostExploits", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting the top 10 clients with the most exploits: {0}", sqlerror);

                // Five error numbers meaning the database could not be reached are collapsed into
                // one code. For example, a SqlException whose Number equals
                // DBErrorCodes.SQLServer_AccessDenied is raised with
                // DBErrorCodes.SQLServerConnectionFailed instead of its own number. One of the
                // five comes from ServerErrorCodes rather than DBErrorCodes.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    // The original SQL message and Source are kept; only the number is replaced by
                    // the shared connection-failure code.
                    throw WebServiceHelper.RaiseException("GetTop10ClientWithMostExploits", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    // Any other SQL error uses the RaiseException overload without a number, so
                    // the caller receives message and source but no error code.
                    throw WebServiceHelper.RaiseException("GetTop10ClientWithMostExploits", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                // Receives everything not matched above, such as a NullReferenceException from a
                // null group or any non-MyException, non-SqlException failure from the facade.
                Logger.Instance.Error(exc, "Error getting the top 10 clients with the most exploits: {0}", exc);
                // No number is passed, so the fault carries only the message and source of the
                // caught exception.
                throw WebServiceHelper.RaiseException("GetTop10ClientWithMostExploits", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Ranks the users of a group by alert count over the time range. It shares the session
        /// check, group check and error translation of GetTop10ClientWithMostExploits; topNumber
        /// and isContainsChild are forwarded unchanged.
        /// </summary>
        [WebMethod]
        public List<ThreatStatisticInfo> GetTop10UserWithMostAlerts(string sessionID, DateTime startTime, DateTime endTime, int topNumber, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                // A false return here rejects the call before any facade exists; the method itself
                // never inspects sessionID.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // Created only after the session passes; its user name comes from
                // WebServiceHelper.GetUserName.
                BusinessFacade bf = new BusinessFacade(WebServiceHelper.GetUserName());

                // The group is confirmed before the ranking, so a missing group is reported as
                // ClientGroupNotExists before any ranking query runs.
                if (!bf.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }
                                
                // The facade's list is returned directly; this layer does no filtering, trimming
                // to topNumber or reordering.
                return bf.GetTop10UserWithMostAlerts(startTime, endTime, topNumber, group.ID, isContainsChild);
            }
            catch (MyException exc)
            {
                Logger.Instance.Error(exc, "Error getting the top 10 users with the most alerts: {0}", exc);

                // The first argument names this web method and is repeated in each fault call of
                // the method, so each fault identifies the call that raised it.
                throw WebServiceHelper.RaiseException("GetTop10UserWithMostAlerts", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting the top 10 users with the most alerts: {0}", sqlerror);

                // Same five-number connection check as in GetTop10ClientWithMostExploits; a change
                // to the list has to be made in every method.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetTop10UserWithMostAlerts", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetTop10UserWithMostAlerts", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                // Covers the null-group case and facade failures that are neither MyException nor
                // SqlException.
                Logger.Instance.Error(exc, "Error getting the top 10 users with the most alerts: {0}", exc);
                throw WebServiceHelper.RaiseException("GetTop10UserWithMostAlerts", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Ranks the users of a group by exploit count over the time range. Validation, group check
        /// and error mapping match the two rankings above; only the facade method called differs.
        /// </summary>
        [WebMethod]
        public List<ThreatStatisticInfo> GetTop10UserWithMostExploits(string sessionID, DateTime startTime, DateTime endTime, int topNumber, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                // Same session rule as the other methods: false means the call stops here with
                // SessionIDExpired.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                BusinessFacade bf = new BusinessFacade(WebServiceHelper.GetUserName());
                // bf performs the group check; if it returns false the ranking query is never run.
                if (!bf.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                return new BusinessFacade(WebServiceHelper.GetUserName()).GetTop10UserWithMostExploits(startTime, endTime, topNumber, group.ID, isContainsChild);
            }
            catch (MyException exc)
            {
                Logger.Instance.Error(exc, "Error getting the top 10 users with the most exploits: {0}", exc);

                // Business and session errors keep their specific number here.
                throw WebServiceHelper.RaiseException("GetTop10UserWithMostExploits", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting the top 10 users with the most exploits: {0}", sqlerror);

                // Connection-type SQL errors collapse to DBErrorCodes.SQLServerConnectionFailed,
                // as in the other methods.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetTop10UserWithMostExploits", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetTop10UserWithMostExploits", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                // Covers a null group and any other unexpected exception.
                Logger.Instance.Error(exc, "Error getting the top 10 users with the most exploits: {0}", exc);
                throw WebServiceHelper.RaiseException("GetTop10UserWithMostExploits", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns one page of per-machine statistics for the single threat named in the filter.
        /// indexPage and pageRows are forwarded unchanged, so the paging is done by the facade. No
        /// group is involved, so there is no GroupExists check; the matching total for the same
        /// filter comes from GetThreatOnMachineCount.
        /// </summary>
        [WebMethod]
        public List<ThreatOnMachineStatisticsInfo> GetThreatOnMachineStatistics(string sessionID, MachineStatisticsByThreatFilter filter, int indexPage, int pageRows, bool isManualAccess)
        {
            try
            {
                // Unlike the group-scoped methods, these out values are used below to build the
                // facade.
                string clientIP, userName;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // A missing filter and a filter with a null or empty ThreatName are both refused
                // before any query, so in this method the facade only ever receives a non-empty
                // threat name. The null test must come first, or reading ThreatName would throw.
                if ((null == filter) || string.IsNullOrEmpty(filter.ThreatName))
                {
                    // ArgumentNullException is not a MyException, so it ends in the general catch
                    // and the fault carries FilterEmpty_Message with no error number.
                    throw new ArgumentNullException("filter", GlobalStrings.FilterEmpty_Message);
                }

                // Unlike the group-based calls, this facade is built from the userName and clientIP
                // returned by session validation.
                return new BusinessFacade(userName, clientIP).GetThreatOnMachineStatistics(filter, indexPage, pageRows);
            }
            catch (MyException exc)
            {
                // Session expiry is the MyException this method raises itself; the facade may
                // raise others, which are handled the same way.
                Logger.Instance.Error(exc, "Error getting threat on machine statistics: {0}", exc);

                throw WebServiceHelper.RaiseException("GetThreatOnMachineStatistics", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting threat on machine statistics: {0}", sqlerror);

                // Same connection-error mapping as the group-scoped methods.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetThreatOnMachineStatistics", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetThreatOnMachineStatistics", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                // The empty-filter rejection is logged and raised here, together with any other
                // unexpected exception.
                Logger.Instance.Error(exc, "Error getting threat on machine statistics: {0}", exc);
                throw WebServiceHelper.RaiseException("GetThreatOnMachineStatistics", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }

        }

        /// <summary>
        /// Counts the machines matching the threat filter. It applies the same filter rule as
        /// GetThreatOnMachineStatistics but takes no paging arguments, and it builds its facade
        /// from the validated userName and clientIP in the same way.
        /// </summary>
        [WebMethod]
        public int GetThreatOnMachineCount(string sessionID, MachineStatisticsByThreatFilter filter, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                // Validation comes first, so a rejected session is reported even if the filter is
                // also empty.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // Keep this rule identical to GetThreatOnMachineStatistics, so the count and the
                // paged list accept the same filters.
                if ((null == filter)|| string.IsNullOrEmpty(filter.ThreatName))
                {
                    // Raised without a number, as in GetThreatOnMachineStatistics.
                    throw new ArgumentNullException("filter", GlobalStrings.FilterEmpty_Message);
                }
                
                // The count is returned straight from the facade.
                return (new BusinessFacade(userName, clientIP)).GetThreatOnMachineCount(filter);
            }
            catch (MyException exc)
            {
                Logger.Instance.Error(exc, "Error getting threat on machine count: {0}", exc);

                throw WebServiceHelper.RaiseException("GetThreatOnMachineCount", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting threat on machine count: {0}", sqlerror);

                // Connection-type SQL errors become DBErrorCodes.SQLServerConnectionFailed; others
                // go out without a number.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetThreatOnMachineCount", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetThreatOnMachineCount", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                // Handles the empty-filter rejection and anything else not caught above.
                Logger.Instance.Error(exc, "Error getting threat on machine count: {0}", exc);
                throw WebServiceHelper.RaiseException("GetThreatOnMachineCount", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            
        }

        /// <summary>
        /// Returns policy deployment counts for a group on one day, as a list holding Out-of-date
        /// and Up-to-date entries in that order. Today's figures are computed from the live
        /// ClientCache, while any other date is read from stored deployment statistics through the
        /// facade. The result may be empty when no stored row exists for that date.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetDeployedClient(string sessionID, DateTime queryDate, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }              

                // bf is used both for the group check and, in either branch, for the group lookups
                // or stored statistics.
                BusinessFacade bf = new BusinessFacade(WebServiceHelper.GetUserName());
                if (!bf.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // Starts empty; in the stored-statistics branch it is returned empty when no row
                // exists for the date, so callers must handle a list with zero entries.
                List<SimpleStatisticInfo> simpleStatistics = new List<SimpleStatisticInfo>();

                // Dropping the time of day makes the equality test below work: a request stamped
                // 14:30 today becomes today's midnight and so equals DateTime.Today; without this
                // step it would take the stored-statistics branch.
                queryDate = queryDate.Date;
                // Only today's date uses the cache; every other date, earlier or later, takes the
                // stored-statistics branch.
                if (queryDate == DateTime.Today)
                {                    
                    #region Not Deployed Statistic
                    SimpleStatisticInfo simpleStatistic = new SimpleStatisticInfo();
                    simpleStatistic.Name = "Out-of-date";
                    // The out-of-date count comes from the cache, using the group ID and
                    // isContainsChild directly.
                    simpleStatistic.Number = ClientCache.Current.GetUnDeployClientCount(group.ID, isContainsChild);
                    simpleStatistics.Add(simpleStatistic);
                    #endregion

                    #region Deployed Statistic
                    SimpleStatisticInfo simpleStatistic_Deploy = new SimpleStatisticInfo();
                    simpleStatistic_Deploy.Name = "Up-to-date";
                    // Up-to-date is derived rather than counted: the cache's total for the groups
                    // returned by GetChildGroupByGroupID minus the out-of-date count. With 120
                    // clients in that group set and 15 out of date, this gives 105.
                    simpleStatistic_Deploy.Number = ClientCache.Current.GetTotalClientCountByGroup(bf.GetChildGroupByGroupID(group.ID, isContainsChild)) - simpleStatistic.Number;
                    // Both branches add Out-of-date first and Up-to-date second, so callers can
                    // rely on that order when entries exist.
                    simpleStatistics.Add(simpleStatistic_Deploy);
                    #endregion    
                }
                else
                {
                    // Stored figures are fetched for the truncated date, the group and the child
                    // flag.
                    List<ClientPolicyDeploymentStatisticsInfo> clientPolicyStatistics = bf.GetClientPolicyDepolymentStatisticsbyDate(queryDate, group.ID, isContainsChild);

                    SimpleStatisticInfo simpleStatistic = new SimpleStatisticInfo();
                    simpleStatistic.Name = "Out-of-date";
                    // Only the first row is read; any further rows are ignored. With no rows,
                    // neither entry is added.
                    if (clientPolicyStatistics.Count > 0)
                    {
                        // Here both numbers are read from the stored row, so Up-to-date is not
                        // computed by subtraction as it is for today.
                        simpleStatistic.Number = clientPolicyStatistics[0].NotDeployed;
                        simpleStatistics.Add(simpleStatistic);
                        SimpleStatisticInfo simpleStatistic_Deploy = new SimpleStatisticInfo();
                        simpleStatistic_Deploy.Name = "Up-to-date";
                        simpleStatistic_Deploy.Number = clientPolicyStatistics[0].Deployed;
                        simpleStatistics.Add(simpleStatistic_Deploy);
                    }
                }

                // Holds two entries, or zero in the stored-statistics branch when no row was
                // found.
                return simpleStatistics;
            }
            catch (MyException exc)
            {
                Logger.Instance.Error(exc, "Error getting deployed client statistics: {0}", exc);

                throw WebServiceHelper.RaiseException("GetDeployedClient", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting deployed client statistics: {0}", sqlerror);

                // Same connection-error mapping as the other methods.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetDeployedClient", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetDeployedClient", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc, "Error getting deployed client statistics: {0}", exc);
                throw WebServiceHelper.RaiseException("GetDeployedClient", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns a single status object for a date and a group. The date is cut to midnight
        /// before use, and no GroupExists call precedes the query; group.ID is handed straight to
        /// the facade. A null group fails on group.ID and is raised by the general catch.
        /// </summary>
        [WebMethod]
        public ServerSystemStatusInfo GetServerSystemStatus(string sessionID, DateTime queryDate, ClientGroupInfo group, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                

                // This facade is used only for the single status query below.
                BusinessFacade bf = new BusinessFacade(WebServiceHelper.GetUserName());

                // Any time on the same date gives the same query: 09:00 and 23:59 both become
                // 00:00.
                queryDate = queryDate.Date;

                // Only the group's ID is passed; there is no isContainsChild flag for this query.
                return bf.GetServerSystemStatus(queryDate, group.ID);
            }
            catch (MyException exc)
            {
                Logger.Instance.Error(exc, "Error getting server system status: {0}", exc);
                // Session expiry keeps its SessionIDExpired number through this catch.
                throw WebServiceHelper.RaiseException("GetServerSystemStatus", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting server system status: {0}", sqlerror);

                // Connection-type SQL errors become DBErrorCodes.SQLServerConnectionFailed.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetServerSystemStatus", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetServerSystemStatus", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc, "Error getting server system status: {0}", exc);

                throw WebServiceHelper.RaiseException("GetServerSystemStatus", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns the threat detection trend. There are no time-range or group parameters, so the
        /// period and scope are decided entirely by the facade. Session validation uses the
        /// ValidateSession overload that takes no isManualAccess flag.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetThreatDetectionTrend(string sessionID)
        {
            try
            {
                string clientIP, userName;
                // This overload has no isManualAccess argument, unlike the group-scoped methods.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }           

                // No group check is needed since no group is passed.
                return new BusinessFacade(WebServiceHelper.GetUserName()).GetThreatDetectionTrend();
            }
            catch (MyException exc)
            {
                Logger.Instance.Error(exc, "Error getting server system status: {0}", exc);
                throw WebServiceHelper.RaiseException("GetThreatDetectionTrend", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting server system status: {0}", sqlerror);

                // Same connection-error mapping as the other methods.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetThreatDetectionTrend", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetThreatDetectionTrend", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc, "Error getting server system status: {0}", exc);

                throw WebServiceHelper.RaiseException("GetThreatDetectionTrend", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns the threat correction trend. It mirrors GetThreatDetectionTrend: the same
        /// parameterless facade call and the same ValidateSession overload without isManualAccess.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetThreatCorrectionTrend(string sessionID)
        {
            try
            {
                string clientIP, userName;
                // Session rule as in GetThreatDetectionTrend.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The trend list is returned directly from the facade.
                return new BusinessFacade(WebServiceHelper.GetUserName()).GetThreatCorrectionTrend();
            }
            catch (MyException exc)
            {
                Logger.Instance.Error(exc, "Error getting threat correction trend: {0}", exc);
                throw WebServiceHelper.RaiseException("GetThreatCorrectionTrend", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting threat correction trend: {0}", sqlerror);

                // Same connection-error mapping as the other methods.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetThreatCorrectionTrend", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetThreatCorrectionTrend", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc, "Error getting threat correction trend: {0}", exc);
                throw WebServiceHelper.RaiseException("GetThreatCorrectionTrend", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns command statistics for a group between startTime and endTime, with
        /// isContainsChild passed through. It follows the standard order: session check, facade
        /// creation, group check, query and error mapping.
        /// </summary>
        [WebMethod]
        public List<CommandStatisticInfo> GetCommandStatistics(string sessionID, DateTime startTime, DateTime endTime, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                BusinessFacade bf = new BusinessFacade(WebServiceHelper.GetUserName());

                // A missing group stops the call with ClientGroupNotExists before the statistics
                // query.
                if (!bf.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // Times pass through unchanged; unlike GetDeployedClient and
                // GetServerSystemStatus, this method does not truncate them to dates.
                return bf.GetCommandStatistics(startTime, endTime, group.ID, isContainsChild); 
            }
            catch (MyException exc)
            {
                Logger.Instance.Error(exc, "Error getting command statistics: {0}", exc);
                throw WebServiceHelper.RaiseException("GetCommandStatistics", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting command statistics: {0}", sqlerror);

                // Same connection-error mapping as the other methods.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetCommandStatistics", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetCommandStatistics", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc, "Error getting command statistics: {0}", exc);

                throw WebServiceHelper.RaiseException("GetCommandStatistics", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns per-day threat detection counts for a group over the range. Grouping by day is
        /// done by the facade, which receives the raw start and end times, the group ID and the
        /// child flag.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetThreatDetectionStatisticsByDay(string sessionID, DateTime startTime, DateTime endTime, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                BusinessFacade bf = new BusinessFacade(WebServiceHelper.GetUserName());

                // The group must exist before the daily counts are requested.
                if (!bf.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                return new BusinessFacade(WebServiceHelper.GetUserName()).GetThreatDetectionStatisticsByDay(startTime, endTime, group.ID, isContainsChild);
            }
            catch (MyException exc)
            {
                Logger.Instance.Error(exc, "Error getting threat detection stats by day: {0}", exc);
                throw WebServiceHelper.RaiseException("GetThreatDetectionStatisticsByDay", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting threat detection stats by day: {0}", sqlerror);

                // Same connection-error mapping as the other methods.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetThreatDetectionStatisticsByDay", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetThreatDetectionStatisticsByDay", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc, "Error getting threat detection stats by day: {0}", exc);

                throw WebServiceHelper.RaiseException("GetThreatDetectionStatisticsByDay", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns per-day exploit detection counts for a group. It has the same shape as
        /// GetThreatDetectionStatisticsByDay, and the query runs on bf, the facade that checked the
        /// group.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetExploitsDetectionStatisticsByDay(string sessionID, DateTime startTime, DateTime endTime, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                BusinessFacade bf = new BusinessFacade(WebServiceHelper.GetUserName());

                // A missing group is reported before the daily query runs.
                if (!bf.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // Start and end times are forwarded as received, including their time of day.
                return bf.GetExploitsDetectionStatisticsByDay(startTime, endTime, group.ID, isContainsChild);
            }
            catch (MyException exc)
            {
                Logger.Instance.Error(exc, "Error getting exploit detection stats by day: {0}", exc);
                throw WebServiceHelper.RaiseException("GetExploitsDetectionStatisticsByDay", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting exploit detection stats by day: {0}", sqlerror);

                // Same connection-error mapping as the other methods.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetExploitsDetectionStatisticsByDay", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetExploitsDetectionStatisticsByDay", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc, "Error getting exploit detection stats by day: {0}", exc);

                throw WebServiceHelper.RaiseException("GetExploitsDetectionStatisticsByDay", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Weekly variant of the threat detection counts. How weeks are bounded is decided by the
        /// facade, since only the raw range, the group ID and the child flag reach it.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetThreatDetectionStatisticsByWeek(string sessionID, DateTime startTime, DateTime endTime, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                BusinessFacade bf = new BusinessFacade(WebServiceHelper.GetUserName());

                // A missing group is reported before the weekly query runs.
                if (!bf.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // The range is not truncated or aligned to week boundaries in this layer.
                return bf.GetThreatDetectionStatisticsByWeek(startTime, endTime, group.ID, isContainsChild);
            }
            catch (MyException exc)
            {
                Logger.Instance.Error(exc, "Error getting threat detection stats by week: {0}", exc);
                throw WebServiceHelper.RaiseException("GetThreatDetectionStatisticsByWeek", exc.Message, exc.Number, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlerror)
            {
                Logger.Instance.Error(sqlerror, "Error getting threat detection stats by week: {0}", sqlerror);

                // Same connection-error mapping as the other methods.
                if ((sqlerror.Number == (int)ServerErrorCodes.CanntConnetToDB) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_ServerNotExist) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_AccessDenied) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible) || (sqlerror.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound))
                {
                    throw WebServiceHelper.RaiseException("GetThreatDetectionStatisticsByWeek", sqlerror.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetThreatDetectionStatisticsByWeek", sqlerror.Message, sqlerror.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc, "Error getting threat detection stats by week: {0}", exc);
                // Unexpected failures, including a null group, leave as faults with no error
                // number.
                throw WebServiceHelper.RaiseException("GetThreatDetectionStatisticsByWeek", exc.Message, exc.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }
	}
}
