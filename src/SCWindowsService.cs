/*
 * Runs a management server either as a Windows service or, when started with any argument, as a
 * console program. Main validates the configured host and ports, frees or waits for the service
 * and web ports, and binds TLS certificates with netsh when the protocol is https. It then starts
 * background setup threads and either hands the instance to the service controller or calls
 * OnStart and OnStop itself. OnStart brings up the local web server, the SOAP receivers, a file
 * server for signatures, a config-file watcher, licensing and the periodic timer. Each timer tick
 * runs client, session, signature, directory, cleanup and analytics steps in a fixed order, gated
 * by hour, day and midnight buckets kept in instance fields.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.ComponentModel;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Messaging;
using System.Configuration;
using SC.Common;
using DALRITRO.HttpSysTransport;
using System.IO;
using SC.Common.SCHelper;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using System.Web;
using DALRITRO.Server.WindowsService.Notification_;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using DALRITRO.Server.DataAccess;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using DALRITRO.Server.Business.Licensing;
using LicenseManager = DALRITRO.Server.Business.Licensing.LicenseManager;

namespace DALRITRO.Server.WindowsService
{
    public partial class SCWindowsService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// True when Main received at least one argument. It makes Main call OnStart and OnStop
        /// directly, skips the extra-time requests to the service controller, and sends error
        /// messages to the console as well as the log.
        /// </summary>
        private static bool IsConsole { get; set; } = false;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Time of the last signature check that passed both the schedule and license tests.
        /// OnStart sets it to null, so the first tick after start counts as due.
        /// </summary>
        private DateTime? SignaturesLastChecked { get; set; }
        /// <summary>
        /// Serves signature files on the service port. OnStart sets it, and OnStop stops it only
        /// when it is not null.
        /// </summary>
        private static HttpServer HttpServer { get; set; } = null;
        /// <summary>
        /// Created in InitializeComponent, but its interval and Enabled flag are only set in
        /// OnStart. Each tick disables it until that tick's work is done.
        /// </summary>
        private System.Timers.Timer MainServiceTimer;
        /// <summary>
        /// OnStart sets this to the start time, so the first directory sync waits one full
        /// CheckOUInterval after the service starts.
        /// </summary>
        private DateTime LastActiveDirectorySync { get; set; }
        /// <summary>
        /// Hour bucket of the last tick that ran client and database maintenance.
        /// </summary>
        private DateTime? LastHourlyRun { get; set; }
        /// <summary>
        /// Set only when the notification engine accepts the outdated-signature item, so a refused
        /// item is tried again on the next tick of the same day.
        /// </summary>
        private DateTime? LastSendSignatureOutdateAlert { get; set; }
        /// <summary>
        /// Time of the tick that last ran the midnight-only work. It is compared by hour bucket, so
        /// only one tick in the midnight hour counts.
        /// </summary>
        private DateTime? LastMidnightTime { get; set; }

        /// <summary>
        /// Watches the service config file for writes; OnStart creates and enables it.
        /// </summary>
        private FileSystemWatcher ConfigurationFileSystemWatcher { get; set; }
        /// <summary>
        /// Receives the watcher's Changed events and passes them on to OnChange; each OnStart
        /// creates a new one.
        /// </summary>
        private FileWatcherTimer ConfigurationFileWatcherTimer { get; set; }
        /// <summary>
        /// Main fills these once from configuration. ServiceHost is only checked for presence,
        /// while ServicePort, WebPort and Protocol build the listener, file server and web server
        /// addresses in OnStart, so OnStart depends on Main having set them.
        /// </summary>
        private static string ServiceHost { get; set; }
        private static string ServicePort { get; set; }
        private static string WebPort { get; set; }
        private static string Protocol { get; set; }

        /// <summary>
        /// Null until OnStart creates it, and null again after OnStop disposes it.
        /// CheckForNewSignatures treats null as licensed.
        /// </summary>
        private LicenseManager LicenseManager { get; set; }

        static void Main(string[] args)
        {
            // Subscribed first so that failures in any later startup step still reach the log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // The server certificate callback is set before any outgoing connection. WarmupReport
            // later adds its own URL to this validator's exclusions.
            Utility.SkipValidateServerCertificate(CertificateValidator.ValidateServerCertificate);
            Utility.EnableAllSecurityProtocols();

            #region Log Management Server

            Logger.Instance.Info("SCWindowsService: {0}", Environment.CommandLine);
            AppHelper.SetDataDirectory();
            // The version logged is that of the assembly that holds Utility.
            var version = (Assembly.GetAssembly(typeof(Utility)).GetName().Version).ToString();
            Logger.Instance.Info("Management server version: {0}", version);
            // LogServerInfo runs on a background thread, so its network details may appear in the
            // log after later startup lines.
            LogServerInfo();
            #endregion

            if (args != null)
            {
                
                // Any argument at all selects console mode. Only a single "/uninstall" argument,
                // compared case-insensitively, takes the uninstall path below.
                IsConsole = (args.Length > 0);

          
                if (args.Length == 1 && "/uninstall".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                {
                    // Uninstall needs an elevated process. Without elevation the process exits
                    // with code 1 before touching licenses or the database.
                    if (!ProcessElevation.IsProcessElevated())
                    {
                        Logger.Instance.Info("Called with uninstall argument, but process is not elevated.");
                        Console.Error.WriteLine("Uninstalling requires elevated privileges.");
                        Environment.ExitCode = 1;
                        return;
                    }
                    Logger.Instance.Info("Called with uninstall argument. Unredeeming licenses and exiting.");

           
                    // License release and database detach sit in separate try blocks. A failed
                    // release sets exit code 1 but does not stop the detach, and a failed detach
                    // is only logged and leaves the exit code unchanged.
                    try
                    {
                        LicenseManager.UnredeemProductsOnUninstall();
                        Logger.Instance.Info("Finished unredeeming licenses. Exiting.");
                        Console.WriteLine("Done unredeeming licenses.");
                    }
                    catch (Exception exc)
                    {
                        Logger.Instance.Error(exc, "Could not unredeem licenses: {0}", exc);
                        Console.Error.WriteLine("There was a problem during uninstallation: {0}", exc);
                        Environment.ExitCode = 1;
                    }

                    try
                    {
                        DetachDatabase();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("Failed to detach database after unredeeming licenses: {0}", ex);
                    }
                    return;
                }
            }
            #region TLS
            // Each check below ends startup by returning from Main, so the service is never run.
            // The message goes to the log and, in console mode, to the console.
            ServiceHost = AppHelper.GetServiceHost();

            Logger.Instance.Info("Verify service address: " + ServiceHost);
            if (string.IsNullOrEmpty(ServiceHost))
            {
                WriteErrorMessage(IsConsole, "The server address is missing.");
                return;
            }

            ServicePort = AppHelper.GetServicePort();
            Logger.Instance.Info("Verify service port: " + ServicePort);
            if (string.IsNullOrEmpty(ServicePort))
            {
                WriteErrorMessage(IsConsole, "The server port is missing.");
                return;
            }

            // Port strings must parse as integers from 1 to 65535. For example, "8080" passes,
            // while "0", "70000" and "80a" each stop startup.
            if (!int.TryParse(ServicePort, out int iServicePort))
            {
                WriteErrorMessage(IsConsole, "The server port must be numeric.");
                return;
            }

            if (iServicePort <= 0 || iServicePort > 65535)
            {
                WriteErrorMessage(IsConsole, "The server port is invalid.");
                return;
            }

            WebPort = AppHelper.GetWebPort();
            Logger.Instance.Info("Verify web port: " + WebPort);
            if (string.IsNullOrEmpty(WebPort))
            {
                WriteErrorMessage(IsConsole, "The web port is missing.");
                return;
            }

            if (!int.TryParse(WebPort, out int iWebPort))
            {
                WriteErrorMessage(IsConsole, "The web port must be numeric.");
                return;
            }

            // The web port must also differ from the service port; equal values stop startup.
            if (iWebPort == iServicePort || iWebPort <= 0 || iWebPort > 65535)
            {
                WriteErrorMessage(IsConsole, "The web port is invalid.");
                return;
            }

            // Ports checked for an existing owner, service port first.
            int[] arPort = { iServicePort, iWebPort };

            // Allows up to three one-second waits. With the counter at 3, 2 and 1, a busy port
            // causes a sleep and another pass; a fourth busy pass finds 0 and returns, so startup
            // gives up after four checks.
            int maxWaitRetryCount = 3;    //max retry count
            bool WaitWhilePortIsOccupied = false;
            do
            {
                WaitWhilePortIsOccupied = false;

                // Each pass stops at the first busy port it finds, so the web port is only
                // examined once the service port is free.
                for (int i = 0; i < arPort.Length; i++)
                {
                    // An empty process name means nothing holds the port.
                    string processName = Utility.GetProcessNameByPort(arPort[i]).ToLower();

                    if (processName.Length > 0)
                    {
                        // For the web port, only two owners are acted on. The iisexpress process
                        // is stopped and then waited for, and the system process counts as busy
                        // only when no iisexpress process is running. Any other owner of the web
                        // port is not flagged here.
                        if (iWebPort == arPort[i])
                        {
                            if (processName == "iisexpress") //Second startup, it is occupied by IIS Express
                            {
                                IISExpressHelper.StopIISExpress();

                                WaitWhilePortIsOccupied = true;

                                WriteErrorMessage(IsConsole, string.Format("TCP port {0} has been occupied by iisexpress, iisexpress is being closed.", arPort[i]));

                                break;
                            }
                            else if (processName == "system")
                            {
                                if (!Utility.IsRunningProcess("iisexpress"))//Second startup, it is occupied by IIS Express(Port 80)
                                {
                                    WaitWhilePortIsOccupied = true;
                                    WriteErrorMessage(IsConsole, string.Format("TCP port {0} has been occupied by [{1}], please select another port.", arPort[i], processName));

                                    break;
                                }
                            }

                        }
                        else if (processName != "idle" && processName != "system")
                        {

                            // On the service port, any owner other than idle or system counts as
                            // busy.
                            WaitWhilePortIsOccupied = true;
                            WriteErrorMessage(IsConsole, string.Format("TCP port {0} has been occupied by [{1}], please select another port.", arPort[i], processName));
                            break;
                        }
                    }
                }

                if (WaitWhilePortIsOccupied)
                {
                    if (maxWaitRetryCount <= 0)
                    {
                        return;
                    }

                    maxWaitRetryCount--;
                    Thread.Sleep(1000);//Wait for a moment, and ensure that IIS Express has stopped already.
                }
            } while (WaitWhilePortIsOccupied);

            // Protocol is read without validation. Any value other than https skips the TLS set-up
            // below and is still placed as given into the listener and web server addresses.
            Protocol = AppHelper.GetProtocol();

            // TLS bindings are made only when the protocol is https, compared case-insensitively.
            // Both ports get the same certificate handling.
            if (string.Compare(Protocol, "https", true) == 0)
            {
                EnableSSLPort(iServicePort.ToString());
                EnableSSLPort(iWebPort.ToString());
            }
            #endregion
            // Only checks that the DatabaseVersion setting is present; the database itself is not
            // opened here.
            if (!IsValidDatabase()) return;

            // These three calls each start a background thread and return at once, so their work
            // overlaps with the rest of startup and with OnStart.
            ExecuteLastRemoteInstallTask();

            CreateEmptyThreatStatistics();

            CreateEmptyExploitsStatistics();

            // Required subdirectories are checked before the temp directory is cleared. OnChange
            // repeats the same check after config changes.
            AppHelper.CheckApplicationSubDirectory();

            //Delete temporary Directory
            Utility.DeleteDirectoryWithNoException(AppHelper.TempPath, false, false);

            // In console mode OnStart is called directly, the program blocks until a line is read
            // from standard input, and then OnStop is called. In service mode the service
            // controller drives both.
            SCWindowsService service = new SCWindowsService();
            if (IsConsole)
            {
                Console.WriteLine("Run as Console");
                Logger.Instance.Info("Run as Console");
                service.OnStart(args);
                Console.ReadLine();
                service.OnStop();
            }
            else
            {
                Logger.Instance.Info("Run as Service");
                System.ServiceProcess.ServiceBase.Run(service);
            }
        }

        /// <summary>
        /// Exception objects that are not of type Exception are not logged.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            //Make sure all unhandled exceptions are logged.
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                Logger.Instance.Error(ex, "There was an unhandled exception in the application: {0}", ex);
            }
        }
 
         #region IIS Express
             
        /// <summary>
        /// write error message to  console or log
        /// </summary>
        /// <param name="isConsole">whether it is console or service</param>
        /// <param name="errorMessage">errorMessage</param>
        private static void WriteErrorMessage(bool isConsole, string errorMessage)
        {
            // Always writes to the log; the console copy is added only in console mode.
            Logger.Instance.Error(errorMessage);

            if (isConsole)
            {
                Console.WriteLine(errorMessage);
            }
        }
        #endregion
        /// <summary>
        /// Only builds the timer and sets the service name; all runtime state is set in OnStart.
        /// </summary>
        public SCWindowsService()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Start-up steps run in a fixed order, and most sit in their own try block, so a failure
        /// is logged and later steps still run. The SOAP receivers are the exception: failing them
        /// four times stops the service before the file server, timer and licensing start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // The request for extra start time applies only under the service controller, so
            // console mode skips it.
            if (!IsConsole)
            {
                //Add more startup time for performance optimization.
                RequestAdditionalTime(60000);
            }

            Logger.Instance.Info("Service Starting...");

            // Reset the Timer
            this.LastHourlyRun = null;

            // Allow to check the signatures
            this.SignaturesLastChecked = null;

            // Cleared so that CheckForNewSignatures treats licensing as valid until the new
            // manager is created further down.
            LicenseManager = null;

            // Reset AD sync time
            this.LastActiveDirectorySync = DateTime.Now;

            // Null values make the first midnight-hour tick and the first outdated-signature check
            // after start count as due.
            this.LastMidnightTime = null;
            this.LastSendSignatureOutdateAlert = null;

            try
            {
                this.StartWebServer();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was en error starting the web server: {0}", ex);
            }

            // Registration is tried up to four times. Each of the first three failures clears the
            // receivers and waits one second; a fourth failure calls Stop and returns.
            bool bCreateSoapReceiver = false;
            int maxRetryCount = 3;  //max retry count
            string urlWithPort = null;
            do
            {
                try
                {
                    #region SCWebService
                    // The receivers listen on the loopback address. urlWithPort holds the wildcard
                    // form, which is used only to query the URL reservation after a failure.
                    var SCWebServicePath =new System.Uri(Protocol + "://127.0.0.1:" + ServicePort + "/SCWebService/"); //SCWebService soap listening path
                    // Assigned before each Add, so after a failure urlWithPort names the receiver
                    // whose registration was attempted last.
                    urlWithPort = $"{Protocol}://+:{ServicePort}/{"SCWebService"}/";
                    SoapReceivers.Add(SCWebServicePath, new DALRITRO.HttpSysTransport.WsdlEnabledReceiver(typeof(SCWebService)));

                    Logger.Instance.Info("SCWebService Url:" + SCWebServicePath.ToString());

                    if (args != null && args.Length > 0)
                    {
                        Console.WriteLine("SCWebService Url:" + SCWebServicePath.ToString());
                    }
                    #endregion

                    #region SCClientService
                    var SCClientServicePath = new System.Uri(Protocol + "://127.0.0.1:" + ServicePort + "/SCClientService/"); //SCClientService soap listening path
                    urlWithPort = $"{Protocol}://+:{ServicePort}/{"SCClientService"}/";
                    SoapReceivers.Add(SCClientServicePath, new DALRITRO.HttpSysTransport.WsdlEnabledReceiver(typeof(SCClientService)));

                    Logger.Instance.Info("SCClientService Url:" + SCClientServicePath.ToString());

                    if (args != null && args.Length > 0)
                    {
                        Console.WriteLine("SCClientService Url:" + SCClientServicePath.ToString());
                    }
                    #endregion
                    // Set only after both receivers are added, so a failure on the second receiver
                    // retries both.
                    bCreateSoapReceiver = true;

                    // Starts a background request and returns at once.
                    WarmupReport();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "There was an error setting up the SOAP receivers: {0}", ex);
                    // After a failure, the netsh listing of the URL reservation for urlWithPort is
                    // logged next to the exception.
                    var filename = "netsh";
                    var parm = $"http show urlacl url={urlWithPort}";
                    Logger.Instance.Info("Launch program, filename: " + filename + ", parm: " + parm);
                    var result = Utility.GetProgramExecuteResult(filename, parm);
                    Logger.Instance.Info("Program result: " + result);
                }

                if (!bCreateSoapReceiver)
                {
                    if (maxRetryCount > 0)
                    {
                        maxRetryCount--;
                        try
                        {
                            // Cleared so the next attempt can add both paths again.
                            SoapReceivers.Clear();
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error(ex, "There was an error clearing the SOAP receivers: {0}", ex);
                        }

                        //Wait For a moment
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        Stop();
                        return;
                    }
                }
            }
            while (!bCreateSoapReceiver);
            #region Http web server, this web server is used to support DAT signatures
            try
            {
                // The file server shares the service port with the SOAP receivers. It serves from
                // the client signature download path and the signature path.
                HttpServer = new HttpServer(Protocol, int.Parse(ServicePort), AppHelper.ClientSignatureDownloadPath, AppHelper.SignaturePath);
                HttpServer.Start();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error starting the HTTP server for defs: {0}", ex);
            }
            #endregion

            // Start the Timer
            try
            {
                // GetServerInterval is multiplied by 60000, so its value is taken as minutes; for
                // example, 5 gives a 300000 ms interval.
                this.MainServiceTimer.Interval = 60000 * AppHelper.GetServerInterval();
                this.MainServiceTimer.Enabled = true;

                //Monitor SCWindowsService.exe.config
                this.ConfigurationFileWatcherTimer = new FileWatcherTimer(OnChange);
                // Only last-write changes to the named config file in AppHelper.Path are watched.
                // Events pass through ConfigurationFileWatcherTimer before they reach OnChange.
                this.ConfigurationFileSystemWatcher = new System.IO.FileSystemWatcher();
                this.ConfigurationFileSystemWatcher.Path = AppHelper.Path;
                this.ConfigurationFileSystemWatcher.Filter = "DALRITRO.Server.WindowsService.exe.config";
                // Watch for changes in LastWrite times
                this.ConfigurationFileSystemWatcher.NotifyFilter = System.IO.NotifyFilters.LastWrite;
                this.ConfigurationFileSystemWatcher.Changed += new FileSystemEventHandler(this.ConfigurationFileWatcherTimer.OnFileChanged);

                // Begin watching.
                this.ConfigurationFileSystemWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error setting up monitoring on the service config file: {0}", ex);
            }

            // Syslog settings are loaded from the database after the timer has started; failures
            // are logged inside the method.
            InitializeSysloggerForApplication();            

            try
            {

                // The handler is attached before the background thread starts the check timer, so
                // every completed check raises a refresh.
                LicenseManager = LicenseManager.CreateObject();
                LicenseManager.LicenseCheckPerformed += licenseManager_LicenseCheckPerformed;

                new Thread(() =>
                {
                    try
                    {
                        // Legacy licenses are upgraded before the check timer begins. If the
                        // upgrade throws, BeginCheckTimerWork is not called for this start.
                        OldLicenseInfo.UpgradeLicenses();
                        LicenseManager.BeginCheckTimerWork();
                    }
                    catch (Exception ex)
                    { 
                        Logger.Instance.Error(ex, "There was an error upgrading legacy licenses: {0}", ex);
                    }
                })
                {
                    // A background thread, so it does not keep the process alive on exit.
                    Name = "License Initialization",
                    IsBackground = true
                }.Start();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error setting up licensing: {0}", ex);
            }

            try
            {
                // Server start alert, and the address alert when ServiceHost/Port/AdminPort differ from the last run's.
                NotificationEngine.Current.AddNotificationItem(new ServerStartItem(NotificationEngine.Current));
                NotificationEngine.Current.AddNotificationItem(new ServerAddressChangedItem(NotificationEngine.Current));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error queuing the server start notifications: {0}", ex);
            }

            Logger.Instance.Info("Service Started.");
        }

        /// <summary>
        /// Raised by the license manager after each check; it marks a license refresh in the
        /// session's notify data.
        /// </summary>
        void licenseManager_LicenseCheckPerformed()
        {
            Session.Current.SetNotifyDataType(string.Empty, NotifyDataTypeEnum.RefreshLicense);
        }

        /// <summary>
        /// A missing settings row throws on purpose so the catch logs it, in which case Configure
        /// is not called.
        /// </summary>
        private void InitializeSysloggerForApplication()
        {
            Logger.Instance.Debug("Entering InitializeSysloggerForApplication");

            try
            {
                BusinessFacade bf = new BusinessFacade();
                SyslogConfiguration syslogConfig = bf.GetSyslogConfiguration();
                if (syslogConfig == null)
                    throw new Exception("SyslogConfiguration is null, first create some settings.");

                // Unset nullable values fall back to facility 1, severity 1 and port 0.
                SC.Common.Syslog.SysLogger.Instance.Configure(syslogConfig.Facility ?? (byte)1,
                    syslogConfig.Severity ?? (byte)1,
                    syslogConfig.ApplicationName,
                    syslogConfig.Protocol,
                    syslogConfig.Port ?? 0,
                    syslogConfig.ServerAddress,
                    syslogConfig.Enabled,
                  syslogConfig.PayloadFormat);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error in InitializeSysloggerForApplication: " + ex.ToString());
            }
        }


        /// <summary>
        /// The shutdown steps share one try block, so an exception skips the rest of that block.
        /// The database detach below runs in its own try block regardless.
        /// </summary>
        protected override void OnStop()
        {
            if (!IsConsole)
            {
                //Add more stop time for performance optimization.
                RequestAdditionalTime(60000);
            }

            try
            {
                Logger.Instance.Info("Service Stopping...");

                // Disposed and cleared so that CheckForNewSignatures sees null after a stop.
                if (LicenseManager != null)
                {
                    LicenseManager.Dispose();
                    LicenseManager = null;
                }
                // Disabled early so that no new tick starts while the services are torn down.
                MainServiceTimer.Enabled = false;

                // Notifications are closed before the SOAP receivers are removed.
                NotificationEngine.Current.Close();

                SoapReceivers.Clear();

                SCWebService scWebservice = new SCWebService();
                // Remote computer tasks are cancelled before the web server closes.
                scWebservice.CancelComputerRemoteTask();
                this.CloseWebServer();

                //Save client policy files.
                ClientCache.Current.SaveClientPolicyFile();

                // The file server is stopped last in this block.
                if (HttpServer != null) HttpServer.Stop();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error while stopping the service: {0}", ex);
            }
            try
            {
                // Runs even after a failure above, so the database detach is attempted on every
                // stop.
                DetachDatabase();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error detaching the database: {0}", ex);
            }
            finally 
            {
                Logger.Instance.Info("Service Stopped.");
            }
        }

        /// <summary>
        /// Runs after each reported change to the config file. Both sections are refreshed first,
        /// so later reads of AppSettings and connection strings can pick up the new values.
        /// </summary>
        private void OnChange(object sender, FileSystemEventArgs e)
        {
            ConfigurationManager.RefreshSection("appSettings");
            ConfigurationManager.RefreshSection("connectionStrings");

            // Read from the file itself: Mono's RefreshSection does not re-read the file, so
            // ConfigurationManager.AppSettings would keep the value the service started with.
            KeyValueConfigurationElement reloadSetting = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["ClientsReload"];
            string isReload = reloadSetting != null ? reloadSetting.Value : null;

            // Only the exact value "1" triggers a reload. The flag is then written back as "0", so
            // one request causes one reload rather than a reload on every later change to the
            // file.
            if (!string.IsNullOrEmpty(isReload) && isReload == "1")
            {
                try
                {
                    ClientCache.Current.Reload();
                    PolicyCache.Current.Reload();

                    System.Configuration.Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    // Indexing the setting directly relies on "ClientsReload" being present, which
                    // the read above found in the same file.
                    configFile.AppSettings.Settings["ClientsReload"].Value = "0";
                    configFile.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection("appSettings");
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "There was an error reloading the client or policy cache: {0}", ex);
                }
            }

            //Create necessary Directory
            AppHelper.CheckApplicationSubDirectory();
        }

        /// <summary>
        /// Any running web server instance is stopped before a new one starts on the web port with
        /// the current protocol. Errors are logged here and not rethrown.
        /// </summary>
        private void StartWebServer()
        {
            try
            {
                Logger.Instance.Info("Start web server...");

                if (IISExpressHelper.IISExpressIsRunning())
                {
                    IISExpressHelper.StopIISExpress();
                }

                // The port string was already checked to be numeric in Main, so this parse only
                // sees a validated value.
                IISExpressHelper.StartIISExpress(AppHelper.Path, int.Parse(WebPort), Protocol);

                Logger.Instance.Info("Web server started successfully.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error starting the web server: {0}", ex);
            }
        }

        /// <summary>
        /// Errors are logged and not rethrown, so OnStop continues with its next steps.
        /// </summary>
        private void CloseWebServer()
        {
            try
            {
                Logger.Instance.Info("Stop web server...");
                IISExpressHelper.StopIISExpress();

                Logger.Instance.Info("Web server stopped.");
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error stopping the web server: {0}", ex);
            }
        }

        /// <summary>
        /// On a background thread, requests one summary report page from the local web server, with
        /// today's short date as both start and end time, and logs the response text.
        /// </summary>
        private void WarmupReport()
        {
            new Thread(() =>
            {
                // Report URL to be warmed up.
                var reportUrl = string.Format("{0}://{1}:{2}/active/reports/SummaryReport.aspx?onlyfortest=586" +
                    "&starttime={3}&endtime={3}" +
                    "&&cid=LmAeLdad7HmBqMElf+zuFQ==&gid=484C2AD5-9588-44E8-9739-5EF5A515F95F" +
                    "&gname=UngroupedClients&contains=true"
                    , Protocol, "127.0.0.1", WebPort, DateTime.Today.ToShortDateString());
                // Holds the token returned by AddExcludeUrl. The finally block hands it back, so
                // the exclusion is removed whether the download succeeds or fails.
                var excludeUrlToken = Guid.Empty;

                try
                {
                    // Exclude this URL with the certificate validator. The warmup activity
                    // should be the only thing accessing this URL so this should only affect
                    // that request.
                    excludeUrlToken = CertificateValidator.AddExcludeUrl(reportUrl);

                    // Get a copy of the report.
                    var webClient = new WebClientWithDecompression();
                    // The whole downloaded text is logged.
                    var result = webClient.DownloadString(reportUrl);

                    Logger.Instance.Info("Report test result: " + result);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "There was an error warming up the reports: {0}", ex);
                }
                finally
                {
                    CertificateValidator.RemoveExcludeUrl(excludeUrlToken);
                }

            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Calls InitComputerScanTask on a new SCWebService on a background thread. It runs from
        /// Main before the service object exists, and errors are logged without reaching Main.
        /// </summary>
        private static void ExecuteLastRemoteInstallTask()
        {
            //Do not wait for this process.
            //Execute this process in the other thread.
            new Thread(() =>
            {
                try
                {
                    SCWebService scWebService = new SCWebService();
                    scWebService.InitComputerScanTask();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "There was an error starting the computer scan task: {0}", ex);
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Creates empty threat statistics on a background thread, using a facade for the current
        /// web service user name. Errors are only logged.
        /// </summary>
        private static void CreateEmptyThreatStatistics()
        {
            //Do not wait for this process.
            //Execute this process in the other thread.
            new Thread(() =>
            {
                try
                {
                    var bf = new BusinessFacade(WebServiceHelper.GetUserName());
                    bf.CreateEmptyThreatStatistics();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "There was an error creating empty threat statistics: {0}", ex);
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Same pattern as CreateEmptyThreatStatistics, for exploit statistics.
        /// </summary>
        private static void CreateEmptyExploitsStatistics()
        {
            //Do not wait for this process.
            //Execute this process in the other thread.
            new Thread(() =>
            {
                try
                {
                    var bf = new BusinessFacade(WebServiceHelper.GetUserName());
                    bf.CreateEmptyExploitsStatistics();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "There was an error creating empty exploit statistics: {0}", ex);
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Logs domain, network and operating system details on a background thread. The first
        /// failure is logged and ends the thread.
        /// </summary>
        private static void LogServerInfo()
        {
            new Thread(() =>
            {
                try
                {
                    string dnsDomain;
                    try
                    {
                        dnsDomain = Domain.GetComputerDomain().Name;
                    }
                    catch
                    {
                        // When the machine is not joined in AD this object can not be obtained.
                        dnsDomain = string.Empty;
                    }

                    CultureInfo info = CultureInfo.CurrentCulture;
                    Logger.Instance.Info("CurrentCulture: {0}", info.Name);

                    ClientEnviromentInfo clientInfo = ClientEnviromentInfo.GetEnviromentInfo(true);
                    Logger.Instance.Info("Host name: {0}", clientInfo.HostName);
                    Logger.Instance.Info("Domain/workgroup name: {0}", clientInfo.Domain);
                    Logger.Instance.Info("DNS Domain name: {0}", dnsDomain);

                    // The directory id is looked up only when the machine reports a domain or
                    // workgroup; otherwise null is logged.
                    Logger.Instance.Info("Domain Id: {0}", clientInfo.IsDomainOrWorkgroup ? ADHelper.GetADGuidComputer(clientInfo.HostName, dnsDomain, true) : (Guid?)null);
                    Logger.Instance.Info("Physical address: {0}", clientInfo.MacAddress);
                    Logger.Instance.Info("IP address: {0}", clientInfo.IPAddress);
                    Logger.Instance.Info("Subnet mask: {0}", clientInfo.SubnetMask);
                    Logger.Instance.Info("Default gateway: {0}", clientInfo.DefaultGateway);
                    Logger.Instance.Info("Preferred DNS: {0}", clientInfo.PreferredDNS);
                    Logger.Instance.Info("Alternate DNS: {0}", clientInfo.AlternateDNS);
                    Logger.Instance.Info("Operation system: {0}", clientInfo.OS);
                    Logger.Instance.Info("Service pack: {0}", clientInfo.ServicePack);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "There was an error logging server config data: {0}", ex);
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Only completion calls reach Utility.LogServiceTimeMessage, which receives " complete" as
        /// the extra text; calls with isComplete false write nothing. Each step's message ends in a
        /// {0} slot.
        /// </summary>
        private void LogServiceTimeMessage(bool isMidnight, string message, bool isComplete)
        {
            if (isComplete)
            {
                Utility.LogServiceTimeMessage(isMidnight, message, isComplete ? " complete" : "");
            }
        }

        /// <summary>
        /// Disabling the timer on entry and enabling it again at the end keeps ticks from
        /// overlapping, and the next interval is counted from the end of this run. Each step sits
        /// in its own try block, so one failure is logged and the later steps still run.
        /// </summary>
        private void MainServiceTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.MainServiceTimer.Enabled = false;
            DateTime currentTime = DateTime.Now;
            StringBuilder logBuilder = new StringBuilder();
            logBuilder.AppendFormat("Main service timer has elapsed and is now disabled: {0}\r\n", currentTime);

            // One facade is shared by all steps of this tick.
            BusinessFacade bf = new BusinessFacade();
            bool isMidnight = false;
            // Hour buckets are whole hours counted from the tick epoch. With a 30-minute interval,
            // ticks at 00:05 and 00:35 fall in the same bucket, so only the 00:05 tick sets
            // isMidnight.
            if (currentTime.Hour == 0)
            {
                //Only once within the midnight hour
                if (!LastMidnightTime.HasValue || (currentTime.Ticks / TimeSpan.TicksPerHour !=
                    LastMidnightTime.Value.Ticks / TimeSpan.TicksPerHour))
                {
                    LastMidnightTime = currentTime;
                    isMidnight = true;
                }
            }

            LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);

            bool isNewHour = false;
            // The same hour-bucket comparison gates the hourly client and database maintenance. A
            // null LastHourlyRun, which OnStart sets, makes the first run after start count as a
            // new hour.
            if (!LastHourlyRun.HasValue || currentTime.Ticks / TimeSpan.TicksPerHour !=
                    this.LastHourlyRun.Value.Ticks / TimeSpan.TicksPerHour)
            {
                LastHourlyRun = currentTime;
                isNewHour = true;
            }
            // The signature settings are read once per run and shared by the update and
            // outdated-alert steps. A failed read fails those steps only, so the timer is re-enabled.
            SignatureConfigInfo info = null;
            try
            {
                info = SCWebService.GetSignatureConfigInfo();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("{0}", ex);
            }

            #region Fix the time problem of client
            try
            {
                logBuilder.Clear();
                logBuilder.Append("Updating client status{0}");
                LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);

                //Deem the client online state
                ClientCache.Current.JudgeClientStatus();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("{0}", ex);
            }
            finally
            {
                LogServiceTimeMessage(isMidnight, logBuilder.ToString(), true);
            }
            #endregion

            // Client and database maintenance run at most once per clock hour, on the first tick
            // of each hour.
            if (isNewHour)
            {
                #region Offline client to delete
                try
                {
                    logBuilder.Clear();
                    logBuilder.Append("Perform offline client clean up{0}");
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);

                    ClientMaintenance(currentTime, bf);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("{0}", ex);
                }
                finally
                {
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), true);
                }
                #endregion

                #region Database maintenance
                try
                {
                    logBuilder.Clear();
                    logBuilder.Append("Check client and database maintenance and perform if necessary{0}");
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);

                    DatabaseMaintenance(currentTime, bf);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("{0}", ex);
                }
                finally
                {
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), true);
                }
                #endregion
            }

            #region Expired session judgemental
            try
            {
                logBuilder.Clear();
                logBuilder.Append("Judging expired session{0}");
                LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);

                Session.Current.JudgeExpiredSession();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("{0}", ex);
            }
            finally
            {
                LogServiceTimeMessage(isMidnight, logBuilder.ToString(), true);
            }
            #endregion

            #region Signature update
            try
            {
                logBuilder.Clear();
                // Unlike the other steps, the builder is left empty here, so the completion line
                // carries no step name.
                LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);

                CheckForNewSignatures(currentTime, info);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("{0}", ex);
            }
            finally
            {
                LogServiceTimeMessage(isMidnight, logBuilder.ToString(), true);
            }
            #endregion

            // Day buckets count calendar days from the tick epoch, so ticks at 23:59 and at 00:01
            // fall on different days. Only an accepted notification sets the field, which limits
            // the alert to one per day.
            if (!LastSendSignatureOutdateAlert.HasValue || currentTime.Ticks / TimeSpan.TicksPerDay !=
                   this.LastSendSignatureOutdateAlert.Value.Ticks / TimeSpan.TicksPerDay)
            {
                #region Signature update notification
                try
                {
                    logBuilder.Clear();
                    logBuilder.Append("Check if need to notify about out of date signatures{0}");
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);

                    //Will only notify once a day
                    SendSignaturesOutofDateNotification(currentTime, info);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("{0}", ex);
                }
                finally
                {
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), true);
                }
                #endregion
            }

            #region ActiveDirectory Sync
            // Directory sync is attempted only on domain-joined servers; its own interval is
            // checked in SyncWithActiveDirectory.
            if (AppHelper.ServerIsInDomain)
            {
                try
                {
                    logBuilder.Clear();
                    logBuilder.Append("Syncing with Active Directory{0}");
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);

                    SyncWithActiveDirectory(currentTime);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("{0}", ex);
                }
                finally
                {
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), true);
                }
            }
            #endregion

            // The midnight-only steps run once, on the tick that set isMidnight.
            if (isMidnight)
            {
                #region Temp files recycled
                try
                {
                    logBuilder.Clear();
                    logBuilder.Append("Delete temp files{0}");
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);

                    DeleteTempFile();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("{0}", ex);
                }
                finally
                {
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), true);
                }
                #endregion

                #region Daily Client Stats
                try
                {
                    logBuilder.Clear();
                    logBuilder.Append("Updaing client statistics{0}");
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);

                    // Statistics are built for the previous calendar day, since this runs during
                    // the midnight hour.
                    bf.DoClientStatistic(DateTime.Today.AddDays(-1));
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("{0}", ex);
                }
                finally
                {
                    LogServiceTimeMessage(isMidnight, logBuilder.ToString(), true);
                }
                #endregion

                #region Check database size
                // The database size check runs only for the express edition.
                if (bf.IsExpressEdition())
                {
                    try
                    {
                        logBuilder.Clear();
                        logBuilder.Append("Check database size and notify if nearing limit{0}");
                        LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);

                        SendDatabaseSizeNotification(currentTime, bf);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("{0}", ex);
                    }
                    finally
                    {
                        LogServiceTimeMessage(isMidnight, logBuilder.ToString(), true);
                    }
                }
                #endregion
            }

            #region Analytics
            try
            {
                logBuilder.Clear();
                logBuilder.Append("Analytics{0}");
                LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);


                // Runs on every tick, regardless of hour or day.
                AnalyticsAPI.PostToClientURL();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("{0}", ex);
            }
            finally
            {
                LogServiceTimeMessage(isMidnight, logBuilder.ToString(), true);
            }
            #endregion

            // Re-enabling the timer restarts its interval from now.
            MainServiceTimer.Enabled = true;
            logBuilder.Clear();
            logBuilder.Append("Main service timer has completed its routine and is now reenabled");
            LogServiceTimeMessage(isMidnight, logBuilder.ToString(), false);
        }

        /// <summary>
        /// The last up-to-date time comes from AppHelper.LastCheckSignatureTime. It is seeded once
        /// from the Timestamp ticks of the signature settings, or from DateTime.MinValue when those
        /// settings could not be read.
        /// </summary>
        private void SendSignaturesOutofDateNotification(DateTime currentTime, SignatureConfigInfo signatureConfigInfo)
        {
            if (AppHelper.LastCheckSignatureTime == null)
            {
                AppHelper.LastCheckSignatureTime = signatureConfigInfo == null ?
                    DateTime.MinValue : new DateTime(signatureConfigInfo.Timestamp);
            }

            var thresholdDateTime = AppHelper.LastCheckSignatureTime;
            var outdatedDaysThreshold = NotificationEngine.Current.SignatureOutdatedDays;
            // The check uses a fresh DateTime.Now, not the tick time; currentTime is only stored
            // as the recorded alert time.
            var inspectionTime = DateTime.Now;

            // An alert is due once the current time reaches the last check time plus the
            // configured number of days. With a threshold of 3 days and a last check 2 days and 23
            // hours ago, nothing is queued; one hour later, it is.
            if (inspectionTime.Ticks >= thresholdDateTime.Value.Ticks + (TimeSpan.TicksPerDay * outdatedDaysThreshold))
            {
                SignatureOutdatedItem item = new SignatureOutdatedItem(NotificationEngine.Current, thresholdDateTime.Value);

                // RequireSend only decides whether the debug line is written; the item is offered
                // to the engine either way.
                if (item.RequireSend)
                {
                    Logger.Instance.Debug($"Signature is outdated, inspection time: {inspectionTime}, last up-to-date check time: {thresholdDateTime}, outdate threshold: {outdatedDaysThreshold}.");
                }

                // The alert time is recorded only when the engine accepts the item, so a refused
                // item is tried again on the next tick.
                if (NotificationEngine.Current.AddNotificationItem(item))
                {
                    Logger.Instance.Debug("Notification sent, update last notification time \"{0}\"", currentTime);
                    this.LastSendSignatureOutdateAlert = currentTime;
                }
            }
        }

        /// <summary>
        /// The size is treated as bytes and shown in gigabytes rounded to two places. For example,
        /// 1610612736 gives "1.5 GB", and a value that rounds to zero is shown as "&lt; 1 GB". The
        /// item is always queued along with the configured limit; the log line only reports the
        /// size.
        /// </summary>
        private void SendDatabaseSizeNotification(DateTime currentTime, BusinessFacade businessFacade)
        {
            var size = businessFacade.GetDatabaseSize();
            var sizeGB = Math.Round(size / 1024m / 1024m / 1024, 2);
            var sizeMessage = sizeGB == decimal.Zero ? "< 1 GB" : $"{sizeGB.ToString(CultureInfo.InvariantCulture)} GB";

            var item = new DatabaseSizeLimitItem(NotificationEngine.Current, size, AppHelper.DatabaseLimitSetting);

            NotificationEngine.Current.AddNotificationItem(item);
            Logger.Instance.Debug("Detect embedded database {0} is in use.", sizeMessage);
        }

        /// <summary>
        /// Syncs when at least CheckOUInterval minutes lie between now and the last sync, in either
        /// direction, so a clock set backwards also triggers a sync. With an interval of 60 and a
        /// last sync at 10:00, a tick at 10:45 skips and a tick at 11:00 syncs.
        /// </summary>
        private void SyncWithActiveDirectory(DateTime currentTime)
        {
            if (Math.Abs((currentTime - LastActiveDirectorySync).TotalMinutes) >=
                AppHelper.CheckOUInterval)
            {
                // The sync time is recorded before the call, so a failing sync is not retried
                // until the next interval has passed.
                LastActiveDirectorySync = DateTime.Now;
                SCWebService.SyncOUNow();
            }
        }

        /// <summary>
        /// Only the seven day values map to a weekday; any other value throws.
        /// CheckForNewSignatures calls this only for day values.
        /// </summary>
        private DayOfWeek UpdateIntervalToDayOfWeek(UpdateIntervalEnum updateIntervalEnum)
        {
            switch (updateIntervalEnum)
            {
                case UpdateIntervalEnum.Sun:
                    return DayOfWeek.Sunday;
                case UpdateIntervalEnum.Mon:
                    return DayOfWeek.Monday;
                case UpdateIntervalEnum.Tue:
                    return DayOfWeek.Tuesday;
                case UpdateIntervalEnum.Wed:
                    return DayOfWeek.Wednesday;
                case UpdateIntervalEnum.Thu:
                    return DayOfWeek.Thursday;
                case UpdateIntervalEnum.Fri:
                    return DayOfWeek.Friday;
                case UpdateIntervalEnum.Sat:
                    return DayOfWeek.Saturday;
                default:
                    throw new ArgumentOutOfRangeException($"{nameof(updateIntervalEnum)} is not a valid day of the week");
            }
        }

        /// <summary>
        /// A download happens only when the schedule is due and licensing allows it. With no auto
        /// interval set, signatures are left to manual download.
        /// </summary>
        private void CheckForNewSignatures(DateTime currentTime, SignatureConfigInfo signatureConfigInfo)
        {
            if (!signatureConfigInfo.AutoDownloadInterval.HasValue)
            {
                Logger.Instance.Debug("Signatures are set for manual download");
                return;
            }

            Logger.Instance.Debug("SignatureConfigInfo.Autointerval = \"{0}\"", signatureConfigInfo.AutoDownloadInterval);

            bool executeSignatureUpdateDownload = (new Func<bool>(() =>
            {
                if (signatureConfigInfo.AutoDownloadInterval != null)
                {
                    switch (signatureConfigInfo.AutoDownloadInterval.Value)
                    {
                        case UpdateIntervalEnum.Sun:
                        case UpdateIntervalEnum.Mon:
                        case UpdateIntervalEnum.Tue:
                        case UpdateIntervalEnum.Wed:
                        case UpdateIntervalEnum.Thu:
                        case UpdateIntervalEnum.Fri:
                        case UpdateIntervalEnum.Sat:
                            {
                                // A weekday schedule needs both a full day since the last check
                                // and a matching weekday. With Monday set and hourly ticks, the
                                // first Monday tick checks, later Monday ticks fail the one-day
                                // test, and the next check comes on the following Monday.
                                bool hasMet24Hours = SignaturesLastChecked == null ||
                                                     SignaturesLastChecked != null && Math.Abs((currentTime - SignaturesLastChecked.Value).TotalDays) >= 1;

                                DayOfWeek weekDay = this.UpdateIntervalToDayOfWeek(signatureConfigInfo.AutoDownloadInterval.Value);
                                return (hasMet24Hours && currentTime.DayOfWeek == weekDay);
                            }
                        // The fixed schedules compare elapsed time in either direction. A null
                        // last check counts as due, so the first tick after start checks at once.
                        case UpdateIntervalEnum.Every10Mins:
                            return (SignaturesLastChecked == null || SignaturesLastChecked != null &&
                                    Math.Abs((currentTime - SignaturesLastChecked.Value).TotalMinutes) >= 10);
                        case UpdateIntervalEnum.Every4Hours:
                            return (SignaturesLastChecked == null || SignaturesLastChecked != null &&
                                    Math.Abs((currentTime - SignaturesLastChecked.Value).TotalHours) >= 4);
                        case UpdateIntervalEnum.EveryDay:
                            return (SignaturesLastChecked == null || SignaturesLastChecked != null &&
                                    Math.Abs((currentTime - SignaturesLastChecked.Value).TotalDays) >= 1);
                    }
                }
                return false;
            })).Invoke();

            // A missing license manager, as before OnStart creates one or after OnStop, counts as
            // licensed. Otherwise the product must be licensed, in evaluation, or in grace with
            // current license data.
            bool hasValidLicense = (new Func<bool>(() =>
            {
                if (LicenseManager == null)
                    return true;

                // The static lock makes concurrent callers of this block read the license info one
                // at a time.
                lock (needToExecuteSignatureUpdatesLock)
                {
                    var productInfo = LicenseManager.GetProductLicenseInfo(LicenseTypeEnum.DrabeRia3);
                    return (productInfo.IsLicensed || productInfo.IsEval || (productInfo.IsGrace && !productInfo.IsLicenseDataStale));
                }
            })).Invoke();

            if (executeSignatureUpdateDownload && hasValidLicense)
            {
                Logger.Instance.Info("Check for signatures");
                // The check time is recorded before the update source is contacted, so a failed
                // check waits a full interval before the next attempt.
                SignaturesLastChecked = currentTime;

                // Downloads only when the check reports new signatures.
                if (SCWebService.CheckSignatureFromInternet(signatureConfigInfo))
                {
                    BusinessFacade bf = new BusinessFacade();
                    try
                    {
                        SCWebService.DownloadSignatureFromInternet(signatureConfigInfo);
                    }
                    catch (InvalidDataException idex)
                    {
                        // Invalid download data is logged as an admin event and then rethrown. The
                        // success event below is therefore skipped, and the timer's catch logs the
                        // exception.
                        bf.LogAdminEvent(AdminEventCategoryEnum.SignatureUpdate, AdminEventEnum.SignatureDownloadFailed, idex.Message);
                        throw;
                    }

                    // Log the DB update in event viewer
                    bf.LogAdminEvent(AdminEventCategoryEnum.SignatureUpdate, AdminEventEnum.DownloadedUpdatedDefinitionsFromInternet, 
                        $"Anti-Malware signature database has been updated, version: {SCHelper.GetSignatureDisplayVersion(AppHelper.DatabaseVersion)}.");
                }
            }
        }

        /// <summary>
        /// Status statistics are recorded under the tick's hour with minutes and seconds dropped;
        /// for example, 14:37:12 becomes 14:00:00. Since this runs only on the first tick of each
        /// hour, the clear-time match below fires once a day.
        /// </summary>
        private void ClientMaintenance(DateTime currentTime, BusinessFacade businessFacade)
        {
            HistoryRecordSettings settings = AppHelper.HistoryRecordSettings;
            DataAccessHelper.UpdateClientStatusStatistics(
                            new DateTime(currentTime.Year, currentTime.Month, currentTime.Day,
                                         currentTime.Hour, 0, 0));

            //offline computer cleared
            if (settings.IsAutoClearClient && currentTime.Hour == settings.ClearTime)
            {
                int days = settings.ClientsKeptDays;
                // A kept-days value of -1 or lower turns deletion off, even when auto clear is on.
                // After a delete, the client cache is reloaded so removed clients leave it.
                if (days > -1)
                {
                    businessFacade.DeleteOfflineClients(days);
                    //Reload Clients cache When offline computer deleted.
                    ClientCache.Current.Reload();
                }
            }
        }

        /// <summary>
        /// Log clean-up uses the same clear hour as client clean-up, so it also runs once a day.
        /// Data and system logs have separate kept-day counts.
        /// </summary>
        private void DatabaseMaintenance(DateTime currentTime, BusinessFacade businessFacade)
        {
            HistoryRecordSettings settings = AppHelper.HistoryRecordSettings;

            //log cleared
            if (settings.IsAutoClearLog && currentTime.Hour == settings.ClearTime)
            {
                Logger.Instance.Debug("Perform log clean up");
                businessFacade.DatabaseCleanup(settings.DataKeptDays, settings.SystemLogsKeptDays);
            }
            else
            {
                Logger.Instance.Debug("Log clean up is not necessary at this time");
            }
        }

        /// <summary>
        /// Only checks that the DatabaseVersion app setting is not blank; a value of only
        /// whitespace counts as missing.
        /// </summary>
        private static bool IsValidDatabase()
        {
            bool isValid = false;
            var databaseVersion = ConfigurationManager.AppSettings["DatabaseVersion"];
            if (databaseVersion != null && databaseVersion.Trim().Length > 0)
            {
                Logger.Instance.Info("The database version in service configuration: " + databaseVersion);
                isValid = true;
            }
            else
            {
                Logger.Instance.Error("DBVersion in service is missing.");
            }

            return isValid;
        }

        /// <summary>
        /// Static lock object, used only by the license check in CheckForNewSignatures.
        /// </summary>
        private static object needToExecuteSignatureUpdatesLock = new object();

        /// <summary>
        /// Used both by the uninstall path in Main and by OnStop.
        /// </summary>
        private static void DetachDatabase()
        {
            Logger.Instance.Info("Detach database.");
            var conn = ConfigurationManager.ConnectionStrings["ScConnectionString"].ConnectionString;

            // The presence of AttachDbFilename, matched case-sensitively, decides whether the
            // database counts as local; any other connection string ends the method here.
            if (conn.IndexOf("AttachDbFilename") == -1)
            {
                Logger.Instance.Info("Non-local database, exit.");
                return;
            }

            // The |DataDirectory|\ token is replaced with the app domain's DataDirectory value, so
            // the detach receives a full file path.
            conn = conn.Replace("|DataDirectory|\\", AppDomain.CurrentDomain.GetData("DataDirectory").ToString());

            try
            {
                BusinessFacade bf = new BusinessFacade(WebServiceHelper.GetUserName());
                bf.DetachDatabase(conn);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was an error detaching the database: {0}", ex);
            }
            finally
            {
                // File access on the data and log files is widened even when the detach failed.
                Utility.SetFileAccessToAnyone(Path.Combine(AppHelper.GetDataDirectory(), "scdb.mdf"));
                Utility.SetFileAccessToAnyone(Path.Combine(AppHelper.GetDataDirectory(), "scdb_log.ldf"));
            }
        }

        /// <summary>
        /// Removes files and directories in the temp path whose creation time is at least one day
        /// old. For example, an entry created 25 hours ago is deleted, while one created 23 hours
        /// ago is kept until a later midnight run.
        /// </summary>
        private void DeleteTempFile()
        {
            var tempPath = AppHelper.TempPath;

            // Only the top level of the temp path is scanned.
            var files = Directory.GetFiles(tempPath);
            for (int i = 0; i < files.Length; i++)
            {
                var file = new FileInfo(files[i]);
                if (file.CreationTime.AddDays(1) <= DateTime.Now)
                {
                    Utility.DeleteFileWithNoException(files[i]);
                }
            }

            var directories = Directory.GetDirectories(tempPath);
            for (int i = 0; i < directories.Length; i++)
            {
                var directory = new DirectoryInfo(directories[i]);
                if (directory.CreationTime.AddDays(1) <= DateTime.Now)
                {
                    Utility.DeleteDirectoryWithNoException(directories[i], true, false);
                }
            }
        }

        /// <summary>
        /// Set up SSL for the specified port
        /// </summary>
        /// <param name="port">TCP port</param>
        private static void EnableSSLPort(string port)
        {
            // Set when the port has no binding, or when the bound certificate differs from the
            // configured thumbprint.
            bool needAddSSLCert = false;
            var thumbPrint = System.Configuration.ConfigurationManager.AppSettings["DigitalSignature"];

            var filename = "netsh";
            var parm = "http show sslcert ipport=0.0.0.0:" + port;
            Logger.Instance.Info("Launch program, filename: " + filename + ", parm: " + parm);

            int exitCode;

            // The command output is kept so the current binding can be parsed from it.
            var result = Utility.GetProgramExecuteResult(filename, parm, out exitCode);
            Logger.Instance.Info("Program exit code: " + exitCode);

            // A zero exit code from the show command is taken to mean a binding already exists.
            // With no configured thumbprint, an existing binding is left as it is.
            if (exitCode == 0)
            {
                if (!string.IsNullOrEmpty(thumbPrint))
                {
                    // Output is split on CR and LF with empty lines dropped, so the thumbprint
                    // line directly follows the line that names the IP and port.
                    var outputLines = result.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    if (outputLines != null)
                    {
                        int len = outputLines.Length;
                        var thumbprintLine = string.Empty;
                        for (int i = 0; i < len; i++)
                        {
                            if (outputLines[i].IndexOf("0.0.0.0:" + port) > 0)
                            {
                                //IP:port                        : 0.0.0.0:443
                                thumbprintLine = outputLines[i + 1];
                                break;
                            }
                        }

                        // When no line names the port, thumbprintLine stays empty and nothing is
                        // changed.
                        if (thumbprintLine.Length > 0)
                        {
                            // The capture takes everything after the first run of whitespace
                            // followed by a colon and a space.
                            Match match = Regex.Match(thumbprintLine, @"\s+:\s(.+)");//Certificate Thumbprint                : de c7 68 ce 5b 61 ba 37 35 9d 7b 0a e5 d1 57 c8 e9 64 ae f2
                            if (match.Success)
                            {
                                var existingThumbPrint = match.Groups[1].Value.Replace(" ", "0");
                                Logger.Instance.Info("Old thumb print: " + existingThumbPrint);

                                // On a case-insensitive mismatch, the old binding is deleted
                                // before the new one is added below.
                                if (string.Compare(thumbPrint, existingThumbPrint, true) != 0)
                                {
                                    parm = "http delete sslcert ipport=0.0.0.0:" + port;
                                    Logger.Instance.Info("Launch program, filename: " + filename + ", parm: " + parm);

                                    exitCode = Utility.ExecuteProgramWithExitCode(filename, parm);
                                    Logger.Instance.Info("Program exit code: " + exitCode);

                                    needAddSSLCert = true;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                needAddSSLCert = true;
            }

            if (needAddSSLCert)
            {
                // With no configured thumbprint, a certificate with subject cn=localhost from the
                // local machine's personal store is used.
                var thumbPrintUsed = thumbPrint;

                if (string.IsNullOrEmpty(thumbPrintUsed))
                    thumbPrintUsed = Utility.GetThumbPrintBySubject(StoreName.My, StoreLocation.LocalMachine, "cn=localhost");

                Logger.Instance.Info("Thumb print: {0}", thumbPrintUsed);
                if (thumbPrintUsed.Length > 0)
                {
                    // Everything except hex digits is stripped from the thumbprint, so "ab cd 12"
                    // becomes "abcd12".
                    parm = string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={2}",
                            port, Regex.Replace(thumbPrintUsed, "[^0-9A-Fa-f]", string.Empty), "{00000000-0000-0000-0000-000000000000}");

                    Logger.Instance.Info("Launch program, filename: {0}, parm: {1}", filename, parm);
                    exitCode = Utility.ExecuteProgramWithExitCode(filename, parm);
                    Logger.Instance.Info("Program exit code: {0}", exitCode);

                    // A failed add is only logged, and Main continues its start-up.
                    if (exitCode != 0)
                        Logger.Instance.Error("Unable to set up SSL for port {0}.", port);
                }
                else
                    Logger.Instance.Error("Could not find a certificate that could be used for SSL/TLS.");

            }
        }

        /// <summary>
        /// Disposes the designer container when disposing, then disposes the base service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the timer and wires its Elapsed handler without enabling it; OnStart sets the
        /// interval and turns it on. Also sets the service name used by the service controller.
        /// </summary>
        private void InitializeComponent()
        {
            this.MainServiceTimer = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.MainServiceTimer)).BeginInit();
            this.MainServiceTimer.Elapsed += new ElapsedEventHandler(this.MainServiceTimer_Elapsed);
            // 
            // SCServer
            // 
            this.ServiceName = "mbMgmtSvc";
            ((System.ComponentModel.ISupportInitialize)(this.MainServiceTimer)).EndInit();
        }
    }
}
