using System;

namespace SC.Common.Net
{
    /// <summary>
    /// Connects this server to the administrative share of a remote computer.
    /// </summary>
    public static class NetUse
    {
        /// <summary>
        /// Connects to \\host\C$ as userName, like "net use \\host\C$ password /user:userName".
        /// Returns the command output (never null); exitCode 0 means connected.
        /// </summary>
        public static string ConnectToShare(string host, string password, string userName, out int exitCode)
        {
            // Stands in for "net.exe use" (an SMB session to a remote Windows computer's admin
            // share).
            throw new NotImplementedException("#19");
        }
    }
}
