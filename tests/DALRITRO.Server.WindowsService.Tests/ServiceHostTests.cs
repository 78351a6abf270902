using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    public class ServiceHostTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own folder, because xUnit creates a new instance of this class for
        /// every test.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "servicehost-" + Guid.NewGuid().ToString("N"));

        public ServiceHostTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete removes the copied server, its config, its log and the
            // certificate files together.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Start_StopsWithTheMessageWhenAnotherProcessHoldsTheServicePort()
        {
            // Port 0 lets the OS pick a free port. The listener stays open until the finally, so
            // the server finds that port already taken.
            var holder = new TcpListener(IPAddress.Loopback, 0);
            holder.Start();
            try
            {
                int port = ((IPEndPoint)holder.LocalEndpoint).Port;
                // The admin port is a different free port, so only the service port is in
                // conflict.
                string output = RunServer("ServiceHost", "127.0.0.1", "Port", port.ToString(), "AdminPort", TestSupport.FreePort().ToString());

                string message = string.Format("TCP port {0} has been occupied by [", port);
                // The test expects exactly four output lines that start with the occupied-port
                // message.
                Assert.Equal(4, output.Split('\n').Count(line => line.StartsWith(message)));
            }
            finally
            {
                holder.Stop();
            }
        }

        [Fact]
        public void Https_BindsTheCertificateToThePortWithNetshAndKeepsIt()
        {
            // A certificate with its key in Mono's CurrentUser "My" store, here under the test folder.
            string pfx = Path.Combine(folder, "localhost.pfx");
            // Makes a self-signed CN=localhost certificate with its key in a PKCS#12 file whose
            // password is "pw".
            Run("makecert", "-r -n CN=localhost -p12 \"" + pfx + "\" pw \"" + Path.Combine(folder, "localhost.cer") + "\"");
            // Run sets XDG_CONFIG_HOME to the test folder, so this store is created there.
            Run("certmgr", "-add -c -p pw My \"" + pfx + "\"");
            string thumbprint = new X509Certificate2(pfx, "pw").Thumbprint;
            int port = TestSupport.FreePort();
            string[] settings = { "ServiceHost", "127.0.0.1", "Port", port.ToString(), "AdminPort", TestSupport.FreePort().ToString(), "Protocol", "https", "DigitalSignature", thumbprint };

            // The second run finds the binding the first one made; the log must show no delete
            // between the two runs.
            RunServer(settings);
            RunServer(settings);

            string log = File.ReadAllText(Path.Combine(folder, "DALRITRO.Server.WindowsService.log"));
            Assert.Contains("http add sslcert ipport=0.0.0.0:" + port, log);
            Assert.DoesNotContain("http delete sslcert", log);
        }

        [Fact]
        public void IISExpress_StartsServesTheWebRootAndStops()
        {
            // These changes apply to the test process itself, so IISExpressHelper finds the IIS
            // Express stub both through ProgramFiles(x86) and through PATH.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", TestSupport.Stub("IISExpress"));
            Environment.SetEnvironmentVariable("PATH", TestSupport.Stub("IISExpress") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.CreateDirectory(Path.Combine(folder, "WebApp"));
            File.WriteAllText(Path.Combine(folder, "WebApp", "index.html"), "web console");
            int port = TestSupport.FreePort();

            IISExpressHelper.StartIISExpress(folder, port, "http");
            string page = null;
            // Up to 50 tries, 200 ms apart (about 10 s), for the site to start answering.
            for (int i = 0; i < 50 && page == null; i++)
            {
                try
                {
                    page = new WebClient().DownloadString("http://127.0.0.1:" + port + "/");
                }
                catch (WebException)
                {
                    Thread.Sleep(200);
                }
            }
            // The running state is checked before StopIISExpress; after the stop it must read
            // false.
            Assert.True(IISExpressHelper.IISExpressIsRunning());
            IISExpressHelper.StopIISExpress();

            Assert.Equal("web console", page);
            Assert.False(IISExpressHelper.IISExpressIsRunning());
        }

        [Fact]
        public void Uninstall_WithMonosInstallUtil_RunsTheServerWithUninstall()
        {
            CopyServer();
            // installutil.exe sits beside mscorlib in the runtime's framework folder.
            string installUtil = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "installutil.exe");

            Run("mono", "\"" + installUtil + "\" /u DALRITRO.Server.WindowsService.exe");

            // The install log is UTF-16, so reading it with another encoding would miss the
            // expected text.
            string log = File.ReadAllText(Path.Combine(folder, "PELMEZA_InstallUtil.txt"), Encoding.Unicode);
            Assert.Contains("DALRITRO.Server.WindowsService.exe /uninstall", log);
            Assert.Contains("DALRITRO.Server.WindowsService.exe exit code:", log);
        }

        /// <summary>
        /// Runs a copy of the server in console mode with only these appSettings (no DatabaseVersion, so it ends
        /// after the port and TLS steps); returns its output.
        /// </summary>
        private string RunServer(params string[] settings)
        {
            CopyServer(settings);
            // /console keeps the server in the foreground, so Run returns once it exits.
            return Run("mono", "DALRITRO.Server.WindowsService.exe /console");
        }

        private void CopyServer(params string[] settings)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(bin, "*.dll").Concat(Directory.GetFiles(bin, "*.exe")))
            {
                // Overwrite is on because a single test can copy the server into the same folder
                // twice.
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            }
            var config = new StringBuilder("<configuration><appSettings>");
            // The settings are key/value pairs. An odd count throws at settings[i + 1]. Values are
            // written unescaped, so they must not contain quotes, '<' or '&'.
            for (int i = 0; i < settings.Length; i += 2)
            {
                config.AppendFormat("<add key=\"{0}\" value=\"{1}\" />", settings[i], settings[i + 1]);
            }
            File.WriteAllText(Path.Combine(folder, "DALRITRO.Server.WindowsService.exe.config"), config + "</appSettings></configuration>");
        }

        /// <summary>
        /// Runs a program in the test folder, which is also its temp and config folder, with the netsh stand-in.
        /// </summary>
        private string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true
            };
            // XDG_CONFIG_HOME and TMPDIR keep the certificate stores and temp files of the child
            // inside the test folder.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = folder;
            info.EnvironmentVariables["TMPDIR"] = folder;
            // The netsh stub comes first on PATH, so its calls are answered and logged there.
            info.EnvironmentVariables["PATH"] = TestSupport.Stub("netsh") + ":" + info.EnvironmentVariables["PATH"];
            using (var process = Process.Start(info))
            {
                // Output is read to the end before waiting; waiting first could block once the
                // output pipe buffer is full.
                string output = process.StandardOutput.ReadToEnd();
                // A process that hangs fails the test after 30 s instead of blocking the run.
                Assert.True(process.WaitForExit(30000));
                return output;
            }
        }
    }
}
