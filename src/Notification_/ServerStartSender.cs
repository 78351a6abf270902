using SC.Common;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a server start sender used to send server start mail
    /// </summary>
    internal class ServerStartSender : NotificationSender
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerStartSender" /> class.
        /// </summary>
        public ServerStartSender()
        {
        }
    }
}
