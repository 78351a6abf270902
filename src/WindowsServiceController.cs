using System;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// Manages one service on a remote computer's Service Control Manager. Failures are
    /// reported as Win32Exception.
    /// </summary>
    class WindowsServiceController : IWindowsServiceController
    {
        // Stands in for the Win32 service control manager API (OpenSCManager on a remote Windows
        // computer, CreateService, StartService, ControlService, DeleteService).
        private string _serviceName;
        private string _machineName;

        public WindowsServiceController(string serviceName, string machineName)
        {
            _serviceName = serviceName;
            _machineName = machineName;
        }

        public bool IsServiceInstalled()
        {
            throw new NotImplementedException("#19");
        }

        public bool IsServiceStopped()
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Whether the service can no longer be reached or queried (connectivity lost).
        /// </summary>
        public bool IsServiceDisposed()
        {
            throw new NotImplementedException("#19");
        }

        public void InstallService(string executablePath, string displayName)
        {
            throw new NotImplementedException("#19");
        }

        public void DeleteService()
        {
            throw new NotImplementedException("#19");
        }

        public void StartService()
        {
            throw new NotImplementedException("#19");
        }

        public void StopService()
        {
            throw new NotImplementedException("#19");
        }

        public void InstallAndStartService(string executablePath, string displayName)
        {
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Selects the service that the other members work on.
        /// </summary>
        public void SetService(string serviceName)
        {
            _serviceName = serviceName;
        }
    }
}
