/*
 * Provides server web methods that refresh the signature database from the Internet, import and
 * describe the client installation package, and report product license state through a licensing
 * manager. Each web method validates the session first and turns any exception into a server fault
 * through WebServiceHelper.RaiseException. The error number is kept only for MyException, and
 * certain SQL connection errors are mapped to one connection-failure code. The signature download
 * is guarded by a static busy flag set under a lock. Both signature paths share a static record of
 * the last midnight hour, which decides when to log in detail. A successful download overwrites
 * the live database and metadata files, persists the new version through BusinessFacade, then
 * copies the files into the client package.
 */
using System;
using System.Net;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Services;
using System.Xml.XPath;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Design;
using SC.Common;
using SC.Common.Configuration;
using SC.Common.Configuration.SettingsHelper;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SCHelper=SC.Common.SCHelper;
using Licensing=DALRITRO.Server.Business.Licensing;
using System.ServiceProcess;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// The server web service of client and server doing communication
    /// </summary>
    public partial class SCWebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Returns true when the signature version reported online compares greater than
        /// AppHelper.DatabaseVersion. When it does not, the method stamps
        /// AppHelper.LastCheckSignatureTime instead. It throws rather than waiting if a download is
        /// in progress.
        /// </summary>
        public static bool CheckSignatureFromInternet(SignatureConfigInfo setting)
        {
            // needLog turns on once per midnight hour: the current hour index (ticks divided by
            // ticks per hour) must fall at 0 o'clock and differ from the index stored in
            // LastMidnightTime. For example, a call at 00:05 stores that hour and logs; a call at
            // 00:40 the same night has the same hour index and does not; the first call after the
            // next midnight logs again.
            var now = DateTime.Now;
            var needLog = false;
            if (now.Hour == 0 && (LastMidnightTime == null ||
                                  (now.Ticks / TimeSpan.TicksPerHour != LastMidnightTime.Value.Ticks / TimeSpan.TicksPerHour)))
            {
                // Updating this shared static also suppresses detailed logging in
                // DownloadSignatureFromInternet for the rest of the hour, because both methods
                // test the same field.
                LastMidnightTime = now;
                needLog = true;
            }

            // Reads the busy flag that DownloadSignatureFromInternet(setting) sets. While a
            // download runs, the version check is refused with an exception instead of going
            // online.
            if (_isDownloadingSignature)
            {
                throw new Exception(GlobalStrings.DownloadingSignature_Message);
            }

            // needLog is passed through, so how this message is handled follows the midnight-hour
            // rule above.
            LogMessages(needLog, "Check signature from Internet.");

            var currentVersion = AppHelper.DatabaseVersion;
            // The online version is fetched with the same needLog flag. A positive result from
            // CompareSignatureVersion means the online version is ahead of the installed one and
            // an update is needed.
            var needUpdate = SC.Common.Utility.CompareSignatureVersion(GetSignatureVersionFromInternet(setting, needLog),
                currentVersion) > 0;
            // Only the no-update branch stamps LastCheckSignatureTime here. When an update is
            // needed, the stamp is left to the download method, which sets it after installing.
            if (!needUpdate)
            {
                var checkTime = DateTime.Now;
                AppHelper.LastCheckSignatureTime = checkTime;

                LogMessages(needLog, $"Signature is up to date, current time: {checkTime}");
            }

            return needUpdate;
        }

        /// <summary>
        /// Download signature from Internet.
        /// </summary>
        [WebMethod]
        public void DownloadSignatureFromInternet(string sessionID)
        {
            // setting is declared outside the try so that the WebException handler can read its
            // proxy settings when logging.
            SignatureConfigInfo setting = null;
            try
            {
                string userIP;
                string userName;
                SC.Common.SCHelper.AdminPermission adminPermission;
                // Besides the validity result, ValidateSession yields the caller's IP, user name
                // and admin permissions, which are used below for authorization and for the admin
                // event log.
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out userIP, out userName, out adminPermission);
                if (!result)
                {
                    // The MyException carries SessionIDExpired, and the MyException handler below
                    // forwards that number to the client.
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // A user named Admin, compared ordinally and case-insensitively, passes without a
                // permission check; anyone else needs DownloadSignatureDatabase. The refusal is a
                // plain Exception, so it reaches the generic handler and is reported without an
                // error number.
                if (string.Compare(userName, "Admin", StringComparison.OrdinalIgnoreCase) != 0 &&
                    !adminPermission.HasPermission(SCHelper.FunctionEnum.DownloadSignatureDatabase))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // GetSignatureConfigInfo supplies the proxy settings and the version fields that
                // the static download updates and persists.
                setting = GetSignatureConfigInfo();
                try
                {
                    DownloadSignatureFromInternet(setting);
                }
                catch (InvalidDataException e)
                {
                    // An InvalidDataException, which the static download raises when the
                    // downloaded file is too small, is recorded as a SignatureDownloadFailed admin
                    // event. It is then rethrown, and the outer generic handler turns it into a
                    // fault carrying the same message.
                    var logBusiness = new BusinessFacade(userName, userIP);
                    logBusiness.LogAdminEvent(AdminEventCategoryEnum.Database, AdminEventEnum.SignatureDownloadFailed, e.Message);

                    throw;
                }

                // The success event is written only after the static download returns without
                // throwing.
                var logControler = new BusinessFacade(userName, userIP);
                logControler.LogAdminEvent(AdminEventCategoryEnum.Database, AdminEventEnum.DownloadedUpdatedDefinitionsFromInternet, "Download signature from Internet.");
            }
            catch (MyException e)
            {
                // Session timeouts arrive here and keep their error number in the fault sent to
                // the client.
                Logger.Instance.Error(e, "Error getting defs from internet: {0}", e);
                throw WebServiceHelper.RaiseException("DownloadSignatureFromInternet", e.Message, e.Number, e.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (UriFormatException e)
            {
                Logger.Instance.Error(e, "Error getting defs from internet: {0}", e);
                // A malformed database or metadata URL is reported with the generic
                // unable-to-connect message rather than the exception text.
                throw WebServiceHelper.RaiseException("DownloadSignatureFromInternet", GlobalStrings.ServerUnableConnect_Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (WebException e)
            {
                // An HTTP 404 from either download is treated as "no newer signature database". It
                // is logged at info level and reported with the no-update message rather than as a
                // connection failure.
                if (e.Response is HttpWebResponse)
                {
                    var r = e.Response as HttpWebResponse;
                    if (r.StatusCode == HttpStatusCode.NotFound)
                    {
                        Logger.Instance.Info(string.Format(GlobalStrings.NoUpdate_Message, "signature database"));
                        throw WebServiceHelper.RaiseException("DownloadSignatureFromInternet", string.Format(GlobalStrings.NoUpdate_Message, "signature database"), e.Source, WebServiceHelper.FaultCode.ServerFault);
                    }
                }

                // For any other web error, the proxy address is logged next to the error when a
                // proxy is configured for use.
                if (setting.ProxyServer.IsUseProxyServer && setting.ProxyServer.Address != null)
                {
                    Logger.Instance.Info("Use proxy server: {0}", setting.ProxyServer.Address);
                }               

                // Non-404 web errors always reach the client as the unable-to-connect message,
                // whatever the underlying status.
                Logger.Instance.Error(e, "Error getting defs from internet: {0}", e);
                throw WebServiceHelper.RaiseException("DownloadSignatureFromInternet", GlobalStrings.ServerUnableConnect_Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException e)
            {
                Logger.Instance.Error(e, "Error getting defs from internet: {0}", e);
                // These five SQL error numbers are grouped as connection problems and reported
                // under the single SQLServerConnectionFailed code. Any other SQL error keeps its
                // own message and carries no number.
                if (e.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    e.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    e.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("DownloadSignatureFromInternet", e.Message, (int)DBErrorCodes.SQLServerConnectionFailed, e.Source,
                                                          WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("DownloadSignatureFromInternet", e.Message, e.Source,
                                                          WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception e)
            {
                // Everything else, including the authorization refusal and the rethrown
                // InvalidDataException, is reported with its own message and no error number.
                Logger.Instance.Error(e, "Error getting defs from internet: {0}", e);
                throw WebServiceHelper.RaiseException("DownloadSignatureFromInternet", e.Message, e.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Used to get downloaded web proxy by signature config info setting.
        /// </summary>
        /// <param name="setting">Signature config information.</param>
        /// <returns>web proxy.</returns>
        private static WebProxy GetProxyBySignatureConfigInfo(SignatureConfigInfo setting)
        {
            // Builds the proxy URI from Address, plus ":" and Port when Port is non-empty. For
            // example, Address "host" with Port "8080" gives "host:8080", while an empty Port
            // leaves the address unchanged. The false argument keeps local addresses going through
            // the proxy rather than bypassing it.
            var proxy = new WebProxy(setting.ProxyServer.Address + (string.IsNullOrEmpty(setting.ProxyServer.Port) ? "" : (":" + setting.ProxyServer.Port)), false);
            // Without authentication, the proxy gets the process's default credentials; otherwise
            // the configured user name and password are sent as a NetworkCredential.
            if (!setting.ProxyServer.IsNeedAuthentication)
            {
                proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else
            {
                proxy.Credentials = new NetworkCredential(setting.ProxyServer.UserName, setting.ProxyServer.Password);
            }

            return proxy;
        }

        /// <summary>
        /// Downloads the signature database and metadata for the version reported online, rejects a
        /// database that is too small, installs both files, persists the new version, and mirrors
        /// the files into the client package. Nothing is downloaded unless setting.ProxyServer is
        /// non-null.
        /// </summary>
        public static void DownloadSignatureFromInternet(SignatureConfigInfo setting)
        {
            // The test and set of _isDownloadingSignature happen together under _syncObject, so of
            // two concurrent callers only one proceeds. The other gets the downloading message.
            lock (_syncObject)
            {
                if (_isDownloadingSignature)
                {
                    throw new Exception(GlobalStrings.DownloadingSignature_Message);
                }
                _isDownloadingSignature = true;
            }
            // The finally block clears the busy flag on every exit, including a size-check or
            // network failure, so a failed attempt does not block later downloads or checks.
            try
            {
                // This is the same midnight-hour logging rule as in CheckSignatureFromInternet,
                // sharing LastMidnightTime with it.
                var now = DateTime.Now;
                var needLog = false;
                if (now.Hour == 0 && (LastMidnightTime == null ||
                                      (now.Ticks / TimeSpan.TicksPerHour != LastMidnightTime.Value.Ticks / TimeSpan.TicksPerHour)))
                {
                    LastMidnightTime = now;
                    needLog = true;
                }

                _isDownloadingSignature = true;

                Logger.Instance.Info("Download signature from Internet.");
                using (var client = new WebClient())
                {
                    // With a null ProxyServer the whole download block is skipped, and control
                    // falls through to stamping the check time.
                    if (setting.ProxyServer != null)
                    {
                        // When no proxy is configured for use, an empty WebProxy with no address
                        // is assigned, so requests go directly to the server.
                        if (setting.ProxyServer.IsUseProxyServer)
                        {
                            client.Proxy = GetProxyBySignatureConfigInfo(setting);
                        }
                        else
                        {
                            client.Proxy = new WebProxy();
                        }

                        client.Encoding = Encoding.Default;

                        // The online version is fetched here rather than passed in. It selects
                        // both the database URL and the metadata URL.
                        var newVersion = GetSignatureVersionFromInternet(setting, needLog);

                        string databaseFileUrl = AppHelper.DatabaseFileUrl(newVersion);
                        Logger.Instance.Info("Signature database url: {0}", databaseFileUrl);
                        // The database is downloaded to a temporary file first, so the live
                        // database is not touched until the size check has passed.
                        string tempFile = GetTempFileName("ref");
                        client.DownloadFile(databaseFileUrl, tempFile);

                        long fileSize = SC.Common.Utility.GetFileLength(tempFile);
                        // A database file of 262144 bytes or fewer is rejected. The
                        // InvalidDataException leaves the installed files as they were, and the
                        // finally block clears the busy flag.
                        if (fileSize <= 262144L)
                        {
                            throw new InvalidDataException(string.Format("Failed to download the signature database. The signature file is invalid, file size: {0}.", fileSize));
                        }

                        // The metadata is downloaded only after the database has passed the size
                        // check.
                        string tempMetaFile = GetTempFileName("yaml");
                        client.DownloadFile(AppHelper.DatabaseMetaUrl(newVersion), tempMetaFile);
                        // The live database and metadata are overwritten only after both downloads
                        // have completed.
                        File.Copy(tempFile, AppHelper.DatabaseFile, true);
                        File.Copy(tempMetaFile, AppHelper.MetaFile, true);

                        // The timestamp is read back from the installed metadata file.
                        // GetTimeStamp falls back to the current time when no usable date line
                        // exists.
                        string metaData = File.ReadAllText(AppHelper.MetaFile);
                        setting.Timestamp = GetTimeStamp(metaData);
                        // The stored version is GetSignatureRealVersion applied to the online
                        // version string. The same value becomes AppHelper.DatabaseVersion, which
                        // CheckSignatureFromInternet compares against on its next run.
                        setting.Version = SCHelper.SCHelper.GetSignatureRealVersion(newVersion);
                        setting.LastUpdateTime = DateTime.Now;
                        AppHelper.DatabaseVersion = setting.Version;
                        // ModifySignatureVersionInfo persists the new timestamp, version and
                        // update time, attributed to the user name that WebServiceHelper reports
                        // for the current request.
                        var controler = new BusinessFacade(WebServiceHelper.GetUserName());
                        controler.ModifySignatureVersionInfo(setting);
                        // The package copies are made after the version has been persisted, so the
                        // client package receives exactly the files that were just installed.
                        File.Copy(AppHelper.DatabaseVersionFile, AppHelper.DatabaseVersionFileInPackage, true);
                        File.Copy(AppHelper.DatabaseFile, AppHelper.DatabaseFileInPackage, true);
                        File.Copy(AppHelper.MetaFile, AppHelper.MetaFileInPackage, true);
                    }
                }

                // This stamps the check time after a download, mirroring the no-update branch of
                // CheckSignatureFromInternet.
                var checkTime = DateTime.Now;
                AppHelper.LastCheckSignatureTime = checkTime;
                Logger.Instance.Info("Signature is up to date, current time: {0}", checkTime);
            }
            finally
            {
                _isDownloadingSignature = false;
            }
        }

        /// <summary>
        /// Returns the ticks of the date on the first metadata line that starts with "date:" in any
        /// letter case. If there is no such line or it does not parse, it returns the current local
        /// time's ticks; null or empty metadata also gives the current time.
        /// </summary>
        private static long GetTimeStamp(string metaData)
        {
            var timestamp = DateTime.Now.Ticks;

            if (!string.IsNullOrEmpty(metaData))
            {
                // Splitting on '\n' alone leaves a trailing '\r' on lines from CRLF files. The
                // Trim applied before parsing removes it.
                string[] fields = metaData.Split('\n');
                string dateString = string.Empty;
                foreach (var s in fields)
                {
                    if (s.StartsWith("date:", true, CultureInfo.InvariantCulture))
                    {
                        dateString = s;
                        break;
                    }
                }

                DateTime dateValue;
                // The text after the five-character "date:" prefix is trimmed and parsed with the
                // invariant culture, and a line that is exactly "date:" fails the length test.
                // AssumeUniversal makes a value with no zone be read as UTC.
                if (!string.IsNullOrEmpty(dateString) && dateString.Length > 5 &&
                    DateTime.TryParse(dateString.Substring(5, dateString.Length - 5).Trim(), CultureInfo.InvariantCulture,
                                      DateTimeStyles.AssumeUniversal, out dateValue))
                {
                    timestamp = dateValue.Ticks;
                }
            }

            return timestamp;
        }

        #region Import Client Installation Package

        /// <summary>
        /// Get information of client installation package.
        /// </summary>
        /// <returns>Information of client installation package.</returns>
        [WebMethod]
        public ClientPackageInfo GetClientPackageInfo(string sessionID)
        {
            try
            {
                // This method needs only a valid session; no admin permission is checked.
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                
                // ClientVersionFile is expected to hold the version on its first line and the
                // package creation time on its second. If the second line is missing, createTime
                // is null, DateTime.Parse throws, and the generic handler reports it.
                string version = string.Empty;
                string createTime = string.Empty;
                // Opening with FileShare.Read lets other readers open the file while this method
                // reads it.
                using (var fileStream = new FileStream(AppHelper.ClientVersionFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var reader = new StreamReader(fileStream))
                    {
                        version = reader.ReadLine();
                        createTime = reader.ReadLine();
                        reader.Close();
                    }

                    fileStream.Close();
                }

                // CreateTime is parsed with the current culture. ImportTime is the last write time
                // of the package template folder that ImportClientPackage extracts into, with its
                // kind reset to Unspecified.
                return new ClientPackageInfo
                    {
                        Version = version,
                        CreateTime = DateTime.Parse(createTime),
                        ImportTime = DateTime.SpecifyKind(new DirectoryInfo(AppHelper.PackageTemplatePath).LastWriteTime, DateTimeKind.Unspecified)
                    };
            }
            catch (MyException e)
            {
                // The MyException handler keeps the session-timeout number; any other error is
                // reported with its message only.
                Logger.Instance.Error(e, "Error getting client package info: {0}", e);
                throw WebServiceHelper.RaiseException("GetClientPackageInfo", e.Message, e.Number, e.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error getting client package info: {0}", e);
                throw WebServiceHelper.RaiseException("GetClientPackageInfo", e.Message, e.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Import client installation package.
        /// </summary>
        /// <param name="package">Package file content.</param>
        [WebMethod]
        public void ImportClientPackage(string sessionID, byte[] package)
        {
            try
            {
                string userIP;
                string userName;
                SC.Common.SCHelper.AdminPermission adminPermission;
                // The caller's identity from the session is needed below, both for authorization
                // and for the admin event log.
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out userIP, out userName, out adminPermission);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // This is the same Admin-or-permission rule as the signature download, but the
                // permission required is ClientDeploymentPackage.
                if (string.Compare(userName, "Admin", StringComparison.OrdinalIgnoreCase) != 0 &&
                    !adminPermission.HasPermission(SCHelper.FunctionEnum.ClientDeploymentPackage))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }
                Logger.Instance.Info("IP {0} begin to import client installation package.", userIP);
                // A null or empty upload is rejected before anything is extracted. The plain
                // Exception reaches the generic handler.
                if (package == null || package.Length == 0)
                {
                    throw new Exception(GlobalStrings.LackOfFile_Message);
                }

                // The uploaded bytes are extracted into PackageTemplatePath. That folder's last
                // write time is what GetClientPackageInfo later reports as ImportTime.
                WinZip.Decompress(package, AppHelper.PackageTemplatePath);

                // The admin event and the completion log are written only after extraction returns
                // without throwing.
                var logBusiness = new BusinessFacade(userName, userIP);
                logBusiness.LogAdminEvent(AdminEventCategoryEnum.Package, AdminEventEnum.ImportedClientPackage, "Import client package from console.");
                Logger.Instance.Info("IP {0} client installation package import is complete.", userIP);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "Error importing client package: {0}", e);
                throw WebServiceHelper.RaiseException("ImportClientPackage", e.Message, e.Number, e.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException e)
            {
                Logger.Instance.Error(e, "Error importing client package: {0}", e);
                // These are the same five connection-related SQL numbers as in the signature
                // download, collapsed into SQLServerConnectionFailed.
                if (e.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    e.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    e.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("ImportClientPackage", e.Message, (int)DBErrorCodes.SQLServerConnectionFailed, e.Source,
                                                          WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("ImportClientPackage", e.Message, e.Source,
                                                          WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error importing client package: {0}", e);
                throw WebServiceHelper.RaiseException("ImportClientPackage", e.Message, e.Source,
                                                      WebServiceHelper.FaultCode.ServerFault);
            }
        }
        #endregion

        #region Licensing
        /// <summary>
        /// Gets the product License key.
        /// </summary>
        /// <returns>The license key of the product.</returns>
        [WebMethod]
        public string GetProductLicenseKey(string sessionID, string productCode)
        {
            try
            {
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // rs stays empty and is returned when the product is unlicensed, has no license
                // info, or has an empty key. In all of these cases callers receive an empty
                // string, not null.
                var rs = string.Empty;

                // Like every licensing method here, this obtains the manager through
                // LicenseManager.CreateObject on each call.
                var productManager = Licensing.LicenseManager.CreateObject();
                if (productManager.GetIsProductLicensed(productCode))
                {
                    var productLicense = productManager.GetProductLicenseInfo(productCode, false);

                    // Both null checks guard the chained access to LicenseKeyValue below.
                    if (productLicense == null)
                    {
                        return rs;
                    }

                    if (productLicense.LicenseInfo == null || string.IsNullOrEmpty(productLicense.LicenseInfo.LicenseKeyValue))
                    {
                        return rs;
                    }

                    return productLicense.LicenseInfo.LicenseKeyValue;
                }
                return rs;
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "There was an error getting the product license key for {0}: {1}", productCode, e);
                // Faults from this method are raised under the name GetLicenseKey rather than the
                // method's own name.
                throw WebServiceHelper.RaiseException("GetLicenseKey", e.Message, e.Number, e.Source,WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error getting the product license key for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetLicenseKey", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Checks the status of the license for a product
        /// </summary>
        /// <param name="productCode">The code of the desired product</param>
        /// <param name="seatsUsed">The amount of license seats that the product is using</param>
        [WebMethod]
        public ProductLicenseInfo Check(string sessionID, string productCode, int seatsUsed)
        {
            try
            {
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // productCode and seatsUsed are passed to the manager's Check unchanged; no range
                // check is done at this layer.
                var productLicense = Licensing.LicenseManager.CreateObject().Check(productCode, seatsUsed);

                // A null result from the manager is returned to the caller as null.
                if (productLicense == null)
                {
                    return null;
                }

                // The key is copied up to the top-level LicenseKeyValue only when present. The
                // nested LicenseInfo is then cleared, so the returned object carries the key but
                // not the nested license details.
                if (productLicense.LicenseInfo != null && !string.IsNullOrEmpty(productLicense.LicenseInfo.LicenseKeyValue))
                {
                    productLicense.LicenseKeyValue = productLicense.LicenseInfo.LicenseKeyValue;
                }

                productLicense.LicenseInfo = null;

                return productLicense;
            }
            catch (MyException e)
            {
                // The log line includes the product code and seat count to identify which request
                // failed.
                Logger.Instance.Error(e, "There was an error checking the status of the license for {0} with {1} seats: {2}", productCode, seatsUsed, e);
                throw WebServiceHelper.RaiseException("Check", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error checking the status of the license for {0} with {1} seats: {2}", productCode, seatsUsed, e);
                throw WebServiceHelper.RaiseException("Check", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Get whether a product is registered or not
        /// </summary>
        /// <param name="productCode">The code of the desired product</param>
        [WebMethod]
        public bool GetIsProductRegistered(string sessionID, string productCode)
        {
            Logger.Instance.Debug("In GetProductTermIsInSubscription of the web service layer");
            try
            {
                // The session check is the only work done at this layer; the manager's answer for
                // productCode is returned unchanged.
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                return Licensing.LicenseManager.CreateObject().GetIsProductRegistered(productCode);
            }
            catch (MyException e)
            {
                // The error handling follows the same pattern as the other licensing methods:
                // MyException keeps its number, and everything else reports only its message.
                Logger.Instance.Error(e, "There was an error in GetIsProductRegistered for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductRegistered", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductRegistered for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductRegistered", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// GetProductTermIsInSubscription
        /// </summary>
        [WebMethod]
        public bool GetProductTermIsInSubscription(string sessionID, string productCode)
        {
            Logger.Instance.Debug("In GetProductTermIsInSubscription of the web service layer");
            try
            {
                // Subscription status comes straight from the manager's
                // GetProductTermIsInSubscription for productCode.
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                return Licensing.LicenseManager.CreateObject().GetProductTermIsInSubscription(productCode);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "There was an error in GetProductTermIsInSubscription for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetProductTermIsInSubscription", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error in GetProductTermIsInSubscription for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetProductTermIsInSubscription", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets whether the entitlement is expired or not
        /// </summary>
        /// <param name="productCode">The code of the desired product</param>
        [WebMethod]
        public bool GetIsProductEntitlementIsExpired(string sessionID, string productCode)
        {
            Logger.Instance.Debug("In GetIsProductEntitlementActive of the web service layer");
            try
            {
                // Returns the manager's expiry result directly; the session is the only
                // precondition checked here.
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                return Licensing.LicenseManager.CreateObject().GetIsProductEntitlementIsExpired(productCode);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductEntitlementIsExpired for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductEntitlementIsExpired", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductEntitlementIsExpired for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductEntitlementIsExpired", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets whether the entitlement is In Grace or not?
        /// </summary>
        /// <param name="productCode">The product code</param>
        [WebMethod]
        public bool GetIsProductEntitlementIsGrace(string sessionID, string productCode)
        {
            Logger.Instance.Debug("In GetIsProductEntitlementActive of the web service layer");
            try
            {
                // The grace-period result comes from GetIsProductEntitlementIsGrace and is
                // returned without change.
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                
                return Licensing.LicenseManager.CreateObject().GetIsProductEntitlementIsGrace(productCode);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductEntitlementIsGrace for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductEntitlementIsGrace", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductEntitlementIsGrace for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductEntitlementIsGrace", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets whether the product is still in the term
        /// </summary>
        /// <param name="productCode">The code of the desired product</param>
        [WebMethod]
        public bool GetIsProductEntitlementActive(string sessionID, string productCode)
        {
            Logger.Instance.Debug("In GetIsProductEntitlementActive of the web service layer");
            try
            {
                // Returns whether the entitlement is active, as decided by the manager for
                // productCode.
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                
                return Licensing.LicenseManager.CreateObject().GetIsProductEntitlementActive(productCode);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductEntitlementActive for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductEntitlementActive", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductEntitlementActive for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductEntitlementActive", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets whether the product volume is maxed out 
        /// </summary>
        /// <param name="productCode">The code of the desired product</param>
        [WebMethod]
        public bool GetIsProductVolumeMaxedOut(string sessionID, string productCode)
        {
            Logger.Instance.Debug("In GetIsProductVolumeMaxedOut of the web service layer");
            try
            {
                // Volume limits are evaluated inside the manager; this layer only gates the call
                // on a valid session.
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                
                return Licensing.LicenseManager.CreateObject().GetIsProductVolumeMaxedOut(productCode);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductVolumeMaxedOut for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductVolumeMaxedOut", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductVolumeMaxedOut for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductVolumeMaxedOut", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets whether the product volume is in grace
        /// </summary>
        /// <param name="productCode">The code of the desired product</param>
        [WebMethod]
        public bool GetIsProductVolumeInGrace(string sessionID, string productCode)
        {
            Logger.Instance.Debug("In GetIsProductVolumeInGrace of the web service layer");
            try
            {
                // The volume grace state is passed back exactly as the manager reports it.
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                return Licensing.LicenseManager.CreateObject().GetIsProductVolumeInGrace(productCode);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductVolumeInGrace for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductVolumeInGrace", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductVolumeInGrace for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductVolumeInGrace", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets whether the product is in legal usage
        /// </summary>
        /// <param name="productCode">The code of the desired product</param>
        [WebMethod]
        public bool GetIsProductVolumeInLegalUsage(string sessionID, string productCode)
        {
            Logger.Instance.Debug("In GetIsProductVolumeInLegalUsage of the web service layer");
            try
            {
                // The legal-usage result comes from GetIsProductVolumeInLegalUsage with no extra
                // logic here.
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                return Licensing.LicenseManager.CreateObject().GetIsProductVolumeInLegalUsage(productCode);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductVolumeInLegalUsage for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductVolumeInLegalUsage", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductVolumeInLegalUsage for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductVolumeInLegalUsage", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets whether the product entitlement is in abused state
        /// </summary>
        /// <param name="productCode">The code of the desired product</param>
        [WebMethod]
        public bool GetIsProductEntitlementInAbusedState(string sessionID, string productCode)
        {
            Logger.Instance.Debug("In GetIsProductEntitlementInAbusedState of the web service layer");
            try
            {
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // This web method forwards to the manager's GetIsInAbusedState, whose name differs
                // from this method's.
                return Licensing.LicenseManager.CreateObject().GetIsInAbusedState(productCode);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductEntitlementInAbusedState for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductEntitlementInAbusedState", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductEntitlementInAbusedState for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductEntitlementInAbusedState", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets whether the product entitlement is in enabled state
        /// </summary>
        /// <param name="productCode">The code of the desired product</param>
        [WebMethod]
        public bool GetIsProductEntitlementInEnabledState(string sessionID, string productCode)
        {
            Logger.Instance.Debug("In GetIsProductEntitlementInEnabledState of the web service layer");
            try
            {
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                
                // This forwards to the manager's GetIsInEnabledState, again under a different name
                // from this method's.
                return Licensing.LicenseManager.CreateObject().GetIsInEnabledState(productCode);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductEntitlementInEnabledState for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductEntitlementInEnabledState", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsProductEntitlementInEnabledState for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsProductEntitlementInEnabledState", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets whether the license key is still active (not Abused or Disabled)
        /// </summary>
        /// <param name="productCode">The code of the desired product</param>
        [WebMethod]
        public bool GetIsKeyActive(string sessionID, string productCode)
        {
            Logger.Instance.Debug("In GetIsKeyActive of the web service layer");
            try
            {
                var result = DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
                if (!result)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The key-active result comes from the manager's GetIsKeyActive for productCode;
                // faults are raised under the name GetIsKeyActive.
                return Licensing.LicenseManager.CreateObject().GetIsKeyActive(productCode);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsKeyActive for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsKeyActive", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "There was an error in GetIsKeyActive for {0}: {1}", productCode, e);
                throw WebServiceHelper.RaiseException("GetIsKeyActive", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        #endregion
    }
}
