using System;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using SC.Common;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using DALRITRO.Server.DataAccess;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// notification engine class.
    /// </summary>
    internal sealed class NotificationEngine
    {        
        /// <summary>
        /// The singleton notification engine instance
        /// </summary>
        private static readonly NotificationEngine instance = new NotificationEngine();

        /// <summary>
        /// Serializes SendMail calls against config updates so a sender never reads a half-replaced
        /// setting.
        /// </summary>
        private static object _syncRoot = new object();

        /// <summary>
        /// The notification setting
        /// </summary>
        private Notification _notificationSetting;

        /// <summary>
        /// The server host name
        /// </summary>
        private string _serverHost;

        /// <summary>
        /// The server host domain
        /// </summary>
        private string _serverDomain;

        /// <summary>
        /// The server IP
        /// </summary>
        private string _serverIP;

        /// <summary>
        /// A flag to indicate the queue checking thread should be continued
        /// </summary>
        private bool _isRunning = true;

        /// <summary>
        /// The wait signal
        /// </summary>
        private AutoResetEvent _waitSignal = new AutoResetEvent(false);

        /// <summary>
        /// The queue used to store notification items
        /// </summary>
        private ConcurrentQueue<NotificationItem> _notificationQueue = new ConcurrentQueue<NotificationItem>();

        /// <summary>
        /// Prevents a default instance of the <see cref="NotificationEngine" /> class from being created.
        /// </summary>
        private NotificationEngine()
        {
            BusinessFacade facade = new BusinessFacade(AppHelper.SystemUser);
            // With no stored settings, defaults are used and notifications start disabled.
            _notificationSetting = facade.GetNotificationInfo();

            if (_notificationSetting == null)
            {
                _notificationSetting = new Notification();
                _notificationSetting.EmailNotification.SmtpServer.Port = 25;
                _notificationSetting.EmailNotification.EmailFormat.SubjectPrefix = "Draberia Alert:";
                _notificationSetting.IsEnabled = false;
            }
            _serverDomain = ClientHostInfo.GetDomain();
            _serverHost = ClientHostInfo.GetHostName();
            _serverIP = ClientHostInfo.GetNetworkInfo().IPAddress;

            InitNotificationEngine();
        }

        /// <summary>
        /// Initializes the notification engine.
        /// </summary>
        private void InitNotificationEngine()
        {
            // The background thread never blocks service shutdown.
            Thread sendNotificationThread = new Thread(SendNotification);
            sendNotificationThread.IsBackground = true;
            sendNotificationThread.Start();
        }

        /// <summary>
        /// Sends the notification.
        /// </summary>
        private void SendNotification()
        {
            while (true)
            {
                try
                {
                    if (!_isRunning)
                    {
                        break;
                    }
                    
                    // Wakes on a new item or after 10 seconds at most, so Close takes effect
                    // within about 10 seconds.
                    _waitSignal.WaitOne(10 * 1000);
                    if (!_isRunning)
                    {
                        break;
                    }

                    NotificationItem item;
                    // Drains the whole queue on each wakeup; one exception abandons the rest until
                    // the next wakeup, but those items stay queued.
                    while (_notificationQueue.TryDequeue(out item))
                    {
                        lock (_syncRoot)
                        {
                            item.Sender.SendMail(_notificationSetting);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Send notification email failed. error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Gets the current notification engine singleton instance.
        /// </summary>
        /// <value>The current notification engine instance.</value>
        public static NotificationEngine Current
        {
            get { return NotificationEngine.instance; }
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {
            // Only the flag is set; the loop exits at its next check and does not signal the wait
            // handle.
            _isRunning = false;
        }

        /// <summary>
        /// Updates the config.
        /// </summary>
        /// <param name="info">The info.</param>
        public void UpdateConfig(Notification info)
        {
            lock (_syncRoot)
            {
                _notificationSetting = info;
            }
        }

        /// <summary>
        /// Adds the notification item.
        /// </summary>
        /// <param name="notificationItem">The notification item.</param>
        /// <returns>true : add success, false : add failed.</returns>
        public bool AddNotificationItem(NotificationItem notificationItem)
        {
            // check if item is required to be sent.
            if (!notificationItem.RequireSend)
            {
                // Items that need not send are never queued.
                return false;
            }

            _notificationQueue.Enqueue(notificationItem);
            // Wakes the worker immediately instead of waiting for the timeout.
            _waitSignal.Set();
            return true;
        }

        /// <summary>
        /// Gets Notification Setting
        /// </summary>
        /// <value>The notification setting.</value>
        public Notification NotificationSetting
        {
            get { return _notificationSetting; }
        }

        /// <summary>
        /// Gets the signature outdated days.
        /// </summary>
        /// <value>The signature outdated days.</value>
        public int SignatureOutdatedDays
        {
            get 
            {
                // The default is 2 days; if the alert has several SignatureOutdated parameters,
                // the last parseable one wins.
                int days = 2;
                foreach (Alert alert in _notificationSetting.AlertList)
                {
                    if (alert.AlertType == (long)SCHelper.AlertTypeEnum.SOLSALIX_MELRETRO_Signature_Update_Failure)
                    {
                        foreach (Parameter parameter in alert.Parameters)
                        {
                            if (parameter.Name == "SignatureOutdated")
                            {
                                int parsedDays;
                                if (Int32.TryParse(parameter.Value, out parsedDays))
                                {
                                    days = parsedDays;
                                }
                                else
                                {
                                    // A bad value is logged and the default or an earlier value is
                                    // kept.
                                    Logger.Instance.Error("Failed to parse SignatureOutdated in database, value: {0}", parameter.Value);
                                }
                            }
                        }
                    }
                }
                return days;
            }
        }

        /// <summary>
        /// Gets the server host.
        /// </summary>
        /// <value>The server host.</value>
        public string ServerHost
        {
            get { return _serverHost; }
        }

        /// <summary>
        /// Gets the server domain.
        /// </summary>
        /// <value>The server domain.</value>
        public string ServerDomain
        {
            get { return _serverDomain; }
        }

        /// <summary>
        /// Gets the server IP.
        /// </summary>
        /// <value>The server IP.</value>
        public string ServerIP
        {
            get { return _serverIP; }
        }
    }
}
