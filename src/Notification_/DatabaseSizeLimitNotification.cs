/*
 * Builds a database-size alert. The item decides whether the current size is above the configured
 * percentage of the maximum. The sender fills the alert template with both sizes in gigabytes. The
 * item creates and initializes its sender in the constructor, so the sender is ready once the item
 * exists.
 */
using System;
using DALRITRO.Server.Business;
using SC.Common;
using SC.Common.SCHelper;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.WindowsService.Notification_
{
    internal class DatabaseSizeLimitSender : NotificationSender
    {
        private long _databaseSize;
        private DatabaseLimitSetting _setting;

        public DatabaseSizeLimitSender(long databaseSize, DatabaseLimitSetting setting)
        {
            _databaseSize = databaseSize;
            _setting = setting;
        }

        #region implement abstract method in NotificationSender

        protected override string CreateDescription()
        {
            string contentTemplate = GetAlertContent();
            // Bytes become GB by dividing by 1024 three times, shown with two decimals: 5368709120
            // bytes gives "5.00GB".
            string databaseSize = String.Format("{0}GB", ((double)_databaseSize/1024/1024/1024).ToString("0.00"));
            string content = contentTemplate.Replace(MacroConsts.DatabaseSize_Macro, databaseSize);
            // The limit is formatted the same way, so both macros read in the same unit.
            string maxDatabaseSize = String.Format("{0}GB", ((double)_setting.AlertMaxDatabaseLimit/1024/1024/1024).ToString("0.00"));
            return content.Replace(MacroConsts.DatabaseMaxSize_Macro, maxDatabaseSize);
        }

        #endregion
    }

    internal class DatabaseSizeLimitItem : NotificationItem
    {
        public DatabaseSizeLimitItem(NotificationEngine engine, long databaseSize, DatabaseLimitSetting setting)
            : base(engine)
        {
            // The threshold is a percentage of the maximum, and the product is formed before
            // dividing by 100: with a limit of 10737418240 and a threshold of 80, the alert is
            // needed once the size exceeds 8589934592.
            this.RequireSend = databaseSize > setting.AlertMaxDatabaseLimit * setting.AlertMaxDatabaseThreshold/100;
            this.Sender = new DatabaseSizeLimitSender(databaseSize, setting);
            this.Sender.InitNotificationSender(AlertTypeEnum.DATABASE_SIZE_LIMIT, AdminEventCategoryEnum.GeneralEvent, null, engine.ServerHost, engine.ServerDomain, engine.ServerIP, this.ToString());
        }
        
        #region override from NotificationItem

        public override string ToString()
        {
            return "database size limit notification";
        }

        #endregion
    }
}
