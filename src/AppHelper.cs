/*
 * Resolves the Windows service's folders, file paths, download URLs and settings, and carries out
 * a few system tasks for it, all through static members. Many values are read again from
 * appSettings on every call and fall back to a built-in default when the setting is missing or
 * empty. Others are loaded once and kept in static fields: from a file, from BusinessFacade calls,
 * or through the config-file helper. Paths build on each other: Path is the assembly's folder, the
 * signature, temp and package folders sit under it, and the database, meta and version files sit
 * under those. Other members read versions from files in the package folder, edit the exe's config
 * file, stop a Windows service, find the calling client's IP and check notification settings.
 */
using Microsoft.Web.Services3;
using Microsoft.Win32;
using SC.Common;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using System.DirectoryServices;
using System.Web;
using System.ServiceProcess;
using System.Net;
using System.Net.Sockets;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// Holds no instance state; every member is static, and the cached fields keep their values for
    /// the life of the process.
    /// </summary>
    class AppHelper
    {
        /// <summary>
        /// Evaluated once, when the type is initialised, so a later change in domain membership is
        /// not seen until the process restarts.
        /// </summary>
        public static readonly bool ServerIsInDomain = ClientHostInfo.IsInDomain();

        /// <summary>
        /// The empty string means "not resolved yet"; the Path property fills it on first read and
        /// keeps it from then on.
        /// </summary>
        private static string _path = String.Empty;

        //If databaseversion is null, read from file
        //Two places to modify: 1. Read from file; 2. Update it after downloading new database
        private static string _databaseVersion = null;
        /// <summary>
        /// A null in each field from here to _lastCheckSignatureTime means "not loaded yet", and
        /// the matching property loads it on first read; _signatureConfigInfo and
        /// _lastCheckSignatureTime are the exceptions and change only when they are set.
        /// </summary>
        private static HistoryRecordSettings _historyRecordSettings = null;
        private static SignatureConfigInfo _signatureConfigInfo = null;
        private static string _serverIP = null;
        private static string _domainAdminName = null;
        private static string _domainAdminPassword = null;
        private static int? _checkOUInterval = null;
        private static DatabaseLimitSetting _databaseLimitSetting = null;
        private static DateTime? _lastCheckSignatureTime = null;
        public static string SystemUser
        {
            get { return "System"; }
        }

        /// <summary>
        /// The address is cached only once the lookup returns a non-empty string, so a failed
        /// lookup is tried again on the next read.
        /// </summary>
        public static string ServerIP
        {
            get
            {
                if (String.IsNullOrEmpty(_serverIP))
                {
                    _serverIP = Utility.GetLocalIPV4Address();
                }
                return _serverIP;
            }
        }

        /// <summary>
        /// The folder of the executing assembly; SignaturePath, TempPath, PackageTemplatePath and
        /// the config-file helper are all built from it.
        /// </summary>
        public static string Path
        {
            get
            {

                if (String.IsNullOrEmpty(_path))
                {
                    _path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                return _path;
            }
        }

        /// <summary>
        /// A plain in-memory value; it is null until something sets it and is lost when the process
        /// restarts.
        /// </summary>
        public static DateTime? LastCheckSignatureTime
        {
            get
            {
                return _lastCheckSignatureTime;
            }
            set
            {
                _lastCheckSignatureTime = value;
            }
        }

        public static string DatabaseVersion
        {
            get
            {
                // Only the first line of DatabaseVersionFile is used. If the file is missing or
                // unreadable, the error is logged and null is returned, and because the cache
                // stays null the read is tried again on the next call.
                if (_databaseVersion == null)
                {
                    try
                    {
                        using (FileStream fs = new FileStream(DatabaseVersionFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            using (System.IO.StreamReader sr = new System.IO.StreamReader(fs))
                            {
                                // ReadLine returns null for an empty file, so the cache stays
                                // null; an empty first line caches "" and stops further reads.
                                _databaseVersion = sr.ReadLine();
                                sr.Close();
                            }
                            fs.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error(e, "Error reading definition version: {0}", e);
                    }
                }
                return _databaseVersion;
            }
            set
            {
                // The file and the cache both get the value after GetSignatureRealVersion. The
                // file is written first, so a failed write throws and leaves the cache unchanged.
                string realVersion = SC.Common.SCHelper.SCHelper.GetSignatureRealVersion(value);
                File.WriteAllText(DatabaseVersionFile, realVersion, Encoding.ASCII);
                _databaseVersion = realVersion;
            }
        }

        /// <summary>
        /// A single GetDomainAdmin call fills both the name cache and the password cache. It is
        /// made again on each read while the name it returns is null.
        /// </summary>
        public static string DomainAdminName
        {
            get
            {
                if (_domainAdminName == null)
                {
                    string domainAdminPassword;
                    (new BusinessFacade(WebServiceHelper.GetUserName())).GetDomainAdmin(out _domainAdminName, out domainAdminPassword);
                    _domainAdminPassword = domainAdminPassword;
                }
                return _domainAdminName;
            }
            set
            {
                _domainAdminName = value;
            }
        }

        public static string DomainAdminPassword
        {
            get
            {
                // The test is on the name field, not the password, because both values are always
                // loaded together by the one call.
                if (_domainAdminName == null)
                {
                    string domainAdminName;
                    (new BusinessFacade(WebServiceHelper.GetUserName())).GetDomainAdmin(out domainAdminName, out _domainAdminPassword);
                    _domainAdminName = domainAdminName;
                }
                return _domainAdminPassword;
            }
            set
            {
                _domainAdminPassword = value;
            }
        }

        public static string DropIPv6Address(string address)
        {
            if (address != null && address.Length > 15)
            {
                return string.Empty;
            }
            return address;
        }

        /// <summary>
        /// Gets the client-side interval for downloading soft definition 
        /// </summary>
        public static int GetClientInterval()
        {
            return GetInterval(false);
        }

        public static int GetServerInterval()
        {
            return GetInterval(true);
        }

        /// <summary>
        /// Falls back to 5 minutes when the setting is missing, cannot be parsed, or is zero or
        /// negative. For example "15" gives 15, while "0", "-3" and "abc" each give 5.
        /// </summary>
        private static int GetInterval(bool isServer)
        {
            int defaultValue = 5;
            var key = isServer ? "ServerIntervalMinutes" : "ClientIntervalMinutes";
            string interval = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(interval))
            {
                return defaultValue;
            }
            int iInterval;
            if (Int32.TryParse(interval, out iInterval) && iInterval > 0)
            {
                return iInterval;
            }
            return defaultValue;
        }

        /// <summary>
        /// The setting is joined to Path with a backslash by plain concatenation. "Signatures"
        /// gives Path\Signatures, and a missing setting gives Path itself.
        /// </summary>
        public static string SignaturePath
        {
            get
            {
                string signatureDir = ConfigurationManager.AppSettings["SignaturePath"];
                if (!string.IsNullOrEmpty(signatureDir))
                {
                    signatureDir = "\\" + signatureDir;
                }
                return Path + signatureDir;
            }
        }

        /// <summary>
        /// Unlike the other paths, this value is returned as it stands and is not joined to Path.
        /// </summary>
        public static string ClientSignatureDownloadPath
        {
            get
            {
                string key = "ClientSignatureDownloadPath";
                string downloadPath = ConfigurationManager.AppSettings[key];
                if (string.IsNullOrEmpty(downloadPath))
                {
                    downloadPath = "SignatureDownload";
                }
                return downloadPath;
            }
        }

        /// <summary>
        /// Cached value of the console session timeout; null forces the next read to go back to the
        /// config-file helper.
        /// </summary>
        private static int? _consoleSessionTimeout = null;
        public static int ConsoleSessionTimeout
        {
            get
            {
                if (!_consoleSessionTimeout.HasValue)
                {
                    _consoleSessionTimeout = _configFileHelper.GetConsoleSessionTimeout();
                }

                return _consoleSessionTimeout.Value;
            }
            // The cache is cleared and the value is not stored here, so the next read fetches
            // whatever the helper then reports.
            set
            {
                _consoleSessionTimeout = null;
                _configFileHelper.SetConsoleSessionTimeout(value);
            }
        }

        private static bool? _useLegacyRemoteWindowsServiceInstaller = null;
        public static bool UseLegacyRemoteWindowsServiceInstaller
        {
            get
            {
                // bool.TryParse accepts "true" or "false" in any letter case. Any other text, or a
                // missing setting, gives false, and the result is cached, so later edits to the
                // config file are ignored.
                if (!_useLegacyRemoteWindowsServiceInstaller.HasValue)
                {
                    bool val;
                    string key = "UseLegacyRemoteWindowsServiceInstaller";
                    string setting = ConfigurationManager.AppSettings[key];
                    if (!string.IsNullOrEmpty(setting) && bool.TryParse(setting, out val))
                    {
                        _useLegacyRemoteWindowsServiceInstaller = val;
                    }

                    // in the case that the config file has been accidentally modified, make sure that this value will still
                    // return a bool!
                    else
                    {
                        _useLegacyRemoteWindowsServiceInstaller = false;
                    }
                }

                return _useLegacyRemoteWindowsServiceInstaller.Value;
            }
        }

        /// <summary>
        /// Uses Path.Combine, so a rooted TempFilePath replaces the application folder instead of
        /// being placed under it; a missing setting gives Path\Temp.
        /// </summary>
        public static string TempPath
        {
            get
            {
                string key = "TempFilePath";
                string tempFolder = ConfigurationManager.AppSettings[key];
                if (string.IsNullOrEmpty(tempFolder))
                {
                    tempFolder = "Temp";
                }
                return System.IO.Path.Combine(Path, tempFolder);
            }
        }

        /// <summary>
        /// Built the same way as SignaturePath, with a backslash and concatenation; a missing
        /// setting gives Path itself.
        /// </summary>
        public static string PackageTemplatePath
        {
            get
            {
                string packagePath = ConfigurationManager.AppSettings["PackageTemplatePath"];
                if (!string.IsNullOrEmpty(packagePath))
                {
                    packagePath = "\\" + packagePath;
                }
                return Path + packagePath;
            }
        }

        /// <summary>
        /// Creates the temp, signature and package folders if they are missing. CreateDirectory
        /// also creates any missing parent folders, and a folder that resolves to Path already
        /// exists.
        /// </summary>
        public static void CheckApplicationSubDirectory()
        {
            if (!Directory.Exists(TempPath))
            {
                Directory.CreateDirectory(TempPath);
            }
            if (!Directory.Exists(SignaturePath))
            {
                Directory.CreateDirectory(SignaturePath);
            }
            if (!Directory.Exists(PackageTemplatePath))
            {
                Directory.CreateDirectory(PackageTemplatePath);
            }
        }

        /// <summary>
        /// The file name comes from the same "VersionFile" setting as DatabaseVersionFileInPackage;
        /// the two differ only in their folder, which here is the signature folder.
        /// </summary>
        public static string DatabaseVersionFile
        {
            get
            {
                string fileName = ConfigurationManager.AppSettings["VersionFile"];
                if (String.IsNullOrEmpty(fileName))
                {
                    fileName = "solsalix.check.database";
                }

                return System.IO.Path.Combine(SignaturePath, fileName);
            }
        }

        public static string DatabaseFile
        {
            get
            {
                string fileName = ConfigurationManager.AppSettings["DataFile"];
                if (String.IsNullOrEmpty(fileName))
                {
                    fileName = "rules.ref";
                }

                return System.IO.Path.Combine(SignaturePath, fileName);
            }
        }

        public static string MetaFile
        {
            get
            {
                string fileName = ConfigurationManager.AppSettings["MetaFile"];
                if (String.IsNullOrEmpty(fileName))
                {
                    fileName = "rules.ref.yaml";
                }

                return System.IO.Path.Combine(SignaturePath, fileName);
            }
        }

        /// <summary>
        /// Has the same file name as DatabaseVersionFile but sits in the package folder, so the two
        /// can hold different versions.
        /// </summary>
        public static string DatabaseVersionFileInPackage
        {
            get
            {
                string fileName = ConfigurationManager.AppSettings["VersionFile"];
                if (String.IsNullOrEmpty(fileName))
                {
                    fileName = "solsalix.check.database";
                }

                return System.IO.Path.Combine(PackageTemplatePath, fileName);
            }
        }

        public static string DatabaseFileInPackage
        {
            get
            {
                string fileName = ConfigurationManager.AppSettings["DataFile"];
                if (String.IsNullOrEmpty(fileName))
                {
                    fileName = "rules.ref";
                }

                return System.IO.Path.Combine(PackageTemplatePath, fileName);
            }
        }

        public static string MetaFileInPackage
        {
            get
            {
                string fileName = ConfigurationManager.AppSettings["MetaFile"];
                if (String.IsNullOrEmpty(fileName))
                {
                    fileName = "rules.ref.yaml";
                }

                return System.IO.Path.Combine(PackageTemplatePath, fileName);
            }
        }

        /// <summary>
        /// The "ClientVersionFile" setting defaults to ClientVersion.txt.
        /// </summary>
        public static string ClientVersionFile
        {
            get
            {
                string fileName = ConfigurationManager.AppSettings["ClientVersionFile"];
                if (String.IsNullOrEmpty(fileName))
                {
                    fileName = "ClientVersion.txt";
                }

                // Joined with the folder separator (a backslash on Windows), not Path.Combine, so a rooted
                // setting is still placed under the package folder.
                return PackageTemplatePath + System.IO.Path.DirectorySeparatorChar + fileName;
            }
        }

        /// <summary>
        /// The server setting and the file part are joined with "/". A missing server is treated by
        /// concatenation as an empty string, which gives "/version.check".
        /// </summary>
        public static string DatabaseVersionUrl
        {
            get
            {
                string server = ConfigurationManager.AppSettings["InternetUpdateServer"];
                string checkFilePath = ConfigurationManager.AppSettings["InternetUpdateCheckFile"];
                if (String.IsNullOrEmpty(checkFilePath))
                {
                    checkFilePath = "version.check";
                }

                return server + "/" + checkFilePath;
            }
        }

        /// <summary>
        /// The path setting is a format string whose {0} is replaced by the version.
        /// </summary>
        public static string DatabaseFileUrl(string version)
        {
            string server = ConfigurationManager.AppSettings["InternetUpdateServer"];
            string dataFilePath = ConfigurationManager.AppSettings["InternetUpdateDataFile"];
            if (String.IsNullOrEmpty(dataFilePath))
            {
                dataFilePath = "data/rules.{0}.ref";
            }
            // With the default pattern, version "1.2" gives "data/rules.1.2.ref". A custom setting
            // without {0} ignores the version, and a setting with unmatched braces makes
            // string.Format throw FormatException.
            dataFilePath = string.Format(dataFilePath, version);

            return server + "/" + dataFilePath;
        }

        public static string DatabaseMetaUrl(string version)
        {
            string server = ConfigurationManager.AppSettings["InternetUpdateServer"];
            string dataMetaPath = ConfigurationManager.AppSettings["InternetUpdateMetaFile"];
            if (String.IsNullOrEmpty(dataMetaPath))
            {
                dataMetaPath = "data/rules.{0}.ref.yaml";
            }
            dataMetaPath = string.Format(dataMetaPath, version);

            return server + "/" + dataMetaPath;
        }

        /// <summary>
        /// No setting overrides this pattern; only the server part can be configured.
        /// </summary>
        public static string DatabaseJsonUrl(string version)
        {
            string server = ConfigurationManager.AppSettings["InternetUpdateServer"];
            string dataJsonPath = "data/rules.{0}.ref.json";
            dataJsonPath = string.Format(dataJsonPath, version);

            return server + "/" + dataJsonPath;
        }

        /// <summary>
        /// Client package part start
        /// </summary>
        public static string InternetClientPackageCheckFileUrl
        {
            // The client package URLs use their own server setting, InternetClientPackageServer,
            // not the definition server.
            get
            {
                string server = ConfigurationManager.AppSettings["InternetClientPackageServer"];
                string checkFilePath = ConfigurationManager.AppSettings["InternetClientPackageCheckFile"];
                if (String.IsNullOrEmpty(checkFilePath))
                {
                    checkFilePath = "meeclient.check.program";
                }

                return server + "/" + checkFilePath;
            }
        }

        public static string InternetClientPackageFileUrl
        {
            get
            {
                string server = ConfigurationManager.AppSettings["InternetClientPackageServer"];
                string packageFilePath = ConfigurationManager.AppSettings["InternetClientPackageFile"];
                if (String.IsNullOrEmpty(packageFilePath))
                {
                    packageFilePath = "meeclient.zip";
                }

                return server + "/" + packageFilePath;
            }
        }

        /// <summary>
        /// Cached flag; null makes the next read go back to the config-file helper.
        /// </summary>
        private static bool? _forceClientsToUseNewServerAddress = null;

        public static bool ForceClientsToUseNewServerAddress
        {
            get
            {
                if (!_forceClientsToUseNewServerAddress.HasValue)
                {
                    _forceClientsToUseNewServerAddress = _configFileHelper.GetForceClients();
                }
                return _forceClientsToUseNewServerAddress.Value;
            }
            // Works like the ConsoleSessionTimeout setter: the cache is cleared and the next read
            // gets the value from the helper again.
            set
            {
                _forceClientsToUseNewServerAddress = null;
                _configFileHelper.SetForceClients(value);
            }
        }

        /// <summary>
        /// Stores the data folder under the "DataDirectory" app domain key. GetDataDirectory
        /// depends on this having run first.
        /// </summary>
        public static void SetDataDirectory()
        {
            string filePath = AppDomain.CurrentDomain.BaseDirectory;
            // The Debug/Release stripping only applies when "\bin\" appears after the first
            // character of the base directory.
            if (filePath.IndexOf("\\bin\\") > 0)
            {
                if (filePath.EndsWith("\\bin\\Debug\\"))
                {
                    // For example, C:\App\bin\Debug\ becomes C:\App\, and the step below then
                    // gives C:\App\App_Data\. String.Replace removes every occurrence of the text,
                    // not only the last one.
                    filePath = filePath.Replace("\\bin\\Debug", "");
                }
                if (filePath.EndsWith("\\bin\\Release\\"))
                {
                    filePath = filePath.Replace("\\bin\\Release", "");
                }
            }

            // A base directory that already ends in App_Data\ is used as is, so the folder name is
            // never added twice.
            if (!filePath.EndsWith("App_Data\\"))
            {
                filePath += "App_Data\\";
            }
            AppDomain.CurrentDomain.SetData("DataDirectory", filePath);
        }

        /// <summary>
        /// If SetDataDirectory has not run, GetData returns null and the ToString call throws
        /// NullReferenceException.
        /// </summary>
        public static string GetDataDirectory()
        {
            return AppDomain.CurrentDomain.GetData("DataDirectory").ToString();
        }

        /// <summary>
        /// Unlike GetInterval, any integer that parses is accepted, including zero and negative
        /// values; the default of 30 is used only for a missing or unparseable setting.
        /// </summary>
        public static int GetDesignThresholdDays()
        {
            int defaultValue = 30;
            string thresholdDays = ConfigurationManager.AppSettings["DesignThresholdDays"];
            if (string.IsNullOrEmpty(thresholdDays))
            {
                return defaultValue;
            }
            int threshold;
            if (Int32.TryParse(thresholdDays, out threshold))
            {
                return threshold;
            }
            return defaultValue;
        }

        /// <summary>
        /// The same parsing rule applies: any integer is returned as is, and 10 is used only when
        /// the setting is missing or not a number.
        /// </summary>
        public static int GetComputerScanThreadNumber()
        {
            int defaultValue = 10;
            string threadNumber = ConfigurationManager.AppSettings["ComputerScanThreadNumber"];
            if (string.IsNullOrEmpty(threadNumber))
            {
                return defaultValue;
            }
            int number;
            if (Int32.TryParse(threadNumber, out number))
            {
                return number;
            }
            return defaultValue;
        }

        /// <summary>
        /// There is no default, so a missing setting returns null; the same is true of
        /// GetServicePort.
        /// </summary>
        public static string GetServiceHost()
        {
            return ConfigurationManager.AppSettings["ServiceHost"];
        }

        public static string GetServicePort()
        {
            return ConfigurationManager.AppSettings["Port"];
        }

        /// <summary>
        /// Defaults to "443" when AdminPort is missing or empty.
        /// </summary>
        public static string GetWebPort()
        {
            string port = ConfigurationManager.AppSettings["AdminPort"];
            if (string.IsNullOrEmpty(port))
            {
                port = "443";
            }
            return port;
        }

        /// <summary>
        /// Defaults to "http" when the setting is missing or empty.
        /// </summary>
        public static string GetProtocol()
        {
            string protocol = ConfigurationManager.AppSettings["Protocol"];
            if (string.IsNullOrEmpty(protocol))
            {
                protocol = "http";
            }
            return protocol;
        }

        /// <summary>
        /// Loaded once from GetCurrentSettings; after that the cache changes only through the
        /// setter.
        /// </summary>
        public static HistoryRecordSettings HistoryRecordSettings
        {
            get
            {
                if (_historyRecordSettings == null)
                {
                    _historyRecordSettings = HistoryRecordSettings.GetCurrentSettings();
                }
                return _historyRecordSettings;
            }
            // The settings are saved first and cached afterwards, so if SaveSettings throws, the
            // cache keeps its old value.
            set
            {

                HistoryRecordSettings.SaveSettings(value);
                _historyRecordSettings = value;
            }
        }

        /// <summary>
        /// Fetched once through BusinessFacade. The setter changes only the cached value and does
        /// not persist it.
        /// </summary>
        public static int CheckOUInterval
        {
            get
            {

                if (!_checkOUInterval.HasValue)
                {
                    _checkOUInterval = (new BusinessFacade(WebServiceHelper.GetUserName())).GetCheckOUInterval();
                }
                return _checkOUInterval.Value;
            }
            // Assigning a value here replaces the cache; there is no way to set it back to "not
            // loaded", because the setter takes an int.
            set
            {
                _checkOUInterval = value;
            }
        }

        /// <summary>
        /// Tries the file version of coreinst.exe in the package folder first, then the first line
        /// of ClientVersion.txt. If both fail, it returns an empty string.
        /// </summary>
        public static string GetCoreclientVersion()
        {
            string version = string.Empty;
            //Read version info from coreinst
            try
            {
                // If the file has no version resource, FileVersion is null and Trim throws. The
                // catch then logs the error and version stays empty, which triggers the text-file
                // fallback.
                version = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(AppHelper.PackageTemplatePath, "coreinst.exe")).FileVersion.Trim();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
            }

            // if we still don't have the client version it's probably because the exe in the
            // mee folder is locked and we can't read the file version.
            if (string.IsNullOrEmpty(version))
            {
                // read the version from the txt file
                try
                {
                    // ReadAllLines throws when the file is missing, and that is logged. An empty
                    // file leaves version empty.
                    var tmpLines = File.ReadAllLines(System.IO.Path.Combine(AppHelper.PackageTemplatePath, "ClientVersion.txt"));
                    if (tmpLines != null && tmpLines.Length > 0)
                    {
                        version = tmpLines[0];
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex.ToString());
                }
            }

            // The method returns an empty string rather than null, so callers can compare the
            // result without checking for null.
            if (version == null)
                return string.Empty;

            return version;
        }

        /// <summary>
        /// packageName is taken relative to the package folder. Any failure is logged, and the
        /// result is then an empty string.
        /// </summary>
        public static string GetFileVersion(string packageName)
        {
            string version = string.Empty;
            try
            {
                version = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(AppHelper.PackageTemplatePath, packageName)).FileVersion.Trim();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
            }

            if (version == null)
                return string.Empty;
            else
                return version;
        }

        /// <summary>
        /// On any failure, version keeps its empty starting value, so the method returns an empty
        /// string.
        /// </summary>
        public static string GetMelretroVersion()
        {
            string version = string.Empty;
            try
            {
                //melretro-setup.exe in client update zip
                version = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(AppHelper.PackageTemplatePath, "melretro-setup.exe")).FileVersion.Trim();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
            }
            return version;
        }

        /// <summary>
        /// Reads mbae-setup.exe from the package folder with the same try, log and empty-string
        /// pattern.
        /// </summary>
        public static string GetMbaeVersion()
        {
            string version = string.Empty;
            try
            {
                //mbae-setup.exe in client update zip
                version = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(AppHelper.PackageTemplatePath, "mbae-setup.exe")).FileVersion.Trim();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
            }
            if (version == null)
                return string.Empty;
            return version;
        }
        /// <summary>
        /// Reads the MEEVersion property from ClientSetup.msi first; if that fails or is empty, it
        /// uses the file version of setup.exe instead.
        /// </summary>
        public static string GetSccommVersion()
        {
            string version = string.Empty;
            //Read version info from msi
            try
            {
                string msiPath = System.IO.Path.Combine(AppHelper.PackageTemplatePath, "ClientSetup.msi");
                // Windows Installer is driven through its COM automation object, created from the
                // ProgID, and called late-bound with dynamic.
                Type installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                dynamic installer = Activator.CreateInstance(installerType);
                // Open mode 0 opens the database read-only, so this query cannot change the MSI.
                dynamic db = installer.OpenDatabase(msiPath, 0);
                dynamic view = db.OpenView("SELECT Value FROM Property WHERE Property = 'MEEVersion'");
                view.Execute(null);
                // If the property row does not exist, no record comes back, the StringData access
                // throws, and the catch logs it before the setup.exe fallback runs.
                dynamic record = view.Fetch();
                version = record.StringData[1];
                view.Close();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
            }
            if (string.IsNullOrEmpty(version))
            {
                try
                {
                    //setup.exe in client update zip
                    version = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(AppHelper.PackageTemplatePath, "setup.exe")).FileVersion.Trim();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex.ToString());
                }
            }
            if (version == null)
                return string.Empty;
            return version;
        }

        /// <summary>
        /// Rewrites the value of one existing row in the MSI's Property table. Any failure
        /// propagates to the caller.
        /// </summary>
        public static void ModifyMsiInstallerProperty(string msiFile, string propertyName, string propertyValue)
        {
            try
            {
                Type installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                dynamic installer = Activator.CreateInstance(installerType);
                dynamic db = installer.OpenDatabase(msiFile, 1);//1-MSIOPENDATABASEMODE_TRANSACT
                // The two ? markers are bound, in order, to fields 1 and 2 of the record, so field
                // 1 must be the value and field 2 the property name.
                dynamic view = db.OpenView("UPDATE Property SET Value=? WHERE Property=?");
                dynamic record = installer.CreateRecord(2);
                // A null value or name is written as an empty string, so the record never carries
                // null. An UPDATE that matches no property row changes nothing and adds no row.
                record.StringData[1] = propertyValue ?? string.Empty;
                record.StringData[2] = propertyName ?? string.Empty;
                view.Execute(record);
                view.Close();
                // In transact mode, edits reach the file only on Commit; without this call the
                // update would be discarded.
                db.Commit();
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// A plain holder with no loading logic; it is null until some caller stores a value.
        /// </summary>
        public static SignatureConfigInfo SignatureConfigInfoCached
        {

            get
            {
                return _signatureConfigInfo;
            }
            set
            {
                _signatureConfigInfo = value;
            }
        }

        /// <summary>
        /// Acts only when the service is running or starting: it stops it and then sets its start
        /// type to Disabled so it does not start again. Any other state, including a status that
        /// could not be read, goes to the error log.
        /// </summary>
        public static void StopUI0Detect()
        {
            string serviceName = "UI0Detect";
            ServiceControllerStatus? status = Utility.GetServiceStatus(serviceName);
            if (status.HasValue && (status.Value == ServiceControllerStatus.Running || status.Value == ServiceControllerStatus.StartPending))
            {
                Utility.StopService(serviceName);
                // The status is read again after stopping and disabling, and it is logged so the
                // outcome can be checked.
                Utility.SetServiceStartType(serviceName, ServiceStartMode.Disabled);
                status = Utility.GetServiceStatus(serviceName);
                if (status.HasValue)
                {
                    Logger.Instance.Info(String.Format("{0} status: {1}", serviceName, status));
                }
                else
                {
                    Logger.Instance.Error(String.Format("Failed to get {0} status.", serviceName));
                }
            }
            else
            {
                // This branch also covers a service that was read successfully but was already
                // stopped or paused.
                Logger.Instance.Error(String.Format("Failed to get {0} status.", serviceName));
            }
        }

        /// <summary>
        /// Static field initialisers run in the order they appear in the text. _path is initialised
        /// above, so the Path getter used here already works when this line runs.
        /// </summary>
        private static readonly ServiceConfigFileHelper _configFileHelper = new ServiceConfigFileHelper(Path);

        /// <summary>
        /// To get the admin user and password for server local process in the UI config file
        /// </summary>
        public static void GetServerAccount(out string user, out string password)
        {
            // Both outputs stay null when PushInstall.conf does not exist in the application
            // folder.
            user = null;
            password = null;
            string uiConfigFile = System.IO.Path.Combine(Path, "PushInstall.conf");
            if (File.Exists(uiConfigFile))
            {
                // The two keys are added with empty values before the helper is called, and they
                // are the keys read back just below.
                Dictionary<string, string> uiSettings = new Dictionary<string, string>();
                uiSettings.Add("LocalProcessUserName", "");
                uiSettings.Add("LocalProcessPassword", "");
                (new ConfigFileHelper(uiConfigFile, true)).GetAppSettings(uiSettings);
                user = uiSettings["LocalProcessUserName"];
                password = uiSettings["LocalProcessPassword"];
            }
        }

        public static Guid MEEId
        {
            get
            {
                Guid meeId = Guid.Empty;
                string meeIdStr = ConfigurationManager.AppSettings["MEEId"];
                if (!string.IsNullOrEmpty(meeIdStr) && !Guid.TryParse(meeIdStr, out meeId))
                {
                    meeId = Guid.Empty;
                }
                return meeId;
            }
            set
            {
                // Guid.Empty is ignored, so this setter can never clear the stored value.
                if (value != Guid.Empty)
                {
                    Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    // The "MEEId" key must already exist in the exe's config file, because the
                    // settings indexer returns null for a missing key and .Value would then throw.
                    configuration.AppSettings.Settings["MEEId"].Value = value.ToString();
                    configuration.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection("appSettings");
                }
            }
        }

        /// <summary>
        /// Gives "host,port,adminPort". For example, host "srv", port "8080" and no AdminPort give
        /// "srv,8080,443", and a missing host or port becomes an empty field.
        /// </summary>
        public static string GetCurrentServerAddress()
        {
            string host = GetServiceHost();
            string port = GetServicePort();
            string adminPort = GetWebPort();
            return string.Format("{0},{1},{2}", host, port, adminPort);
        }

        public static string GetLastServerAddress()
        {
            return ConfigurationManager.AppSettings["LastServerAddress"];
        }

        /// <summary>
        /// Writes the value straight into the exe's config file and then refreshes appSettings, so
        /// GetLastServerAddress returns it right away. As with MEEId, the key must already exist.
        /// </summary>
        public static void SetLastServerAddress(string currentServerAddress)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings["LastServerAddress"].Value = currentServerAddress;
            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        public static string ClientRequestUrl
        {
            get
            {
                // The section is refreshed before every read, so edits made to the config file on
                // disk while the service runs are picked up.
                ConfigurationManager.RefreshSection("appSettings");
                string url = ConfigurationManager.AppSettings["ClientRequestUrl"];
                if (string.IsNullOrEmpty(url))
                {
                    url = "https://stats.updates.example/v1/collection/client";
                }
                return url;
            }
        }

        /// <summary>
        /// This refreshes the section in the same way before each read.
        /// </summary>
        public static string LicenseRequestUrl
        {
            get
            {
                ConfigurationManager.RefreshSection("appSettings");

                string url = ConfigurationManager.AppSettings["LicenseRequestUrl"];
                if (string.IsNullOrEmpty(url))
                {
                    url = "https://stats.updates.example/v1/collection/license";
                }
                return url;
            }
        }

        /// <summary>
        /// Returns the calling client's IPv4 text, or an empty string if none can be found. Any
        /// exception on the way is logged and also gives an empty string.
        /// </summary>
        public static string GetClientIP()
        {
            string ip = string.Empty;
            try
            {
                // The listener context is taken from the SOAP session state under the
                // "HttpSysAdapter" key; this only works while a request is being handled.
                var httpContext = RequestSoapContext.Current.SessionState.Get<HttpListenerContext>("HttpSysAdapter");
                var remoteAddress = httpContext.Request.RemoteEndPoint.Address.ToString();
                // An IPv4 remote address is used as is. For an IPv6 address, the code first looks
                // up an address by host name.
                if (httpContext.Request.RemoteEndPoint.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    ip = remoteAddress;
                }
                else
                {
                    //IPV6
                    ip = Utility.GetIpByHostName(remoteAddress);
                    if (ip.Length == 0)
                    {
                        // If the lookup gives nothing and the caller is this machine, the server's
                        // own local address is used instead.
                        if (Utility.IsLocalIPAddress(remoteAddress))
                        {
                            ip = Utility.GetLocalIPAddress();
                        }
                        if (ip.Length == 0) // couldn't get ip, log the ipv6 address of the request
                        {
                            SC.Common.Logger.Instance.Info(String.Format("Client IP is: {0}", remoteAddress));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error getting the client IP address: {0}", e);
            }
            return ip;
        }

        /// <summary>
        /// Throws an Exception with a message from GlobalStrings at the first rule that fails. The
        /// required-field checks apply only when IsEnabled is true, but the format and port checks
        /// always run.
        /// </summary>
        public static void ValidateNotificationInfo(Notification info)
        {
            // EmailNotification, EmailFormat and SmtpServer are dereferenced before any check, so
            // a null in any of them throws NullReferenceException instead of a validation message.
            var recipientsStr = info.EmailNotification.Recipients;
            var senderEmail = info.EmailNotification.EmailFormat.SenderEmail;
            var smtpServer = info.EmailNotification.SmtpServer.Server;
            var smtpPort = info.EmailNotification.SmtpServer.Port;
            if (info.IsEnabled == true)
            {
                if (string.IsNullOrEmpty(recipientsStr))
                {
                    throw new Exception(string.Format(GlobalStrings.NotificationSettingEmpty_Message, "Recipients"));
                }

                if (string.IsNullOrEmpty(senderEmail))
                {
                    throw new Exception(string.Format(GlobalStrings.NotificationSettingEmpty_Message, "Sender's email"));
                }
                if (string.IsNullOrEmpty(smtpServer))
                {
                    throw new Exception(string.Format(GlobalStrings.NotificationSettingEmpty_Message, "SMTP server"));
                }

                // A user name and password are required only when the SMTP server is marked as
                // needing authentication.
                if (info.EmailNotification.SmtpServer.AuthenticationRequired)
                {
                    if (string.IsNullOrEmpty(info.EmailNotification.SmtpServer.UserName))
                    {
                        throw new Exception(string.Format(GlobalStrings.NotificationSettingEmpty_Message, "Username"));
                    }
                    if (string.IsNullOrEmpty(info.EmailNotification.SmtpServer.Password))
                    {
                        throw new Exception(string.Format(GlobalStrings.NotificationSettingEmpty_Message, "Password"));
                    }
                }
            }

            //validate email address format
            if (!string.IsNullOrEmpty(recipientsStr))
            {
                // Recipients are separated by ';' and empty entries are skipped. For example,
                // "x;;y" splits into three parts, the empty middle part is ignored, and x and y
                // must each be valid addresses.
                string[] recipients = info.EmailNotification.Recipients.Split(';');
                var validRecipientCount = 0;
                foreach (string recipient in recipients)
                {
                    if (!string.IsNullOrEmpty(recipient))
                    {
                        if (!Validation.IsValidEmail(recipient))
                        {
                            throw new Exception(string.Format(GlobalStrings.EmailFormatInvalid_Message, "Recipients"));
                        }
                        validRecipientCount++;
                    }
                }
                // A non-empty list made only of separators, such as ";;", has no real entries and
                // is rejected as an invalid format.
                if (validRecipientCount == 0)
                {
                    throw new Exception(string.Format(GlobalStrings.EmailFormatInvalid_Message, "Recipients"));
                }
            }

            if (!string.IsNullOrEmpty(senderEmail))
            {
                if (!Validation.IsValidEmail(senderEmail))
                {
                    throw new Exception(string.Format(GlobalStrings.EmailFormatInvalid_Message, "Sender's email"));
                }
            }

            // The port must be between 1 and 65535. This check runs even when notifications are
            // disabled, so a port of 0 is always rejected.
            if (smtpPort < 1 || smtpPort > 65535)
            {
                throw new Exception(GlobalStrings.SmtpPortInvalid_Message);
            }
        }

        /// <summary>
        /// Loaded once from GetCurrentDatabaseLimit. There is no setter, so this class never
        /// reloads it after the first read.
        /// </summary>
        public static DatabaseLimitSetting DatabaseLimitSetting
        {
            get
            {
                if (_databaseLimitSetting == null)
                {
                    _databaseLimitSetting = DatabaseLimitSetting.GetCurrentDatabaseLimit();
                }
                return _databaseLimitSetting;
            }
        }
    }
}
