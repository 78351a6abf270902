namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// Placeholders replaced in alert templates by plain string replacement, which is
    /// case-sensitive; each sender replaces only the ones it knows about.
    /// </summary>
    public class MarcoConsts
    {
        /// <summary>
        /// %TOTAL_COUNT%
        /// </summary>
        public const string TotalCount_Marco = "%TOTAL_COUNT%";

        /// <summary>
        /// %THREAT_DETAILS%
        /// </summary>
        public const string ThreatDetails_Marco = "%THREAT_DETAILS%";

        /// <summary>
        /// %DAYS%
        /// </summary>
        public const string Days_Marco = "%DAYS%";

        /// <summary>
        /// %SIGNATURE_VERSION%
        /// </summary>
        public const string SignatureVersion_Marco   = "%SIGNATURE_VERSION%";

        /// <summary>
        /// %OPERATION%Regular expression substitution
        /// </summary>
        public const string Operation_Marco = "%OPERATION%";

        /// <summary>
        /// %USER_TYPE%
        /// </summary>
        public const string UserType_Marco = "%USER_TYPE%";

        /// <summary>
        /// %USER_NAME%
        /// </summary>
        public const string Username_Marco = "%USER_NAME%";

        /// <summary>
        /// %CLIENT_NAME%
        /// </summary>
        public const string ClientName_Marco = "%CLIENT_NAME%";

        /// <summary>
        /// %POLICY_NAME%
        /// </summary>
        public const string PolicyName_Marco = "%POLICY_NAME%";

        /// <summary>
        /// %GROUP_NAME%
        /// </summary>
        public const string GroupName_Marco = "%GROUP_NAME%";

        /// <summary>
        /// %UPDATED_COUNT%
        /// </summary>
        public const string UpdatedCount_Marco = "%UPDATED_COUNT%";

        /// <summary>
        /// %DELETED_COUNT%
        /// </summary>
        public const string DeletedCount_Marco = "%DELETED_COUNT%";

        /// <summary>
        /// %COMMAND_TYPE%
        /// </summary>
        public const string CommandType_Marco = "%COMMAND_TYPE%";
        
        /// <summary>
        /// %TARGET_TYPE%
        /// </summary>
        public const string TargetType_Marco = "%TARGET_TYPE%";

        /// <summary>
        /// %TARGET%
        /// </summary>
        public const string Target_Marco = "%TARGET%";

        /// <summary>
        /// %PROTECTION_STATUS%
        /// </summary>
        public const string ProtectionStatus_Marco = "%PROTECTION_STATUS%";

        /// <summary>
        /// %SERVER_ADDRESS_DETAILS%
        /// </summary>
        public const string ServerAddressDetails_Marco = "%SERVER_ADDRESS_DETAILS%";

        /// <summary>
        /// %DATABASE_SIZE%
        /// </summary>
        public const string DatabaseSize_Marco = "%DATABASE_SIZE%";

        /// <summary>
        /// %DATABASE_MAX_SIZE%
        /// </summary>
        public const string DatabaseMaxSize_Marco = "%DATABASE_MAX_SIZE%";
    }
}
