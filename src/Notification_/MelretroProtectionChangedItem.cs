using System;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SC.Common;
using DALRITRO.Server.DataAccess;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a MELRETRO protection changed item used to send MELRETRO protection changed mail
    /// </summary>
    internal class MelretroProtectionChangedItem : NotificationItem
    {
        /// <summary>
        /// initializes a new instance of the <see cref="MelretroProtectionChangedItem" /> class
        /// </summary>
        /// <param name="engine">The engine.</param>
        /// <param name="oldPolicy">The old policy.</param>
        /// <param name="newPolicy">The new policy.</param>
        public MelretroProtectionChangedItem(NotificationEngine engine, PolicyContentInfo oldPolicy, PolicyContentInfo newPolicy)
            : base(engine)
        {
            // Older policies may have no MELRETRO settings; in that case no mail is sent and Sender
            // stays null, which is harmless because the engine never enqueues an item that is not
            // required to send.
            if (oldPolicy.MELRETROSetting == null)
            {
                RequireSend = false;
                return;
            }

            bool oldIsEnabled = oldPolicy.MELRETROSetting.IsEnabled;
            // Assumes the new policy has MELRETRO settings whenever the old one does.
            bool newIsEnabled = newPolicy.MELRETROSetting.IsEnabled;

            // Mail is sent only when the enabled state changes.
            RequireSend = (oldIsEnabled != newIsEnabled);
            Sender = new MelretroProtectionChangedSender(newPolicy.Name, newIsEnabled);
            Sender.InitNotificationSender(SCHelper.AlertTypeEnum.MELRETRO_Protection_Status_Changed,
                AdminEventCategoryEnum.SystemNotification,
                AdminEventEnum.UpdatePolicySuccess,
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
            return "Melretro protection changed notification";
        }
    }
}
