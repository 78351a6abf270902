namespace DALRITRO.Server.Model
{
    /// <summary>
    /// The state an agent reports in its heartbeat.
    /// </summary>
    public enum StatusEnum
    {
        Unknown = 0,
        Working = 1,
        Updating = 2
    }

    /// <summary>
    /// The commands the console queues for agents.
    /// </summary>
    public enum CommandTypeEnum
    {
        Scan = 0,
        DatabaseForceUpdate = 1,
        /// <summary>Restore quarantined files; CommandData holds their paths, separated by "|".</summary>
        Restore = 2
    }

    /// <summary>
    /// The product a security log or threat threshold belongs to. Agents name it in
    /// ClientSecurityLogInfo.Source (parsed by name, ignoring case); Undefined must stay 0, the
    /// value a failed parse leaves.
    /// </summary>
    public enum AlertProducts
    {
        Undefined = 0,
        SOLSALIX = 1,
        MBAE = 2,
        MELRETRO = 3
    }

    /// <summary>
    /// When the server downloads signatures by itself: on one weekday, or at a fixed interval.
    /// </summary>
    public enum UpdateIntervalEnum
    {
        Sun = 0,
        Mon = 1,
        Tue = 2,
        Wed = 3,
        Thu = 4,
        Fri = 5,
        Sat = 6,
        Every10Mins = 7,
        Every4Hours = 8,
        EveryDay = 9
    }

    /// <summary>
    /// What a synchronisation did to a client or group.
    /// </summary>
    public enum OperationEnum
    {
        Add = 0,
        Edit = 1,
        Delete = 2
    }

    /// <summary>
    /// Whether a policy can be deleted; sent to the console as a number.
    /// </summary>
    public enum PolicyWillDeleteStatus
    {
        Nomal = 0,
        Installing = 1,
        UsingByClient = 2
    }

    /// <summary>
    /// The role of a console administrator.
    /// </summary>
    public enum AdminRoleEnum
    {
        Administrator = 0,
        Group = 1
    }

    /// <summary>
    /// Which client groups an administrator manages.
    /// </summary>
    public enum GroupRoleEnum
    {
        All = 0,
        /// <summary>The groups in ManagedClientGroups and their child groups.</summary>
        Specified = 1
    }

    /// <summary>
    /// An MBAE protection technique setting.
    /// </summary>
    public enum MbaeTechnique
    {
        DontCheck = 0
    }
}
