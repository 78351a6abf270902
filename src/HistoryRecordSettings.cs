using System;
using System.Configuration;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// HistoryRecordSettings
    /// </summary>
    [Serializable]
    public class HistoryRecordSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether [is auto clear log].
        /// </summary>
        /// <value><c>true</c> if [auto clear log]; otherwise, <c>false</c>.</value>
        public bool IsAutoClearLog { get; set; }
        /// <summary>
        /// Gets or sets the data kept days.
        /// </summary>
        /// <value>The data kept days.</value>
        public int DataKeptDays { get; set; }
        /// <summary>
        /// Gets or sets the system logs kept days.
        /// </summary>
        /// <value>The system logs kept days.</value>
        public int SystemLogsKeptDays { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [is auto clear client].
        /// </summary>
        /// <value><c>true</c> if [auto clear client]; otherwise, <c>false</c>.</value>
        public bool IsAutoClearClient { get; set; }
        /// <summary>
        /// Gets or sets the clients kept days.
        /// </summary>
        /// <value>The clients kept days.</value>
        public int ClientsKeptDays { get; set; }
        /// <summary>
        /// Gets or sets the clear time.
        /// </summary>
        /// <value>The clear time.</value>
        public int ClearTime { get; set; }

        /// <summary>
        /// Prevents a default instance of the <see cref="HistoryRecordSettings" /> class from being created.
        /// </summary>
        private HistoryRecordSettings()
        {
            // Defaults stand whenever a key is missing, empty or fails its check in
            // GetCurrentSettings.
            this.IsAutoClearLog = false;
            this.DataKeptDays = 365;
            this.SystemLogsKeptDays = 30;
            this.IsAutoClearClient = true;
            this.ClientsKeptDays = 30;
            this.ClearTime = 0;
        }

        /// <summary>
        /// Gets the current settings.
        /// </summary>
        /// <returns>HistoryRecordSettings.</returns>
        public static HistoryRecordSettings GetCurrentSettings()
        {
            // Each key is read on its own, so one bad value keeps its default without affecting
            // the others.
            HistoryRecordSettings settings = new HistoryRecordSettings();
            String value = ConfigurationManager.AppSettings["AutoClearLogs"];
            if (!String.IsNullOrEmpty(value))
            {
                bool result;
                if (bool.TryParse(value, out result))
                {
                    settings.IsAutoClearLog = result;
                }
            }

            value = ConfigurationManager.AppSettings["LogsKeptDays"];
            if (!String.IsNullOrEmpty(value))
            {
                int result;
                // Reading accepts 1 to 3650 days here, but SaveSettings rejects anything above
                // 365, so a value such as 400 read from the file cannot be saved back unchanged.
                if (int.TryParse(value, out result) && result > 0 && result <= 3650)
                {
                    settings.DataKeptDays = result;
                }
            }

            value = ConfigurationManager.AppSettings["SystemLogsKeptDays"];
            if (!String.IsNullOrEmpty(value))
            {
                int result;
                if (int.TryParse(value, out result) && result > 0 && result <= 365)
                {
                    settings.SystemLogsKeptDays = result;
                }
            }

            value = ConfigurationManager.AppSettings["ClearLogsTime"];
            if (!String.IsNullOrEmpty(value))
            {
                int result;
                // Hour of day, 0 to 23; for example "24" or "-1" leaves the default 0.
                if (int.TryParse(value, out result) && result >= 0 && result < 24)
                {
                    settings.ClearTime = result;
                }
            }

            value = ConfigurationManager.AppSettings["AutoClearOfflineClient"];
            if (!String.IsNullOrEmpty(value))
            {
                bool result;
                if (Boolean.TryParse(value, out result))
                {
                    settings.IsAutoClearClient = result;
                }
            }
            
            value = ConfigurationManager.AppSettings["InactiveDays"];
            if (!String.IsNullOrEmpty(value))
            {
                int result;
                // 0 or a negative value keeps the default; SaveSettings only accepts 1 to 365.
                if (int.TryParse(value, out result) && result > 0)
                {
                    settings.ClientsKeptDays = result;
                }
            }

            return settings;
        }

        /// <summary>
        /// Saves the settings.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public static void SaveSettings(HistoryRecordSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // All checks run before the file is opened, so an invalid setting leaves the file
            // untouched.
            if (settings.DataKeptDays <= 0 || settings.DataKeptDays > 365)
            {
                throw new ArgumentOutOfRangeException("DataKeptDays", "The days of log/report data kept is invalid. Valid values are integers in the range of 1 - 365.");
            }

            if (settings.ClearTime < 0 || settings.ClearTime > 23)
            {
                throw new ArgumentOutOfRangeException("ClearTime", "The time is invalid.");
            }

            if (settings.SystemLogsKeptDays <= 0 || settings.SystemLogsKeptDays > 365)
            {
                throw new ArgumentOutOfRangeException("SystemLogsKept", "The days of system log data kept is invalid. Valid values are integers in the range of 1 - 365.");
            }

            if (settings.ClientsKeptDays <= 0 || settings.ClientsKeptDays > 365)
            {
                throw new ArgumentOutOfRangeException("InactiveDays", "The days of offline client kept is invalid. Valid values are integers in the range of 1 - 365.");
            }

            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The indexer returns null for a key absent from the file, so each of these keys must
            // already exist in appSettings or this line throws.
            config.AppSettings.Settings["AutoClearLogs"].Value = settings.IsAutoClearLog.ToString();
            config.AppSettings.Settings["LogsKeptDays"].Value = settings.DataKeptDays.ToString();
            config.AppSettings.Settings["SystemLogsKeptDays"].Value = settings.SystemLogsKeptDays.ToString();
            config.AppSettings.Settings["AutoClearOfflineClient"].Value = settings.IsAutoClearClient.ToString();
            config.AppSettings.Settings["InactiveDays"].Value = settings.ClientsKeptDays.ToString();
            config.AppSettings.Settings["ClearLogsTime"].Value = settings.ClearTime.ToString();
            // Modified mode writes only the changed values back to the executable's config file.
            config.Save(ConfigurationSaveMode.Modified);

            // Without this refresh, later AppSettings reads keep returning the cached values from
            // before the save.
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
