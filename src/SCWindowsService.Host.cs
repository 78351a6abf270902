using System;

namespace DALRITRO.Server.WindowsService
{
    public partial class SCWindowsService
    {
        /// <summary>
        /// Asks the service manager for more time to start or stop. Under Debian's mono-service, the stand-in for
        /// the Windows Service Control Manager, there is no time limit to extend and Mono's
        /// ServiceBase.RequestAdditionalTime throws NotImplementedException; then nothing is asked for.
        /// </summary>
        private new void RequestAdditionalTime(int milliseconds)
        {
            try
            {
                base.RequestAdditionalTime(milliseconds);
            }
            catch (NotImplementedException)
            {
            }
        }
    }
}
