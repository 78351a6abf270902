using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SC.Common;
using DALRITRO.Server.Model;
using DALRITRO.Server.DataAccess;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a notification sender class to send a mail
    /// </summary>
    internal abstract class NotificationSender
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationSender" /> class.
        /// </summary>
        public NotificationSender()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationSender" /> class.
        /// </summary>
        /// <param name="alertType">Type of the alert.</param>
        /// <param name="adminEventCategory">The admin event category.</param>
        /// <param name="adminEvent">The admin event.</param>
        /// <param name="serverHost">The server host.</param>
        /// <param name="serverDomain">The server domain.</param>
        /// <param name="serverIP">The server IP.</param>
        /// <param name="logMessage">The log message.</param>
        public NotificationSender(SCHelper.AlertTypeEnum alertType,
            AdminEventCategoryEnum adminEventCategory,
            AdminEventEnum? adminEvent,
            string serverHost,
            string serverDomain,
            string serverIP,
            string logMessage)
        {
            InitNotificationSender(alertType, adminEventCategory, adminEvent, serverHost, serverDomain, serverIP, logMessage);
        }

        /// <summary>
        /// Initializes the notification sender.
        /// </summary>
        /// <param name="alertType">Type of the alert.</param>
        /// <param name="adminEventCategory">The admin event category.</param>
        /// <param name="adminEvent">The admin event.</param>
        /// <param name="serverHost">The server host.</param>
        /// <param name="serverDomain">The server domain.</param>
        /// <param name="serverIP">The server IP.</param>
        /// <param name="logMessage">The log message.</param>
        public void InitNotificationSender(SCHelper.AlertTypeEnum alertType,
            AdminEventCategoryEnum adminEventCategory,
            AdminEventEnum? adminEvent,
            string serverHost,
            string serverDomain,
            string serverIP,
            string logMessage)
        {
            _alertType = alertType;
            _adminEventCategory = adminEventCategory;
            _adminEvent = adminEvent;
            _serverHost = serverHost;
            _serverDomain = serverDomain;
            _serverIP = serverIP;
            _logMessage = logMessage;
        }

        /// <summary>
        /// Determines whether [is enabled] [the specified notification setting].
        /// </summary>
        /// <param name="notificationSetting">The notification setting.</param>
        /// <returns>true is enabled; otherwise, false</returns>
        public bool IsEnabled(Notification notificationSetting)
        {
            // An alert counts only when the global switch and that alert's own flag are both on.
            if (notificationSetting == null)
            {
                return false;
            }

            if (!notificationSetting.IsEnabled)
            {
                return false;
            }

            if (notificationSetting.AlertList == null)
            {
                return false;
            }

            foreach (Alert alert in notificationSetting.AlertList)
            {
                if (alert.AlertType == (long)_alertType)
                {
                    return alert.IsEnabled;
                }
            }

            return false;
        }

        /// <summary>
        /// Prepares the send mail.
        /// </summary>
        /// <param name="notificationSetting">The notification setting.</param>
        public void PrepareSendMail(Notification notificationSetting)
        {
            _notificationSetting = notificationSetting;
            // The enabled alerts are rebuilt on every call so that config changes take effect for
            // shared singleton senders.
            _enabledAlertList.Clear();
            if (notificationSetting.IsEnabled && notificationSetting.AlertList != null)
            {
                foreach (Alert alert in notificationSetting.AlertList)
                {
                    if (alert.IsEnabled)
                    {
                        _enabledAlertList.AddAlert(alert.AlertType);
                    }
                }
            }

            _senderEmail = notificationSetting.EmailNotification.EmailFormat.SenderEmail;
            _recipients = notificationSetting.EmailNotification.Recipients;

            if (!string.IsNullOrEmpty(notificationSetting.EmailNotification.EmailFormat.SenderName))
            {
                _senderName = notificationSetting.EmailNotification.EmailFormat.SenderName;
            }
            else
            {
                // An empty sender name is stored as null so that only the e-mail address is used.
                _senderName = null;
            }
            _subjectPrefix = notificationSetting.EmailNotification.EmailFormat.SubjectPrefix;

            _username = notificationSetting.EmailNotification.SmtpServer.UserName;
            _password = notificationSetting.EmailNotification.SmtpServer.Password;
            _smtpServer = notificationSetting.EmailNotification.SmtpServer.Server;
            _smtpPort = notificationSetting.EmailNotification.SmtpServer.Port;
            _authenticationRequired = notificationSetting.EmailNotification.SmtpServer.AuthenticationRequired;
            _enableSSL = notificationSetting.EmailNotification.SmtpServer.SecureConnectionRequired;
        }

        /// <summary>
        /// Sends the mail.
        /// </summary>
        public void SendMail()
        {
            // The check uses the settings from the last PrepareSendMail, so timer callbacks
            // respect config changes made since then.
            if (!_notificationSetting.IsEnabled || !_enabledAlertList.Contains(_alertType))
            {
                return;
            }

            // Send notification
            Logger.Instance.Info(String.Format("Send {0} email starting.", _logMessage));

            // The subject is the prefix plus a space and the template subject, for example "Draberia
            // Alert: <subject>".
            Utility.SendMail(_senderEmail, _senderName, _recipients, String.Format("{0} {1}", _subjectPrefix, GetAlertSubject()), CreateEmailContent(),
                _smtpServer, _smtpPort, _authenticationRequired, _username, _password, _enableSSL);

            Logger.Instance.Info(String.Format("Send {0} email completed.", _logMessage));
        }

        /// <summary>
        /// Sends the mail.
        /// </summary>
        /// <param name="notificationSetting">The notification setting.</param>
        public virtual void SendMail(Notification notificationSetting)
        {
            // When the global switch is off, nothing is prepared, so stored settings stay as they
            // were.
            if (!notificationSetting.IsEnabled)
            {
                return;
            }

            PrepareSendMail(notificationSetting);
            
            this.SendMail();
        }

        /// <summary>
        /// Gets the alert subject.
        /// </summary>
        protected virtual string GetAlertSubject()
        {
            // A per-alert "MsgSubject" parameter overrides the resource default.
            long alertType = (long)_alertType;
            foreach (Alert alert in _notificationSetting.AlertList)
            {
                if (alert.AlertType == alertType)
                {
                    for (int i = 0; i < alert.Parameters.Count; i++)
                    {
                        if (alert.Parameters[i].Name == "MsgSubject")
                        {
                            return alert.Parameters[i].Value;
                        }
                    }
                }
            }
            
            // use default resource

            Logger.Instance.Debug(String.Format("Send mail alertType: {0}", alertType));
            // The resource key uses the numeric alert value, for example
            // "EMAIL_NOTIFICATION_5_SUBJECT" for alert type 5.
            return GlobalStrings.ResourceManager.GetString(String.Format("EMAIL_NOTIFICATION_{0}_SUBJECT", alertType.ToString()), GlobalStrings.Culture);
        }

        /// <summary>
        /// Gets the alert content.
        /// </summary>
        protected virtual string GetAlertContent()
        {
            // A "MsgContent" parameter overrides the resource default; the same numeric-key
            // fallback applies.
            long alertType = (long)_alertType;
            foreach (Alert alert in _notificationSetting.AlertList)
            {
                if (alert.AlertType == alertType)
                {
                    for (int i = 0; i < alert.Parameters.Count; i++)
                    {
                        if (alert.Parameters[i].Name == "MsgContent")
                        {
                            return alert.Parameters[i].Value;
                        }
                    }
                }
            }
            
            return GlobalStrings.ResourceManager.GetString(String.Format("EMAIL_NOTIFICATION_{0}_CONTENT", alertType.ToString()), GlobalStrings.Culture);
        }

        /// <summary>
        /// Creates the email content.
        /// </summary>
        /// <returns>the email content</returns>
        protected virtual string CreateEmailContent()
        {
            StringBuilder emailContent = new StringBuilder();

            emailContent.AppendLine("Draberia Management Server Notification");
            emailContent.AppendLine("--------------------------------------------");
            emailContent.AppendLine();
            emailContent.AppendLine(String.Format("Alert Time: {0}", DateTime.Now));
            emailContent.AppendLine(String.Format("Server Hostname: {0}", _serverHost));
            emailContent.AppendLine(String.Format("Server Domain/Workgroup: {0}", _serverDomain));
            emailContent.AppendLine(String.Format("Server IP: {0}", _serverIP));
            emailContent.AppendLine(String.Format("Notification Catalog: {0}", SCHelper.EnumHelper.GetEnumDescription(_adminEventCategory)));
            // Subclasses customize only the description; the header and footer are always the
            // same.
            emailContent.AppendLine(string.Format("Description:{0}{1}", Environment.NewLine, CreateDescription()));
            emailContent.AppendLine();
            emailContent.AppendLine("--------------------------------------------");
            emailContent.AppendLine("Comment: This email was generated by Draberia Management Server. Please do not reply to this message.");

            return emailContent.ToString();
        }

        /// <summary>
        /// Creates the description.
        /// </summary>
        /// <returns>the description</returns>
        protected virtual string CreateDescription()
        {
            return GetAlertContent();
        }

        /// <summary>
        /// Creates the threat detail description.
        /// </summary>
        /// <param name="maxDisplayRecords">The max display records.</param>
        /// <param name="threats">The threats.</param>
        protected string CreateThreatDetailDescription(int maxDisplayRecords, List<string> threats)
        {
            // Shows the first half and last half of the list with "..." in between; an odd maximum
            // gives the head one extra line. For example, a maximum of 5 over 10 entries shows
            // lines 1 to 3, "...", then lines 9 and 10.
            int halfMaxDisplayCount = maxDisplayRecords / 2;
            int headCount;
            int tailCount;
            int threatsCount = threats.Count;
            headCount = maxDisplayRecords % 2 == 0 ? halfMaxDisplayCount : halfMaxDisplayCount + 1;
            tailCount = halfMaxDisplayCount;

            int i = 0;
            StringBuilder result = new StringBuilder(Environment.NewLine);
            foreach (string threat in threats)
            {
                i++;
                // When the list fits within the maximum, every line is shown and no ellipsis is
                // added.
                if (headCount >= i || i > threatsCount - tailCount)
                {
                    result.AppendLine(threat);
                }
                else if (i == headCount + 1)
                {
                    result.AppendLine("...");
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// The mail sender and smtp settings
        /// </summary>
        protected string _senderName;
        protected string _senderEmail;
        protected string _recipients;
        protected string _subjectPrefix;
        protected string _username;
        protected string _password;
        protected string _smtpServer;
        protected bool _authenticationRequired;
        protected bool _enableSSL;
        protected int _smtpPort;

        /// <summary>
        /// notification setting
        /// </summary>
        protected Notification _notificationSetting;

        /// <summary>
        /// the enabled alert list
        /// </summary>
        protected SCHelper.AlertCollection _enabledAlertList = new SCHelper.AlertCollection();

        /// <summary>
        /// The alert type
        /// </summary>
        private SCHelper.AlertTypeEnum _alertType;

        /// <summary>
        /// The admin event category
        /// </summary>
        private AdminEventCategoryEnum _adminEventCategory;

        /// <summary>
        /// The admin event
        /// </summary>
        private AdminEventEnum? _adminEvent;

        /// <summary>
        /// The server host
        /// </summary>
        private string _serverHost;

        /// <summary>
        /// The server domain
        /// </summary>
        private string _serverDomain;

        /// <summary>
        /// The server IP
        /// </summary>
        private string _serverIP;

        /// <summary>
        /// The log message
        /// </summary>
        private string _logMessage;
    }
}
