using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Dashboard and report statistics. Security logs of MBAE are exploits, all others threats. Client figures
    /// of today come from ClientCache; those of other days from the snapshot DoClientStatistic stores each night
    /// ("ClientStatistics"). Detections per day are counted from the security logs; "ThreatStatistics" keeps them
    /// for the days whose logs are cleaned up.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>The security log (alias l) is an exploit.</summary>
        private const string IsExploitCondition = "lower(coalesce(l.\"Source\", '')) = 'mbae'";

        /// <summary>The agent quarantined the threat (Operation "Success", see Utility.GetThreatOperation).</summary>
        private const string IsCorrectedCondition = "lower(trim(coalesce(l.\"Operation\", ''))) = 'success'";

        /// <summary>Days the trends cover, today included; CreateEmpty*Statistics store the days before today.</summary>
        private const int TrendDays = 7;

        private const short ThreatKind = 0;
        private const short ExploitKind = 1;

        // Kinds of the ClientStatistics rows.
        private const string TotalKind = "Total";
        private const string SOLSALIXKind = "SOLSALIX";
        private const string MBAEKind = "MBAE";
        private const string OnlineKind = "Online";
        private const string DatabaseVersionKind = "DatabaseVersion";
        private const string PolicyVersionKind = "PolicyVersion";
        private const string PMKind = "PM";
        private const string MBAEStateKind = "MBAEState";
        private const string DeploymentKind = "Deployment";

        /// <summary>
        /// Makes sure the threat statistic rows of the days the trend covers exist (after the service was down).
        /// </summary>
        public void CreateEmptyThreatStatistics()
        {
            CreateEmptyDetectionStatistics(ThreatKind);
        }

        /// <summary>
        /// Makes sure the exploit statistic rows of the days the trend covers exist.
        /// </summary>
        public void CreateEmptyExploitsStatistics()
        {
            CreateEmptyDetectionStatistics(ExploitKind);
        }

        /// <summary>
        /// Stores the client statistics of the given day (the clients as they are now) and its detections.
        /// </summary>
        public void DoClientStatistic(DateTime day)
        {
            day = day.Date;
            List<ClientStatisticRow> rows = BuildClientStatistics();
            using (var connection = DataAccessHelper.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                connection.Execute("DELETE FROM \"ClientStatistics\" WHERE \"Day\" = @day", new { day }, transaction);
                connection.Execute(
                    "INSERT INTO \"ClientStatistics\" (\"Day\", \"GroupID\", \"Kind\", \"Name\", \"Version\", \"Number\") " +
                    "VALUES (@Day, @GroupID, @Kind, @Name, @Version, @Number)",
                    rows.Select(r => new { Day = day, r.GroupID, r.Kind, r.Name, r.Version, r.Number }), transaction);
                transaction.Commit();
            }
            StoreDetectionStatistics(ThreatKind, day);
            StoreDetectionStatistics(ExploitKind, day);
        }

        /// <summary>
        /// Dashboard totals for the group; UpToDateClient counts the clients with signatureVersion.
        /// </summary>
        public OverallSystemInfo GetOverallSystemInfo(DateTime queryDate, string signatureVersion, Guid groupID, bool isContainsChild)
        {
            List<ClientStatisticRow> rows = GetClientStatistics(queryDate, null, groupID, isContainsChild);
            Func<string, int> sum = kind => rows.Where(r => r.Kind == kind).Sum(r => r.Number);
            return new OverallSystemInfo
            {
                TotalClient = sum(TotalKind),
                SOLSALIXClient = sum(SOLSALIXKind),
                MBAEClient = sum(MBAEKind),
                OnlineClient = sum(OnlineKind),
                UpToDateClient = string.IsNullOrEmpty(signatureVersion) ? 0 : rows
                    .Where(r => r.Kind == DatabaseVersionKind && Utility.CompareSignatureVersion(r.Name, signatureVersion) == 0)
                    .Sum(r => r.Number)
            };
        }

        /// <summary>
        /// Online clients at the end of each interval in the 24 hours before endTime: the count stored at the
        /// whole hour before it, and for the current hour the live count.
        /// </summary>
        public List<OnlineClientStatisticInfo> GetOnlineClientNumberIn24Hours(DateTime endTime, int intervalMinutes, Guid groupID, bool isContainsChild)
        {
            Guid[] groupIDs = GetChildGroupByGroupID(groupID, isContainsChild).ToArray();
            DateTime startTime = endTime.AddHours(-24);
            Dictionary<DateTime, int> stored;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                stored = connection.Query<(DateTime Time, long Number)>(
                    "SELECT \"Time\", sum(\"OnlineClient\") FROM \"ClientStatusStatistics\" " +
                    "WHERE \"GroupID\" = ANY(@groupIDs) AND \"Time\" > @from AND \"Time\" <= @endTime GROUP BY \"Time\"",
                    new { groupIDs, from = startTime.AddHours(-1), endTime }).ToDictionary(r => r.Time, r => (int)r.Number);
            }
            DateTime now = DateTime.Now;
            DateTime currentHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            var result = new List<OnlineClientStatisticInfo>();
            for (DateTime time = startTime.AddMinutes(Math.Max(intervalMinutes, 1)); time <= endTime; time = time.AddMinutes(Math.Max(intervalMinutes, 1)))
            {
                DateTime hour = new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0);
                int number;
                if (hour >= currentHour && time <= now)
                {
                    number = ClientCache.Current.GetOnlineClientCountByGroup(groupIDs.ToList());
                }
                else
                {
                    stored.TryGetValue(hour, out number);
                }
                result.Add(new OnlineClientStatisticInfo { Time = time, Number = number });
            }
            return result;
        }

        /// <summary>
        /// Threats detected in the last 24 hours, and on how many clients.
        /// </summary>
        public SimpleThreatStatisticInfo GetThreatDetectedIn24Hours()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.QuerySingle<SimpleThreatStatisticInfo>(
                    "SELECT count(*)::int AS \"Number\", count(DISTINCT l.\"ClientID\")::int AS \"ClientNumber\" " +
                    "FROM \"ClientSecurityLogInfo\" l WHERE l.\"Time\" > @from AND NOT " + IsExploitCondition,
                    new { from = DateTime.Now.AddHours(-24) });
            }
        }

        /// <summary>
        /// The most detected threats.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10Threat(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            return GetTopStatistics<ThreatStatisticInfo>("l.\"ThreatName\"", "l.\"ThreatName\"", false, startTime, endTime, topNumber, groupID, isContainsChild);
        }

        /// <summary>
        /// The most detected exploits.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10Exploits(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            return GetTopStatistics<ThreatStatisticInfo>("l.\"ThreatName\"", "l.\"ThreatName\"", true, startTime, endTime, topNumber, groupID, isContainsChild);
        }

        /// <summary>
        /// The applications with the most exploits.
        /// </summary>
        public List<SimpleStatisticInfo> GetTop10Application(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            return GetTopStatistics<SimpleStatisticInfo>("l.\"Application\"", "l.\"Application\"", true, startTime, endTime, topNumber, groupID, isContainsChild);
        }

        /// <summary>
        /// The clients with the most threats.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10ClientWithMostAlerts(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            return GetTopStatistics<ThreatStatisticInfo>("c.\"HostName\"", "c.\"x_ID\", c.\"HostName\"", false, startTime, endTime, topNumber, groupID, isContainsChild);
        }

        /// <summary>
        /// The clients with the most exploits.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10ClientWithMostExploits(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            return GetTopStatistics<ThreatStatisticInfo>("c.\"HostName\"", "c.\"x_ID\", c.\"HostName\"", true, startTime, endTime, topNumber, groupID, isContainsChild);
        }

        /// <summary>
        /// The logged-on users with the most threats.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10UserWithMostAlerts(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            return GetTopStatistics<ThreatStatisticInfo>("l.\"LogonUser\"", "l.\"LogonUser\"", false, startTime, endTime, topNumber, groupID, isContainsChild);
        }

        /// <summary>
        /// The logged-on users with the most exploits.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10UserWithMostExploits(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            return GetTopStatistics<ThreatStatisticInfo>("l.\"LogonUser\"", "l.\"LogonUser\"", true, startTime, endTime, topNumber, groupID, isContainsChild);
        }

        /// <summary>
        /// Threat detections per day ("yyyy-MM-dd"), every day from startTime to endTime.
        /// </summary>
        public List<SimpleStatisticInfo> GetThreatDetectionStatisticsByDay(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            return GetDetectionSeries(ThreatKind, startTime, endTime, 1, false, GetChildGroupByGroupID(groupID, isContainsChild));
        }

        /// <summary>
        /// Threat detections per week: the weeks start at startTime's day, each is named by its first day.
        /// </summary>
        public List<SimpleStatisticInfo> GetThreatDetectionStatisticsByWeek(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            return GetDetectionSeries(ThreatKind, startTime, endTime, 7, false, GetChildGroupByGroupID(groupID, isContainsChild));
        }

        /// <summary>
        /// Exploit detections per day.
        /// </summary>
        public List<SimpleStatisticInfo> GetExploitsDetectionStatisticsByDay(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            return GetDetectionSeries(ExploitKind, startTime, endTime, 1, false, GetChildGroupByGroupID(groupID, isContainsChild));
        }

        /// <summary>
        /// Exploit detections per week.
        /// </summary>
        public List<SimpleStatisticInfo> GetExploitsDetectionStatisticsByWeek(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            return GetDetectionSeries(ExploitKind, startTime, endTime, 7, false, GetChildGroupByGroupID(groupID, isContainsChild));
        }

        /// <summary>
        /// Clients with commands sent between startTime and endTime that have not finished, most first.
        /// </summary>
        public List<ClientCommandStatisticInfo> GetNoCompletedCommandClient(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.Query<ClientCommandStatisticInfo>(
                    "SELECT c.\"x_ID\" AS \"ClientID\", c.\"HostName\", count(*)::int AS \"Number\" " +
                    "FROM \"ClientCommandInfo\" m JOIN \"ClientInfo\" c ON c.\"x_ID\" = m.\"ClientID\" " +
                    "WHERE c.\"GroupID\" = ANY(@groupIDs) AND m.\"x_CreateTime\" >= @startTime AND m.\"x_CreateTime\" <= @endTime " +
                    "AND m.\"FinishTime\" IS NULL GROUP BY c.\"x_ID\", c.\"HostName\" ORDER BY 3 DESC, 2",
                    new { groupIDs = GetChildGroupByGroupID(groupID, isContainsChild).ToArray(), startTime, endTime }).ToList();
            }
        }

        /// <summary>
        /// Commands sent between startTime and endTime per command type, with those finished without and with an
        /// error.
        /// </summary>
        public List<CommandStatisticInfo> GetCommandStatistics(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.Query<CommandStatisticInfo>(
                    "SELECT m.\"CommandType\", count(*)::int AS \"Number\", " +
                    "count(*) FILTER (WHERE m.\"FinishTime\" IS NOT NULL AND coalesce(m.\"ErrorCode\", 0) = 0)::int AS \"CompletedNumber\", " +
                    "count(*) FILTER (WHERE m.\"FinishTime\" IS NOT NULL AND coalesce(m.\"ErrorCode\", 0) <> 0)::int AS \"FailedNumber\" " +
                    "FROM \"ClientCommandInfo\" m JOIN \"ClientInfo\" c ON c.\"x_ID\" = m.\"ClientID\" " +
                    "WHERE c.\"GroupID\" = ANY(@groupIDs) AND m.\"x_CreateTime\" >= @startTime AND m.\"x_CreateTime\" <= @endTime " +
                    "GROUP BY m.\"CommandType\" ORDER BY m.\"CommandType\"",
                    new { groupIDs = GetChildGroupByGroupID(groupID, isContainsChild).ToArray(), startTime, endTime }).ToList();
            }
        }

        /// <summary>
        /// Clients per signature version now, newest version first; index &gt; 0 keeps only the first index versions.
        /// Name is the raw version ("" for none).
        /// </summary>
        public List<SimpleStatisticInfo> GetClientDatabaseVersionStatistics(int index, Guid groupID, bool isContainsChild)
        {
            return GetDatabaseVersionStatistics(null, index, groupID, isContainsChild);
        }

        /// <summary>
        /// Clients per signature version on the given day.
        /// </summary>
        public List<SimpleStatisticInfo> GetClientDatabaseVersionStatisticsbyDate(DateTime queryDate, int index, Guid groupID, bool isContainsChild)
        {
            return GetDatabaseVersionStatistics(queryDate, index, groupID, isContainsChild);
        }

        /// <summary>
        /// Clients per policy and policy version now.
        /// </summary>
        public List<ClientPolicyStatisticInfo> GetClientPolicyVersionStatistics(Guid groupID, bool isContainsChild)
        {
            return GetPolicyVersionStatistics(null, groupID, isContainsChild);
        }

        /// <summary>
        /// Clients per policy and policy version on the given day.
        /// </summary>
        public List<ClientPolicyStatisticInfo> GetClientPolicyVersionStatisticsbyDate(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            return GetPolicyVersionStatistics(queryDate, groupID, isContainsChild);
        }

        /// <summary>
        /// Clients with PM "Enabled" and "Disabled" now.
        /// </summary>
        public List<SimpleStatisticInfo> GetClientPMStatistics(Guid groupID, bool isContainsChild)
        {
            return SumByName(GetClientStatistics(null, PMKind, groupID, isContainsChild));
        }

        /// <summary>
        /// Clients with PM "Enabled" and "Disabled" on the given day.
        /// </summary>
        public List<SimpleStatisticInfo> GetClientPMStatistics(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            return SumByName(GetClientStatistics(queryDate, PMKind, groupID, isContainsChild));
        }

        /// <summary>
        /// Clients with MBAE "Active" and "Inactive" now.
        /// </summary>
        public List<SimpleStatisticInfo> GetMBAEClientStatistics(Guid groupID, bool isContainsChild)
        {
            return SumByName(GetClientStatistics(null, MBAEStateKind, groupID, isContainsChild));
        }

        /// <summary>
        /// Clients with MBAE "Active" and "Inactive" on the given day.
        /// </summary>
        public List<SimpleStatisticInfo> GetMBAEClientStatistics(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            return SumByName(GetClientStatistics(queryDate, MBAEStateKind, groupID, isContainsChild));
        }

        /// <summary>
        /// Clients per group now (Name is the group name), most first.
        /// </summary>
        public List<SimpleStatisticInfo> GetClientGroupStatistics(Guid groupID, bool isContainsChild)
        {
            return ToSimpleStatistics(GetClientStatistics(null, TotalKind, groupID, isContainsChild), 0);
        }

        /// <summary>
        /// Clients per group on the given day.
        /// </summary>
        public List<SimpleStatisticInfo> GetClientGroupStatistics(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            return ToSimpleStatistics(GetClientStatistics(queryDate, TotalKind, groupID, isContainsChild), 0);
        }

        /// <summary>
        /// The groups with the most clients now.
        /// </summary>
        public List<SimpleStatisticInfo> GetTopClientGroupStatistics(int topNumber)
        {
            return ToSimpleStatistics(BuildClientStatistics().Where(r => r.Kind == TotalKind), topNumber);
        }

        /// <summary>
        /// The groups with the most clients on the given day.
        /// </summary>
        public List<SimpleStatisticInfo> GetTopClientGroupStatistics(DateTime queryDate, int topNumber)
        {
            return ToSimpleStatistics(ReadClientStatistics(queryDate.Date, TotalKind, null), topNumber);
        }

        /// <summary>
        /// Stored policy deployment figures of the given day: one row, or none when the day was not stored.
        /// </summary>
        public List<ClientPolicyDeploymentStatisticsInfo> GetClientPolicyDepolymentStatisticsbyDate(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            List<ClientStatisticRow> rows = ReadClientStatistics(queryDate.Date, DeploymentKind, GetChildGroupByGroupID(groupID, isContainsChild));
            var result = new List<ClientPolicyDeploymentStatisticsInfo>();
            if (rows.Count > 0)
            {
                result.Add(new ClientPolicyDeploymentStatisticsInfo
                {
                    Deployed = rows.Where(r => r.Name == "Deployed").Sum(r => r.Number),
                    NotDeployed = rows.Where(r => r.Name == "NotDeployed").Sum(r => r.Number)
                });
            }
            return result;
        }

        /// <summary>
        /// One page (indexPage from 1) of the clients on which the threat was found, most detections first.
        /// </summary>
        public List<ThreatOnMachineStatisticsInfo> GetThreatOnMachineStatistics(MachineStatisticsByThreatFilter filter, int indexPage, int pageRows)
        {
            var parameters = new DynamicParameters();
            string sql = "SELECT l.\"ClientID\", (array_agg(l.\"HostName\" ORDER BY l.\"Time\" DESC))[1] AS \"HostName\", " +
                "(array_agg(l.\"IPAddress\" ORDER BY l.\"Time\" DESC))[1] AS \"IPAddress\", count(*)::int AS \"Number\", " +
                "max(l.\"Time\") AS \"LastTime\" FROM \"ClientSecurityLogInfo\" l" + ThreatOnMachineCondition(filter, parameters) +
                " GROUP BY l.\"ClientID\" ORDER BY 4 DESC, 2, 1";
            if (pageRows > 0)
            {
                sql += " LIMIT @pageRows OFFSET @offset";
                parameters.Add("pageRows", pageRows);
                parameters.Add("offset", (long)(Math.Max(indexPage, 1) - 1) * pageRows);
            }
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.Query<ThreatOnMachineStatisticsInfo>(sql, parameters).ToList();
            }
        }

        /// <summary>
        /// Number of clients on which the threat was found.
        /// </summary>
        public int GetThreatOnMachineCount(MachineStatisticsByThreatFilter filter)
        {
            var parameters = new DynamicParameters();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return (int)connection.ExecuteScalar<long>(
                    "SELECT count(DISTINCT l.\"ClientID\") FROM \"ClientSecurityLogInfo\" l" + ThreatOnMachineCondition(filter, parameters),
                    parameters);
            }
        }

        /// <summary>
        /// Clients of the group and its child groups on the given day (today: now), and the threats and
        /// exploits detected on them that day.
        /// </summary>
        public ServerSystemStatusInfo GetServerSystemStatus(DateTime queryDate, Guid groupID)
        {
            List<Guid> groupIDs = GetChildGroupByGroupID(groupID, true);
            List<ClientStatisticRow> rows = GetClientStatistics(queryDate, null, groupID, true);
            return new ServerSystemStatusInfo
            {
                TotalClient = rows.Where(r => r.Kind == TotalKind).Sum(r => r.Number),
                OnlineClient = rows.Where(r => r.Kind == OnlineKind).Sum(r => r.Number),
                ThreatNumber = GetDetectionSeries(ThreatKind, queryDate, queryDate, 1, false, groupIDs).Sum(s => s.Number),
                ExploitNumber = GetDetectionSeries(ExploitKind, queryDate, queryDate, 1, false, groupIDs).Sum(s => s.Number)
            };
        }

        /// <summary>
        /// Threats detected on all clients per day, over the trend's days.
        /// </summary>
        public List<SimpleStatisticInfo> GetThreatDetectionTrend()
        {
            return GetDetectionSeries(ThreatKind, DateTime.Today.AddDays(1 - TrendDays), DateTime.Today, 1, false, null);
        }

        /// <summary>
        /// Threats quarantined on all clients per day, over the trend's days.
        /// </summary>
        public List<SimpleStatisticInfo> GetThreatCorrectionTrend()
        {
            return GetDetectionSeries(ThreatKind, DateTime.Today.AddDays(1 - TrendDays), DateTime.Today, 1, true, null);
        }

        /// <summary>
        /// The figures of the clients now, per group: one row for each kind and name (and policy version);
        /// a "Total" row named by the group for every group.
        /// </summary>
        private List<ClientStatisticRow> BuildClientStatistics()
        {
            Dictionary<Guid, string> groupNames;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                groupNames = connection.Query<ClientGroupInfo>("SELECT \"ID\", \"GroupName\" FROM \"ClientGroupInfo\"")
                    .ToDictionary(g => g.ID, g => g.GroupName);
            }
            var facts = new List<ClientStatisticRow>();
            foreach (ClientInfo client in ClientCache.Current.GetAllClient().Where(c => c.GroupID.HasValue))
            {
                Guid group = client.GroupID.Value;
                Action<string, string, int> add = (kind, name, version) =>
                    facts.Add(new ClientStatisticRow { GroupID = group, Kind = kind, Name = name, Version = version, Number = 1 });
                string groupName;
                groupNames.TryGetValue(group, out groupName);
                add(TotalKind, groupName ?? string.Empty, 0);
                if (ClientCache.IsSOLSALIXClient(client))
                {
                    add(SOLSALIXKind, string.Empty, 0);
                }
                if (ClientCache.IsMBAEClient(client))
                {
                    add(MBAEKind, string.Empty, 0);
                }
                if (client.IsOnline)
                {
                    add(OnlineKind, string.Empty, 0);
                }
                add(DatabaseVersionKind, client.SignatureVersion ?? string.Empty, 0);
                add(PolicyVersionKind, client.x_PolicyName ?? string.Empty, client.x_PolicyVersion);
                add(PMKind, client.PMEnabled == true ? "Enabled" : "Disabled", 0);
                add(MBAEStateKind, client.IsMbaeActive == true ? "Active" : "Inactive", 0);
                add(DeploymentKind, ClientCache.IsPolicyDeployed(client) ? "Deployed" : "NotDeployed", 0);
            }
            List<ClientStatisticRow> rows = facts
                .GroupBy(r => new { r.GroupID, r.Kind, r.Name, r.Version })
                .Select(g => new ClientStatisticRow { GroupID = g.Key.GroupID, Kind = g.Key.Kind, Name = g.Key.Name, Version = g.Key.Version, Number = g.Count() })
                .ToList();
            rows.AddRange(groupNames.Where(g => !rows.Any(r => r.Kind == TotalKind && r.GroupID == g.Key))
                .Select(g => new ClientStatisticRow { GroupID = g.Key, Kind = TotalKind, Name = g.Value, Number = 0 }));
            return rows;
        }

        /// <summary>
        /// The client statistic rows of the group (and its child groups) of one kind (null: all kinds): of today
        /// from the cache, of another day from the stored snapshot.
        /// </summary>
        private List<ClientStatisticRow> GetClientStatistics(DateTime? queryDate, string kind, Guid groupID, bool isContainsChild)
        {
            List<Guid> groupIDs = GetChildGroupByGroupID(groupID, isContainsChild);
            if (queryDate.HasValue && queryDate.Value.Date != DateTime.Today)
            {
                return ReadClientStatistics(queryDate.Value.Date, kind, groupIDs);
            }
            var groups = new HashSet<Guid>(groupIDs);
            return BuildClientStatistics().Where(r => (kind == null || r.Kind == kind) && groups.Contains(r.GroupID)).ToList();
        }

        /// <summary>
        /// The stored client statistic rows of the day, of one kind (null: all) and of the groups (null: all).
        /// </summary>
        private List<ClientStatisticRow> ReadClientStatistics(DateTime day, string kind, List<Guid> groupIDs)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.Query<ClientStatisticRow>(
                    "SELECT \"GroupID\", \"Kind\", \"Name\", \"Version\", \"Number\" FROM \"ClientStatistics\" WHERE \"Day\" = @day " +
                    "AND (@kind::text IS NULL OR \"Kind\" = @kind) AND (@all OR \"GroupID\" = ANY(@groupIDs))",
                    new { day, kind, all = groupIDs == null, groupIDs = (groupIDs ?? new List<Guid>()).ToArray() }).ToList();
            }
        }

        private List<SimpleStatisticInfo> GetDatabaseVersionStatistics(DateTime? queryDate, int index, Guid groupID, bool isContainsChild)
        {
            List<SimpleStatisticInfo> result = SumByName(GetClientStatistics(queryDate, DatabaseVersionKind, groupID, isContainsChild));
            result.Sort((a, b) => Utility.CompareSignatureVersion(b.Name, a.Name));
            return index > 0 ? result.Take(index).ToList() : result;
        }

        private List<ClientPolicyStatisticInfo> GetPolicyVersionStatistics(DateTime? queryDate, Guid groupID, bool isContainsChild)
        {
            return GetClientStatistics(queryDate, PolicyVersionKind, groupID, isContainsChild)
                .GroupBy(r => new { r.Name, r.Version })
                .Select(g => new ClientPolicyStatisticInfo { PolicyName = g.Key.Name, PolicyVersion = g.Key.Version, Number = g.Sum(r => r.Number) })
                .OrderByDescending(s => s.Number).ThenBy(s => s.PolicyName).ThenByDescending(s => s.PolicyVersion)
                .ToList();
        }

        /// <summary>
        /// Sums rows with the same name, most first.
        /// </summary>
        private static List<SimpleStatisticInfo> SumByName(IEnumerable<ClientStatisticRow> rows)
        {
            return rows.GroupBy(r => r.Name)
                .Select(g => new SimpleStatisticInfo { Name = g.Key, Number = g.Sum(r => r.Number) })
                .OrderByDescending(s => s.Number).ThenBy(s => s.Name)
                .ToList();
        }

        /// <summary>
        /// One entry per row, most first; topNumber &gt; 0 keeps only that many.
        /// </summary>
        private static List<SimpleStatisticInfo> ToSimpleStatistics(IEnumerable<ClientStatisticRow> rows, int topNumber)
        {
            IEnumerable<SimpleStatisticInfo> result = rows
                .Select(r => new SimpleStatisticInfo { Name = r.Name, Number = r.Number })
                .OrderByDescending(s => s.Number).ThenBy(s => s.Name);
            return (topNumber > 0 ? result.Take(topNumber) : result).ToList();
        }

        /// <summary>
        /// Security logs (threats or exploits) between startTime and endTime of the clients in the group, counted
        /// per nameColumn (grouped by groupBy), most first; topNumber &gt; 0 keeps only that many. Empty names are
        /// left out.
        /// </summary>
        private List<T> GetTopStatistics<T>(string nameColumn, string groupBy, bool isExploit, DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.Query<T>(
                    "SELECT " + nameColumn + " AS \"Name\", count(*)::int AS \"Number\" " +
                    "FROM \"ClientSecurityLogInfo\" l JOIN \"ClientInfo\" c ON c.\"x_ID\" = l.\"ClientID\" " +
                    "WHERE c.\"GroupID\" = ANY(@groupIDs) AND l.\"Time\" >= @startTime AND l.\"Time\" <= @endTime " +
                    "AND " + (isExploit ? "" : "NOT ") + IsExploitCondition + " AND coalesce(" + nameColumn + ", '') <> '' " +
                    "GROUP BY " + groupBy + " ORDER BY 2 DESC, 1 LIMIT @top",
                    new
                    {
                        groupIDs = GetChildGroupByGroupID(groupID, isContainsChild).ToArray(),
                        startTime,
                        endTime,
                        top = topNumber > 0 ? (int?)topNumber : null
                    }).ToList();
            }
        }

        /// <summary>
        /// The WHERE clause of the threat-on-machine queries (alias l).
        /// </summary>
        private static string ThreatOnMachineCondition(MachineStatisticsByThreatFilter filter, DynamicParameters parameters)
        {
            string sql = " WHERE l.\"ThreatName\" = @threatName";
            parameters.Add("threatName", filter.ThreatName);
            if (filter.StartTime.HasValue)
            {
                sql += " AND l.\"Time\" >= @startTime";
                parameters.Add("startTime", filter.StartTime.Value);
            }
            if (filter.EndTime.HasValue)
            {
                sql += " AND l.\"Time\" <= @endTime";
                parameters.Add("endTime", filter.EndTime.Value);
            }
            return sql;
        }

        /// <summary>
        /// Detections (or those corrected) of the kind on the clients of the groups (null: all, with the logs of
        /// removed clients) per period of periodDays days from startTime's day to endTime's day; each period
        /// is named by its first day.
        /// </summary>
        private List<SimpleStatisticInfo> GetDetectionSeries(short kind, DateTime startTime, DateTime endTime, int periodDays, bool isCorrected, List<Guid> groupIDs)
        {
            DateTime firstDay = startTime.Date;
            DateTime lastDay = endTime.Date;
            HashSet<Guid> groups = groupIDs == null ? null : new HashSet<Guid>(groupIDs);
            List<DetectionRow> rows = GetDetections(kind, firstDay, lastDay)
                .Where(r => groups == null || groups.Contains(r.GroupID)).ToList();
            var result = new List<SimpleStatisticInfo>();
            for (DateTime day = firstDay; day <= lastDay; day = day.AddDays(periodDays))
            {
                DateTime next = day.AddDays(periodDays);
                result.Add(new SimpleStatisticInfo
                {
                    Name = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Number = rows.Where(r => r.Day >= day && r.Day < next).Sum(r => isCorrected ? r.Corrected : r.Detected)
                });
            }
            return result;
        }

        /// <summary>
        /// Detections of the kind per day and group from firstDay to lastDay, counted from the security logs; for a
        /// day without logs (cleaned up) the stored rows are used.
        /// </summary>
        private List<DetectionRow> GetDetections(short kind, DateTime firstDay, DateTime lastDay)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                List<DetectionRow> counted = CountDetections(connection, null, kind, firstDay, lastDay);
                var countedDays = new HashSet<DateTime>(counted.Select(r => r.Day));
                return counted.Concat(connection.Query<DetectionRow>(
                    "SELECT \"Day\", \"GroupID\", \"Detected\", \"Corrected\" FROM \"ThreatStatistics\" " +
                    "WHERE \"Kind\" = @kind AND \"Day\" >= @firstDay AND \"Day\" <= @lastDay",
                    new { kind, firstDay, lastDay }).Where(r => !countedDays.Contains(r.Day))).ToList();
            }
        }

        /// <summary>
        /// Counts the security logs of the kind per day and client group from firstDay to lastDay; the logs of
        /// removed clients count for the empty group ID.
        /// </summary>
        private static List<DetectionRow> CountDetections(IDbConnection connection, IDbTransaction transaction, short kind, DateTime firstDay, DateTime lastDay)
        {
            return connection.Query<DetectionRow>(
                "SELECT l.\"Time\"::date AS \"Day\", coalesce(c.\"GroupID\", @empty) AS \"GroupID\", count(*)::int AS \"Detected\", " +
                "count(*) FILTER (WHERE " + IsCorrectedCondition + ")::int AS \"Corrected\" " +
                "FROM \"ClientSecurityLogInfo\" l LEFT JOIN \"ClientInfo\" c ON c.\"x_ID\" = l.\"ClientID\" " +
                "WHERE l.\"Time\" >= @firstDay AND l.\"Time\" < @afterLastDay AND " + (kind == ExploitKind ? "" : "NOT ") + IsExploitCondition +
                " GROUP BY 1, 2",
                new { empty = Guid.Empty, firstDay, afterLastDay = lastDay.AddDays(1) }, transaction).ToList();
        }

        /// <summary>
        /// Stores the detections of the kind on the day, per client group, with a row for the empty group ID that
        /// marks the day as stored.
        /// </summary>
        private static void StoreDetectionStatistics(short kind, DateTime day)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                List<DetectionRow> rows = CountDetections(connection, transaction, kind, day, day);
                if (!rows.Any(r => r.GroupID == Guid.Empty))
                {
                    rows.Add(new DetectionRow { Day = day, GroupID = Guid.Empty });
                }
                connection.Execute("DELETE FROM \"ThreatStatistics\" WHERE \"Day\" = @day AND \"Kind\" = @kind", new { day, kind }, transaction);
                connection.Execute(
                    "INSERT INTO \"ThreatStatistics\" (\"Day\", \"GroupID\", \"Kind\", \"Detected\", \"Corrected\") " +
                    "VALUES (@Day, @GroupID, @Kind, @Detected, @Corrected)",
                    rows.Select(r => new { Day = day, r.GroupID, Kind = kind, r.Detected, r.Corrected }), transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Stores the detections of the kind of each day before today that the trend covers and that is not stored.
        /// </summary>
        private static void CreateEmptyDetectionStatistics(short kind)
        {
            HashSet<DateTime> storedDays;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                storedDays = new HashSet<DateTime>(connection.Query<DateTime>(
                    "SELECT \"Day\" FROM \"ThreatStatistics\" WHERE \"Kind\" = @kind AND \"GroupID\" = @empty AND \"Day\" >= @firstDay",
                    new { kind, empty = Guid.Empty, firstDay = DateTime.Today.AddDays(1 - TrendDays) }));
            }
            for (DateTime day = DateTime.Today.AddDays(1 - TrendDays); day < DateTime.Today; day = day.AddDays(1))
            {
                if (!storedDays.Contains(day))
                {
                    StoreDetectionStatistics(kind, day);
                }
            }
        }

        /// <summary>
        /// One row of "ClientStatistics".
        /// </summary>
        private class ClientStatisticRow
        {
            public Guid GroupID { get; set; }
            public string Kind { get; set; }
            public string Name { get; set; }
            public int Version { get; set; }
            public int Number { get; set; }
        }

        /// <summary>
        /// Detections of one day and client group.
        /// </summary>
        private class DetectionRow
        {
            public DateTime Day { get; set; }
            public Guid GroupID { get; set; }
            public int Detected { get; set; }
            public int Corrected { get; set; }
        }
    }
}
