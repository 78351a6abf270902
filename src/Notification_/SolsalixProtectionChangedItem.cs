using System;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SC.Common;
using DALRITRO.Server.DataAccess;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a SOLSALIX protection changed item used to send SOLSALIX protection changed mail
    /// </summary>
    internal class SolsalixProtectionChangedItem : NotificationItem
    {
        /// <summary>
        /// initializes a new instance of the <see cref="SolsalixProtectionChangedItem" /> class
        /// </summary>
        /// <param name="engine">The engine.</param>
        /// <param name="oldPolicy">The old policy.</param>
        /// <param name="newPolicy">The new policy.</param>
        public SolsalixProtectionChangedItem(NotificationEngine engine, PolicyContentInfo oldPolicy, PolicyContentInfo newPolicy)
            : base(engine)
        {
            // Both policies must carry a Protection object; unlike the MELRETRO item there is no null
            // check here.
            bool oldIsEnabled = oldPolicy.Protection.IsEnabledProtection;
            bool newIsEnabled = newPolicy.Protection.IsEnabledProtection; 

            // Mail is queued only when the enabled flag actually flips; an unchanged policy save
            // yields RequireSend false and the engine drops the item.
            RequireSend = (oldIsEnabled != newIsEnabled);
            // The sender is built even when RequireSend is false, so the description always
            // reports the new policy's state.
            Sender = new SolsalixProtectionChangedSender(newPolicy.Name, newIsEnabled);
            Sender.InitNotificationSender(SCHelper.AlertTypeEnum.SOLSALIX_Protection_Status_Changed,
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
            return "SOLSALIX protection changed notification";
        }
    }
}
