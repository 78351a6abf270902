using System;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SC.Common;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a MELRETRO protection changed sender used to send MELRETRO protection changed mail
    /// </summary>
    internal class MelretroProtectionChangedSender: NotificationSender
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MelretroProtectionChangedSender" /> class.
        /// </summary>
        /// <param name="policyName">Name of the policy.</param>
        /// <param name="newMelretroProtectionIsEnabled">if set to <c>true</c> [new MELRETRO protection is enabled].</param>
        public MelretroProtectionChangedSender(string policyName, bool newMelretroProtectionIsEnabled)
        {
            _policyName = policyName;
            _newMelretroProtectionIsEnabled = newMelretroProtectionIsEnabled;
        }

        /// <summary>
        /// Creates the description.
        /// </summary>
        /// <returns>the description</returns>
        protected override string CreateDescription()
        {
            // The status placeholder becomes "ON" or "OFF" from the new policy's flag.
            return GetAlertContent().Replace(MacroConsts.PolicyName_Macro, _policyName)
                .Replace(MacroConsts.ProtectionStatus_Macro, _newMelretroProtectionIsEnabled ? "ON" : "OFF");
        }

        /// <summary>
        /// The policy name
        /// </summary>
        private string _policyName;

        /// <summary>
        /// The new MELRETRO protection is enabled
        /// </summary>
        private bool _newMelretroProtectionIsEnabled;
    }
}
