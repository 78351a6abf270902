using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// The server's code in an AppDomain of its own (its folder holds the tools and the client package the remote jobs
    /// copy, and its found-computer list and cancel signal are its own), called as the console calls it, as Admin.
    /// </summary>
    public class RemoteComputerHost : MarshalByRefObject
    {
        private static readonly string Password = Convert.ToBase64String(Encoding.UTF8.GetBytes(RemoteComputerFixture.Password));
        private readonly SCWebService _service = new SCWebService();
        private string _session;

        public void Start()
        {
            AppHelper.CheckApplicationSubDirectory();
            _session = Session.Current.CreateSession("Admin", Guid.NewGuid(), -1, new List<Guid>(), "127.0.0.1");
            _service.InitComputerScanTask();
            // Computers of earlier runs (no other tests store any) out of the way.
            _service.ClearScanResult(_session);
        }

        public string ScanRange(string startIP, string endIP)
        {
            return TestSupport.Fault(() => _service.ExecuteComputerScan(_session, startIP, endIP, false, "Administrator", Password, false, false));
        }

        public string ScanList(string[] entries, bool isDeepScan, bool useWMI, bool skipScan)
        {
            return TestSupport.Fault(() => _service.ExecuteComputerScanByList(_session, "list.txt", entries.ToList(), isDeepScan, "Administrator", Password, useWMI, skipScan));
        }

        public string Simulate(params string[] hosts)
        {
            return TestSupport.Fault(() => _service.ExecuteComputerInstallationTest(_session, Clients(hosts), "Administrator", Password, false));
        }

        /// <summary>
        /// A simulation whose password is not Base64.
        /// </summary>
        public string SimulateWithAPlainPassword(string host)
        {
            return TestSupport.Fault(() => _service.ExecuteComputerInstallationTest(_session, Clients(host), "Administrator", RemoteComputerFixture.Password, false));
        }

        public string Install(bool useWMI, params string[] hosts)
        {
            return TestSupport.Fault(() => _service.ExecuteComputerInstall(_session, Clients(hosts), "Administrator", Password, null, null, false, true, true, false, useWMI));
        }

        public string Uninstall(params string[] hosts)
        {
            return TestSupport.Fault(() => _service.ExecuteComputerUninstall(_session, Clients(hosts), "Administrator", Password, false, false));
        }

        public void Cancel(string action, params string[] hosts)
        {
            if (action == "scan")
            {
                _service.CancelComputerScan(_session);
            }
            else if (action == "simulation")
            {
                _service.CancelComputerTest(_session, Clients(hosts));
            }
            else if (action == "installation")
            {
                _service.CancelComputerInstall(_session, Clients(hosts));
            }
            else
            {
                _service.CancelComputerUninstall(_session, Clients(hosts));
            }
        }

        /// <summary>
        /// Push install alerts by mail to the SMTP server on this port, or none for 0 (this domain's notification engine only).
        /// </summary>
        public void SendPushAlertsTo(int smtpPort)
        {
            var info = new Notification { IsEnabled = smtpPort > 0 };
            info.EmailNotification.Recipients = "ops@example.com";
            info.EmailNotification.EmailFormat.SenderEmail = "server@example.com";
            info.EmailNotification.SmtpServer.Server = "127.0.0.1";
            info.EmailNotification.SmtpServer.Port = smtpPort;
            info.AlertList.Add(new Alert { AlertType = (long)SC.Common.SCHelper.AlertTypeEnum.Client_push_install_or_uninstall, IsEnabled = true });
            Notification_.NotificationEngine.Current.UpdateConfig(info);
        }

        /// <summary>
        /// The service's stop step.
        /// </summary>
        public void CancelAtStop()
        {
            _service.CancelComputerRemoteTask();
        }

        /// <summary>
        /// Waits until no remote action runs; false when one still runs after the seconds.
        /// </summary>
        public bool WaitIdle(int seconds)
        {
            for (int i = 0; i < seconds * 5 && !Result(true).ActionIsFinished; i++)
            {
                Thread.Sleep(200);
            }
            return Result(true).ActionIsFinished;
        }

        /// <summary>
        /// The host names the console lists after the last scan.
        /// </summary>
        public string[] Found()
        {
            return Result(false).ComputerList.Select(c => c.HostName).ToArray();
        }

        /// <summary>
        /// "status|result" of the listed computer (by name or address), or null.
        /// </summary>
        public string Computer(string host)
        {
            return Result(true).ComputerList.Where(c => c.HostName == host || c.IPAddress == host).Select(c => c.Status + "|" + c.ExecutionResult).SingleOrDefault();
        }

        /// <summary>
        /// "status|result" of the stored computer, or null.
        /// </summary>
        public string Stored(string host)
        {
            return new BusinessFacade().GetRemoteInstallClientInfo().Where(c => c.HostName == host).Select(c => c.Status + "|" + c.ExecutionResult).SingleOrDefault();
        }

        public string Summary()
        {
            return _service.GetComputerScanSummary(_session);
        }

        public byte[] Ignore(string host, bool isIgnore)
        {
            return _service.SetRemoteInstallClientAsIgnoreObject(_session, Clients(host), isIgnore).ToArray();
        }

        public int Remove(string host)
        {
            return _service.RemoveScanResult(_session, Clients(host));
        }

        public void Clear()
        {
            _service.ClearScanResult(_session);
        }

        /// <summary>
        /// As a stop in the middle of an install leaves it, then the start's step: the list is read again from the
        /// database.
        /// </summary>
        public void RestartDuringInstall(string host)
        {
            RemoteInstallClientInfo computer = SCWebService.FoundComputerList.Values.Single(c => c.HostName == host);
            new BusinessFacade().StartComputerAction(computer.ID, RemoteComputerActionEnum.Push_Install);
            SCWebService.FoundComputerList.Clear();
            _service.InitComputerScanTask();
        }

        private ComputerScanResult Result(bool all)
        {
            return _service.GetComputerScanResult(_session, new List<string>(), ComputerActionEnum.NoAction, all);
        }

        private static List<RemoteInstallClientInfo> Clients(params string[] hosts)
        {
            // In the order given (by name or address): the worker takes them in that order.
            return hosts.Select(h => SCWebService.FoundComputerList.Values.Single(c => c.HostName == h || c.IPAddress == h)).Select(c => new RemoteInstallClientInfo
            {
                ID = c.ID, MacAddress = c.MacAddress, HostName = c.HostName, IPAddress = c.IPAddress
            }).ToList();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// Stand-in remote computers (stubs/RemoteComputer) at addresses of the loopback range: A without the client
    /// software and slow (its tools work 3 seconds), B with an older client and 16 NetBIOS names, and at .14 and .15
    /// two without a name, the first with an older client; the address .13 is silent. The server's code runs in a
    /// RemoteComputerHost from a copy of the test output with the tools and a client package.
    /// </summary>
    public sealed class RemoteComputerFixture : IDisposable
    {
        public const string Password = "Pass#1";
        private readonly List<Process> _computers = new List<Process>();
        private readonly AppDomain _domain;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dalritro-remote-" + Guid.NewGuid().ToString("N"));
        public string A { get; }
        public string B { get; }
        public string Net { get; }
        public RemoteComputerHost Host { get; }

        public RemoteComputerFixture()
        {
            int net = new Random().Next(1, 250);
            Net = "127.19." + net + ".";
            A = "PCA" + net;
            B = "PCB" + net;
            string root = TestSupport.RepositoryRoot();
            string stubs = Path.Combine(root, "stubs/RemoteComputer");
            // net.exe is found through the PATH, as on Windows.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));

            Directory.CreateDirectory(Path.Combine(Folder, "Tools"));
            string config = TestSupport.CopyServer(Folder);
            // The server runs Tools\remoteserviceinstall.exe (Mono starts it as Tools/...) and copies the other tools by
            // their names "Tools\x.exe"; the client package is "<folder>\PackageTemplate".
            Run("cp", "-p " + stubs + "/Tools/remoteserviceinstall.exe " + Folder + "/Tools/");
            foreach (string tool in new[] { "clientinstallservice.exe", "sctest.exe", "scinstall.exe", "scuninstall.exe" })
            {
                File.Copy(Path.Combine(stubs, "Tools", tool), Folder + "/Tools\\" + tool);
            }
            Run("cp", "-r " + Path.Combine(root, "src/PackageTemplate") + " '" + Folder + "\\PackageTemplate'");
            Run("bash", stubs + "/client-package.sh '" + Folder + "\\PackageTemplate'");

            StartComputer(A, Net + "11", "3");
            StartComputer(B, Net + "12", "0", 12);
            // Two computers whose names are not known (an empty one), C with an older client.
            StartComputer("\"\"", Net + "14", "0", 0, "C");
            StartComputer("\"\"", Net + "15", "0", 0, "D");
            _domain = TestSupport.NewDomain("remote", Folder, config);
            Host = TestSupport.CreateHost<RemoteComputerHost>(_domain);
            Host.Start();
        }

        /// <summary>
        /// A without client software, B with its older one (the stand-ins' record of the installed client).
        /// </summary>
        public void ResetComputers()
        {
            foreach (string computer in new[] { A, "D" })
            {
                File.Delete(Path.Combine(Folder, computer, "agent.txt"));
            }
            foreach (string computer in new[] { B, "C" })
            {
                File.WriteAllText(Path.Combine(Folder, computer, "agent.txt"), "ManagedClientVersion=0.9.0.0\nSolsalixVersion=0.9.0.0\nMbaeVersion=0.9.0.0\n" +
                    "ServerAddress=old-server.example.com\nServerPort=18080\nClientID=" + Guid.NewGuid() + "\n");
            }
        }

        public void Dispose()
        {
            AppDomain.Unload(_domain);
            foreach (Process computer in _computers)
            {
                // SIGTERM: the stand-in ends the programs it started.
                Run("kill", computer.Id.ToString());
                computer.WaitForExit(5000);
            }
            foreach (string folder in new[] { Folder, Folder + "\\PackageTemplate", Folder + "\\Signature" })
            {
                Directory.Delete(folder, true);
            }
            // What the computers' drives kept (a folder in use when its task was cancelled).
            foreach (string entry in Directory.GetFileSystemEntries(Environment.CurrentDirectory).Where(e => Path.GetFileName(e).StartsWith("\\\\" + Net)))
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
        }

        private void StartComputer(string name, string ip, string workSeconds, int moreNames = 0, string state = null)
        {
            string mac = "02-19-" + string.Join("-", Guid.NewGuid().ToByteArray().Take(4).Select(b => b.ToString("X2")));
            string stubs = Environment.GetEnvironmentVariable("PATH").Split(':')[0];
            _computers.Add(TestSupport.StartStandIn(new ProcessStartInfo("/usr/bin/python3", string.Format(
                "{0}/remote-computer.py --ip {1} --name {2} --domain WORKGROUP --mac {3} --user Administrator --password {4} --share {5} --state {6} --work-seconds {7} --more-names {8}",
                stubs, ip, name, mac, Password, Environment.CurrentDirectory, Path.Combine(Folder, state ?? name), workSeconds, moreNames)) { UseShellExecute = false }, ip, 445));
        }

        private static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }

    /// <summary>
    /// Remote computers (issue 19): scans, simulation, push install, uninstall and their cancels, against the stand-in
    /// computers and the tests' database.
    /// </summary>
    public class RemoteComputerTests : IClassFixture<RemoteComputerFixture>
    {
        private const string OlderClient = "Client software installed on the remote machine was an older version, you can perform an upgrade installation.";
        private readonly RemoteComputerFixture _fixture;
        private readonly RemoteComputerHost _host;

        public RemoteComputerTests(RemoteComputerFixture fixture)
        {
            _fixture = fixture;
            _host = fixture.Host;
            Assert.True(_host.WaitIdle(60));
            fixture.ResetComputers();
            // Both computers listed, as after a scan.
            Assert.Equal("", _host.ScanList(new[] { fixture.Net + "11", fixture.Net + "12" }, false, false, false));
            Assert.True(_host.WaitIdle(30));
        }

        [Fact]
        public void RangeScan_FindsTheTwoComputersButNotTheSilentAddress()
        {
            Assert.Equal("", _host.ScanRange(_fixture.Net + "11", _fixture.Net + "13"));
            Assert.True(_host.WaitIdle(30));

            Assert.Equal(new[] { _fixture.A, _fixture.B }, _host.Found().OrderBy(h => h));
            string summary = _host.Summary();
            Assert.Contains("IP addresses scanned: 3", summary);
            Assert.Contains("Computers found: 2", summary);
            Assert.Contains("Computers not found: 1", summary);
        }

        [Fact]
        public void DeepListScanWithoutTheNetBiosProbe_DetectsBothThroughWmi()
        {
            Assert.Equal("", _host.ScanList(new[] { _fixture.Net + "11", _fixture.Net + "12", _fixture.Net + "13" }, true, true, true));
            Assert.True(_host.WaitIdle(60));

            Assert.Equal("6|Detection passed.", _host.Computer(_fixture.A));
            Assert.Equal("6|Detection passed. " + OlderClient, _host.Computer(_fixture.B));
        }

        [Fact]
        public void CancelComputerScan_StopsTheRunningDeepScan()
        {
            string before = _host.Computer(_fixture.A);
            Assert.Equal("", _host.ScanList(new[] { _fixture.Net + "11" }, true, false, false));
            Thread.Sleep(1500);
            _host.Cancel("scan");

            // A's test would take 3 seconds more; the cancel ends it at once and nothing is recorded for A.
            Assert.True(_host.WaitIdle(2));
            Assert.Equal(before, _host.Computer(_fixture.A));
        }

        [Fact]
        public void Simulation_PassesOnOneAndFailsWithItsMessageOnTheOther()
        {
            Assert.Equal("", _host.Simulate(_fixture.A, _fixture.B));
            Assert.True(_host.WaitIdle(60));

            Assert.Equal("6|Simulation passed.", _host.Computer(_fixture.A));
            Assert.Equal("7|Simulation failed. " + OlderClient, _host.Computer(_fixture.B));
            Assert.Equal("7|Simulation failed. " + OlderClient, _host.Stored(_fixture.B));
        }

        [Fact]
        public void Simulation_OfTwoComputersWithoutNames_TestsEachOfThem()
        {
            string c = _fixture.Net + "14", d = _fixture.Net + "15";
            try
            {
                Assert.Equal("", _host.ScanList(new[] { c, d }, true, true, true));
                Assert.True(_host.WaitIdle(60));
                Assert.Equal("", _host.Simulate(c, d));
                Assert.True(_host.WaitIdle(60));

                Assert.Equal("7|Simulation failed. " + OlderClient, _host.Computer(c));
                Assert.Equal("6|Simulation passed.", _host.Computer(d));
            }
            finally
            {
                _host.Remove(c);
                _host.Remove(d);
            }
        }

        [Fact]
        public void WhileASimulationRuns_ASecondActionIsRefusedAndItsCancelStopsIt()
        {
            // A password that is not Base64 fails that call alone; nothing is left running.
            Assert.NotEqual("", _host.SimulateWithAPlainPassword(_fixture.A));
            Assert.True(_host.WaitIdle(0));

            Assert.Equal("", _host.Simulate(_fixture.A));
            WaitForStatus(_fixture.A, 2);

            Assert.Equal(string.Format(GlobalStrings.AlreadyRunningScan_Message, "simulation"), _host.ScanRange(_fixture.Net + "11", _fixture.Net + "12"));
            _host.Cancel("simulation", _fixture.A);
            Assert.True(_host.WaitIdle(2));
            Assert.Equal("3|The simulation task was cancelled.", _host.Computer(_fixture.A));
        }

        [Fact]
        public void PushInstallThenUninstall_ReportInstalledThenUninstalled_AndTheInstallIsAlerted()
        {
            // The SMTP stand-in (python3-aiosmtpd) keeps the mails in a maildir.
            int port = TestSupport.FreePort();
            string maildir = Path.Combine(_fixture.Folder, "mail");
            Process smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{port} -c aiosmtpd.handlers.Mailbox {maildir}") { UseShellExecute = false });
            try
            {
                _host.SendPushAlertsTo(port);
                Assert.Equal("", _host.Install(false, _fixture.A));
                Assert.True(_host.WaitIdle(60));
                Assert.Equal("14|Installed successfully.", _host.Computer(_fixture.A));
                string mail = null;
                for (int i = 0; i < 100 && mail == null; i++)
                {
                    Thread.Sleep(100);
                    mail = Directory.Exists(Path.Combine(maildir, "new")) ? Directory.GetFiles(Path.Combine(maildir, "new")).Select(f => File.ReadAllText(f))
                        .Select(m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Substring(m.IndexOf("\n\n") + 2).Replace("\n", "")))).FirstOrDefault() : null;
                }
                Assert.Contains("Push Install started on: " + _fixture.A, mail);
            }
            finally
            {
                _host.SendPushAlertsTo(0);
                smtp.Kill();
                smtp.WaitForExit();
            }

            // The installed computer is queued for the uninstall (not skipped as at the end of the actions).
            Assert.Equal("", _host.Uninstall(_fixture.A));
            Assert.True(_host.WaitIdle(60));
            Assert.Equal("13|Uninstalled successfully and pending reboot.", _host.Computer(_fixture.A));
            Assert.False(File.Exists(Path.Combine(_fixture.Folder, _fixture.A, "agent.txt")));
        }

        [Fact]
        public void CancelComputerInstall_WhileTheInstallerRuns_CancelsTheTaskOnTheServer()
        {
            Assert.Equal("", _host.Install(true, _fixture.A));
            WaitForStatus(_fixture.A, 5);
            Thread.Sleep(1000);
            _host.Cancel("installation", _fixture.A);

            Assert.True(_host.WaitIdle(2));
            Assert.Equal("8|Client software installation was in progress. It could not be stopped remotely. The task on Management Server was cancelled.",
                _host.Computer(_fixture.A));
        }

        [Fact]
        public void CancelComputerRemoteTask_AtStop_WhileTheInstallerRuns_KeepsItsRemoteFolder()
        {
            string[] before = Directory.GetDirectories(Environment.CurrentDirectory);
            Assert.Equal("", _host.Install(true, _fixture.A));
            WaitForStatus(_fixture.A, 5);
            Thread.Sleep(1000);
            _host.CancelAtStop();

            Assert.True(_host.WaitIdle(2));
            Assert.Single(Directory.GetDirectories(Environment.CurrentDirectory).Except(before),
                d => Path.GetFileName(d).StartsWith("\\\\" + _fixture.Net + "11\\C$\\scclientinstall_"));
        }

        [Fact]
        public void CancelComputerUninstall_OfAQueuedComputer_LeavesItsClientInstalled()
        {
            Assert.Equal("", _host.Uninstall(_fixture.A, _fixture.B));
            WaitForStatus(_fixture.A, 11);
            _host.Cancel("uninstallation", _fixture.B);

            Assert.True(_host.WaitIdle(10));
            Assert.Equal("12|The uninstallation task was cancelled.", _host.Computer(_fixture.B));
            Assert.True(File.Exists(Path.Combine(_fixture.Folder, _fixture.B, "agent.txt")));
        }

        [Fact]
        public void CancelComputerRemoteTask_AtStop_EndsTheRunningSimulationAndCancelsTheQueuedComputer()
        {
            Assert.Equal("", _host.Simulate(_fixture.A, _fixture.B));
            WaitForStatus(_fixture.A, 2);
            Thread.Sleep(1000);

            // A's 3 seconds are cut short (its remote service controller is ended); B never starts.
            _host.CancelAtStop();
            Assert.True(_host.WaitIdle(2));
            Assert.Equal("3|The simulation task was cancelled.", _host.Computer(_fixture.B));
        }

        [Fact]
        public void AfterARestart_TheFoundComputersAreListedAndAnInterruptedInstallIsCancelled()
        {
            _host.RestartDuringInstall(_fixture.A);

            Assert.Equal("8|The installation task was cancelled.", _host.Computer(_fixture.A));
            Assert.Equal("8|The installation task was cancelled.", _host.Stored(_fixture.A));
            Assert.NotNull(_host.Computer(_fixture.B));
        }

        [Fact]
        public void IgnoreRemoveAndClear_ChangeTheListAndTheDatabase()
        {
            byte status = byte.Parse(_host.Computer(_fixture.B).Split('|')[0]);
            Assert.Equal(new[] { (byte)(status + 99) }, _host.Ignore(_fixture.B, true));
            Assert.StartsWith(status + 99 + "|", _host.Stored(_fixture.B));

            _host.Remove(_fixture.B);
            Assert.Null(_host.Computer(_fixture.B));
            Assert.Null(_host.Stored(_fixture.B));

            _host.Clear();
            Assert.Null(_host.Computer(_fixture.A));
            Assert.Null(_host.Stored(_fixture.A));
        }

        private void WaitForStatus(string host, int status)
        {
            for (int i = 0; i < 100 && !_host.Computer(host).StartsWith(status + "|"); i++)
            {
                Thread.Sleep(100);
            }
            Assert.StartsWith(status + "|", _host.Computer(host));
        }
    }
}
