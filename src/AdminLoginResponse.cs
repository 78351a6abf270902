/*
 * Serializable data returned after an administrator logs in: the new session ID, the admin's
 * details, license information keyed by license type, server addresses and aliases, the web port
 * and the OSChanged flag.
 */
using System;
using SC.Common.SCHelper;
using DALRITRO.Server.Model;
using SC.Common.Collections;

namespace DALRITRO.Server.WindowsService
{
    [Serializable]
    public class AdminLoginResponse
    {
        public string SessionID { get; set; }
        public AdminInfo Admin { get; set; }
        public SerializableDictionary<LicenseTypeEnum, ProductLicenseInfo> LicenseInfo { get; set; }
        public string ListenerAddress { get; set; }
        public string ServerAddress { get; set; }
        public string[] ServerAddressAlias { get; set; }
        public string WebPort { get; set; }
        public bool OSChanged { get; set; }

        /// <summary>
        /// Parameterless constructor; the caller sets each property after construction.
        /// </summary>
        public AdminLoginResponse()
        {
        }
    }
}
