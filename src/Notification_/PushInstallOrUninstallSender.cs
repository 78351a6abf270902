using System;
using SC.Common;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a push install or uninstall sender used to send push install or uninstall mail
    /// </summary>
    internal class PushInstallOrUninstallSender : NotificationSender
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PushInstallOrUninstallSender" /> class.
        /// </summary>
        public PushInstallOrUninstallSender(bool isInstall, string clients)
        {
            _isInstall = isInstall;
            // clients is inserted as given, so the caller must format the list of names.
            _clients = clients;
        }

        /// <summary>
        /// Creates the description.
        /// </summary>
        /// <returns>the description</returns>
        protected override string CreateDescription()
        {
            // "%OPERATION%" becomes "Install" or "Uninstall".
            return GetAlertContent().Replace(MacroConsts.Operation_Macro, _isInstall ? "Install" : "Uninstall")
                .Replace(MacroConsts.ClientName_Macro, _clients);
        }

        /// <summary>
        /// Whether the operation is an install
        /// </summary>
        private bool _isInstall;

        /// <summary>
        /// The client names
        /// </summary>
        private string _clients;
    }
}
