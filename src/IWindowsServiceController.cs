/*
 * Declares the operations a caller uses to check whether a Windows service is installed or
 * stopped, and to install, delete, start and stop it. SetService takes only a service name, while
 * the install methods take an executable path and a display name.
 */
using System.ServiceProcess;
using DALRITRO.Server.WindowsService.Resources;
using System.Configuration.Install;

namespace DALRITRO.Server.WindowsService
{
    public interface IWindowsServiceController
    {
        bool IsServiceInstalled();
        bool IsServiceStopped();

        void InstallService(string executablePath, string displayName);
        void DeleteService();
        void StartService();
        void StopService();
        void InstallAndStartService(string executablePath, string displayName);
        void SetService(string serviceName);
    }
}
