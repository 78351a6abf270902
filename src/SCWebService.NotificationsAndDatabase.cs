/*
 * Exposes web methods that let a console read and change email notification settings, send a test
 * email, query database size, edition and limits, start a background database cleanup, and manage
 * threat thresholds, syslog configuration and the console session timeout. Every web method first
 * validates the session through Session.Current, delegates the work to BusinessFacade, AppHelper
 * or NotificationEngine, and turns any exception into a logged server fault via
 * WebServiceHelper.RaiseException. The SMTP password crosses the wire encrypted with an AES key
 * derived from the session ID. A static OU sync, guarded by a shared lock and flag, pushes
 * directory changes into the client and user caches.
 */
using System;
using System.Web.Services;
using Microsoft.Web.Services3;
using SC.Common;
using DALRITRO.Server.Business;
using System.Data.SqlClient;
using System.Collections;
using DALRITRO.Server.Model;
using System.Collections.Generic;
using System.Data.Linq;
using System.Web.Services.Protocols;
using System.Collections.Concurrent;
using System.Threading;
using System.Security.Cryptography;

using System.Net.Mail;
using System.ServiceProcess;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.WindowsService.Notification_;
using System.Net;
using SC.Common.SCHelper;
using DALRITRO.HttpSysTransport;
using System.Configuration;
using System.Configuration.Install;

namespace DALRITRO.Server.WindowsService
{
    public partial class SCWebService : WebService
    {
        #region Notification

