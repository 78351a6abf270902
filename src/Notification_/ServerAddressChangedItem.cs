using System;
using System.Net.NetworkInformation;
using SC.Common;
using DALRITRO.Server.Model;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a server address changed item used to send server address changed mail
    /// </summary>
    internal class ServerAddressChangedItem : NotificationItem
    {
        /// <summary>
        /// initializes a new instance of the <see cref="ServerAddressChangedItem" /> class
        /// </summary>
        /// <param name="engine">The engine.</param>
        public ServerAddressChangedItem(NotificationEngine engine)
            : base(engine)
        {
            string lastServerAddress = AppHelper.GetLastServerAddress();
            string currentServerAddress = AppHelper.GetCurrentServerAddress();

            // On the first run there is no stored address, so RequireSend keeps its default of
            // true and a mail is sent.
            if (!string.IsNullOrEmpty(lastServerAddress))
            {
                // The comparison ignores case, so an address that differs only in case is not
                // treated as a change.
                RequireSend = (string.Compare(lastServerAddress, currentServerAddress, true) != 0);
            }
            if (RequireSend)
            {
                // The new address is stored before the mail is sent, so a failed send is not
                // retried on the next check.
                AppHelper.SetLastServerAddress(currentServerAddress);
            }
            Sender = new ServerAddressChangedSender(currentServerAddress);
            Sender.InitNotificationSender(SCHelper.AlertTypeEnum.Server_address_changed,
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
            return "server address changed notification";
        }
    }
}
