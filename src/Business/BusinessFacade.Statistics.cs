using System;
using System.Collections.Generic;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Dashboard and report statistics.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// Makes sure the empty threat statistic rows exist.
        /// </summary>
        public void CreateEmptyThreatStatistics()
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Makes sure the empty exploit statistic rows exist.
        /// </summary>
        public void CreateEmptyExploitsStatistics()
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Stores the client statistics of the given day.
        /// </summary>
        public void DoClientStatistic(DateTime day)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Dashboard totals for the group.
        /// </summary>
        public OverallSystemInfo GetOverallSystemInfo(DateTime queryDate, string signatureVersion, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Online clients per interval in the 24 hours before endTime.
        /// </summary>
        public List<OnlineClientStatisticInfo> GetOnlineClientNumberIn24Hours(DateTime endTime, int intervalMinutes, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Threats detected in the last 24 hours.
        /// </summary>
        public SimpleThreatStatisticInfo GetThreatDetectedIn24Hours()
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// The most detected threats.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10Threat(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// The most detected exploits.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10Exploits(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// The most attacked applications.
        /// </summary>
        public List<SimpleStatisticInfo> GetTop10Application(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// The clients with the most alerts.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10ClientWithMostAlerts(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// The clients with the most exploits.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10ClientWithMostExploits(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// The users with the most alerts.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10UserWithMostAlerts(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// The users with the most exploits.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10UserWithMostExploits(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Threat detections per day.
        /// </summary>
        public List<SimpleStatisticInfo> GetThreatDetectionStatisticsByDay(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Threat detections per week.
        /// </summary>
        public List<SimpleStatisticInfo> GetThreatDetectionStatisticsByWeek(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Exploit detections per day.
        /// </summary>
        public List<SimpleStatisticInfo> GetExploitsDetectionStatisticsByDay(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Exploit detections per week.
        /// </summary>
        public List<SimpleStatisticInfo> GetExploitsDetectionStatisticsByWeek(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Clients with commands not completed.
        /// </summary>
        public List<ClientCommandStatisticInfo> GetNoCompletedCommandClient(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Command counts by kind and result.
        /// </summary>
        public List<CommandStatisticInfo> GetCommandStatistics(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Clients per signature version now; may return null. Name is the raw version.
        /// </summary>
        public List<SimpleStatisticInfo> GetClientDatabaseVersionStatistics(int index, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Clients per signature version on the given day; may return null.
        /// </summary>
        public List<SimpleStatisticInfo> GetClientDatabaseVersionStatisticsbyDate(DateTime queryDate, int index, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Clients per policy version now.
        /// </summary>
        public List<ClientPolicyStatisticInfo> GetClientPolicyVersionStatistics(Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Clients per policy version on the given day.
        /// </summary>
        public List<ClientPolicyStatisticInfo> GetClientPolicyVersionStatisticsbyDate(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Clients by PM state now.
        /// </summary>
        public List<SimpleStatisticInfo> GetClientPMStatistics(Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Clients by PM state on the given day.
        /// </summary>
        public List<SimpleStatisticInfo> GetClientPMStatistics(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Clients by MBAE state now.
        /// </summary>
        public List<SimpleStatisticInfo> GetMBAEClientStatistics(Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Clients by MBAE state on the given day.
        /// </summary>
        public List<SimpleStatisticInfo> GetMBAEClientStatistics(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Clients per group now.
        /// </summary>
        public List<SimpleStatisticInfo> GetClientGroupStatistics(Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Clients per group on the given day.
        /// </summary>
        public List<SimpleStatisticInfo> GetClientGroupStatistics(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// The groups with the most clients now.
        /// </summary>
        public List<SimpleStatisticInfo> GetTopClientGroupStatistics(int topNumber)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// The groups with the most clients on the given day.
        /// </summary>
        public List<SimpleStatisticInfo> GetTopClientGroupStatistics(DateTime queryDate, int topNumber)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Stored policy deployment figures of the given day.
        /// </summary>
        public List<ClientPolicyDeploymentStatisticsInfo> GetClientPolicyDepolymentStatisticsbyDate(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// One page of the machines affected by the threat in the filter.
        /// </summary>
        public List<ThreatOnMachineStatisticsInfo> GetThreatOnMachineStatistics(MachineStatisticsByThreatFilter filter, int indexPage, int pageRows)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Number of machines affected by the threat in the filter.
        /// </summary>
        public int GetThreatOnMachineCount(MachineStatisticsByThreatFilter filter)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Server and client status for the group on the given day.
        /// </summary>
        public ServerSystemStatusInfo GetServerSystemStatus(DateTime queryDate, Guid groupID)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Threat detection trend.
        /// </summary>
        public List<SimpleStatisticInfo> GetThreatDetectionTrend()
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Threat correction trend.
        /// </summary>
        public List<SimpleStatisticInfo> GetThreatCorrectionTrend()
        {
            throw new NotImplementedException("#12");
        }
    }
}
