using System;

namespace SC.Common.Net
{
    /// <summary>
    /// Starts and watches processes on a remote computer through WMI.
    /// </summary>
    public class WMIManager
    {
        /// <summary>
        /// Connects to the WMI namespace of host. Throws COMException (0x800706BA) when the host
        /// cannot be reached and UnauthorizedAccessException on bad credentials.
        /// </summary>
        public WMIManager(string host, string userName, string password)
        {
            // Stands in for a WMI/DCOM connection to a remote Windows computer (root\cimv2).
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Starts commandLine on the remote computer (Win32_Process.Create); true if it started.
        /// </summary>
        public bool ExecuteRemoteProcess(string commandLine)
        {
            // Stands in for Win32_Process.Create on a remote Windows computer.
            throw new NotImplementedException("#19");
        }

        /// <summary>
        /// Whether a process with this image name (e.g. "sctest.exe") runs on the remote computer.
        /// </summary>
        public bool RemoteProcessIsRunning(string processName)
        {
            // Stands in for a Win32_Process query on a remote Windows computer.
            throw new NotImplementedException("#19");
        }
    }
}
