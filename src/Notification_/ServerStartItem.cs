using System;
using DALRITRO.Server.Model;
using DALRITRO.Server.DataAccess;
using SC.Common;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a server start item used to send server start mail
    /// </summary>
    internal class ServerStartItem : NotificationItem
    {
        /// <summary>
        /// initializes a new instance of the <see cref="ServerStartItem" /> class.
        /// </summary>
        /// <param name="engine">The engine.</param>
        public ServerStartItem(NotificationEngine engine)
            : base(engine)
        {
            // This sender has no custom fields and uses the alert template as the whole
            // description.
            Sender = new ServerStartSender();
            Sender.InitNotificationSender(SCHelper.AlertTypeEnum.Server_start,
                AdminEventCategoryEnum.PushInstallation,
                null,
                engine.ServerHost,
                engine.ServerDomain,
                engine.ServerIP,
                ToString());
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return "server start notification";
        }
    }
}
