using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Dapper;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// The server's code in an AppDomain of its own, installed in a folder of its own (its exe.config, Temp folder and
    /// the IPManagement stand-in), calling SCWebService in-process with an Admin session.
    /// </summary>
    public class SettingsHost : MarshalByRefObject
    {
        private readonly SCWebService _service = new SCWebService();
        /// <summary>
        /// The session is created inside the host's AppDomain, where the web service looks it up;
        /// every call passes this id.
        /// </summary>
        private readonly string _sid = Session.Current.CreateSession("Admin", Guid.NewGuid(), -1, new List<Guid>(), "127.0.0.1");

        public SettingsHost()
        {
            // As Main does.
            AppHelper.SetDataDirectory();
        }

        /// <summary>Saves the clean-up settings over the web method; "" or the fault's message.</summary>
        public string SetHistoryRecordSettings(int dataKeptDays, int systemLogsKeptDays, int clientsKeptDays, int clearTime)
        {
            // Starting from the current settings keeps the fields not set here. Both auto-clear
            // flags are switched on, so each kept-days value applies.
            HistoryRecordSettings settings = HistoryRecordSettings.GetCurrentSettings();
            settings.IsAutoClearLog = true;
            settings.IsAutoClearClient = true;
            settings.DataKeptDays = dataKeptDays;
            settings.SystemLogsKeptDays = systemLogsKeptDays;
            settings.ClientsKeptDays = clientsKeptDays;
            settings.ClearTime = clearTime;
            return TestSupport.Fault(() => _service.SetHistoryRecordSettings(_sid, settings));
        }

        public int[] GetHistoryRecordSettings()
        {
            HistoryRecordSettings settings = _service.GetHistoryRecordSettings(_sid);
            return new[] { settings.DataKeptDays, settings.SystemLogsKeptDays, settings.ClientsKeptDays, settings.ClearTime };
        }

        /// <summary>The hourly steps of the main timer (offline clients, then logs) at the given time.</summary>
        public void RunHourly(DateTime now)
        {
            var service = new SCWindowsService();
            foreach (string step in new[] { "ClientMaintenance", "DatabaseMaintenance" })
            {
                // Reflection reaches the private steps in the timer's order: clients first, then
                // logs. Invoke wraps any exception in a TargetInvocationException.
                typeof(SCWindowsService).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { now, new BusinessFacade() });
            }
        }

        /// <summary>The midnight deletion of temporary files.</summary>
        public void DeleteTempFile()
        {
            typeof(SCWindowsService).GetMethod("DeleteTempFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new SCWindowsService(), null);
        }

        public string StartCleanUp(int logsDays, int systemLogsDays)
        {
            return TestSupport.Fault(() => _service.StartCleanUp(_sid, logsDays, systemLogsDays));
        }

        public string SetDatabaseSettingInfo(bool embedded, string server, string user, string password)
        {
            var setting = new DatabaseSettingInfo { UseEmbeddedDatabase = embedded, ServerAddress = server, SAUserName = user };
            if (password != null)
            {
                // The password is sent encrypted, with a key from a salted SHA1 of the session id.
                // A null password leaves SAPassword unset.
                setting.SAPassword = new AESEncryption().Encrypt(password, new Hash().SHA1AlgorithmWithSalt(_sid));
            }
            return TestSupport.Fault(() => _service.SetDatabaseSettingInfo(_sid, setting));
        }

        public string SetNetworkSettingInfo(string address, int port, int webPort)
        {
            var setting = new NetworkSettingInfo { ServerAddress = address, ServerPort = port.ToString(), WebPort = webPort.ToString(), ForceClients = true };
            return TestSupport.Fault(() => _service.SetNetworkSettingInfo(_sid, setting));
        }

        public long GetDatabaseSize()
        {
            return _service.GetDatabaseSize(_sid);
        }

        public bool IsExpressEdition()
        {
            return _service.IsExpressEdition(_sid);
        }

        /// <summary>
        /// A null lease keeps the remote object alive until its domain is unloaded; a default
        /// remoting lease can expire between tests and disconnect it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// A copy of the test output folder with the server's exe.config (pointed at the tests' database) and the
    /// IPManagement stand-in, and a SettingsHost running from it.
    /// </summary>
    public sealed class SettingsFixture : IDisposable
    {
        /// <summary>
        /// One folder per fixture, shared by all the tests of the class.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dalritro-settings-" + Guid.NewGuid().ToString("N"));
        public string ConfigFile { get { return Path.Combine(Folder, "DALRITRO.Server.WindowsService.exe.config"); } }
        public SettingsHost Host { get; }
        private readonly AppDomain _domain;

        public SettingsFixture()
        {
            TestSupport.CopyServer(Folder);
            _domain = TestSupport.NewDomain("settings", Folder, ConfigFile);
            Host = TestSupport.CreateHost<SettingsHost>(_domain);
        }

        public string AppSetting(string key)
        {
            // Returns null when the key is absent and throws when the key occurs twice.
            return XDocument.Load(ConfigFile).Root.Element("appSettings").Elements("add").Where(e => (string)e.Attribute("key") == key)
                .Select(e => (string)e.Attribute("value")).SingleOrDefault();
        }

        public void Dispose()
        {
            // The domain is unloaded first, so the server's code in the folder is no longer in use
            // when the folder is deleted.
            TestSupport.Unload(_domain);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Settings jobs and the main timer's upkeep (issue 14), against the tests' database.
    /// </summary>
    public class SettingsTests : IClassFixture<SettingsFixture>
    {
        private readonly SettingsFixture _fixture;

        public SettingsTests(SettingsFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void HistoryRecordSettings_RoundTripIntoTheConfigWithAnAuditEntry_AndOutOfRangeIsRefused()
        {
            // The start is one second back, so an audit entry written within the same second still
            // matches.
            DateTime start = DateTime.Now.AddSeconds(-1);
            Assert.Equal("", _fixture.Host.SetHistoryRecordSettings(200, 20, 90, 3));
            Assert.Equal(new[] { 200, 20, 90, 3 }, _fixture.Host.GetHistoryRecordSettings());
            // DataKeptDays is stored as LogsKeptDays and ClientsKeptDays as InactiveDays.
            Assert.Equal("200", _fixture.AppSetting("LogsKeptDays"));
            Assert.Equal("90", _fixture.AppSetting("InactiveDays"));
            using (var connection = DataAccessHelper.OpenConnection())
            {
                Assert.Contains(connection.Query<string>(
                    "SELECT \"Description\" FROM \"AdminLogInfo\" WHERE \"Event\" = @e AND \"LogTime\" >= @start AND \"UserName\" = 'Admin'",
                    new { e = (int)AdminEventEnum.UpdateDataCleanupSettinng, start }),
                    d => d.Contains("older than 200 day(s)") && d.Contains("for 90 day(s)"));
            }

            // 400 is outside 1 - 365, so the change is refused and the config keeps 200.
            Assert.Contains("1 - 365", _fixture.Host.SetHistoryRecordSettings(400, 20, 90, 3));
            Assert.Equal("200", _fixture.AppSetting("LogsKeptDays"));
        }

        [Fact]
        public void HourlyRun_AtTheClearHour_DeletesClientsOfflinePastTheKeptDaysAndOldLogs()
        {
            DateTime now = DateTime.Now;
            Guid gone = Guid.NewGuid(), kept = Guid.NewGuid();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // With 365 days kept, the client offline for 1000 days goes and the one offline
                // for 10 days stays; the same holds for logs 1000 days old against 1 day old.
                InsertClient(connection, gone, now.AddDays(-1000));
                InsertClient(connection, kept, now.AddDays(-10));
                InsertLogs(connection, gone, now.AddDays(-1000));
                InsertLogs(connection, kept, now.AddDays(-1));
                try
                {
                    // ClearTime set to the current hour makes this run the clear hour.
                    Assert.Equal("", _fixture.Host.SetHistoryRecordSettings(365, 365, 365, now.Hour));
                    _fixture.Host.RunHourly(now);

                    Assert.Equal(new[] { kept }, connection.Query<Guid>("SELECT \"x_ID\" FROM \"ClientInfo\" WHERE \"x_ID\" IN (@gone, @kept)", new { gone, kept }));
                    // Each of the two log tables keeps one row of the kept client, so kept appears
                    // twice.
                    Assert.Equal(new[] { kept, kept }, LogOwners(connection, gone, kept));
                }
                finally
                {
                    // The database is shared, so the rows are removed even when an assert fails.
                    Cleanup(connection, gone, kept);
                }
            }
        }

        [Fact]
        public void StartCleanUp_DeletesTheOldLogsInTheBackground()
        {
            Guid client = Guid.NewGuid();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                InsertLogs(connection, client, DateTime.Now.AddDays(-1000));
                try
                {
                    Assert.Equal("", _fixture.Host.StartCleanUp(365, 365));
                    // The clean-up runs in the background, so this polls up to 50 × 100 ms (5 s).
                    for (int i = 0; i < 50 && LogOwners(connection, client, client).Any(); i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.Empty(LogOwners(connection, client, client));
                }
                finally
                {
                    Cleanup(connection, client, client);
                }
            }
        }

        [Fact]
        public void GetDatabaseSize_IsThePostgreSqlDatabaseSize_AndItIsNotTheEmbeddedEdition()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                long size = _fixture.Host.GetDatabaseSize();
                // The size must be at least 1,000,000 bytes and at most the database's own size
                // plus 10,000,000 bytes of slack for growth.
                Assert.InRange(size, 1000000, connection.ExecuteScalar<long>("SELECT pg_database_size(current_database())") + 10000000);
            }
            Assert.False(_fixture.Host.IsExpressEdition());
        }

        [Fact]
        public void SetDatabaseSettingInfo_ToAServerThatDoesNotAnswerOrTheMissingEmbeddedOne_IsRefusedAndTheConfigKept()
        {
            string before = File.ReadAllText(_fixture.ConfigFile);
            // A fresh free port means nothing answers at "address,port", so the change must be
            // refused.
            Assert.NotEqual("", _fixture.Host.SetDatabaseSettingInfo(false, "127.0.0.1," + TestSupport.FreePort(), "someone", "secret"));
            Assert.Equal(GlobalStrings.EmbeddeDatabaseNotFound_Message, _fixture.Host.SetDatabaseSettingInfo(true, null, null, null));
            // Both refusals leave the config byte for byte as it was.
            Assert.Equal(before, File.ReadAllText(_fixture.ConfigFile));
        }

        [Fact]
        public void SetNetworkSettingInfo_RunsIPManagement_WhichWritesTheAddressAndPortsIntoTheConfig()
        {
            string address = System.Net.Dns.GetHostName();
            int port = TestSupport.FreePort(), webPort = TestSupport.FreePort();
            Assert.Equal("", _fixture.Host.SetNetworkSettingInfo(address, port, webPort));
            // IPManagement writes the config on its own, so this polls Port for up to 10 s.
            for (int i = 0; i < 100 && _fixture.AppSetting("Port") != port.ToString(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(new[] { address, port.ToString(), webPort.ToString(), "True" },
                new[] { "ServiceHost", "Port", "AdminPort", "ForceClients" }.Select(_fixture.AppSetting));
        }

        [Fact]
        public void CheckOUInterval_IsStoredInTheDatabase()
        {
            var bf = new BusinessFacade("Admin");
            int old = bf.GetCheckOUInterval();
            // The old interval is restored in the finally, since the value lives in the shared
            // database.
            bf.SetCheckOUInterval(old + 7);
            try
            {
                Assert.Equal(old + 7, new BusinessFacade("Admin").GetCheckOUInterval());
            }
            finally
            {
                bf.SetCheckOUInterval(old);
            }
        }

        [Fact]
        public void MidnightRun_DeletesTemporaryFilesOlderThanADay()
        {
            string temp = Path.Combine(_fixture.Folder, "Temp");
            Directory.CreateDirectory(Path.Combine(temp, "old"));
            File.WriteAllText(Path.Combine(temp, "old.tmp"), "x");
            File.WriteAllText(Path.Combine(temp, "new.tmp"), "x");
            // Two days old is past the one-day limit; new.tmp keeps the current time. The old
            // folder must go as well.
            Directory.SetLastWriteTime(Path.Combine(temp, "old"), DateTime.Now.AddDays(-2));
            File.SetLastWriteTime(Path.Combine(temp, "old.tmp"), DateTime.Now.AddDays(-2));

            _fixture.Host.DeleteTempFile();

            Assert.Equal(new[] { "new.tmp" }, Directory.GetFileSystemEntries(temp).Select(Path.GetFileName));
        }

        private static void InsertClient(System.Data.IDbConnection connection, Guid id, DateTime lastCommunication)
        {
            // Only the columns the clean-up reads are filled.
            connection.Execute("INSERT INTO \"ClientInfo\" (\"x_ID\", \"HostName\", \"x_LastCommunicationTime\") VALUES (@id, 'h15-pc', @lastCommunication)",
                new { id, lastCommunication });
        }

        private static void InsertLogs(System.Data.IDbConnection connection, Guid client, DateTime time)
        {
            connection.Execute("INSERT INTO \"ClientSystemLogInfo\" (\"ClientID\", \"Time\", \"Message\") VALUES (@client, @time, 'h15')", new { client, time });
            connection.Execute("INSERT INTO \"ClientSecurityLogInfo\" (\"ClientID\", \"Time\", \"ThreatName\") VALUES (@client, @time, 'h15')", new { client, time });
        }

        private static List<Guid> LogOwners(System.Data.IDbConnection connection, Guid a, Guid b)
        {
            return connection.Query<Guid>(
                "SELECT \"ClientID\" FROM \"ClientSystemLogInfo\" WHERE \"ClientID\" IN (@a, @b) UNION ALL " +
                "SELECT \"ClientID\" FROM \"ClientSecurityLogInfo\" WHERE \"ClientID\" IN (@a, @b)", new { a, b }).ToList();
        }

        private static void Cleanup(System.Data.IDbConnection connection, Guid a, Guid b)
        {
            foreach (string table in new[] { "ClientSystemLogInfo", "ClientSecurityLogInfo" })
            {
                connection.Execute("DELETE FROM \"" + table + "\" WHERE \"ClientID\" IN (@a, @b)", new { a, b });
            }
            connection.Execute("DELETE FROM \"ClientInfo\" WHERE \"x_ID\" IN (@a, @b)", new { a, b });
        }
    }
}
