using System;
using System.Runtime.InteropServices;
using SC.Common.Win32;

namespace SC.Common.Win32.APIs
{
    /// <summary>
    /// Stands in for advapi32.dll's token calls, which this machine lacks: the token is always the running
    /// process's, and it counts as elevated when the process runs as root (effective user id 0).
    /// </summary>
    public static class Advapi32
    {
        /// <summary>
        /// Access rights asked for a token.
        /// </summary>
        public enum TokenAccess : uint
        {
            TOKEN_QUERY = 0x0008
        }

        /// <summary>
        /// Kinds of token information.
        /// </summary>
        public enum TokenInformationClass
        {
            TokenElevation = 20
        }

        /// <summary>
        /// Whether a token is elevated (non-zero when it is).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TOKEN_ELEVATION
        {
            public uint TokenIsElevated;
        }

        /// <summary>
        /// Opens the access token of the process. Here always succeeds with a token for this process.
        /// </summary>
        public static bool OpenProcessToken(IntPtr processHandle, TokenAccess desiredAccess, out SafeTokenHandle tokenHandle)
        {
            tokenHandle = new SafeTokenHandle(new IntPtr(1));
            return true;
        }

        /// <summary>
        /// Writes the token's elevation into the buffer: elevated when running as root.
        /// </summary>
        public static bool GetTokenInformation(SafeTokenHandle tokenHandle, TokenInformationClass tokenInformationClass,
            SafeStructHandle<TOKEN_ELEVATION> tokenInformation, int tokenInformationLength, out int returnLength)
        {
            returnLength = tokenInformation.ByteLength;
            var elevation = new TOKEN_ELEVATION { TokenIsElevated = geteuid() == 0 ? 1u : 0u };
            Marshal.StructureToPtr(elevation, tokenInformation.DangerousGetHandle(), false);
            return true;
        }

        [DllImport("libc")]
        private static extern uint geteuid();
    }
}
