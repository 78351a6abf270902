namespace SC.Common.SCHelper
{
    /// <summary>
    /// The console functions an administrator may be granted. The value is the number of the
    /// function's bit in the permission mask (AdminPermission), so values must stay below 63 and
    /// existing members must keep their numbers.
    /// </summary>
    public enum FunctionEnum
    {
        AccessAdmin = 0,
        ManageAdmin = 1,
        ViewInformation = 2,
        StartManualScan = 3,
        DownloadDefinitions = 4,
        RestoreQuarantineFiles = 5,
        ExportInstallPackage = 6,
        PageConfigCustomFeature_FlowMonitor_Threats = 7,
        UpdateManagement = 8,
        DownloadSignatureDatabase = 9,
        ClientDeploymentPackage = 10,
        LicenseConfigurationSettings = 11,
        NetworkSettings = 12,
        DatabaseSettings = 13,
        DataCleanup = 14,
        ClientGroup = 15,
        OperationLog = 16,
        ADD_EXCLUSION_ITEM = 17,
        REMOVE_CLIENT = 18,
        SetClient = 19,
        ModifyPolicyList = 20,
        AddPolicy = 21,
        Administrator_EditElements = 22,
        Administrator_SystemSettings = 23,
        ComputerScanWrite = 24,
        ComputerInstallWrite = 25,
        IsAbleExecuteScan = 26,
        IsAbleExecuteUninstall = 27,
        UpdateSettings = 28,
        ViewSystemLogs = 29,
        ExecuteComputerScan = 30,
        RMTM = 31,
        ClNT = 32,
        ClTM = 33
    }
}
