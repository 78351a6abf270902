using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using Dapper;
using DALRITRO.Server.Business;
using DALRITRO.Server.Business.Licensing;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using DALRITRO.Server.WindowsService.Responses;
using SC.Common.SCHelper;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// Licensing runs alone: it owns the "ProductLicense" rows and counts the cached clients.
    /// </summary>
    [CollectionDefinition("Licensing", DisableParallelization = true)]
    public class LicensingCollection
    {
    }

    /// <summary>
    /// Licensing (#16) against scdb_test, with the refusing licence server stand-in on the port the tests' App.config
    /// names (stubs/LicenseServer) and the analytics stand-in (stubs/Analytics) on a free port.
    /// </summary>
    [Collection("Licensing")]
    public class LicensingTests : IDisposable
    {
        private const string AntiMalware = "draberia-am";
        private readonly SCWebService _service = new SCWebService();
        private readonly string _sessionID = Session.Current.CreateSession("Admin", new Guid("77070BBE-A6C4-47B3-A61E-DEC2156F298A"), -1, new List<Guid>(), "127.0.0.1");
        private readonly List<IDisposable> _cleanup = new List<IDisposable>();
        /// <summary>
        /// A PostgreSQL advisory lock belongs to its connection, so this connection stays open from
        /// the constructor until Dispose.
        /// </summary>
        private readonly System.Data.IDbConnection _lock = DataAccessHelper.OpenConnection();

        public LicensingTests()
        {
            // Test runs of other processes share scdb_test: the lock keeps their licensing tests apart from these.
            _lock.Execute("SELECT pg_advisory_lock(16)");
            // The lock is held first, and then earlier keys are cleared. The tests expect no key
            // stored at the start.
            LicenseManager.UnredeemProductsOnUninstall();
            // The port comes from LicenseServerUrl. When something already listens there, it is
            // used as it is and nothing is stopped later.
            _cleanup.Add(StandIn.Start("LicenseServer/license-server.py", new Uri(ConfigurationManager.AppSettings["LicenseServerUrl"]).Port, null));
        }

        public void Dispose()
        {
            // Keys are cleared before the lock is released, so the next holder starts without
            // them.
            LicenseManager.UnredeemProductsOnUninstall();
            _cleanup.ForEach(c => c.Dispose());
            // The lock is released before the connection closes.
            _lock.Execute("SELECT pg_advisory_unlock(16)");
            _lock.Dispose();
        }

        [Fact]
        public void LicenceInfoAndFlags_ReadNotLicensed_AnUnknownProductFaults()
        {
            var all = _service.GetAllProductLicenseInfo(_sessionID, false);
            // Three products are known, and none has a key in any state.
            Assert.Equal(3, all.Count);
            Assert.All(all.Values, i => Assert.False(i.IsLicensed || i.IsEval || i.IsGrace || i.HasKeyInAnyState));
            Assert.False(_service.GetIsProductLicensed(_sessionID, AntiMalware));
            Assert.False(_service.GetIsProductInTrial(_sessionID, AntiMalware));
            Assert.False(_service.GetIsKeyActive(_sessionID, AntiMalware));
            // A product without a key reads as an empty string.
            Assert.Equal("", _service.GetProductLicenseKey(_sessionID, AntiMalware));
            // An unknown product code reaches the caller as a SoapException.
            Assert.Throws<SoapException>(() => _service.GetIsProductLicensed(_sessionID, "no-such-product"));
        }

        [Fact]
        public void Redeem_AMadeUpKeyIsRefusedByTheLicenceServer_AnUnreachableOneIsNotAKeyRefusal()
        {
            RedeemLicenseKeyResponse response = _service.RedeemLicenseKeyForProduct(_sessionID, AntiMalware, "MADE-UP-1234");

            Assert.False(response.Success);
            Assert.Equal(ResponseCodeEnum.LicenseKeyIsInvalid, Assert.Single(response.ResponseCodes));
            Assert.False(_service.GetProductLicenseInfo(_sessionID, AntiMalware).HasKeyInAnyState);
            // Nothing listens on loopback port 1, so the redeem fails with a WebException rather
            // than as a refused key.
            Assert.IsType<WebException>(Record.Exception(() => new LicenseManager("http://127.0.0.1:1/").RedeemProduct(AntiMalware, "MADE-UP-1234")));
        }

        [Fact]
        public void GetProductUsedSeatCount_FollowsTheRegisteredAgents()
        {
            // The counts are read first and compared relatively, since scdb_test may hold other
            // clients.
            int malware = _service.GetProductUsedSeatCount(_sessionID, LicenseTypeEnum.DrabeRia3);
            int exploit = _service.GetProductUsedSeatCount(_sessionID, LicenseTypeEnum.DrabeRiaAntiExploit);
            // A client with only SolsalixVersion set takes a DrabeRia3 seat and no anti-exploit
            // seat.
            Guid clientID = new SCClientService().RegisterClient(new ClientInfo
            {
                HostName = "lic-" + Guid.NewGuid().ToString("N").Substring(0, 8), SolsalixVersion = "3.0"
            }, null);
            try
            {
                Assert.Equal(malware + 1, _service.GetProductUsedSeatCount(_sessionID, LicenseTypeEnum.DrabeRia3));
                Assert.Equal(exploit, _service.GetProductUsedSeatCount(_sessionID, LicenseTypeEnum.DrabeRiaAntiExploit));
            }
            finally
            {
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    connection.Execute("DELETE FROM \"ClientInfo\" WHERE \"x_ID\" = @clientID", new { clientID });
                }
                // Seats follow the cached clients too, so the client leaves both the table and the
                // cache.
                ClientCache.Current.RemoveClientFromCache(clientID);
            }
        }

        [Fact]
        public void UpgradeLicenses_KeepsTheRefusedOldKeyAndValidationDat_RemoveLicenseKeyRemovesIt()
        {
            string file = Path.Combine(AppHelper.Path, "Validation.dat");
            // The first line becomes the stored key "OLD-1:AAAA-BBBB" for draberia-am, left
            // NotFound after the refusal. The second line stores nothing.
            File.WriteAllText(file, "DrabeRia3,OLD-1,AAAA-BBBB,false\nDrabeRiaAntiExploit,OLD-2,CCCC,true\n");
            try
            {
                OldLicenseInfo.UpgradeLicenses();

                // The upgrade leaves Validation.dat in place.
                Assert.True(File.Exists(file));
                Assert.Equal(new[] { "draberia-am OLD-1:AAAA-BBBB NotFound" }, StoredKeys());
                _service.RemoveLicenseKey(_sessionID, LicenseTypeEnum.DrabeRia3);
                Assert.Empty(StoredKeys());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CheckTimer_RetriesAKeyTheLicenceServerHasNotAnswered_ThenRaisesLicenseCheckPerformed()
        {
            // The key is saved before the redeem fails, so it stays stored and marked stale.
            Assert.IsType<WebException>(Record.Exception(() => new LicenseManager("http://127.0.0.1:1/").SaveKeyAndRedeemProduct(AntiMalware, "KEY-1")));
            Assert.True(_service.GetProductLicenseInfo(_sessionID, AntiMalware).IsLicenseDataStale);
            var performed = new ManualResetEventSlim();
            using (LicenseManager licenseManager = LicenseManager.CreateObject())
            {
                // The handler is subscribed before the timer starts, so a quick first check is not
                // missed.
                licenseManager.LicenseCheckPerformed += performed.Set;
                licenseManager.BeginCheckTimerWork();

                Assert.True(performed.Wait(TimeSpan.FromSeconds(30)));
            }
            // The retry reached the refusing server, so the key ends as NotFound.
            Assert.Equal(new[] { "draberia-am KEY-1 NotFound" }, StoredKeys());
        }

        [Fact]
        public void Uninstall_AsAnotherUserExits1_AsRootRemovesTheKeysAndExits0()
        {
            // The configured server refuses the key, yet the key stays stored for the uninstall
            // below.
            Assert.Throws<LicenseKeyNotFoundException>(() => LicenseManager.CreateObject().SaveKeyAndRedeemProduct(AntiMalware, "KEY-2"));
            string folder = CopyServer(new XElement("appSettings"));

            // As nobody, the uninstall exits 1 and keeps the key. Run as the test's own user,
            // root, it exits 0 and removes the key.
            Assert.Equal(1, Run("runuser", "-u nobody -- mono " + Path.Combine(folder, "DALRITRO.Server.WindowsService.exe") + " /uninstall"));
            Assert.Single(StoredKeys());
            Assert.Equal(0, Run("mono", Path.Combine(folder, "DALRITRO.Server.WindowsService.exe") + " /uninstall"));
            Assert.Empty(StoredKeys());
        }

        [Fact]
        public void PostToClientURL_RegistersOnceWithTheAnalyticsStandInAndSavesTheIdAsMEEId()
        {
            int port = TestSupport.FreePort();
            string posts = Path.Combine(Path.GetTempPath(), "analytics-" + Guid.NewGuid().ToString("N"));
            _cleanup.Add(StandIn.Start("Analytics/analytics.py", port, posts));
            // Cleanup runs in list order, so the script is stopped before its output file is
            // deleted.
            _cleanup.Add(new StandIn(() => File.Delete(posts)));
            string folder = CopyServer(new XElement("appSettings",
                new XElement("add", new XAttribute("key", "ClientRequestUrl"), new XAttribute("value", "http://127.0.0.1:" + port + "/v1/collection/client")),
                new XElement("add", new XAttribute("key", "MEEId"), new XAttribute("value", ""))));
            string config = Path.Combine(folder, "DALRITRO.Server.WindowsService.exe.config");
            // A separate domain makes ConfigurationManager read the copy's exe.config instead of
            // the tests' App.config.
            AppDomain domain = TestSupport.NewDomain("analytics", folder, config);
            try
            {
                var host = TestSupport.CreateHost<AnalyticsHost>(domain);
                host.Post();
                host.Post();
            }
            finally
            {
                // The domain is unloaded before the config is read back from disk.
                AppDomain.Unload(domain);
            }

            string post = Assert.Single(File.ReadAllLines(posts).Where(l => l.StartsWith("POST")));
            string meeId = XDocument.Load(config).Descendants("add").Single(e => (string)e.Attribute("key") == "MEEId").Attribute("value").Value;
            Assert.Contains("'uuid': '" + meeId + "'", post);
            Assert.Contains("enterprise_unlicensed", post);
        }

        /// <summary>
        /// Runs the analytics registration in the domain of a server copy.
        /// </summary>
        public class AnalyticsHost : MarshalByRefObject
        {
            public void Post()
            {
                AnalyticsAPI.PostToClientURL();
            }
        }

        private static string[] StoredKeys()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Each row comes back as one line, "code key state", which is the form the tests
                // compare.
                return connection.Query<string>("SELECT concat_ws(' ', \"ProductCode\", \"LicenseKey\", \"State\") FROM \"ProductLicense\"").ToArray();
            }
        }

        /// <summary>
        /// A copy of the test output folder (server and libraries) whose exe.config has the tests' database and the
        /// appSettings given; removed with the test.
        /// </summary>
        private string CopyServer(XElement appSettings)
        {
            string folder = Path.Combine(Path.GetTempPath(), "licensing-" + Guid.NewGuid().ToString("N"));
            string config = TestSupport.CopyServer(folder);
            // The config is written anew, holding only the tests' connection string and the given
            // appSettings.
            new XDocument(new XElement("configuration",
                new XElement("connectionStrings", new XElement("add", new XAttribute("name", "ScConnectionString"),
                    new XAttribute("connectionString", TestSupport.TestConnectionString))),
                appSettings)).Save(config);
            _cleanup.Add(new StandIn(() => Directory.Delete(folder, true)));
            return folder;
        }

        private static int Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is drained before waiting, so a full pipe cannot hold the child
                // up.
                process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Something to undo: a stand-in process in stubs/ listening on a loopback port, or a folder to remove.
        /// </summary>
        private sealed class StandIn : IDisposable
        {
            private readonly Action _stop;

            public StandIn(Action stop)
            {
                _stop = stop;
            }

            /// <summary>
            /// Starts the script on the port (output to the file, when given) unless the port is taken already
            /// (another test run's stand-in).
            /// </summary>
            public static StandIn Start(string script, int port, string output)
            {
                // The process already listening belongs to another run, and stopping it is left to
                // that run.
                if (TestSupport.Listening("127.0.0.1", port))
                {
                    return new StandIn(() => { });
                }
                // exec puts python in the shell's place, so the Kill below stops the script
                // itself.
                string command = string.Format("exec python3 '{0}' {1}{2}", TestSupport.Stub(script), port, output == null ? "" : " > '" + output + "'");
                Process process = TestSupport.StartStandIn(new ProcessStartInfo("/bin/sh", "-c \"" + command + "\"") { UseShellExecute = false }, "127.0.0.1", port);
                return new StandIn(() =>
                {
                    process.Kill();
                    // Waiting here frees the port before the next test.
                    process.WaitForExit();
                });
            }

            public void Dispose()
            {
                _stop();
            }
        }
    }
}
