using System.Collections.Generic;

namespace SC.Common.SCHelper
{
    /// <summary>
    /// The kinds of e-mail alert. The number is stored in Alert.AlertType and names the mail
    /// templates EMAIL_NOTIFICATION_{number}_SUBJECT and _CONTENT, so members keep their numbers.
    /// </summary>
    public enum AlertTypeEnum
    {
        Server_start = 1,
        Server_address_changed = 2,
        Client_push_install_or_uninstall = 3,
        DATABASE_SIZE_LIMIT = 4,

        /// <summary>
        /// The signature database is older than the "SignatureOutdated" parameter (days).
        /// </summary>
        SOLSALIX_MELRETRO_Signature_Update_Failure = 5,
        SOLSALIX_Protection_Status_Changed = 6,
        SOLSALIX_Threat_detected = 7,
        MBAE_POLICY_ENABLED_CHANGED = 8,
        MBAE_THREAT_DETECTED = 9,
        MELRETRO_Protection_Status_Changed = 10,
        MELRETRO_Threat_detected = 11
    }

    /// <summary>
    /// The set of alert types that are switched on. The engine refills it while timer threads read
    /// it, so every access takes the lock.
    /// </summary>
    public class AlertCollection
    {
        private readonly HashSet<long> _alertTypes = new HashSet<long>();

        /// <summary>
        /// Empties the set.
        /// </summary>
        public void Clear()
        {
            lock (_alertTypes)
            {
                _alertTypes.Clear();
            }
        }

        /// <summary>
        /// Adds an alert type by its number (Alert.AlertType).
        /// </summary>
        public void AddAlert(long alertType)
        {
            lock (_alertTypes)
            {
                _alertTypes.Add(alertType);
            }
        }

        /// <summary>
        /// Whether the alert type was added.
        /// </summary>
        public bool Contains(AlertTypeEnum alertType)
        {
            lock (_alertTypes)
            {
                return _alertTypes.Contains((long)alertType);
            }
        }
    }
}
