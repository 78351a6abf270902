using System.ComponentModel;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// The category of an audit (admin log) event. The description is the text a notification
    /// mail shows as its catalog.
    /// </summary>
    public enum AdminEventCategoryEnum
    {
        /// <summary>
        /// Values follow declaration order from zero (Admin is 1, Clients is 4), so inserting or
        /// reordering members renumbers every later member.
        /// </summary>
        NoneEvent = 0,
        Admin,
        AdminActiveMonitor,
        Client,
        Clients,
        ClientGroup,
        Database,
        Event,
        LicenseConfiguration,
        Operation,
        Package,
        RemoteInstall,
        Settings,
        System,
        SystemSettings,
        Upgrade,
        UserOperation,
        /// <summary>
        /// Only the members from GeneralEvent on carry a Description attribute; the earlier
        /// categories have none.
        /// </summary>
        [Description("General Event")]
        GeneralEvent,
        [Description("Policy Notification")]
        PolicyNotification,
        [Description("Security Event")]
        SecurityEvent,
        [Description("System Notification")]
        SystemNotification,
        [Description("Client Agent Notification")]
        ClientAgentNotification,
        [Description("Push Installation")]
        PushInstallation,
        [Description("Signature Update")]
        SignatureUpdate
    }

    /// <summary>
    /// The audit (admin log) events.
    /// </summary>
    public enum AdminEventEnum
    {
        /// <summary>
        /// Values are implicit and sequential from zero (Admin_Logon is 32, SignatureDownloadFailed
        /// is 37), so new members belong at the end to keep existing numbers unchanged.
        /// </summary>
        Admin_Sync = 0,
        Admin_Logoff,
        AdminCreateClientInstallPackage,
        WebProxySetting,
        DownloadedUpdatedDefinitionsFromInternet,
        ImportedClientPackage,
        RedeemedLicenseKey,
        RemoveLicenseKey,
        ChangeNetworkSetting,
        ChangeDBSetting,
        UpdateDataCleanupSettinng,
        SyncGroup,
        SetPolicyToClientGroup,
        ReqCancel,
        ChangePolicySettings,
        UpdatePolicySuccess,
        InstallClientStart,
        UninstallClientStart,
        ChangingSysLogger,
        FailedToScan,
        RemoteInstallWizardDetectionFailed,
        RemoteNetworkSimulation,
        RemoteNetworkInstall,
        RemoteNetworkUninstall,
        ExecuteScanAndTest,
        ExecuteAutoScan,
        ExecuteSimulation,
        ExecuteInstallAction,
        ExecuteUninstallAction,
        IgnoreDevices,
        DoNotIgnoreDevices,
        DownloadClientPackageFromInternet,
        Admin_Logon,
        Admin_Add,
        Admin_Edit,
        Admin_Remove,
        Admin_DomainAccount,
        SignatureDownloadFailed
    }
}
