using System.Collections.Generic;
using System.IO;

namespace SC.Common
{
    /// <summary>
    /// Settings of the service kept in its own config file (DALRITRO.Server.WindowsService.exe.config in the given
    /// folder), appSettings "ConsoleSessionTimeout" (seconds, default 1800) and "ForceClients" (default false).
    /// Read from the file on every call; a missing file or key gives the default.
    /// </summary>
    public class ServiceConfigFileHelper
    {
        private const string ConfigFileName = "DALRITRO.Server.WindowsService.exe.config";
        private const string ConsoleSessionTimeoutKey = "ConsoleSessionTimeout";
        private const string ForceClientsKey = "ForceClients";
        private const int DefaultConsoleSessionTimeout = 1800;

        private readonly string _filePath;

        /// <summary>
        /// Helper for the config file in the service's folder.
        /// </summary>
        public ServiceConfigFileHelper(string directory)
        {
            _filePath = Path.Combine(directory, ConfigFileName);
        }

        /// <summary>
        /// Idle time in seconds after which a console session ends.
        /// </summary>
        public int GetConsoleSessionTimeout()
        {
            int seconds;
            return int.TryParse(Read(ConsoleSessionTimeoutKey), out seconds) && seconds > 0 ? seconds : DefaultConsoleSessionTimeout;
        }

        /// <summary>
        /// Stores the console session timeout in seconds.
        /// </summary>
        public void SetConsoleSessionTimeout(int seconds)
        {
            new ConfigFileHelper(_filePath, true).SetAppSetting(ConsoleSessionTimeoutKey, seconds.ToString());
        }

        /// <summary>
        /// Whether agents are made to use the new server address even when it could not be checked.
        /// </summary>
        public bool GetForceClients()
        {
            bool force;
            return bool.TryParse(Read(ForceClientsKey), out force) && force;
        }

        /// <summary>
        /// Stores the force-clients flag.
        /// </summary>
        public void SetForceClients(bool force)
        {
            new ConfigFileHelper(_filePath, true).SetAppSetting(ForceClientsKey, force.ToString());
        }

        private string Read(string key)
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }
            var settings = new Dictionary<string, string> { { key, null } };
            new ConfigFileHelper(_filePath, false).GetAppSettings(settings);
            return settings[key];
        }
    }
}
