/*
 * Wraps a notification for any given alert type. The constructor creates a
 * SimpleNotificationSender and initializes it with the alert type, the admin event category, the
 * optional admin event, the engine's host, domain and IP, and this item's description.
 */
using System;
using System.Web.Services;
using SC.Common;
using SC.Common.SCHelper;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.WindowsService.Notification_
{
    class SimpleNotificationItem : NotificationItem
    {
        private AlertTypeEnum _alertType;

        public SimpleNotificationItem(
            NotificationEngine engine,
            AlertTypeEnum alertType,
            AdminEventCategoryEnum adminEventCategory,
            AdminEventEnum? adminEvent)
            : base(engine)
        {
            // Must be set before the sender is initialized, because ToString reads it to build the
            // description.
            _alertType = alertType;
            this.Sender = new SimpleNotificationSender();
            this.Sender.InitNotificationSender(
                alertType, 
                adminEventCategory, 
                adminEvent,
                engine.ServerHost, engine.ServerDomain, engine.ServerIP,
                ToString()
            );
        }

        public override string ToString()
        {
            // Enum.GetName returns null for a value with no named member, and Format turns that
            // null into an empty string, leaving " notification".
            return String.Format(
                "{0} notification", Enum.GetName(_alertType.GetType(), _alertType)
            );
        }
    }
}
