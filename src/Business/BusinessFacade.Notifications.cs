using System;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Notification, threshold and syslog settings.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// The stored notification settings, or null when none are stored.
        /// </summary>
        public Notification GetNotificationInfo()
        {
            throw new NotImplementedException("#13");
        }

        /// <summary>
        /// Stores the notification settings.
        /// </summary>
        public void SetNotificationInfo(Notification info)
        {
            throw new NotImplementedException("#13");
        }

        /// <summary>
        /// The threat-detected threshold of the product (never null).
        /// </summary>
        public ThreatDetectedThreshold GetThreatDetectedThreshold(AlertProducts product)
        {
            throw new NotImplementedException("#13");
        }

        /// <summary>
        /// Stores the threat-detected threshold of the product.
        /// </summary>
        public void SetThreatDetectedThreshold(ThreatDetectedThreshold threshold, AlertProducts product)
        {
            throw new NotImplementedException("#13");
        }

        /// <summary>
        /// The stored syslog settings, or null when none are stored.
        /// </summary>
        public SyslogConfiguration GetSyslogConfiguration()
        {
            throw new NotImplementedException("#13");
        }

        /// <summary>
        /// Stores the syslog settings.
        /// </summary>
        public void SetSyslogConfiguration(SyslogConfiguration configuration)
        {
            throw new NotImplementedException("#13");
        }
    }
}
