/*
 * Provides a notification sender that adds no behavior of its own and relies wholly on the
 * NotificationSender base class.
 */
using SC.Common;
using DALRITRO.Server.Model;
using System.Web.Services;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    class SimpleNotificationSender : NotificationSender
    {
        public SimpleNotificationSender()
            : base()
        {
        }
    }
}
