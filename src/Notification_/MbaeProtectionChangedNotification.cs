/*
 * Raises an alert when a policy's MBAE protection switch differs between the old and new policy
 * content. The item compares the two enabled flags and gives the sender the new policy name and
 * state. The sender then puts the name and ON or OFF into the alert template.
 */
using System;
using DALRITRO.Server.Business;
using SC.Common;
using SC.Common.SCHelper;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.WindowsService.Notification_
{
    internal class MbaeProtectionChangedSender : NotificationSender
    {
        private string _policyName;
        private bool _newMbaeProtectionIsEnabled;

        public MbaeProtectionChangedSender(string policyName, bool newMbaeProtectionIsEnabled)
        {
            this._policyName = policyName;
            this._newMbaeProtectionIsEnabled = newMbaeProtectionIsEnabled;
        }

        #region implement abstract method in NotificationSender

        protected override string CreateDescription()
        {
            // The policy name macro is replaced first, then the status macro with ON when enabled
            // and OFF otherwise.
            return GetAlertContent().Replace(MacroConsts.PolicyName_Macro, _policyName).Replace(MacroConsts.ProtectionStatus_Macro, _newMbaeProtectionIsEnabled ? "ON" : "OFF");
        }
        #endregion
    }

    internal class MbaeProtectionChangedItem : NotificationItem
    {
        public MbaeProtectionChangedItem(NotificationEngine engine, PolicyContentInfo oldPolicy, PolicyContentInfo newPolicy)
            : base(engine)
        {
            // If the old policy has no MBAE setting, the constructor returns early, so RequireSend
            // and Sender are left as the base constructor set them.
            if (oldPolicy.MBAESetting == null)
                return;

            bool oldValue = oldPolicy.MBAESetting.IsEnableProtection;
            bool newValue = newPolicy.MBAESetting.IsEnableProtection;
            // Sending is needed only when the flag flipped, e.g. true to false; an unchanged flag
            // gives false.
            this.RequireSend = !(oldValue == newValue);
            this.Sender = new MbaeProtectionChangedSender(newPolicy.Name, newValue);
            this.Sender.InitNotificationSender(AlertTypeEnum.MBAE_POLICY_ENABLED_CHANGED, AdminEventCategoryEnum.PolicyNotification, AdminEventEnum.ChangePolicySettings, engine.ServerHost, engine.ServerDomain, engine.ServerIP, this.ToString());
        }

        #region override from NotificationItem

        public override string ToString()
        {
            return "MBAE protection changed notification";
        }

        #endregion
    }
}
