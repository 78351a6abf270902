using System;
using DALRITRO.Server.DataAccess;
using SC.Common;
using DALRITRO.Server.Model;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a push install or uninstall item used to send push install or uninstall mail
    /// </summary>
    internal class PushInstallOrUninstallItem : NotificationItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PushInstallOrUninstallItem" /> class
        /// </summary>
        /// <param name="engine">The engine.</param>
        /// <param name="isInstall">Is Install</param>
        /// <param name="clients">Client's name</param>
        public PushInstallOrUninstallItem(NotificationEngine engine, bool isInstall, string clients)
            : base(engine)
        {
            // The sender is created for every push, so mail goes out whenever the alert is
            // enabled.
            Sender = new PushInstallOrUninstallSender(isInstall, clients);
            Sender.InitNotificationSender(SCHelper.AlertTypeEnum.Client_push_install_or_uninstall,
                AdminEventCategoryEnum.PushInstallation,
                isInstall ? AdminEventEnum.InstallClientStart : AdminEventEnum.UninstallClientStart,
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
            return "push install or uninstall notification";
        }
    }
}
