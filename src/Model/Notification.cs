using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using SC.Common.Syslog;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// The e-mail notification settings: the global switch, the alerts and the mail settings.
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// Empty settings with every part present.
        /// </summary>
        public Notification()
        {
            AlertList = new List<Alert>();
            EmailNotification = new EmailNotification();
        }

        /// <summary>Notifications on.</summary>
        public bool IsEnabled { get; set; }

        /// <summary>The alerts and their settings.</summary>
        public List<Alert> AlertList { get; set; }

        /// <summary>Mail settings.</summary>
        public EmailNotification EmailNotification { get; set; }

        /// <summary>
        /// A deep copy (null for null), so the copy can be changed without touching the source.
        /// </summary>
        public static Notification Clone(Notification source)
        {
            if (source == null)
            {
                return null;
            }

            XmlSerializer serializer = new XmlSerializer(typeof(Notification));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.Serialize(stream, source);
                stream.Position = 0;
                return (Notification)serializer.Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// Who gets the mails and how they are sent.
    /// </summary>
    public class EmailNotification
    {
        /// <summary>
        /// Empty settings with every part present.
        /// </summary>
        public EmailNotification()
        {
            EmailFormat = new EmailFormat();
            SmtpServer = new SmtpServer();
        }

        /// <summary>Recipients, separated by ';'.</summary>
        public string Recipients { get; set; }

        /// <summary>Sender and subject.</summary>
        public EmailFormat EmailFormat { get; set; }

        /// <summary>The SMTP server.</summary>
        public SmtpServer SmtpServer { get; set; }
    }

    /// <summary>
    /// Sender and subject of the mails.
    /// </summary>
    public class EmailFormat
    {
        /// <summary>Sender address.</summary>
        public string SenderEmail { get; set; }

        /// <summary>Sender name; empty for the address only.</summary>
        public string SenderName { get; set; }

        /// <summary>Text put before every subject.</summary>
        public string SubjectPrefix { get; set; }
    }

    /// <summary>
    /// The SMTP server the mails go through.
    /// </summary>
    public class SmtpServer
    {
        /// <summary>Host.</summary>
        public string Server { get; set; }

        /// <summary>Port.</summary>
        public int Port { get; set; }

        /// <summary>Log on with UserName and Password.</summary>
        public bool AuthenticationRequired { get; set; }

        /// <summary>User name.</summary>
        public string UserName { get; set; }

        /// <summary>Password (plain text in memory).</summary>
        public string Password { get; set; }

        /// <summary>Use SSL/STARTTLS.</summary>
        public bool SecureConnectionRequired { get; set; }
    }

    /// <summary>
    /// One alert kind and its settings.
    /// </summary>
    public class Alert
    {
        /// <summary>
        /// An alert with no parameters (the senders read the list without a null check).
        /// </summary>
        public Alert()
        {
            Parameters = new List<Parameter>();
        }

        /// <summary>The alert kind: the number of an AlertTypeEnum value.</summary>
        public long AlertType { get; set; }

        /// <summary>Alert on.</summary>
        public bool IsEnabled { get; set; }

        /// <summary>Named settings of the alert.</summary>
        public List<Parameter> Parameters { get; set; }
    }

    /// <summary>
    /// A named setting of an alert.
    /// </summary>
    public class Parameter
    {
        /// <summary>Name.</summary>
        public string Name { get; set; }

        /// <summary>Value.</summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// How threat alerts of one product are batched and limited.
    /// </summary>
    public class ThreatDetectedThreshold
    {
        /// <summary>Seconds between two checks for new threats.</summary>
        public int MinAlertInterval { get; set; }

        /// <summary>Most threats listed in one mail.</summary>
        public int MaxEventDisplayedPerAlert { get; set; }

        /// <summary>Length in seconds of the period that MaxAlertPerTrunk limits.</summary>
        public int TrunkPeriod { get; set; }

        /// <summary>Most mails per period.</summary>
        public int MaxAlertPerTrunk { get; set; }
    }

    /// <summary>
    /// Where and how application events go to a syslog server.
    /// </summary>
    public class SyslogConfiguration
    {
        /// <summary>Sending on.</summary>
        public bool Enabled { get; set; }

        /// <summary>Syslog server.</summary>
        public string ServerAddress { get; set; }

        /// <summary>Port.</summary>
        public int? Port { get; set; }

        /// <summary>Transport.</summary>
        public SyslogProtocol Protocol { get; set; }

        /// <summary>Message format.</summary>
        public SyslogPayloadFormat PayloadFormat { get; set; }

        /// <summary>Syslog facility.</summary>
        public byte? Facility { get; set; }

        /// <summary>Syslog severity.</summary>
        public byte? Severity { get; set; }

        /// <summary>Application name in the messages.</summary>
        public string ApplicationName { get; set; }
    }
}
