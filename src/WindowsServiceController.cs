using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using SC.Common.Net;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// Manages one service on a remote computer's Service Control Manager. Failures are
    /// reported as Win32Exception.
    /// </summary>
    class WindowsServiceController : IWindowsServiceController
    {
        // Stands in for the Win32 service control manager API (OpenSCManager on a remote Windows
        // computer, CreateService, StartService, ControlService, DeleteService): each call goes to the stand-in
        // computer's RPC port (RemoteComputerConnection) without credentials, as OpenSCManager relies on the admin
        // share session (NetUse) this server holds with the computer.
        private const int ServiceDoesNotExist = 1060;
        private const int ServiceNotActive = 1062;
        private string _serviceName;
        private string _machineName;

        public WindowsServiceController(string serviceName, string machineName)
        {
            _serviceName = serviceName;
            _machineName = machineName;
        }

        public bool IsServiceInstalled()
        {
            int code;
            string[] answer = Call(out code, "QUERY");
            if (code != 0 && code != ServiceDoesNotExist)
            {
                throw new Win32Exception(code, answer[0]);
            }
            return code == 0;
        }

        /// <summary>
        /// Whether the service exists and is stopped; false when it cannot be queried.
        /// </summary>
        public bool IsServiceStopped()
        {
            try
            {
                int code;
                string[] answer = Call(out code, "QUERY");
                return code == 0 && answer[0] == "STOPPED";
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Whether the service can no longer be reached or queried (connectivity lost).
        /// </summary>
        public bool IsServiceDisposed()
        {
            try
            {
                int code;
                Call(out code, "QUERY");
                return code != 0;
            }
            catch (Win32Exception)
            {
                return true;
            }
        }

        public void InstallService(string executablePath, string displayName)
        {
            Execute("CREATE", executablePath, displayName);
        }

        public void DeleteService()
        {
            Execute("DELETE");
        }

        public void StartService()
        {
            Execute("START");
        }

        /// <summary>
        /// Stops the service (a stopped one is left as it is) and waits up to 30 seconds until it has stopped.
        /// </summary>
        public void StopService()
        {
            int code;
            string[] answer = Call(out code, "STOP");
            if (code != 0 && code != ServiceNotActive)
            {
                throw new Win32Exception(code, answer[0]);
            }
            for (int i = 0; i < 30 && !IsServiceStopped(); i++)
            {
                Thread.Sleep(1000);
            }
        }

        public void InstallAndStartService(string executablePath, string displayName)
        {
            InstallService(executablePath, displayName);
            StartService();
        }

        /// <summary>
        /// Selects the service that the other members work on.
        /// </summary>
        public void SetService(string serviceName)
        {
            _serviceName = serviceName;
        }

        private void Execute(string action, params string[] arguments)
        {
            int code;
            string[] answer = Call(out code, action, arguments);
            if (code != 0)
            {
                throw new Win32Exception(code, answer[0]);
            }
        }

        private string[] Call(out int code, string action, params string[] arguments)
        {
            string[] fields = new string[arguments.Length + 5];
            fields[0] = "SCM";
            fields[1] = string.Empty;
            fields[2] = string.Empty;
            fields[3] = action;
            fields[4] = _serviceName;
            arguments.CopyTo(fields, 5);
            try
            {
                string[] answer = RemoteComputerConnection.Call(_machineName, out code, fields);
                return answer.Length > 0 ? answer : new[] { string.Empty };
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                // RPC_S_SERVER_UNAVAILABLE, as OpenSCManager reports an unreachable computer.
                throw new Win32Exception(1722, "The RPC server is unavailable.");
            }
        }
    }
}
