namespace DALRITRO.Server.Model
{
    /// <summary>
    /// The state of a computer found by a network scan (RemoteInstallClientInfo.Status, a byte).
    /// A value below Installed may be queued for an action; adding 99 marks the computer as
    /// ignored, so every value stays below 99.
    /// </summary>
    public enum RemoteComputerStatusEnum : byte
    {
        /// <summary>
        /// Found by the scan; nothing done yet.
        /// </summary>
        Found = 0,

        /// <summary>
        /// Queued for, or running, the install simulation.
        /// </summary>
        Simulating = 1,
        InSimulation = 2,
        SimulateCancelling = 3,
        InstallQueue = 4,
        Installing = 5,

        /// <summary>
        /// The detection test or the install simulation passed.
        /// </summary>
        Success = 6,

        /// <summary>
        /// The detection test, the install simulation or the uninstall failed.
        /// </summary>
        Failed = 7,
        InstallCancelling = 8,
        InstallationFailed = 9,
        UninstallQueue = 10,
        Uninstalling = 11,
        UninstallCancelling = 12,

        /// <summary>
        /// Uninstalled; the computer must reboot.
        /// </summary>
        FinishedWaitingForReboot = 13,

        /// <summary>
        /// The push install succeeded; the computer may still be uninstalled or installed again (an upgrade).
        /// </summary>
        InstallSucceeded = 14,

        /// <summary>
        /// The bound of the actions: a computer at this value or above is not queued for one (no worker sets it).
        /// </summary>
        Installed = 20
    }

    /// <summary>
    /// The remote action recorded for a computer.
    /// </summary>
    public enum RemoteComputerActionEnum
    {
        TestComputer = 0,
        Push_Install = 1,
        Uninstall = 2
    }

    /// <summary>
    /// How the addresses of a network scan were given.
    /// </summary>
    public enum ComputerScanModeEnum
    {
        IPRange = 0,
        IPList = 1,
        OU = 2
    }
}
