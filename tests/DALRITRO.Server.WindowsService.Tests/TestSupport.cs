using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml.Linq;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// The tests' shared plumbing: the repository's stubs, free ports and stand-in processes, copies of the server
    /// and AppDomains running from them. No static fields: hosts in other AppDomains call it too.
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// The repository's root (the folder holding stubs/ and src/), found upwards from the test output folder.
        /// </summary>
        public static string RepositoryRoot()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            return root;
        }

        /// <summary>
        /// The path of a file or folder under the repository's stubs/.
        /// </summary>
        public static string Stub(string path)
        {
            return Path.Combine(RepositoryRoot(), "stubs", path);
        }

        /// <summary>
        /// A loopback port nobody listens on.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Whether something accepts connections on the address and port.
        /// </summary>
        public static bool Listening(string host, int port)
        {
            try
            {
                using (new TcpClient(host, port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts a stand-in process and waits (10 seconds at most) until it listens on the address and port.
        /// </summary>
        public static Process StartStandIn(ProcessStartInfo start, string host, int port)
        {
            Process process = Process.Start(start);
            for (int i = 0; i < 100 && !Listening(host, port); i++)
            {
                Thread.Sleep(100);
            }
            return process;
        }

        /// <summary>
        /// Copies the test output folder (server, libraries and exe.config) into the folder and points the copy's
        /// exe.config at the tests' database, with the changes given; returns the exe.config's path.
        /// </summary>
        public static string CopyServer(string folder, Action<XDocument> configure = null)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            string configFile = Path.Combine(folder, "DALRITRO.Server.WindowsService.exe.config");
            XDocument config = XDocument.Load(configFile);
            UseTestDatabase(config);
            configure?.Invoke(config);
            config.Save(configFile);
            return configFile;
        }

        /// <summary>
        /// The tests' database (scdb_test), as the tests' App.config names it.
        /// </summary>
        public static string TestConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["ScConnectionString"].ConnectionString; }
        }

        /// <summary>
        /// Points a server config's connection string at the tests' database.
        /// </summary>
        public static void UseTestDatabase(XDocument config)
        {
            config.Root.Element("connectionStrings").Element("add").SetAttributeValue("connectionString", TestConnectionString);
        }

        /// <summary>
        /// A new AppDomain running from the folder with the config file.
        /// </summary>
        public static AppDomain NewDomain(string name, string folder, string configFile)
        {
            return AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = configFile });
        }

        /// <summary>
        /// A host of this assembly created in the AppDomain.
        /// </summary>
        public static T CreateHost<T>(AppDomain domain) where T : MarshalByRefObject
        {
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        /// <summary>
        /// Unloads the AppDomain, unless a thread of it will not end.
        /// </summary>
        public static void Unload(AppDomain domain)
        {
            try
            {
                AppDomain.Unload(domain);
            }
            catch (CannotUnloadAppDomainException)
            {
            }
        }

        /// <summary>
        /// Runs a web method call: "" or the fault's message.
        /// </summary>
        public static string Fault(Action call)
        {
            try
            {
                call();
                return "";
            }
            catch (SoapException ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// The error number a web method's fault carries in its detail.
        /// </summary>
        public static int ErrorNumber(SoapException ex)
        {
            return int.Parse(ex.Detail.SelectSingleNode("//ErrorNumber").InnerText);
        }
    }
}
