using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// Client logs, the admin log and the statistics (#12), in-process against scdb_test. Each test makes its own
    /// groups, clients and logs and asserts only on them.
    /// </summary>
    public class LogStatisticsTests
    {
        private static readonly Guid RootGroupID = new Guid("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1");
        private static readonly Guid DefaultPolicyID = new Guid("B40FB42E-694C-46FC-B370-14AEE634654E");
        private static readonly Guid AdminID = new Guid("77070BBE-A6C4-47B3-A61E-DEC2156F298A");
        /// <summary>
        /// Today is read once, so every time in a test is placed against the same midnight.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;
        private readonly SCWebService _service = new SCWebService();
        private readonly string _admin = Session.Current.CreateSession("Admin", AdminID, -1, new List<Guid>(), "127.0.0.1");

        private static ClientGroupInfo NewGroup(Guid parentID)
        {
            // Random names keep the groups of concurrent runs apart in the shared database.
            var group = new ClientGroupInfo { ID = Guid.NewGuid(), PID = parentID, GroupName = "S" + Guid.NewGuid().ToString("N").Substring(0, 8) };
            Execute("INSERT INTO \"ClientGroupInfo\" (\"ID\", \"PID\", \"GroupName\") VALUES (@ID, @PID, @GroupName)", group);
            return group;
        }

        /// <summary>
        /// A client in the database and the cache: online, SOLSALIX and PM on, the given signature and MBAE state.
        /// </summary>
        private static ClientInfo NewClient(Guid groupID, bool isOnline = true, string signature = "1.0.1", bool isMbae = false, int policyVersion = 1)
        {
            var client = new ClientInfo
            {
                x_ID = Guid.NewGuid(), HostName = "pc-" + Guid.NewGuid().ToString("N").Substring(0, 8), GroupID = groupID,
                SolsalixVersion = "3.1", PMEnabled = true, IsMbaeActive = isMbae, MBAEVersion = isMbae ? "1.2" : null,
                SignatureVersion = signature, IsOnline = isOnline, x_PolicyID = DefaultPolicyID, x_PolicyName = "Default Policy",
                x_PolicyVersion = policyVersion
            };
            Execute("INSERT INTO \"ClientInfo\" (\"x_ID\", \"HostName\", \"GroupID\", \"SolsalixVersion\", \"PMEnabled\", \"IsMbaeActive\", " +
                "\"MBAEVersion\", \"SignatureVersion\", \"IsOnline\", \"x_PolicyID\", \"x_PolicyVersion\") VALUES (@x_ID, @HostName, @GroupID, " +
                "@SolsalixVersion, @PMEnabled, @IsMbaeActive, @MBAEVersion, @SignatureVersion, @IsOnline, @x_PolicyID, @x_PolicyVersion)", client);
            // Today's statistics are read from the cache, so the client goes there as well as into
            // the table.
            ClientCache.Current.AddClientToCache(client);
            return client;
        }

        private static long AddSecurityLog(ClientInfo client, string source, DateTime time, string threat, string user = null, string application = null, string operation = null)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // RETURNING gives back the new row's ID, which the delete test uses.
                return connection.ExecuteScalar<long>(
                    "INSERT INTO \"ClientSecurityLogInfo\" (\"ClientID\", \"HostName\", \"Source\", \"Time\", \"ThreatName\", \"LogonUser\", \"Application\", \"Operation\") " +
                    "VALUES (@x_ID, @HostName, @source, @time, @threat, @user, @application, @operation) RETURNING \"x_ID\"",
                    new { client.x_ID, client.HostName, source, time, threat, user, application, operation });
            }
        }

        private static void Execute(string sql, object parameters)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute(sql, parameters);
            }
        }

        private static int Number(IEnumerable<SimpleStatisticInfo> statistics, string name)
        {
            // The result is 0 when no entry has the name.
            return statistics.Where(s => s.Name == name).Sum(s => s.Number);
        }

        [Fact]
        public void SecurityLogs_FilterSortPageAndCount()
        {
            ClientGroupInfo group = NewGroup(RootGroupID);
            ClientInfo a = NewClient(group.ID), b = NewClient(group.ID);
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            AddSecurityLog(a, "SOLSALIX", Today.AddHours(-30), "Trojan." + tag + ".C");
            AddSecurityLog(a, "SOLSALIX", Today.AddHours(-20), "Trojan." + tag + ".A");
            AddSecurityLog(b, "MBAE", Today.AddHours(-10), "Exploit." + tag);
            AddSecurityLog(b, "SOLSALIX", Today.AddHours(-5), "Trojan." + tag + ".B");
            var bf = new BusinessFacade();
            // The threat filter ignores case: "trojan." finds the three Trojan logs but not the
            // exploit.
            var filter = new ClientSecurityLogSearchFilter { GroupIDs = new List<Guid> { group.ID }, ThreatName = "trojan." + tag };

            Assert.Equal(3, bf.GetSecurityLogCountByCondition(filter, "", false));
            // Sorted by threat name the order is A, B, C, so the second page of two holds only C.
            List<ClientSecurityLogInfo> page2 = bf.GetSecurityLogListByCondition(filter, "threatname", false, 2, 2, "", false);
            Assert.Equal(new[] { "Trojan." + tag + ".C" }, page2.Select(l => l.ThreatName));
            // An unknown sort column falls back to the time, newest first when descending.
            Assert.Equal(b.HostName, bf.GetSecurityLogListByCondition(filter, "x; DROP TABLE x", true, 1, 1, "", false).Single().HostName);

            filter.ThreatName = tag;
            filter.StartTime = Today.AddHours(-15);
            // By tag alone the exploit matches too. From 15 hours before midnight, the logs at -10
            // h and -5 h remain, which makes 2.
            Assert.Equal(2, bf.GetSecurityLogCountByCondition(filter, "", false));
            Assert.Equal(1, bf.GetSecurityLogCountByCondition(filter, "Anti-Exploit", false));
            Assert.Equal("MBAE", bf.GetSecurityLogListByCondition(filter, null, false, 0, 0, "Anti-Malware", false).Single().Source);
            // Without groups only an admin of all groups sees the logs.
            var byClient = new ClientSecurityLogSearchFilter { ClientID = a.x_ID };
            // The last argument marks an admin of all groups.
            Assert.Equal(0, bf.GetSecurityLogCountByCondition(byClient, "", false));
            Assert.Equal(2, bf.GetSecurityLogCountByCondition(byClient, "", true));
        }

        [Fact]
        public void SystemLogs_ReadByClientAndDeleted()
        {
            ClientGroupInfo group = NewGroup(RootGroupID);
            ClientInfo a = NewClient(group.ID), b = NewClient(group.ID);
            foreach (ClientInfo client in new[] { a, a, b })
            {
                Execute("INSERT INTO \"ClientSystemLogInfo\" (\"ClientID\", \"HostName\", \"Source\", \"Time\", \"LogType\", \"Message\") " +
                    "VALUES (@x_ID, @HostName, 'SOLSALIX', @time, 'Info', 'started')", new { client.x_ID, client.HostName, time = DateTime.Now });
            }
            var bf = new BusinessFacade();
            // Client a has two logs and b has one. All of them are Info, so an Error filter finds
            // none.
            Assert.Equal(2, bf.GetSystemLogByClientID(a.x_ID, null).Count);
            Assert.Empty(bf.GetSystemLogByClientID(a.x_ID, new ClientSystemLogSearchFilter { LogType = "Error" }));

            _service.DeleteSystemLog(_admin, a.x_ID);
            Assert.Empty(bf.GetSystemLogByClientID(a.x_ID, null));
            Assert.Single(bf.GetSystemLogByClientID(b.x_ID, null));
            _service.DeleteClientLog(_admin, new[] { b });
            Assert.Empty(bf.GetSystemLogByClientID(b.x_ID, null));
        }

        [Fact]
        public void SecurityLogs_DeletedByClientAndByID()
        {
            ClientGroupInfo group = NewGroup(RootGroupID);
            ClientInfo a = NewClient(group.ID), b = NewClient(group.ID);
            AddSecurityLog(a, "SOLSALIX", DateTime.Now, "T1");
            long kept = AddSecurityLog(b, "SOLSALIX", DateTime.Now, "T2");
            long deleted = AddSecurityLog(b, "SOLSALIX", DateTime.Now, "T3");
            var filter = new ClientSecurityLogSearchFilter { GroupIDs = new List<Guid> { group.ID } };

            _service.DeleteSecurityLog(_admin, a.x_ID);
            _service.DeleteClientSecurityLog(_admin, new List<long> { deleted });
            // Only b's undeleted log is left; a's logs went with DeleteSecurityLog.
            Assert.Equal(new[] { kept }, new BusinessFacade().GetSecurityLogListByCondition(filter, "", false, 0, 0, "", true).Select(l => l.x_ID));
        }

        [Fact]
        public void AdminLog_ListedNewestFirstAndCounted()
        {
            // A unique user name limits the list to the two events logged here.
            string user = "op" + Guid.NewGuid().ToString("N");
            new BusinessFacade(user, "10.0.0.1").LogAdminEvent(AdminEventCategoryEnum.Clients, AdminEventEnum.SyncGroup, "first");
            new BusinessFacade(user, "10.0.0.1").LogAdminEvent(AdminEventCategoryEnum.Settings, AdminEventEnum.ChangeNetworkSetting, "second");

            List<AdminLogInfo> rows = _service.GetAdminLogList(_admin, new AdminLogSearchFilter { UserName = user });
            Assert.Equal(new[] { "second", "first" }, rows.Select(r => r.Description));
            Assert.Equal(AdminEventEnum.ChangeNetworkSetting, rows[0].Event);
            Assert.Equal(1, _service.GetAdminLogCount(_admin, new AdminLogSearchFilter { UserName = user, Category = AdminEventCategoryEnum.Clients }));
        }

        [Fact]
        public void TopRankings_CountTheReportsOfTheGroup()
        {
            ClientGroupInfo parent = NewGroup(RootGroupID), child = NewGroup(parent.ID);
            ClientInfo a = NewClient(parent.ID), b = NewClient(child.ID);
            AddSecurityLog(a, "SOLSALIX", Today.AddHours(-30), "Trojan.X", "alice");
            AddSecurityLog(a, "SOLSALIX", Today.AddHours(-2), "Trojan.X", "alice");
            AddSecurityLog(a, "SOLSALIX", Today.AddHours(-50), "Worm.Y", "alice");
            AddSecurityLog(b, "SOLSALIX", Today.AddHours(-3), "Worm.Y", "bob");
            AddSecurityLog(a, "MBAE", Today.AddHours(-4), "ROP", "alice", "winword.exe");
            AddSecurityLog(b, "mbae", Today.AddHours(-5), "ROP", "bob", "chrome.exe");
            AddSecurityLog(b, "MBAE", Today.AddHours(-6), "HeapSpray", "bob", "chrome.exe");
            DateTime start = Today.AddDays(-7), end = Today.AddDays(1);

            // With subgroups counted, Trojan.X has the logs at -30 h and -2 h, and Worm.Y has a's
            // at -50 h (inside the week) and b's at -3 h. That makes 2 each.
            List<ThreatStatisticInfo> threats = _service.GetTop10Threat(_admin, start, end, 10, parent, true, true);
            Assert.Equal(new[] { "Trojan.X:2", "Worm.Y:2" }, threats.Select(t => t.Name + ":" + t.Number));
            // Without the child group, b's Worm.Y log drops out.
            Assert.Equal(new[] { "Trojan.X:2", "Worm.Y:1" }, _service.GetTop10Threat(_admin, start, end, 10, parent, false, true).Select(t => t.Name + ":" + t.Number));
            Assert.Single(_service.GetTop10Threat(_admin, start, end, 1, parent, true, true));
            // The source "mbae" counts together with "MBAE": ROP 2, HeapSpray 1.
            Assert.Equal(new[] { "ROP:2", "HeapSpray:1" }, _service.GetTop10Exploits(_admin, start, end, 10, parent, true, true).Select(t => t.Name + ":" + t.Number));
            Assert.Equal(new[] { "chrome.exe:2", "winword.exe:1" }, _service.GetTop10Application(_admin, start, end, 10, parent, true, true).Select(t => t.Name + ":" + t.Number));
            // Alerts are a's three SOLSALIX logs and b's one. Exploits are the MBAE logs, and two
            // of them are b's.
            Assert.Equal(new[] { a.HostName + ":3", b.HostName + ":1" }, _service.GetTop10ClientWithMostAlerts(_admin, start, end, 10, parent, true, true).Select(t => t.Name + ":" + t.Number));
            Assert.Equal(new[] { b.HostName + ":2", a.HostName + ":1" }, _service.GetTop10ClientWithMostExploits(_admin, start, end, 10, parent, true, true).Select(t => t.Name + ":" + t.Number));
            // alice has a's three threat logs and bob has b's one.
            Assert.Equal(new[] { "alice:3", "bob:1" }, _service.GetTop10UserWithMostAlerts(_admin, start, end, 10, parent, true, true).Select(t => t.Name + ":" + t.Number));
            Assert.Equal(new[] { "bob:2" }, _service.GetTop10UserWithMostExploits(_admin, start, end, 10, child, true, true).Select(t => t.Name + ":" + t.Number));
            // The time range counts too.
            Assert.Equal(new[] { "Trojan.X:1", "Worm.Y:1" }, _service.GetTop10Threat(_admin, Today.AddHours(-4), end, 10, parent, true, true).Select(t => t.Name + ":" + t.Number));
        }

        [Fact]
        public void DetectionSeries_PerDayPerWeekAndPerMachine()
        {
            ClientGroupInfo parent = NewGroup(RootGroupID), child = NewGroup(parent.ID);
            ClientInfo a = NewClient(parent.ID), b = NewClient(child.ID);
            string threat = "Trojan." + Guid.NewGuid().ToString("N");
            AddSecurityLog(a, "SOLSALIX", Today.AddDays(-9).AddHours(10), threat);
            AddSecurityLog(a, "SOLSALIX", Today.AddDays(-1).AddHours(10), threat);
            AddSecurityLog(b, "SOLSALIX", Today.AddDays(-1).AddHours(11), threat);
            AddSecurityLog(b, "SOLSALIX", Today.AddDays(-1).AddHours(12), threat);
            AddSecurityLog(b, "MBAE", Today.AddDays(-2).AddHours(9), "ROP");

            // The three days run from -2 to today. Only yesterday's three threat logs count: a at
            // 10 h, b at 11 h and 12 h. The ROP log on day -2 is an exploit.
            List<SimpleStatisticInfo> byDay = _service.GetThreatDetectionStatisticsByDay(_admin, Today.AddDays(-2), Today, parent, true, true);
            Assert.Equal(new[] { 0, 3, 0 }, byDay.Select(s => s.Number));
            Assert.Equal(Today.AddDays(-1).ToString("yyyy-MM-dd"), byDay[1].Name);
            // Without subgroups, only a's log from yesterday counts.
            Assert.Equal(1, Number(_service.GetThreatDetectionStatisticsByDay(_admin, Today.AddDays(-1), Today, parent, false, true), Today.AddDays(-1).ToString("yyyy-MM-dd")));
            // Twenty days make three weekly buckets: the -9 day log falls in the middle one and
            // yesterday's three in the last.
            Assert.Equal(new[] { 0, 1, 3 }, _service.GetThreatDetectionStatisticsByWeek(_admin, Today.AddDays(-20), Today, parent, true, true).Select(s => s.Number));
            Assert.Equal(new[] { 1, 0 }, _service.GetExploitsDetectionStatisticsByDay(_admin, Today.AddDays(-2), Today.AddDays(-1), parent, true, true).Select(s => s.Number));
            Assert.Equal(new[] { 1 }, _service.GetExploitsDetectionStatisticsByWeek(_admin, Today.AddDays(-6), Today, child, false, true).Select(s => s.Number));

            // At 15 h yesterday, that morning's three threats count. The -9 day threat and the -2
            // day exploit do not.
            ServerSystemStatusInfo status = _service.GetServerSystemStatus(_admin, Today.AddDays(-1).AddHours(15), parent, true);
            Assert.Equal(3, status.ThreatNumber);
            Assert.Equal(0, status.ExploitNumber);

            var filter = new MachineStatisticsByThreatFilter { ThreatName = threat };
            // Two machines carry the threat, with 2 detections each: a at -9 and -1 days, b twice
            // yesterday.
            Assert.Equal(2, _service.GetThreatOnMachineCount(_admin, filter, true));
            List<ThreatOnMachineStatisticsInfo> machines = _service.GetThreatOnMachineStatistics(_admin, filter, 1, 10, true);
            Assert.Equal(new[] { b.HostName + ":2", a.HostName + ":2" }.OrderBy(x => x), machines.Select(m => m.HostName + ":" + m.Number).OrderBy(x => x));
            filter.StartTime = Today.AddDays(-5);
            // From -5 days, a has 1 detection left and b has 2, so the one-row page holds b.
            Assert.Equal(b.x_ID, _service.GetThreatOnMachineStatistics(_admin, filter, 1, 1, true).Single().ClientID);
        }

        [Fact]
        public void ClientStatistics_TodayFromTheCacheOtherDaysFromTheNightlySnapshot()
        {
            ClientGroupInfo parent = NewGroup(RootGroupID), child = NewGroup(parent.ID);
            // The parent group has an online client on 1.0.2 and an offline one on 1.0.1 with MBAE
            // and policy version 0. The child group has an online client on 1.0.2 with MBAE.
            NewClient(parent.ID, true, "1.0.2");
            NewClient(parent.ID, false, "1.0.1", true, 0);
            NewClient(child.ID, true, "1.0.2", true);
            DateTime yesterday = Today.AddDays(-1);

            foreach (DateTime day in new[] { Today, yesterday })
            {
                // Today is read from the cache. Yesterday is read only after its snapshot has been
                // taken.
                if (day == yesterday)
                {
                    new BusinessFacade().DoClientStatistic(yesterday);
                }
                OverallSystemInfo overall = new BusinessFacade().GetOverallSystemInfo(day, "1.0.2", parent.ID, true);
                // Total 3, SOLSALIX 3, MBAE 2, online 2, and 2 on the current version 1.0.2.
                Assert.Equal("3 3 2 2 2", string.Join(" ", overall.TotalClient, overall.SOLSALIXClient, overall.MBAEClient, overall.OnlineClient, overall.UpToDateClient));
                Assert.Equal(3, Number(_service.GetClientStatisticsByPM(_admin, day, parent, true, true), "Enabled"));
                // Without subgroups, only the offline parent client is MBAE-active.
                Assert.Equal(1, Number(_service.GetMBAEClientStatistics(_admin, day, parent, false, true), "Active"));
                Assert.Equal(new[] { parent.GroupName + ":2", child.GroupName + ":1" }, _service.GetClientStatisticsByClientGroup(_admin, day, parent, true, true).Select(s => s.Name + ":" + s.Number));
                Assert.Equal(new[] { "1.0.2:2", "1.0.1:1" }, _service.GetClientDatabaseVersionStatistics(_admin, day, 0, parent, true, true).Select(s => s.Name + ":" + s.Number));
                Assert.Single(_service.GetClientDatabaseVersionStatistics(_admin, day, 1, parent, true, true));
                Assert.Equal(new[] { "Default Policy 1:2", "Default Policy 0:1" }, _service.GetClientPolicyVersionStatistics(_admin, day, parent, true, true).Select(s => s.PolicyName + " " + s.PolicyVersion + ":" + s.Number));
                // The out-of-date client is the one on policy version 0.
                Assert.Equal(new[] { "Out-of-date:1", "Up-to-date:2" }, _service.GetDeployedClient(_admin, day, parent, true, true).Select(s => s.Name + ":" + s.Number));
            }
            OverallSystemInfo status = _service.GetOverallSystemStatus(_admin, Today, parent, true, true);
            Assert.Equal("3 2", status.TotalClient + " " + status.OnlineClient);
            ClientPolicyDeploymentStatisticsInfo deployed = _service.GetDeployedClientByDate(_admin, yesterday, child, false).Single();
            // The child's client runs policy version 1, so it counts as deployed.
            Assert.Equal("1 0", deployed.Deployed + " " + deployed.NotDeployed);
            // No snapshot exists for that day.
            Assert.Empty(_service.GetDeployedClientByDate(_admin, Today.AddDays(-3000), parent, true));
        }

        [Fact]
        public void CommandStatistics_CountSentFinishedFailedAndOpenCommands()
        {
            ClientGroupInfo group = NewGroup(RootGroupID);
            ClientInfo a = NewClient(group.ID), b = NewClient(group.ID);
            foreach (var command in new[] { new { client = a, type = 0, finished = false, error = 0 }, new { client = b, type = 0, finished = true, error = 0 },
                new { client = b, type = 0, finished = true, error = 5 }, new { client = a, type = 1, finished = false, error = 0 } })
            {
                Execute("INSERT INTO \"ClientCommandInfo\" (\"ClientID\", \"CommandType\", \"x_CreateTime\", \"FinishTime\", \"ErrorCode\") VALUES (@id, @type, @now, @finish, @error)",
                    new { id = command.client.x_ID, command.type, now = DateTime.Now, finish = command.finished ? DateTime.Now : (DateTime?)null, command.error });
            }
            DateTime start = Today.AddDays(-1), end = Today.AddDays(1);

            List<CommandStatisticInfo> statistics = _service.GetCommandStatistics(_admin, start, end, group, false, true);
            // Type 0 reads as Scan, with 3 sent: 1 finished with error 0 counts as completed, and
            // the one with error 5 as failed. Type 1 is DatabaseForceUpdate, with one still open.
            Assert.Equal(new[] { "Scan 3 1 1", "DatabaseForceUpdate 1 0 0" }, statistics.Select(s => s.CommandType + " " + s.Number + " " + s.CompletedNumber + " " + s.FailedNumber));
            // a has two unfinished commands, while both of b's are finished.
            Assert.Equal(new[] { a.HostName + ":2" }, _service.GetNoCompletedCommandClient(_admin, start, end, group, false, true).Select(s => s.HostName + ":" + s.Number));
        }

        [Fact]
        public void OnlineClientsIn24Hours_ReadTheHourlyStatistics()
        {
            ClientGroupInfo group = NewGroup(RootGroupID);
            NewClient(group.ID, true);
            NewClient(group.ID, true);
            NewClient(group.ID, false);
            // This is three hours back, on the hour. Before 3 o'clock it falls on yesterday.
            DateTime hour = DateTime.Today.AddHours(DateTime.Now.Hour - 3);

            DataAccessHelper.UpdateClientStatusStatistics(hour);
            List<OnlineClientStatisticInfo> points = _service.GetOnlineClientNumberIn24Hours(_admin, hour.AddHours(1), 30, group, false, true);
            // 24 hours at 30-minute steps give 48 points.
            Assert.Equal(48, points.Count);
            // Only the recorded hour has clients: 2 online in two points, the first at the hour
            // itself.
            Assert.Equal(new[] { 2, 2 }, points.Where(p => p.Number > 0).Select(p => p.Number));
            Assert.Equal(hour, points.First(p => p.Number > 0).Time);
        }

        [Fact]
        public void DetectionStatistics_StoredPerDayAndReadWhenTheLogsAreGone()
        {
            new BusinessFacade().CreateEmptyThreatStatistics();
            new BusinessFacade().CreateEmptyExploitsStatistics();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Empty rows cover the 6 days before today, 12 rows in all.
                Assert.Equal(12, connection.ExecuteScalar<long>("SELECT count(*) FROM \"ThreatStatistics\" WHERE \"GroupID\" = @empty AND \"Day\" >= @from AND \"Day\" < @today",
                    new { empty = Guid.Empty, from = Today.AddDays(-6), today = Today }));
            }
            List<SimpleStatisticInfo> trend = _service.GetThreatDetectionTrend(_admin);
            // The trend covers seven days ending today.
            Assert.Equal(7, trend.Count);
            Assert.Equal(Today.ToString("yyyy-MM-dd"), trend.Last().Name);

            // A day long ago: stored at midnight, then its logs are cleaned up.
            ClientGroupInfo group = NewGroup(RootGroupID);
            ClientInfo client = NewClient(group.ID);
            // The day is 2000 to 2999 days back, so separate runs rarely share it.
            DateTime day = Today.AddDays(-2000 - new Random().Next(1000));
            AddSecurityLog(client, "SOLSALIX", day.AddHours(8), "T", operation: "Success");
            AddSecurityLog(client, "SOLSALIX", day.AddHours(9), "T");
            // The snapshot stores the day's count before its logs are deleted.
            new BusinessFacade().DoClientStatistic(day);
            Execute("DELETE FROM \"ClientSecurityLogInfo\" WHERE \"ClientID\" = @x_ID", client);
            // Both logs count whatever their operation. They come from the stored statistics,
            // since the logs are gone.
            Assert.Equal(new[] { 2 }, _service.GetThreatDetectionStatisticsByDay(_admin, day, day, group, false, true).Select(s => s.Number));
        }
    }
}
