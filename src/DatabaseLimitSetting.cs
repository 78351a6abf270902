using System;
using System.Configuration;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// DatabaseLimitSetting
    /// </summary>
    [Serializable]
    public class DatabaseLimitSetting
    {
        /// <summary>
        /// Gets or sets the alert maximum database limit.
        /// </summary>
        /// <value>The alert maximum database limit.</value>
        public Int64 AlertMaxDatabaseLimit { get; set; }
        /// <summary>
        /// Gets or sets the alert maximum database threshold.
        /// </summary>
        /// <value>The alert maximum database threshold.</value>
        public Int32 AlertMaxDatabaseThreshold { get; set; }

        /// <summary>
        /// Prevents a default instance of the <see cref="DatabaseLimitSetting" /> class from being created.
        /// </summary>
        private DatabaseLimitSetting()
        {
            // 10737418240 bytes is 10 × 1024³, that is 10 GiB.
            AlertMaxDatabaseLimit = 10737418240L;
            AlertMaxDatabaseThreshold = 70;
        }

        /// <summary>
        /// Gets the current database limit.
        /// </summary>
        /// <returns>DatabaseLimitSetting.</returns>
        public static DatabaseLimitSetting GetCurrentDatabaseLimit()
        {
            // A value that fails to parse is logged and the default is kept; an empty or missing
            // key is kept silently.
            DatabaseLimitSetting setting = new DatabaseLimitSetting();
            String value = ConfigurationManager.AppSettings["AlertMaxDatabaseLimit"];
            if (!String.IsNullOrEmpty(value))
            {
                Int64 result;
                if (Int64.TryParse(value, out result))
                {
                    setting.AlertMaxDatabaseLimit = result;
                }
                else
                {
                    SC.Common.Logger.Instance.Error("Failed to parse AlertMaxDatabaseLimit in config file, value: {0}", value);
                }
            }

            value = ConfigurationManager.AppSettings["AlertMaxDatabaseThreshold"];
            if (!String.IsNullOrEmpty(value))
            {
                Int32 result;
                if (Int32.TryParse(value, out result))
                {
                    setting.AlertMaxDatabaseThreshold = result;
                }
                else
                {
                    SC.Common.Logger.Instance.Error("Failed to parse AlertMaxDatabaseThreshold in config file, value: {0}", value);
                }
            }

            return setting;
        }
    }
}
