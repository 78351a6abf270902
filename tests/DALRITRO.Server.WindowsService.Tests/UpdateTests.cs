using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using Dapper;
using DALRITRO.Server.Business;
using DALRITRO.Server.Business.Licensing;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// The server's code in an AppDomain of its own, installed in a folder of its own (its exe.config names the update
    /// server's stand-in), with an Admin session; its signature and package template folders are "folder\Signature"
    /// and "folder\PackageTemplate" beside it.
    /// </summary>
    public class UpdateHost : MarshalByRefObject
    {
        private readonly SCWebService _service = new SCWebService();
        private readonly string _sid = Session.Current.CreateSession("Admin", Guid.NewGuid(), -1, new List<Guid>(), "127.0.0.1");

        public UpdateHost()
        {
            // As Main does.
            AppHelper.CheckApplicationSubDirectory();
        }

        /// <summary>The signature and client package versions this server has.</summary>
        public void Install(string signatureVersion, string clientVersion)
        {
            // The client version file holds the version on the first line and its UTC creation
            // time on the second.
            AppHelper.DatabaseVersion = signatureVersion;
            File.WriteAllText(AppHelper.ClientVersionFile, clientVersion + "\r\n2024-01-01 00:00:00Z\r\n");
        }

        /// <summary>Calls the web method with the session and the arguments: its result as text (a client package
        /// info: "version createTime(UTC, u)"; nothing: ""), or the fault's message.</summary>
        public string Call(string method, params object[] args)
        {
            // The session id goes first. The overload is picked by the exact runtime types of the
            // arguments, so a null argument throws at GetType.
            object[] all = new object[] { _sid }.Concat(args).ToArray();
            MethodInfo webMethod = typeof(SCWebService).GetMethod(method, all.Select(a => a.GetType()).ToArray());
            try
            {
                object result = webMethod.Invoke(_service, all);
                var package = result as ClientPackageInfo;
                // The "u" format gives, for example, "2026-01-02 03:04:05Z".
                return package != null ? package.Version + " " + package.CreateTime.ToUniversalTime().ToString("u") : Convert.ToString(result);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is SoapException)
            {
                return ex.InnerException.Message;
            }
        }

        /// <summary>Saves the schedule and a proxy (none when address is null; no proxy object without withProxy) over the
        /// web method.</summary>
        public string ModifySignatureConfigInfo(UpdateIntervalEnum? interval, string address, string port, string password, bool withProxy = true)
        {
            // The user name is always "px"; authentication is on only when a password is given.
            var proxy = new ProxyServerInfo { IsUseProxyServer = address != null, Address = address, Port = port, IsNeedAuthentication = password != null, UserName = "px", Password = password };
            return Call("ModifySignatureConfigInfo", new SignatureConfigInfo { AutoDownloadInterval = interval, ProxyServer = withProxy ? proxy : null });
        }

        /// <summary>The main timer's signature step (a check every 10 minutes) now: with no licence manager yet, as
        /// before licensing starts, or with the server's licence manager.</summary>
        public void RunTimerCheck(bool beforeLicensing)
        {
            var info = new SignatureConfigInfo { AutoDownloadInterval = UpdateIntervalEnum.Every10Mins, ProxyServer = new ProxyServerInfo() };
            var windowsService = new SCWindowsService();
            // A null LicenseManager is what the timer sees before licensing starts.
            typeof(SCWindowsService).GetProperty("LicenseManager", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(windowsService, beforeLicensing ? null : LicenseManager.CreateObject());
            typeof(SCWindowsService).GetMethod("CheckForNewSignatures", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(windowsService, new object[] { DateTime.Now, info });
        }

        /// <summary>An agent that takes its signatures from this server: its heartbeat's signature version, and the
        /// rules file's length as it gets it from DownloadSignatureDatabase and from the signature file server (without
        /// and with a query string).</summary>
        public string AgentUpdate(int port)
        {
            var clientService = new SCClientService();
            // A random 8-character host name keeps repeated runs from registering the same host.
            Guid clientID = clientService.RegisterClient(new ClientInfo { HostName = "upd-" + Guid.NewGuid().ToString("N").Substring(0, 8) },
                new Guid("B40FB42E-694C-46FC-B370-14AEE634654E"));
            var server = new HttpServer("http", port, AppHelper.ClientSignatureDownloadPath, AppHelper.SignaturePath);
            try
            {
                MessageResponse response = clientService.SendClientStatus(clientID, new MessageRequest { ClientStatus = StatusEnum.Working });
                server.Start();
                using (var client = new WebClient())
                {
                    string url = "http://127.0.0.1:" + port + "/" + response.SignaturePath + "/rules.ref";
                    // The result is the version and then three lengths; a 512 KiB rules file gives
                    // "2030.01.01.01 524288 524288 524288".
                    return response.SignatureVersion + " " + clientService.DownloadSignatureDatabase(clientID).Data.Length + " " +
                        client.DownloadData(url).Length + " " + client.DownloadData(url + "?version=" + response.SignatureVersion).Length;
                }
            }
            finally
            {
                server.Stop();
                // The client is removed from both the database and the cache even when the
                // download fails.
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    connection.Execute("DELETE FROM \"ClientInfo\" WHERE \"x_ID\" = @clientID", new { clientID });
                }
                ClientCache.Current.RemoveClientFromCache(clientID);
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// The update server's stand-in (stubs/UpdateServer) on a free port, serving signature version 2030.01.01.01 and
    /// client package 9.0.0.1, and an UpdateHost running from a copy of the test output folder that names it.
    /// </summary>
    public sealed class UpdateFixture : IDisposable
    {
        public const string Served = "2030.01.01.01";
        public const string ServedClient = "9.0.0.1";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "dalritro-updates-" + Guid.NewGuid().ToString("N"));
        private readonly AppDomain _domain;
        private readonly string _script;
        private Process _standIn;

        public UpdateFixture()
        {
            _script = TestSupport.Stub("UpdateServer/update-server.py");
            Port = TestSupport.FreePort();
            StartStandIn(Served, ServedClient);
            string configFile = TestSupport.CopyServer(_folder, config =>
            {
                foreach (XElement add in config.Root.Element("appSettings").Elements("add"))
                {
                    string key = (string)add.Attribute("key");
                    if (key == "InternetUpdateServer" || key == "InternetClientPackageServer")
                    {
                        // Signatures are served from the root of the port and client packages from
                        // /client.
                        add.SetAttributeValue("value", "http://127.0.0.1:" + Port + (key == "InternetUpdateServer" ? "" : "/client"));
                    }
                }
            });

            _domain = TestSupport.NewDomain("updates", _folder, configFile);
            Host = TestSupport.CreateHost<UpdateHost>(_domain);
        }

        /// <summary>(Re)starts the stand-in serving the versions ("-": none).</summary>
        public void StartStandIn(string signatureVersion, string clientVersion)
        {
            StopStandIn();
            _standIn = TestSupport.StartStandIn(new ProcessStartInfo("python3", _script + " " + Port + " " + signatureVersion + " " + clientVersion)
            { UseShellExecute = false, RedirectStandardOutput = true }, "127.0.0.1", Port);
        }

        public void StopStandIn()
        {
            if (_standIn != null)
            {
                // The wait lets the old process end before a new one starts on the same port.
                _standIn.Kill();
                _standIn.WaitForExit(5000);
                _standIn = null;
            }
        }

        public int Port { get; }

        public UpdateHost Host { get; }

        /// <summary>The host's folder\name (a '\' in the name: see DESIGN.md "Run").</summary>
        public string Beside(string name)
        {
            // The name is joined with '\\' and not with Path.Combine. Where '/' is the separator,
            // this makes one name next to the folder, not a subfolder inside it.
            return _folder + "\\" + name;
        }

        public void Dispose()
        {
            StopStandIn();
            TestSupport.Unload(_domain);
            // Signature and PackageTemplate lie outside _folder, so they are deleted on their own;
            // Directory.Delete throws if one was never created.
            foreach (string folder in new[] { _folder, Beside("Signature"), Beside("PackageTemplate") })
            {
                Directory.Delete(folder, true);
            }
        }
    }

    /// <summary>
    /// The update jobs (issue 15) against the update server's stand-in and the tests' database.
    /// </summary>
    public class UpdateTests : IClassFixture<UpdateFixture>
    {
        private readonly UpdateFixture _fixture;
        private readonly UpdateHost _host;

        public UpdateTests(UpdateFixture fixture)
        {
            _fixture = fixture;
            _host = fixture.Host;
        }

        [Fact]
        public void ModifySignatureConfigInfo_StoresTheScheduleAndTheProxy()
        {
            try
            {
                Assert.Equal("", _host.ModifySignatureConfigInfo(UpdateIntervalEnum.Every4Hours, "10.1.2.3", "3128", "Proxy#1"));
                SignatureConfigInfo stored = new BusinessFacade().GetSignatureConfigInfo();
                Assert.Equal(UpdateIntervalEnum.Every4Hours, stored.AutoDownloadInterval);
                Assert.Equal(new object[] { true, "10.1.2.3", "3128", true, "px", "Proxy#1" },
                    new object[] { stored.ProxyServer.IsUseProxyServer, stored.ProxyServer.Address, stored.ProxyServer.Port, stored.ProxyServer.IsNeedAuthentication, stored.ProxyServer.UserName, stored.ProxyServer.Password });
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    // The database must not hold the password as plain text.
                    Assert.NotEqual("Proxy#1", connection.ExecuteScalar<string>("SELECT \"Password\" FROM \"SignatureConfigInfo\""));
                }
                // A port of "x" is not a number, so the message is the invalid-port one.
                Assert.Equal(GlobalStrings.ServerPortInvalid_Message, _host.ModifySignatureConfigInfo(null, "10.1.2.3", "x", null));
                // Without a proxy object the settings are saved too.
                Assert.Equal("", _host.ModifySignatureConfigInfo(UpdateIntervalEnum.Every4Hours, null, null, null, false));
                Assert.False(new BusinessFacade().GetSignatureConfigInfo().ProxyServer.IsUseProxyServer);
            }
            finally
            {
                // Resets to no schedule and no proxy for the other tests of the class.
                _host.ModifySignatureConfigInfo(null, null, null, null);
            }
            Assert.Null(new BusinessFacade().GetSignatureConfigInfo().AutoDownloadInterval);
        }

        [Fact]
        public void CheckSignatureFromInternet_SaysWhetherTheServedVersionIsNewer()
        {
            _host.Install("2024.01.01.01", "1.0.0.0");
            // The installed 2024.01.01.01 is older than the served 2030.01.01.01, so the answer is
            // True; with equal versions it is False.
            Assert.Equal("True", _host.Call("CheckSignatureFromInternet"));
            _host.Install(UpdateFixture.Served, "1.0.0.0");
            Assert.Equal("False", _host.Call("CheckSignatureFromInternet"));
        }

        [Fact]
        public void UpdateServer_NotServingOrUnreachable_GivesTheMessages()
        {
            _host.Install("2024.01.01.01", "1.0.0.0");
            try
            {
                // "-" makes the server offer no version, which gives the no-update messages; once
                // it is stopped, the message is the one for no connection.
                _fixture.StartStandIn("-", "-");
                Assert.Equal(string.Format(GlobalStrings.NoUpdate_Message, "signature database"), _host.Call("CheckSignatureFromInternet"));
                Assert.Equal(string.Format(GlobalStrings.NoUpdate_Message, "client package template"), _host.Call("CheckClientPackageFromInternet"));
                _fixture.StopStandIn();
                Assert.Equal(GlobalStrings.ServerUnableConnect_Message, _host.Call("CheckSignatureFromInternet"));
                Assert.Equal(GlobalStrings.ServerUnableConnect_Message, _host.Call("DownloadSignatureFromInternet"));
            }
            finally
            {
                // Restores the served versions that the other tests expect.
                _fixture.StartStandIn(UpdateFixture.Served, UpdateFixture.ServedClient);
            }
        }

        [Fact]
        public void DownloadSignatureFromInternet_BringsTheFiles_AndAgentsGetThem()
        {
            _host.Install("2024.01.01.01", "1.0.0.0");
            Assert.Equal("", _host.Call("DownloadSignatureFromInternet"));

            Assert.Equal(UpdateFixture.Served, File.ReadAllText(Path.Combine(_fixture.Beside("Signature"), "solsalix.check.database")));
            // 512 * 1024 = 524288 bytes, the same number AgentUpdate reports below.
            Assert.Equal(512 * 1024, new FileInfo(Path.Combine(_fixture.Beside("Signature"), "rules.ref")).Length);
            Assert.Contains(UpdateFixture.Served, File.ReadAllText(Path.Combine(_fixture.Beside("PackageTemplate"), "rules.ref.yaml")));
            Assert.Equal(UpdateFixture.Served, new BusinessFacade().GetSignatureConfigInfo().Version);
            Assert.Equal(UpdateFixture.Served + " 524288 524288 524288", _host.AgentUpdate(TestSupport.FreePort()));
        }

        [Fact]
        public void MainTimer_DownloadsOnItsScheduleOnlyWhenTheLicenceAllows()
        {
            DateTime start = DateTime.Now.AddSeconds(-1);
            _host.Install("2024.01.01.01", "1.0.0.0");
            // With the server's licence manager the step downloads nothing here, so the installed
            // version stays.
            _host.RunTimerCheck(false);
            Assert.Equal("2024.01.01.01", File.ReadAllText(Path.Combine(_fixture.Beside("Signature"), "solsalix.check.database")));

            // With no licence manager yet, the step downloads the served version and writes the
            // audit entry checked below.
            _host.RunTimerCheck(true);
            Assert.Equal(UpdateFixture.Served, File.ReadAllText(Path.Combine(_fixture.Beside("Signature"), "solsalix.check.database")));
            using (var connection = DataAccessHelper.OpenConnection())
            {
                Assert.Contains(connection.Query<string>(
                    "SELECT \"Description\" FROM \"AdminLogInfo\" WHERE \"Category\" = @c AND \"LogTime\" >= @start",
                    new { c = (int)AdminEventCategoryEnum.SignatureUpdate, start }), d => d.EndsWith("version: " + UpdateFixture.Served + "."));
            }
        }

        [Fact]
        public void ImportClientPackage_UnpacksIntoTheTemplateFolder()
        {
            _host.Install("2024.01.01.01", "1.0.0.0");
            string dir = Path.Combine(Path.GetTempPath(), "package-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The package's version file has the same two-line form: the version, then the UTC
            // time.
            File.WriteAllText(Path.Combine(dir, "ClientVersion.txt"), "1.3.0.1\r\n2026-01-02 03:04:05Z\r\n");
            File.WriteAllText(Path.Combine(dir, "setup.exe"), "");
            byte[] zip = SC.Common.WinZip.CompressFiles(Directory.GetFiles(dir));
            Directory.Delete(dir, true);
            Assert.Equal("", _host.Call("ImportClientPackage", zip));

            Assert.True(File.Exists(Path.Combine(_fixture.Beside("PackageTemplate"), "setup.exe")));
            Assert.Equal("1.3.0.1 2026-01-02 03:04:05Z", _host.Call("GetClientPackageInfo"));
            // An empty package is refused with the missing-file message.
            Assert.Equal(GlobalStrings.LackOfFile_Message, _host.Call("ImportClientPackage", new byte[0]));
        }

        [Fact]
        public void ClientPackageFromInternet_CheckThenDownloadBringsTheNewerPackage()
        {
            _host.Install("2024.01.01.01", "1.2.0.100");
            Assert.Equal("True", _host.Call("CheckClientPackageFromInternet"));

            Assert.StartsWith(UpdateFixture.ServedClient + " ", _host.Call("DownloadClientPackageFromInternet"));
            Assert.True(File.Exists(Path.Combine(_fixture.Beside("PackageTemplate"), "melretro-setup.exe")));
            Assert.StartsWith(UpdateFixture.ServedClient + " ", _host.Call("GetClientPackageInfo"));
            Assert.Equal("False", _host.Call("CheckClientPackageFromInternet"));
        }
    }
}
