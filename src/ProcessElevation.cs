using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using SC.Common;
using SC.Common.Win32;
using SC.Common.Win32.APIs;
using SC.Common.SCHelper;
using DALRITRO.Server.Model;
using DALRITRO.Server.Business;
using DALRITRO.Server.WindowsService.Responses;
using DALRITRO.Server.WindowsService.Notification_;
using Microsoft.Win32;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// Checks whether the service's own token is elevated.
    /// </summary>
    internal class ProcessElevation
    {
        /// <summary>
        /// The function checks whether the primary access token of the current process is elevated.
        /// </summary>
        /// <returns>
        /// Returns true if the primary access token of the process is elevated. 
        /// Returns false if the token is not.
        /// </returns>
        internal static bool IsProcessElevated()
        {
            // Open the primary access token of the process with TOKEN_QUERY.
            SafeTokenHandle hToken;
            // Only TOKEN_QUERY is requested, which is enough to read elevation information.
            if (!Advapi32.OpenProcessToken(Process.GetCurrentProcess().Handle, Advapi32.TokenAccess.TOKEN_QUERY, out hToken))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            Advapi32.TOKEN_ELEVATION elevation;
            using (hToken)
            {
                // Retrieve token elevation information.
                using (SafeStructHandle<Advapi32.TOKEN_ELEVATION> hElevationInfo = new SafeStructHandle<Advapi32.TOKEN_ELEVATION>(default(Advapi32.TOKEN_ELEVATION)))
                {
                    // The buffer size is passed both in and out. On return it holds the bytes
                    // actually written.
                    int tokenInfoLength = hElevationInfo.ByteLength;
                    if (!Advapi32.GetTokenInformation(hToken, Advapi32.TokenInformationClass.TokenElevation, hElevationInfo, tokenInfoLength, out tokenInfoLength))
                        throw new Win32Exception(Marshal.GetLastWin32Error());

                    elevation = hElevationInfo.GetValue();
                }
            }
            // Any nonzero value means elevated. Default() gives 0, and a failed call has already
            // thrown.
            return elevation.TokenIsElevated != 0;
        }
    }
}
