namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// Placeholders replaced in alert templates by plain string replacement, which is
    /// case-sensitive; each sender replaces only the ones it knows about.
    /// </summary>
    public class MacroConsts
    {
        /// <summary>
        /// %TOTAL_COUNT%
        /// </summary>
        public const string TotalCount_Macro = "%TOTAL_COUNT%";

        /// <summary>
        /// %THREAT_DETAILS%
        /// </summary>
        public const string ThreatDetails_Macro = "%THREAT_DETAILS%";

        /// <summary>
        /// %DAYS%
        /// </summary>
        public const string Days_Macro = "%DAYS%";

        /// <summary>
        /// %SIGNATURE_VERSION%
        /// </summary>
        public const string SignatureVersion_Macro   = "%SIGNATURE_VERSION%";

        /// <summary>
        /// %OPERATION%Regular expression substitution
        /// </summary>
        public const string Operation_Macro = "%OPERATION%";

        /// <summary>
        /// %USER_TYPE%
        /// </summary>
        public const string UserType_Macro = "%USER_TYPE%";

        /// <summary>
        /// %USER_NAME%
        /// </summary>
        public const string Username_Macro = "%USER_NAME%";

        /// <summary>
        /// %CLIENT_NAME%
        /// </summary>
        public const string ClientName_Macro = "%CLIENT_NAME%";

        /// <summary>
        /// %POLICY_NAME%
        /// </summary>
        public const string PolicyName_Macro = "%POLICY_NAME%";

        /// <summary>
        /// %GROUP_NAME%
        /// </summary>
        public const string GroupName_Macro = "%GROUP_NAME%";

        /// <summary>
        /// %UPDATED_COUNT%
        /// </summary>
        public const string UpdatedCount_Macro = "%UPDATED_COUNT%";

        /// <summary>
        /// %DELETED_COUNT%
        /// </summary>
        public const string DeletedCount_Macro = "%DELETED_COUNT%";

        /// <summary>
        /// %COMMAND_TYPE%
        /// </summary>
        public const string CommandType_Macro = "%COMMAND_TYPE%";
        
        /// <summary>
        /// %TARGET_TYPE%
        /// </summary>
        public const string TargetType_Macro = "%TARGET_TYPE%";

        /// <summary>
        /// %TARGET%
        /// </summary>
        public const string Target_Macro = "%TARGET%";

        /// <summary>
        /// %PROTECTION_STATUS%
        /// </summary>
        public const string ProtectionStatus_Macro = "%PROTECTION_STATUS%";

        /// <summary>
        /// %SERVER_ADDRESS_DETAILS%
        /// </summary>
        public const string ServerAddressDetails_Macro = "%SERVER_ADDRESS_DETAILS%";

        /// <summary>
        /// %DATABASE_SIZE%
        /// </summary>
        public const string DatabaseSize_Macro = "%DATABASE_SIZE%";

        /// <summary>
        /// %DATABASE_MAX_SIZE%
        /// </summary>
        public const string DatabaseMaxSize_Macro = "%DATABASE_MAX_SIZE%";
    }
}