        /// <summary>
        /// Returns the current notification settings with the SMTP password encrypted, so it does
        /// not travel in plain text; the client has to decrypt it with a key derived from its own
        /// session ID.
        /// </summary>
        [WebMethod]
        public Notification GetNotificationInfo(string sessionID)
        {
            try
            {
                string clientIP;
                string userName;
                AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName,
                    out permission))
                {
                    // The session check sits inside the try, so this MyException reaches the first
                    // catch below and becomes a fault that keeps the SessionIDExpired number.
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The password is rewritten on the object returned by Notification.Clone rather
                // than on NotificationEngine.Current.NotificationSetting itself.
                Notification info = Notification.Clone(NotificationEngine.Current.NotificationSetting);

                //Encrypt password.
                var hash = new Hash();
                // The AES key is a salted SHA1 hash of the session ID, so SetNotificationInfo and
                // SendTestEmail can rebuild the same key from the same session ID and reverse this
                // encryption.
                var decryptKey = hash.SHA1AlgorithmWithSalt(sessionID);
                var aesService = new AESEncryption();
                info.EmailNotification.SmtpServer.Password = aesService.Encrypt(info.EmailNotification.SmtpServer.Password, decryptKey);

                return info;
            }
            catch (MyException ex)
            {
                // MyException keeps its own error number in the fault, so the client can tell a
                // session timeout apart from other failures.
                Logger.Instance.Error(ex, "Error getting notification info: {0}", ex);

                throw WebServiceHelper.RaiseException("GetNotificationInfo", ex.Message, ex.Number,
                   ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting notification info: {0}", ex);

                // These SQL error numbers all mean the database could not be reached; they are
                // collapsed into the single SQLServerConnectionFailed code, so the client sees one
                // connection-failure case.
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    //Failed to connect to server.
                    throw WebServiceHelper.RaiseException("GetNotificationInfo", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed,
                        ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    // Any other SQL error is raised without an error number, carrying only its
                    // message and source.
                    throw WebServiceHelper.RaiseException("GetNotificationInfo", ex.Message,
                        ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }

            }
            catch (Exception ex)
            {
                // Fallback for every other exception type: it is logged and raised as a server
                // fault without an error number.
                Logger.Instance.Error(ex, "Error getting notification info: {0}", ex);

                throw WebServiceHelper.RaiseException("GetNotificationInfo", ex.Message,
                      ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Stores notification settings sent by the client and applies them to the running
        /// NotificationEngine. The incoming SMTP password is expected in the encrypted form
        /// produced by GetNotificationInfo.
        /// </summary>
        [WebMethod]
        public void SetNotificationInfo(string sessionID, Notification info)
        {
            try
            {
                string clientIP;
                string userName;
                AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName,
                    out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                //Decrypt password.
                var hash = new Hash();
                // The key only matches the one used for encryption when it is derived from the
                // same session ID, so the client must encrypt with its current session.
                var encryptKey = hash.SHA1AlgorithmWithSalt(sessionID);
                var aesService = new AESEncryption();
                // Decryption runs before validation, so ValidateNotificationInfo and
                // BusinessFacade.SetNotificationInfo both receive the plain-text password.
                info.EmailNotification.SmtpServer.Password = aesService.Decrypt(info.EmailNotification.SmtpServer.Password, encryptKey);

                AppHelper.ValidateNotificationInfo(info);

                // The facade carries the user name and client IP that the session check returned.
                var bf = new BusinessFacade(userName, clientIP);
                bf.SetNotificationInfo(info);

                // The save comes first, and the engine is updated only when SetNotificationInfo
                // returned without throwing, so a failed save leaves the running configuration
                // unchanged.
                NotificationEngine.Current.UpdateConfig(info);

            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error setting notification info: {0}", ex);

                // Session timeouts from the check above land here with their SessionIDExpired
                // number preserved.
                throw WebServiceHelper.RaiseException("SetNotificationInfo", ex.Message, ex.Number,
                    ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error setting notification info: {0}", ex);

                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    //Failed to connect to server.
                    throw WebServiceHelper.RaiseException("SetNotificationInfo", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed,
                        ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("SetNotificationInfo", ex.Message, ex.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error setting notification info: {0}", ex);

                throw WebServiceHelper.RaiseException("SetNotificationInfo", ex.Message,
                    ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Sends one message using the settings passed in the call rather than the stored ones, so
        /// the client can test SMTP settings before saving them.
        /// </summary>
        [WebMethod]
        public void SendTestEmail(string sessionID, Notification info)
        {
            try
            {
                string clientIP;
                string userName;
                AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName,
                    out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // Here validation runs before the password is decrypted, so it sees the
                // still-encrypted value, in contrast to the order in SetNotificationInfo.
                AppHelper.ValidateNotificationInfo(info);

                //Decrypt password.
                var hash = new Hash();
                var decryptKey = hash.SHA1AlgorithmWithSalt(sessionID);
                var aesService = new AESEncryption();
                // The decrypted password is kept in a local and passed only to SendMail; info
                // itself keeps the encrypted value.
                var decryptPassWord = aesService.Decrypt(info.EmailNotification.SmtpServer.Password, decryptKey);

                // The body template receives a newline as argument 0, followed by this server's
                // host name, domain and IP address, so the recipient can tell which server sent
                // the test.
                string body = string.Format(GlobalStrings.TestEmailContent_Message, Environment.NewLine,
                    ClientHostInfo.GetHostName(), ClientHostInfo.GetDomain(), ClientHostInfo.GetNetworkInfo().IPAddress);
                // The subject is the configured prefix plus " Test Email"; with a prefix of "[SC]"
                // it reads "[SC] Test Email".
                Utility.SendMail(info.EmailNotification.EmailFormat.SenderEmail, info.EmailNotification.EmailFormat.SenderName,
                    info.EmailNotification.Recipients,
                    info.EmailNotification.EmailFormat.SubjectPrefix + " Test Email", body,
                    info.EmailNotification.SmtpServer.Server, info.EmailNotification.SmtpServer.Port,
                    info.EmailNotification.SmtpServer.AuthenticationRequired, info.EmailNotification.SmtpServer.UserName, decryptPassWord, info.EmailNotification.SmtpServer.SecureConnectionRequired);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error sending test email: {0}", ex);

                throw WebServiceHelper.RaiseException("SendTestEmail", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SmtpException ex)
            {
                Logger.Instance.Error(ex, "Error sending test email: {0}", ex);

                string message = ex.Message;
                // The compare ignores case; when the SMTP error text equals the StartTLS message
                // it is swapped for the product's own wording, otherwise the raw SMTP message is
                // passed on.
                if (string.Compare(ex.Message, GlobalStrings.MustIssueStartTlsFirst_Message, true) == 0)
                {
                    message = GlobalStrings.CustomizeMustIssueStartTlsFirst_Message;
                }
                // message holds either the raw SMTP text or the customized StartTLS wording chosen
                // above; no error number is attached.
                throw WebServiceHelper.RaiseException("SendTestEmail", message, ex.Source,
                   WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error sending test email: {0}", ex);

                throw WebServiceHelper.RaiseException("SendTestEmail", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }
        #endregion

        #region Database

        [WebMethod]
        public long GetDatabaseSize(string sessionID)
        {
            try
            {
                string clientIP;
                string userName;
                AdminPermission permission;
                // Uses the ValidateSession overload that takes a bool, passed as false here,
                // together with the out values that feed the facade below.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, false, out   clientIP, out   userName,
                    out  permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                var businessFacade = new BusinessFacade(userName, clientIP);
                // The facade is built from the user name and client IP of the validated session.
                return businessFacade.GetDatabaseSize();
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error getting database size: {0}", ex);

                throw WebServiceHelper.RaiseException("GetDatabaseSize", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting database size: {0}", ex);

                throw WebServiceHelper.RaiseException("GetDatabaseSize", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        [WebMethod]
        public DatabaseLimitSetting GetDatabaseLimitSetting(string sessionID)
        {
            try
            {
                string clientIP;
                string userName;
                // This overload returns only the client IP and user name; no permission object is
                // requested.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // Served straight from AppHelper.DatabaseLimitSetting without going through
                // BusinessFacade.
                DatabaseLimitSetting databaseLimitSetting = AppHelper.DatabaseLimitSetting;


                return databaseLimitSetting;
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error getting database size limit settings: {0}", ex);

                throw WebServiceHelper.RaiseException("GetDatabaseLimitSetting", ex.Message, ex.Number,
                    ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting database size limit settings: {0}", ex);

                throw WebServiceHelper.RaiseException("GetDatabaseLimitSetting", ex.Message,
                    ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        [WebMethod]
        public bool IsExpressEdition(string sessionId)
        {
            try
            {
                // This overload takes only the session ID and a bool, passed as false, and returns
                // no user details.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionId, false))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                // The parameterless facade is used, since no user name or client IP is available
                // from this session check.
                var businessFacade = new BusinessFacade();

                return businessFacade.IsExpressEdition();
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error getting database edition. {0}", ex);

                throw WebServiceHelper.RaiseException("IsExpressEdition", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting database edition. {0}", ex);

                throw WebServiceHelper.RaiseException("IsExpressEdition", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Starts to delete the expired assess reports, historical reports and settings data event logs.
        /// </summary>
        /// <param name="sessionId">The user's session id</param>
        /// <param name="logsAndReportsExpiredDays">The expired days of the assess reports, historical reports and settings data</param>
        /// <param name="systemLogsExpiredDays">The expired days of the event logs</param>
        [WebMethod]
        public void StartCleanUp(string sessionId, int logsAndReportsExpiredDays, int systemLogsExpiredDays)
        {
            try
            {
                string clientIP;
                string userName;
                AdminPermission permission;

                // The session must be valid and the caller must hold both
                // Administrator_EditElements and Administrator_SystemSettings; lacking either
                // raises the same session-timeout message and SessionIDExpired code as an invalid
                // session. Short-circuiting means permission is only read after ValidateSession
                // returned true.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionId, out clientIP, out userName, out permission) || !permission.HasPermission(FunctionEnum.Administrator_EditElements) || !permission.HasPermission(FunctionEnum.Administrator_SystemSettings))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }


                var businessFacade = new BusinessFacade(userName, clientIP);


                // The lambda captures the facade and both day counts; the cleanup runs on its own
                // thread, so this web method returns as soon as the thread starts, without waiting
                // for or reporting the result.
                ThreadStart threadStart = () => businessFacade.DatabaseCleanup(logsAndReportsExpiredDays,
                    systemLogsExpiredDays);

                // A background thread does not keep the process alive at shutdown, and exceptions
                // thrown inside DatabaseCleanup are not seen by the catch blocks here, which only
                // cover creating and starting the thread.
                var cleanUpThread = new Thread(threadStart) { IsBackground = true, Name = "Database Cleanup" };
                cleanUpThread.Start();
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error starting database clean up: {0}", ex);

                // Only failures before the thread starts, such as the session and permission
                // check, reach this handler.
                throw WebServiceHelper.RaiseException("StartCleanUp", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error starting database clean up: {0}", ex);

                throw WebServiceHelper.RaiseException("StartCleanUp", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }

        }


        #endregion
        #region Private Classes

        /// <summary>
        /// Compares strings case-insensitively under the current culture; GetHashCode lowercases
        /// first, so "Setup.EXE" and "setup.exe" both compare equal and hash alike. A null x or obj
        /// throws NullReferenceException, because methods are called on them directly.
        /// </summary>
        private class FileNameComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                return x.Equals(y, StringComparison.CurrentCultureIgnoreCase);
            }

            public int GetHashCode(string obj)
            {
                return obj.ToLower().GetHashCode();
            }
        }

        #endregion

        #region Threshold

        /// <summary>
        /// Reads the threat threshold for the given product; only the session is checked, with no
        /// permission test.
        /// </summary>
        [WebMethod]
        public ThreatDetectedThreshold GetThreatDetectedThreshold(string sessionId, AlertProducts product)
        {
            try
            {
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionId, false))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The facade is created with null user name and client IP.
                var bf = new BusinessFacade(null, null);
                return bf.GetThreatDetectedThreshold(product);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error getting thresholds: {0}", ex);

                throw WebServiceHelper.RaiseException("GetThreatDetectedThreshold", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting thresholds: {0}", ex);

                throw WebServiceHelper.RaiseException("GetThreatDetectedThreshold", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Stores the threshold for the given product; as in the getter, only the session is
        /// checked and the facade gets no user name or client IP.
        /// </summary>
        [WebMethod]
        public void SetThreatDetectedThreshold(string sessionId, ThreatDetectedThreshold threshold, AlertProducts product)
        {
            try
            {
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionId, false))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                var bf = new BusinessFacade(null, null);
                bf.SetThreatDetectedThreshold(threshold, product);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error setting thresholds: {0}", ex);

                throw WebServiceHelper.RaiseException("SetThreatDetectedThreshold", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error setting thresholds: {0}", ex);

                throw WebServiceHelper.RaiseException("SetThreatDetectedThreshold", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        #endregion

        /// <summary>
        /// Shared by all requests and threads for the life of the process; ConcurrentDictionary
        /// allows concurrent reads and writes keyed by string.
        /// </summary>
        public static ConcurrentDictionary<string, RemoteInstallClientInfo> FoundComputerList =
            new ConcurrentDictionary<string, RemoteInstallClientInfo>();

        /// <summary>
        /// These statics live for the whole process and are shared by every SCWebService instance;
        /// _syncObject is the lock SyncOUNow uses around its _isSynchronizingOU check-and-set.
        /// </summary>
        private static int _computerActionThreadCount = 0;
        private static readonly object _syncObject = new object();
        private static ComputerActionEnum _computerAction = ComputerActionEnum.NoAction;
        private static string[] _remoteClientMacAddressInAction = null;
        private static string _executingIP = string.Empty;
        private static bool _isNotScan = true;
        private static Guid? _installingPolicyID = null;
        private static bool _isDownloadingClientPackage = false;
        private static bool _isDownloadingSignature = false;
        private static bool _isSynchronizingOU = false;

        /// <summary>
        /// Picks the log level: Info when isMidnight is true, Debug otherwise.
        /// </summary>
        private static void LogMessages(bool isMidnight, string message)
        {
            if (isMidnight)
                Logger.Instance.Info(message);
            else
                Logger.Instance.Debug(message);

        }

        #region OU

        /// <summary>
        /// Synchronises client groups and computers from the directory with the stored domain admin
        /// credentials and folds the changes into ClientCache and UserCache. Only one run proceeds
        /// at a time; a concurrent call logs a message and returns at once.
        /// </summary>
        public static void SyncOUNow()
        {
            // The check and the set happen under one lock, so two callers cannot both see false
            // and start syncing together.
            lock (_syncObject)
            {
                if (_isSynchronizingOU)
                {
                    Logger.Instance.Info("OU is synchronizing.");
                    return;
                }
                _isSynchronizingOU = true;
            }

            // The counters stay at zero when nothing changed, and report partial totals if an
            // exception stops the loop part way through.
            int createdComputerCount = 0;
            int updatedComputerCount = 0;
            int deletedComputerCount = 0;
            try
            {
                _isSynchronizingOU = true;

                Logger.Instance.Debug("OU sync start.");
                var userName = AppHelper.DomainAdminName;
                var password = AppHelper.DomainAdminPassword;
                bool isChanged = false;
                List<ClientInfo> changedClients = new List<ClientInfo>();
                List<ClientGroupInfo> changedClientGroups = new List<ClientGroupInfo>();

                // Drops the time of day by formatting as a short date and parsing it back under
                // the current culture; 14:30 on a given day becomes 00:00 of that same day.
                DateTime today = DateTime.Parse(DateTime.Now.ToShortDateString());

                var bf = new BusinessFacade(WebServiceHelper.GetUserName());
                // isChanged, changedClients and changedClientGroups are filled in by the facade
                // through the ref parameters.
                bf.SyncClientGroup(userName, password, today, ref isChanged, ref changedClients, ref changedClientGroups);

                if (isChanged)
                {
                    Logger.Instance.Debug("Refresh client cache.");

                    int changedClientCount = changedClients.Count;
                    for (int i = 0; i < changedClientCount; i++)
                    {
                        // Each changed client is applied to the cache according to its Operation;
                        // a value other than Add, Edit or Delete matches no case and is neither
                        // applied nor counted.
                        switch (changedClients[i].Operation)
                        {
                            case OperationEnum.Add:
                                ClientCache.Current.AddClientToCache(changedClients[i]);
                                createdComputerCount++;
                                break;
                            case OperationEnum.Edit:
                                ClientCache.Current.UpdateClientInCache(changedClients[i]);
                                updatedComputerCount++;
                                break;
                            case OperationEnum.Delete:
                                // Removal needs only the client's x_ID, not the whole record.
                                ClientCache.Current.RemoveClientFromCache(changedClients[i].x_ID);
                                deletedComputerCount++;
                                break;
                        }

                    }

                    //clear user cache
                    if (changedClientGroups.Count > 0)
                    {
                        // Any group change clears the whole user cache instead of patching single
                        // entries.
                        UserCache.Current.ClearUserCache();
                    }
                }


            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so SyncOUNow returns normally to its caller.
                Logger.Instance.Error(ex, "There was an error syncing OU: {0}", ex);
            }
            finally
            {
                // Reset in finally so that a failed run does not leave the flag set and block
                // every later sync.
                _isSynchronizingOU = false;

                Logger.Instance.Debug("OU sync finished. Computers added: {0}, updated: {1}, deleted: {2}.",
                createdComputerCount, updatedComputerCount, deletedComputerCount);
            }

        }



        #endregion


        private static readonly object _syncObjectForScanTask = new object();

        #region Syslogs
        /// <summary>
        /// Gets the Syslog Configuration from the database.
        /// </summary>
        /// <param name="sessionId">The SC session Id.</param>
        /// <returns>A Syslog.Configuration object.</returns>
        [WebMethod]
        public SyslogConfiguration GetSyslogConfiguration(string sessionId)
        {
            try
            {
                string clientIP;
                string userName;
                AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionId, out clientIP, out userName, out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                var businessFacade = new BusinessFacade(userName, clientIP);
                // The facade is built from the user name and client IP returned by the session
                // check.
                return businessFacade.GetSyslogConfiguration();
            }
            catch (MyException ex)
            {
                Logger.Instance.Error("There was an error getting the syslog configuration: {0}", ex);

                throw WebServiceHelper.RaiseException("GetSyslogConfiguration", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error("There was an error getting SyslogConfiguration: {0}", ex);

                // Same mapping as the notification methods: connection-type SQL errors become
                // SQLServerConnectionFailed, and the rest are raised without a number.
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    //Failed to connect to server.
                    throw WebServiceHelper.RaiseException("GetSyslogConfiguration", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed,
                        ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetSyslogConfiguration", ex.Message, ex.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("There was an error getting SyslogConfiguration: {0}", ex);

                throw WebServiceHelper.RaiseException("GetSyslogConfiguration", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }
        /// <summary>
        /// Sets the Syslog configuration in the database and updates the SyslogManager service.
        /// </summary>
        /// <param name="sessionId">The SC session Id.</param>
        /// <param name="config">The new Syslog.Configuration object.</param>
        [WebMethod]
        public void SetSyslogConfiguration(string sessionId, SyslogConfiguration config)
        {
            try
            {
                string clientIP;
                string userName;
                AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionId, out clientIP, out userName, out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                var businessFacade = new BusinessFacade(userName, clientIP);
                businessFacade.SetSyslogConfiguration(config);

                // The admin event is logged only after the configuration was stored, through a
                // second facade with the same user and client IP; the entry records
                // config.ServerAddress.
                new BusinessFacade(userName, clientIP).LogAdminEvent(AdminEventCategoryEnum.SystemSettings, AdminEventEnum.ChangingSysLogger,
                    string.Format("Changing SysLogger settings for SysLog Server Addresss: {0}", config.ServerAddress));
            }

            catch (MyException ex)
            {
                Logger.Instance.Error("There was an error setting SyslogConfiguration: {0}", ex);

                throw WebServiceHelper.RaiseException("SetSyslogConfiguration", ex.Message, ex.Number,
                    ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error("There was an error setting SyslogConfiguration: {0}", ex);

                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    //Failed to connect to server.
                    throw WebServiceHelper.RaiseException("SetSyslogConfiguration", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed,
                        ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("SetSyslogConfiguration", ex.Message,
                        ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("There was an error setting SyslogConfiguration: {0}", ex);

                throw WebServiceHelper.RaiseException("SetSyslogConfiguration", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        #endregion

        #region Setting

        [WebMethod]
        public void SetConsoleSessionTimeout(string sessionId, int timeout)
        {
            try
            {
                string clientIP;
                string userName;
                AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionId, out clientIP, out userName, out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The value is stored as passed, with no range check in this method;
                // GetConsoleSessionTimeout reads the same AppHelper property.
                AppHelper.ConsoleSessionTimeout = timeout;
            }
            catch (MyException ex)
            {
                Logger.Instance.Error("There was an error setting ConsoleSessionTimeout: {0}", ex);

                throw WebServiceHelper.RaiseException("SetConsoleSessionTimeout", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("There was an error setting ConsoleSessionTimeout: {0}", ex);

                throw WebServiceHelper.RaiseException("SetConsoleSessionTimeout", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }


        }

        [WebMethod]
        public int GetConsoleSessionTimeout(string sessionId)
        {
            try
            {
                string clientIP;
                string userName;
                AdminPermission permission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionId, out clientIP, out userName, out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // Returns the same AppHelper property that SetConsoleSessionTimeout writes.
                return AppHelper.ConsoleSessionTimeout;
            }
            catch (MyException ex)
            {
                Logger.Instance.Error("There was an error getting Console Session Timeout: {0}", ex);

                throw WebServiceHelper.RaiseException("GetConsoleSessionTimeout", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("There was an error getting Console Session Timeout: {0}", ex);

                throw WebServiceHelper.RaiseException("GetConsoleSessionTimeout", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }
        #endregion
    }
}
