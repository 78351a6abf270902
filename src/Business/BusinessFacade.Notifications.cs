using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Notification, threshold and syslog settings.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// One serializer for Notification, made once and shared by every GetNotificationInfo call.
        /// </summary>
        private static readonly XmlSerializer NotificationSerializer = new XmlSerializer(typeof(Notification));

        /// <summary>
        /// The stored notification settings, or null when none are stored.
        /// </summary>
        public Notification GetNotificationInfo()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // The settings live in the single row x_ID 1, the same row SetNotificationInfo
                // writes.
                string content = connection.QuerySingleOrDefault<string>(
                    "SELECT \"NotificationContent\" FROM \"Notification\" WHERE \"x_ID\" = 1");
                // QuerySingleOrDefault gives null when the row is missing, and a NULL column gives
                // null too.
                if (content == null)
                {
                    return null;
                }

                // The XML is what SetNotificationInfo stored, so the SMTP password in it is still
                // encrypted.
                var info = (Notification)NotificationSerializer.Deserialize(new StringReader(content));
                // The SMTP password is stored encrypted with AESEncryption's own key.
                info.EmailNotification.SmtpServer.Password = new AESEncryption().Decrypt(info.EmailNotification.SmtpServer.Password);
                return info;
            }
        }

        /// <summary>
        /// Stores the notification settings.
        /// </summary>
        public void SetNotificationInfo(Notification info)
        {
            // The password is encrypted on the value Clone returns, not on info itself, and that
            // value is what gets serialized.
            Notification stored = Notification.Clone(info);
            stored.EmailNotification.SmtpServer.Password = new AESEncryption().Encrypt(stored.EmailNotification.SmtpServer.Password);
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Upsert on x_ID: the first save inserts row 1 and later saves replace its
                // content. ON CONFLICT needs a unique index on x_ID.
                connection.Execute(
                    "INSERT INTO \"Notification\" (\"x_ID\", \"NotificationContent\") VALUES (1, @content) " +
                    "ON CONFLICT (\"x_ID\") DO UPDATE SET \"NotificationContent\" = EXCLUDED.\"NotificationContent\"",
                    new { content = ParseObjectHelper.XMLSerializeObject(stored) });
            }
        }

        /// <summary>
        /// The threat-detected threshold of the product (never null: the defaults when none is stored).
        /// </summary>
        public ThreatDetectedThreshold GetThreatDetectedThreshold(AlertProducts product)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // One row per product. With no row, the defaults 60, 20, 3600 and 10 are returned
                // but not stored, so a later Set inserts the product's row.
                return connection.QuerySingleOrDefault<ThreatDetectedThreshold>(
                    "SELECT \"MinAlertInterval\", \"MaxEventDisplayedPerAlert\", \"TrunkPeriod\", \"MaxAlertPerTrunk\" " +
                    "FROM \"ThreatDetectedThreshold\" WHERE \"Product\" = @product", new { product = (int)product })
                    ?? new ThreatDetectedThreshold { MinAlertInterval = 60, MaxEventDisplayedPerAlert = 20, TrunkPeriod = 3600, MaxAlertPerTrunk = 10 };
            }
        }

        /// <summary>
        /// Stores the threat-detected threshold of the product.
        /// </summary>
        public void SetThreatDetectedThreshold(ThreatDetectedThreshold threshold, AlertProducts product)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // The product's enum number is the conflict key, so each product keeps exactly one
                // threshold row.
                connection.Execute(
                    "INSERT INTO \"ThreatDetectedThreshold\" (\"Product\", \"MinAlertInterval\", \"MaxEventDisplayedPerAlert\", \"TrunkPeriod\", \"MaxAlertPerTrunk\") " +
                    "VALUES (@Product, @MinAlertInterval, @MaxEventDisplayedPerAlert, @TrunkPeriod, @MaxAlertPerTrunk) " +
                    "ON CONFLICT (\"Product\") DO UPDATE SET \"MinAlertInterval\" = EXCLUDED.\"MinAlertInterval\", " +
                    "\"MaxEventDisplayedPerAlert\" = EXCLUDED.\"MaxEventDisplayedPerAlert\", \"TrunkPeriod\" = EXCLUDED.\"TrunkPeriod\", " +
                    "\"MaxAlertPerTrunk\" = EXCLUDED.\"MaxAlertPerTrunk\"",
                    new
                    {
                        Product = (int)product,
                        threshold.MinAlertInterval,
                        threshold.MaxEventDisplayedPerAlert,
                        threshold.TrunkPeriod,
                        threshold.MaxAlertPerTrunk
                    });
            }
        }

        /// <summary>
        /// The stored syslog settings, or null when none are stored.
        /// </summary>
        public SyslogConfiguration GetSyslogConfiguration()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Single row x_ID 1. The result is null until SetSyslogConfiguration has inserted
                // that row.
                return connection.QuerySingleOrDefault<SyslogConfiguration>(
                    "SELECT \"Enabled\", \"ServerAddress\", \"Port\", \"Protocol\", \"PayloadFormat\", \"Facility\", \"Severity\", \"ApplicationName\" " +
                    "FROM \"SyslogConfiguration\" WHERE \"x_ID\" = 1");
            }
        }

        /// <summary>
        /// Stores the syslog settings.
        /// </summary>
        public void SetSyslogConfiguration(SyslogConfiguration configuration)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Enum values are written as their numbers, which Dapper maps back into the enums
                // when the row is read.
                connection.Execute(
                    "INSERT INTO \"SyslogConfiguration\" (\"x_ID\", \"Enabled\", \"ServerAddress\", \"Port\", \"Protocol\", \"PayloadFormat\", \"Facility\", \"Severity\", \"ApplicationName\") " +
                    "VALUES (1, @Enabled, @ServerAddress, @Port, @Protocol, @PayloadFormat, @Facility, @Severity, @ApplicationName) " +
                    "ON CONFLICT (\"x_ID\") DO UPDATE SET \"Enabled\" = EXCLUDED.\"Enabled\", \"ServerAddress\" = EXCLUDED.\"ServerAddress\", " +
                    "\"Port\" = EXCLUDED.\"Port\", \"Protocol\" = EXCLUDED.\"Protocol\", \"PayloadFormat\" = EXCLUDED.\"PayloadFormat\", " +
                    "\"Facility\" = EXCLUDED.\"Facility\", \"Severity\" = EXCLUDED.\"Severity\", \"ApplicationName\" = EXCLUDED.\"ApplicationName\"",
                    new
                    {
                        configuration.Enabled,
                        configuration.ServerAddress,
                        configuration.Port,
                        Protocol = (int)configuration.Protocol,
                        PayloadFormat = (int)configuration.PayloadFormat,
                        Facility = (short?)configuration.Facility,
                        Severity = (short?)configuration.Severity,
                        configuration.ApplicationName
                    });
            }
        }
    }
}
