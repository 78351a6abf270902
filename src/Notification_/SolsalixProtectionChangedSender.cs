/*
 * Fills the alert template for a policy whose SOLSALIX protection switch changed, using the policy
 * name and the new state.
 */
using System;
using DALRITRO.Server.Business;
using SC.Common;
using SC.Common.SCHelper;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// Same template replacement as the MBAE sender, with SOLSALIX protection status shown as ON or
    /// OFF.
    /// </summary>
    internal class SolsalixProtectionChangedSender : NotificationSender
    {
        private string _policyName;
        private bool _newSolsalixProtectionIsEnabled;

        /// <summary>
        /// Holds the policy name and new state given at construction; CreateDescription reads them
        /// later when the alert text is built.
        /// </summary>
        public SolsalixProtectionChangedSender(string policyName, bool newSolsalixProtectionIsEnabled)
        {
            this._policyName = policyName;
            this._newSolsalixProtectionIsEnabled = newSolsalixProtectionIsEnabled;
        }

        #region implement abstract method in NotificationSender

        protected override string CreateDescription()
        {
            return GetAlertContent().Replace(MacroConsts.PolicyName_Macro, _policyName).Replace(MacroConsts.ProtectionStatus_Macro, _newSolsalixProtectionIsEnabled ? "ON" : "OFF");
        }

        #endregion
    }
}
