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
            // Runs Windows' "net.exe" found through the PATH as on Windows; on this machine that is the stand-in
            // stubs/RemoteComputer/net.exe, which opens the session with a stand-in remote computer.
            string arguments = string.Format("use \\\\{0}\\C$ {1} /user:{2}", host, Quote(password), Quote(userName));
            return Utility.GetProgramExecuteResult("net.exe", arguments, out exitCode) ?? string.Empty;
        }

        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }
    }
}
