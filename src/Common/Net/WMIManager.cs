using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SC.Common.Net
{
    /// <summary>
    /// Starts and watches processes on a remote computer through WMI.
    /// </summary>
    public class WMIManager
    {
        // Stands in for a WMI/DCOM connection to a remote Windows computer (root\cimv2: Win32_Process,
        // Win32_ComputerSystem, Win32_NetworkAdapterConfiguration): each call goes to the stand-in computer's RPC port
        // (RemoteComputerConnection) with the account, as each DCOM call carries the connection's credentials.
        public const int RpcServerUnavailable = unchecked((int)0x800706BA);
        private const int RpcCallFailed = unchecked((int)0x800706BE);
        private readonly string _host;
        private readonly string _userName;
        private readonly string _password;

        /// <summary>
        /// Connects to the WMI namespace of host. Throws COMException (0x800706BA) when the host
        /// cannot be reached and UnauthorizedAccessException on bad credentials.
        /// </summary>
        public WMIManager(string host, string userName, string password)
        {
            _host = host;
            _userName = userName;
            _password = password;
            Call(RpcServerUnavailable, "CONNECT");
        }

        /// <summary>
        /// Starts commandLine on the remote computer (Win32_Process.Create); true if it started.
        /// </summary>
        public bool ExecuteRemoteProcess(string commandLine)
        {
            int code;
            Call(RpcCallFailed, out code, "CREATE", commandLine);
            return code == 0;
        }

        /// <summary>
        /// Whether a process with this image name (e.g. "sctest.exe") runs on the remote computer.
        /// </summary>
        public bool RemoteProcessIsRunning(string processName)
        {
            return Call(RpcCallFailed, "RUNNING", processName)[0] == "1";
        }

        /// <summary>
        /// The computer's name, domain (or workgroup) and the MAC address (XX-XX-XX-XX-XX-XX) of its adapter with
        /// this host's address (Win32_ComputerSystem and Win32_NetworkAdapterConfiguration).
        /// </summary>
        public void GetComputerSystem(out string hostName, out string domain, out string macAddress)
        {
            string[] answer = Call(RpcCallFailed, "IDENTITY");
            hostName = answer[0];
            domain = answer[1];
            macAddress = answer[2];
        }

        private string[] Call(int unreachableCode, params string[] request)
        {
            int code;
            string[] answer = Call(unreachableCode, out code, request);
            if (code != 0)
            {
                throw new COMException(answer.Length > 0 ? answer[0] : "WMI error " + code, code);
            }
            return answer;
        }

        private string[] Call(int unreachableCode, out int code, params string[] request)
        {
            string[] fields = new string[request.Length + 3];
            fields[0] = "WMI";
            fields[1] = _userName;
            fields[2] = _password;
            request.CopyTo(fields, 3);
            string[] answer;
            try
            {
                answer = RemoteComputerConnection.Call(_host, out code, fields);
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                throw new COMException(string.Format("The RPC server is unavailable. (Exception from HRESULT: 0x{0:X8})", unreachableCode), unreachableCode);
            }
            if (code == 5)
            {
                throw new UnauthorizedAccessException(answer.Length > 0 ? answer[0] : "Access is denied.");
            }
            return answer;
        }
    }
}
