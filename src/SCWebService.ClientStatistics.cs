/*
 * Exposes statistics queries and a signature update check as web methods on the partial
 * SCWebService class. Each statistics method first validates the session ID. Most then confirm
 * that the requested client group exists, and only then ask a BusinessFacade built for the current
 * user for the data. Several of them choose between a live query and a stored by-date query by
 * comparing the request date, with its time removed, against the server's local date. The
 * statistics methods and GroupExists all convert failures the same way: MyException keeps its
 * error number, SqlException connection errors collapse to one connection-failed code, and
 * anything else is raised without a number. The signature check contacts an update server over
 * HTTP, optionally through a configured proxy, and turns an HTTP 404 reply into a "no update"
 * message.
 */
using System;
using System.Web.Services;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Schema;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using DALRITRO.Server.Model;
using DALRITRO.Server.DataAccess;
using SC.Common.SCHelper;
using SC.Common;
using DALRITRO.Server.Business;
using Microsoft.Web.Services3;

namespace DALRITRO.Server.WindowsService
{
    public partial class SCWebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Returns weekly exploit detection statistics for one client group between startTime and
        /// endTime. The session is validated first, so an expired session is reported before any
        /// group or data lookup is attempted. Neither date is truncated or checked here; the range
        /// goes to the facade exactly as received.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetExploitsDetectionStatisticsByWeek(string sessionID, DateTime startTime, DateTime endTime, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                // The overload that takes isManualAccess fills clientIP and username. A false
                // result means the session ID is not accepted, and the method stops with the
                // SessionIDExpired code.
                string username, clientIP;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out username))
                {
                    // The first catch below catches this MyException, so the caller receives the
                    // SessionTimeout message with the SessionIDExpired number rather than a fault
                    // with no number.
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The facade is created with the name from WebServiceHelper.GetUserName(), not
                // with the username the session check returned. All queries in this method run
                // through that facade.
                BusinessFacade businessFac = new BusinessFacade(WebServiceHelper.GetUserName());
                // Only group.ID is used for the existence check and the query; group.GroupName
                // only fills the error message. A null group throws a NullReferenceException here,
                // which lands in the last catch and is raised without an error number.
                if (!businessFac.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // isContainsChild is forwarded unchanged, so the facade decides how child groups
                // are handled.
                return businessFac.GetExploitsDetectionStatisticsByWeek(startTime, endTime, group.ID, isContainsChild);
            }
            catch (MyException myEx)
            {
                // Logging happens before conversion, so the server log keeps the whole exception
                // object even though the client only sees the message, number and source.
                Logger.Instance.Error(myEx, "Error getting exploit detection stats by week: {0}", myEx);
                throw WebServiceHelper.RaiseException("GetExploitsDetectionStatisticsByWeek", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx, "Error getting exploit detection stats by week: {0}", sqlEx);
                // These five numbers are treated as "cannot reach the database". For example, an
                // access-denied SqlException reaches the client with SQLServerConnectionFailed
                // instead of its own number, so clients can test one code for every connection
                // problem.
                if (sqlEx.Number == (int)ServerErrorCodes.CanntConnetToDB || sqlEx.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetExploitsDetectionStatisticsByWeek", sqlEx.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    // Other SQL errors keep their message but use the overload without a number,
                    // so no SQL Server error number reaches the client.
                    throw WebServiceHelper.RaiseException("GetExploitsDetectionStatisticsByWeek", sqlEx.Message, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                // This catch receives every failure that is neither MyException nor SqlException,
                // including ones from GetUserName and the facade. Like the SQL fallback, it passes
                // only the message and source.
                Logger.Instance.Error(ex, "Error getting exploit detection stats by week: {0}", ex);
                throw WebServiceHelper.RaiseException("GetExploitsDetectionStatisticsByWeek", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns command statistics for clients whose commands did not complete in the given time
        /// window for one group. It follows the same session, group and error steps as the weekly
        /// exploit statistics.
        /// </summary>
        [WebMethod]
        public List<ClientCommandStatisticInfo> GetNoCompletedCommandClient(string sessionID, DateTime startTime, DateTime endTime, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string username, clientIP;
                // The session check comes before the facade is built, so an invalid session never
                // gets as far as the group lookup.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out username))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // Because the group check runs before the query, an unknown group yields
                // ClientGroupNotExists with the group's name instead of an empty result.
                BusinessFacade businessFac = new BusinessFacade(WebServiceHelper.GetUserName());
                if (!businessFac.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // The time window is passed as received, without truncation to whole days.
                return businessFac.GetNoCompletedCommandClient(startTime, endTime, group.ID, isContainsChild);
            }
            catch (MyException myEx)
            {
                Logger.Instance.Error(myEx, "Error getting the number of client commants that did not complete: {0}", myEx);
                throw WebServiceHelper.RaiseException("GetNoCompletedCommandClient", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx, "Error getting the number of client commants that did not complete: {0}", sqlEx);
                // Connection-class SqlException numbers are folded into SQLServerConnectionFailed
                // here as well. Each method repeats this list, so a code added in one place has to
                // be added to every method for clients to see consistent numbers.
                if (sqlEx.Number == (int)ServerErrorCodes.CanntConnetToDB || sqlEx.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetNoCompletedCommandClient", sqlEx.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetNoCompletedCommandClient", sqlEx.Message, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting the number of client commants that did not complete: {0}", ex);
                throw WebServiceHelper.RaiseException("GetNoCompletedCommandClient", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns client signature database version statistics for one group on a given day,
        /// converting each version name to its display form before sending it back. The index
        /// argument is passed straight to the facade on both paths; this method gives it no meaning
        /// of its own.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetClientDatabaseVersionStatistics(string sessionID, DateTime queryDate, int index, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string username, clientIP;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out username))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // One facade instance serves both the group check and the statistics query.
                BusinessFacade facade = new BusinessFacade(WebServiceHelper.GetUserName());
                if (!facade.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // Starts as null so that a null result from the facade passes through to the
                // caller unchanged.
                List<SimpleStatisticInfo> statistic = null;
                // Dropping the time part turns the comparison with DateTime.Today into a whole-day
                // test. A request for 14:30 today becomes today at midnight and takes the live
                // branch, while any time yesterday takes the by-date branch. DateTime.Today is the
                // server's local date, so the client's date is judged against the server's
                // calendar.
                queryDate = queryDate.Date;
                if (queryDate == DateTime.Today)
                {
                    // Today's figures come from the query that takes no date; every other day,
                    // past or future, goes to the date-based query.
                    statistic = facade.GetClientDatabaseVersionStatistics(index, group.ID, isContainsChild);
                }
                else
                {
                    statistic = facade.GetClientDatabaseVersionStatisticsbyDate(queryDate, index, group.ID, isContainsChild);
                }

                // A null list is returned as null, not as an empty list.
                if (statistic != null)
                {
                    // j caches the count once. The loop only replaces Name values, so the count
                    // cannot change while it runs.
                    for (int i = 0, j = statistic.Count; i < j; i++)
                    {
                        // Name holds the raw version string from the data layer.
                        // SCHelper.GetSignatureDisplayVersion's result replaces it in place, so
                        // the returned objects are the same ones the facade produced.
                        statistic[i].Name = SCHelper.GetSignatureDisplayVersion(statistic[i].Name);
                    }
                }

                return statistic;
            }
            catch (MyException myEx)
            {
                Logger.Instance.Error(myEx, "Error getting client database version stats: {0}", myEx);
                throw WebServiceHelper.RaiseException("GetClientDatabaseVersionStatistics", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx, "Error getting client database version stats: {0}", sqlEx);
                if (sqlEx.Number == (int)ServerErrorCodes.CanntConnetToDB || sqlEx.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetClientDatabaseVersionStatistics", sqlEx.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetClientDatabaseVersionStatistics", sqlEx.Message, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting client database version stats: {0}", ex);
                throw WebServiceHelper.RaiseException("GetClientDatabaseVersionStatistics", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns client policy version statistics for a group. It takes the same
        /// today-or-other-day branch as the database version method but applies no processing to
        /// the rows.
        /// </summary>
        [WebMethod]
        public List<ClientPolicyStatisticInfo> GetClientPolicyVersionStatistics(string sessionID, DateTime queryDate, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string username, clientIP;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out username))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // This facade is used only for the group check; the queries below each build a new
                // facade with the same GetUserName() value.
                BusinessFacade businessFac = new BusinessFacade(WebServiceHelper.GetUserName());
                if (!businessFac.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // Truncating to the date means any time on today's date selects the live query.
                queryDate = queryDate.Date;
                if (queryDate == DateTime.Today)
                {
                    // The list is returned exactly as the facade produced it, with no conversion
                    // or null handling here.
                    return new BusinessFacade(WebServiceHelper.GetUserName()).GetClientPolicyVersionStatistics(group.ID, isContainsChild);
                }
                else
                {
                    // Any other date goes to the by-date query as midnight of that day, so the
                    // time the client sent never reaches the data layer.
                    return new BusinessFacade(WebServiceHelper.GetUserName()).GetClientPolicyVersionStatisticsbyDate(queryDate, group.ID, isContainsChild);
                }
            }
            catch (MyException myEx)
            {
                Logger.Instance.Error(myEx, "Error getting client policy version stats: {0}", myEx);
                throw WebServiceHelper.RaiseException("GetClientPolicyVersionStatistics", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx, "Error getting client policy version stats: {0}", sqlEx);
                if (sqlEx.Number == (int)ServerErrorCodes.CanntConnetToDB || sqlEx.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetClientPolicyVersionStatistics", sqlEx.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetClientPolicyVersionStatistics", sqlEx.Message, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting client policy version stats: {0}", ex);
                throw WebServiceHelper.RaiseException("GetClientPolicyVersionStatistics", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns client statistics grouped by PM for a group on one day. The live and by-date
        /// queries are two overloads of GetClientPMStatistics, told apart only by whether queryDate
        /// is passed.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetClientStatisticsByPM(string sessionID, DateTime queryDate, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string username, clientIP;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out username))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                BusinessFacade facade = new BusinessFacade(WebServiceHelper.GetUserName());
                if (!facade.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                queryDate = queryDate.Date;
                if (queryDate == DateTime.Today)
                {
                    // ToList<SimpleStatisticInfo>() copies the facade's sequence into the new List
                    // the web method must return. A null sequence would make ToList throw
                    // ArgumentNullException, which is reported through the last catch.
                    return facade.GetClientPMStatistics(group.ID, isContainsChild).ToList<SimpleStatisticInfo>();
                }
                else
                {
                    // The by-date overload gets the same copy, with the truncated queryDate
                    // selecting the stored day.
                    return facade.GetClientPMStatistics(queryDate, group.ID, isContainsChild).ToList<SimpleStatisticInfo>();
                }
            }
            catch (MyException myEx)
            {
                Logger.Instance.Error(myEx, "Error getting client stats by PM: {0}", myEx);
                throw WebServiceHelper.RaiseException("GetClientStatisticsByPM", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx, "Error getting client stats by PM: {0}", sqlEx);
                if (sqlEx.Number == (int)ServerErrorCodes.CanntConnetToDB || sqlEx.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetClientStatisticsByPM", sqlEx.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetClientStatisticsByPM", sqlEx.Message, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting client stats by PM: {0}", ex);
                throw WebServiceHelper.RaiseException("GetClientStatisticsByPM", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns MBAE client statistics for a group on one day, using the same whole-day branch
        /// between a live overload and a by-date overload. isContiansChild is forwarded unchanged
        /// to whichever overload runs.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetMBAEClientStatistics(string sessionID, DateTime queryDate, ClientGroupInfo group, bool isContiansChild, bool isManualAccess)
        {
            try
            {

                string username, clientIP;
                // The order is session first, then group, then data, as in every group-based
                // method here.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out username))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                BusinessFacade facade = new BusinessFacade(WebServiceHelper.GetUserName());
                if (!facade.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // Again a whole-day comparison: any date other than today's switches to the stored
                // statistics.
                queryDate = queryDate.Date;
                if (queryDate == DateTime.Today)
                {
                    return facade.GetMBAEClientStatistics(group.ID, isContiansChild).ToList<SimpleStatisticInfo>();
                }
                else
                {
                    return facade.GetMBAEClientStatistics(queryDate, group.ID, isContiansChild).ToList<SimpleStatisticInfo>();
                }
            }
            catch (MyException myEx)
            {
                // The MyException number reaches the client unchanged; for example,
                // ClientGroupNotExists from the group check above.
                Logger.Instance.Error(myEx, "Error getting MBAE client stats: {0}", myEx);
                throw WebServiceHelper.RaiseException("GetMBAEClientStatistics", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx, "Error getting MBAE client stats: {0}", sqlEx);
                if (sqlEx.Number == (int)ServerErrorCodes.CanntConnetToDB || sqlEx.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetMBAEClientStatistics", sqlEx.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetMBAEClientStatistics", sqlEx.Message, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting MBAE client stats: {0}", ex);
                throw WebServiceHelper.RaiseException("GetMBAEClientStatistics", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }
        
        /// <summary>
        /// Returns client statistics broken down by client group for the given group and day.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetClientStatisticsByClientGroup(string sessionID, DateTime queryDate, ClientGroupInfo group, bool isContiansChild, bool isManualAccess)
        {
            try
            {
                string username, clientIP;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out username))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                BusinessFacade facade = new BusinessFacade(WebServiceHelper.GetUserName());
                if (!facade.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                queryDate = queryDate.Date;
                if (queryDate == DateTime.Today)
                {
                    return facade.GetClientGroupStatistics(group.ID, isContiansChild).ToList<SimpleStatisticInfo>();
                }
                else
                {
                    // The by-date overload receives midnight of the requested day together with
                    // the group ID and child flag.
                    return facade.GetClientGroupStatistics(queryDate, group.ID, isContiansChild).ToList<SimpleStatisticInfo>();
                }
            }
            catch (MyException myEx)
            {
                Logger.Instance.Error(myEx, "Error getting client stats by client group: {0}", myEx);
                throw WebServiceHelper.RaiseException("GetClientStatisticsByClientGroup", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx, "Error getting client stats by client group: {0}", sqlEx);
                if (sqlEx.Number == (int)ServerErrorCodes.CanntConnetToDB || sqlEx.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetClientStatisticsByClientGroup", sqlEx.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetClientStatisticsByClientGroup", sqlEx.Message, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting client stats by client group: {0}", ex);
                throw WebServiceHelper.RaiseException("GetClientStatisticsByClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns the top client group statistics for a day. Unlike the other statistics methods
        /// it takes no group, no isManualAccess and no child flag, so there is no group existence
        /// check. The limit of 10 is fixed in both calls.
        /// </summary>
        [WebMethod]
        public List<SimpleStatisticInfo> GetTop10ClientStatisticsByClientGroup(string sessionID, DateTime queryDate)
        {
            try
            {
                string username, clientIP;
                // This ValidateSession overload has no isManualAccess argument.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out username))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The midnight-truncated date decides between live and stored data, as in the
                // other day-based methods.
                queryDate = queryDate.Date;
                if (queryDate == DateTime.Today)
                {
                    // Each branch builds its own facade from GetUserName(), and 10 is the count
                    // passed to GetTopClientGroupStatistics.
                    return new BusinessFacade(WebServiceHelper.GetUserName()).GetTopClientGroupStatistics(10).ToList<SimpleStatisticInfo>();
                }
                else
                {
                    // For any other day, the overload that takes the date is called with the same
                    // limit of 10.
                    return new BusinessFacade(WebServiceHelper.GetUserName()).GetTopClientGroupStatistics(queryDate, 10).ToList<SimpleStatisticInfo>();
                }
            }
            catch (MyException myEx)
            {
                Logger.Instance.Error(myEx, "Error getting top 10 client stats by client group: {0}", myEx);
                throw WebServiceHelper.RaiseException("GetTop10ClientStatisticsByClientGroup", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx, "Error getting top 10 client stats by client group: {0}", sqlEx);
                if (sqlEx.Number == (int)ServerErrorCodes.CanntConnetToDB || sqlEx.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetTop10ClientStatisticsByClientGroup", sqlEx.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetTop10ClientStatisticsByClientGroup", sqlEx.Message, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting top 10 client stats by client group: {0}", ex);
                throw WebServiceHelper.RaiseException("GetTop10ClientStatisticsByClientGroup", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }
        
        /// <summary>
        /// Returns client policy deployment statistics for one group on the given date. Unlike the
        /// day-based methods above, it has no today branch and does not truncate queryDate, so the
        /// full date and time sent by the client go to the facade.
        /// </summary>
        [WebMethod]
        public List<ClientPolicyDeploymentStatisticsInfo> GetDeployedClientByDate(string sessionID, DateTime queryDate, ClientGroupInfo group, bool isContainsChild)
        {
            try
            {
                string username, clientIP;
                // Uses the overload without isManualAccess, like
                // GetTop10ClientStatisticsByClientGroup and GroupExists.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out username))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                BusinessFacade businessFac = new BusinessFacade(WebServiceHelper.GetUserName());
                if (!businessFac.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // The by-date query is called even when queryDate falls on today.
                return businessFac.GetClientPolicyDepolymentStatisticsbyDate(queryDate, group.ID, isContainsChild);
            }
            catch (MyException myEx)
            {
                Logger.Instance.Error(myEx, "Error getting deployed clients by date: {0}", myEx);
                throw WebServiceHelper.RaiseException("GetDeployedClientByDate", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx, "Error getting deployed clients by date: {0}", sqlEx);
                if (sqlEx.Number == (int)ServerErrorCodes.CanntConnetToDB || sqlEx.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetDeployedClientByDate", sqlEx.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetDeployedClientByDate", sqlEx.Message, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting deployed clients by date: {0}", ex);
                throw WebServiceHelper.RaiseException("GetDeployedClientByDate", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Lets a client check whether a group ID exists after its session is validated. Most
        /// statistics methods here run the same facade check internally before querying.
        /// </summary>
        [WebMethod]
        public bool GroupExists(string sessionID, Guid groupID)
        {
            try
            {
                string username, clientIP;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out username))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // A false result goes back to the caller as a plain value; it is not raised as
                // ClientGroupNotExists the way the statistics methods do.
                return new BusinessFacade(WebServiceHelper.GetUserName()).GroupExists(groupID);
            }
            catch (MyException myEx)
            {
                // The group ID is the first format argument and the exception the second, so each
                // log entry names the group that was being looked up.
                Logger.Instance.Error(myEx, "Error checking if group {0} exists: {1}", groupID, myEx);
                throw WebServiceHelper.RaiseException("GroupExists", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx, "Error checking if group {0} exists: {1}", groupID, sqlEx);
                if (sqlEx.Number == (int)ServerErrorCodes.CanntConnetToDB || sqlEx.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GroupExists", sqlEx.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GroupExists", sqlEx.Message, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error checking if group {0} exists: {1}", groupID, ex);
                throw WebServiceHelper.RaiseException("GroupExists", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Checks the latest signature information on the update server.
        /// </summary>
        /// <param name="sessionID">The specified session id.</param>
        /// <returns>The check result.</returns>
        [WebMethod]
        public bool CheckSignatureFromInternet(string sessionID)
        {
            // config is declared outside the try so the WebException catch can read its proxy
            // settings when reporting a connection failure.
            SignatureConfigInfo config = null;

            try
            {
                string username, clientIP;
                AdminPermission adminPermission;
                // This overload also returns the caller's AdminPermission, which the authorization
                // check below needs.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out username, out adminPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The caller passes if the user name equals Admin ignoring case, so "admin" and
                // "ADMIN" pass too, or if its permissions include UpdateManagement. Anyone else is
                // refused.
                if (string.Compare(username, "Admin", true) != 0 &&
                    !adminPermission.HasPermission(FunctionEnum.UpdateManagement))
                {
                    // This is a plain Exception, not a MyException, so it skips the first catch
                    // and is raised by the final catch with its message and no error number.
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // Settings are loaded only after the permission check. They are then handed to the
                // CheckSignatureFromInternet overload that takes them, which performs the actual
                // check.
                config = GetSignatureConfigInfo();
                return CheckSignatureFromInternet(config);
            }
            catch (MyException myEx)
            {
                Logger.Instance.Error(myEx, "Error checking defs from internet: {0}", myEx);
                throw WebServiceHelper.RaiseException("CheckSignatureFromInternet", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (WebException ex)
            {
                // Response is null when no HTTP reply arrived, for example on a name resolution or
                // connection failure. Only a real 404 reply therefore becomes the "no update"
                // message.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    Logger.Instance.Error("No update found. You have the latest signature database.");
                    throw WebServiceHelper.RaiseException("CheckSignatureFromInternet", "No update found. You have the latest signature database.", ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }

                // The proxy address is logged only as context; the client still gets the generic
                // connectivity message below.
                if (config.ProxyServer.IsUseProxyServer && config.ProxyServer.Address != null)
                {
                    Logger.Instance.Info("Using proxy server: {0}", config.ProxyServer.Address);
                }

                // Both the log text and the client text are fixed strings rather than ex.Message,
                // so the client does not see the underlying network error.
                Logger.Instance.Error(ex, "Server is unable to connect to update server. Please check your Internet connectivity and try again later. {0}", ex);
                throw WebServiceHelper.RaiseException("CheckSignatureFromInternet", "Server is unable to connect to update server. Please check your Internet connectivity and try again later.", ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException sqlEx)
            {
                // Database errors are converted the same way as in the statistics methods,
                // including the folding of connection-class numbers.
                Logger.Instance.Error(sqlEx, "Error checking defs from internet: {0}", sqlEx);
                if (sqlEx.Number == (int)ServerErrorCodes.CanntConnetToDB || sqlEx.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    sqlEx.Number == (int)DBErrorCodes.SQLServer_AccessDenied || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || sqlEx.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("CheckSignatureFromInternet", sqlEx.Message, (int)DBErrorCodes.SQLServerConnectionFailed, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("CheckSignatureFromInternet", sqlEx.Message, sqlEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                // Also receives the unauthorized-access Exception raised above, along with any
                // other unexpected failure.
                Logger.Instance.Error(ex, "Error checking defs from internet: {0}", ex);
                throw WebServiceHelper.RaiseException("CheckSignatureFromInternet", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets the signature version from the update server based on the proxy setting.
        /// </summary>
        /// <param name="isMidnight">if is midnight update.</param>
        /// <returns>Returns the signature version from the update server.</returns>
        static private string GetSignatureVersionFromInternet(SignatureConfigInfo setting, bool isMidnight)
        {
            // Stays empty when ProxyServer is null, because the whole download is then skipped;
            // the check after the try reports that as no update.
            string version = string.Empty;
            try
            {
                // A null ProxyServer skips the request entirely rather than falling back to a
                // direct connection.
                if (null != setting.ProxyServer)
                {
                    // The WebClient is disposed at the end of this block whether or not the
                    // download succeeds.
                    using (WebClient webclient = new WebClient())
                    {
                        // IsUseProxyServer chooses between a proxy built from the settings and an
                        // empty WebProxy. An empty WebProxy has no address, so requests go out
                        // directly instead of through the system default proxy.
                        if (setting.ProxyServer.IsUseProxyServer)
                        {
                            webclient.Proxy = GetProxyBySignatureConfigInfo(setting);
                        }
                        else
                        {
                            webclient.Proxy = new WebProxy();
                        }

                        webclient.Encoding = Encoding.Default;

                        string url = AppHelper.DatabaseVersionUrl;

                        // Progress messages go through LogMessages with the isMidnight flag, while
                        // most failures below are logged directly to Logger.Instance.
                        LogMessages(isMidnight, string.Format("Signature version url: {0}", url));

                        // The whole response body is taken as the version. The nested using blocks
                        // dispose the reader and the network stream even if reading fails.
                        using (Stream source = webclient.OpenRead(url))
                        {
                            using (StreamReader reader = new StreamReader(source))
                            {
                                // Trim removes surrounding whitespace such as a trailing newline,
                                // so a body of "5.1\r\n" yields "5.1". A body of only whitespace
                                // becomes empty and triggers the no-update error below.
                                version = reader.ReadToEnd().Trim();
                            }
                        }

                        // Logged after trimming, so the log shows exactly the value that is
                        // returned.
                        LogMessages(isMidnight, string.Format("Signature version from internet: {0}", version));
                    }
                }
            }
            catch (MyException myEx)
            {
                // A MyException keeps its number when it is raised.
                Logger.Instance.Error(myEx, "Error getting def version from internet: {0}", myEx);
                throw WebServiceHelper.RaiseException("GetSignatureVersionFromInternet", myEx.Message, myEx.Number, myEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (UriFormatException formatEx)
            {
                // A UriFormatException from the request is reported with the generic
                // unable-to-connect message rather than the URI error text.
                Logger.Instance.Error(formatEx, "Error getting def version from internet: {0}", formatEx);
                throw WebServiceHelper.RaiseException("GetSignatureVersionFromInternet", GlobalStrings.ServerUnableConnect_Message, formatEx.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (WebException webEx)
            {
                Logger.Instance.Error(webEx, "Error getting def version from internet: {0}", webEx);
                // As in CheckSignatureFromInternet, only an actual HTTP 404 reply means "no
                // update"; every other web failure reports that the server cannot connect.
                HttpWebResponse response = webEx.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    // NoUpdate_Message is formatted with "signature database" as the item name.
                    throw WebServiceHelper.RaiseException("GetSignatureVersionFromInternet", string.Format(GlobalStrings.NoUpdate_Message, "signature database"), webEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    // ProxyServer cannot be null here, because the request only runs inside the
                    // null check above. The address is logged only when a proxy was in use.
                    if (setting.ProxyServer.IsUseProxyServer && setting.ProxyServer.Address != null)
                    {
                        LogMessages(isMidnight, string.Format("Using proxy server: {0}", setting.ProxyServer.Address));
                    }

                    throw WebServiceHelper.RaiseException("GetSignatureVersionFromInternet", GlobalStrings.ServerUnableConnect_Message, webEx.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                // This also catches a NullReferenceException when setting itself is null, since
                // the first access to setting.ProxyServer happens inside the try.
                Logger.Instance.Error(ex, "Error getting def version from internet: {0}", ex);
                throw WebServiceHelper.RaiseException("GetSignatureVersionFromInternet", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }

            // This check sits outside the try, so its Exception reaches the caller directly rather
            // than through RaiseException. It fires both when ProxyServer was null and when the
            // server returned an empty or whitespace-only body.
            if (string.IsNullOrEmpty(version))
            {
                throw new Exception(string.Format(GlobalStrings.NoUpdate_Message, "signature database"));
            }

            // The version returned here is already trimmed and known to be non-empty.
            return version;
        }
    }
}
