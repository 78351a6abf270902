/*
 * Turns a batch of client security log entries into tab-separated text rows for the MELRETRO
 * threat mail and hands them to the shared MelretroThreatDetectedSender. The constructor builds a
 * header row followed by one row per entry, appends the batch to the singleton, then points Sender
 * at that singleton and reinitializes it, so each new item overwrites the alert settings that all
 * items share. Nothing is filtered and RequireSend keeps its default of true, so the engine always
 * enqueues the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DALRITRO.Server.DataAccess;
using SC.Common;
using DALRITRO.Server.Model;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    internal class MelretroThreatDetectedItem : NotificationItem
    {
        public MelretroThreatDetectedItem(NotificationEngine engine, List<ClientSecurityLogInfo> clientSecurityLogList)
            : base(engine)
        {
            // Each batch starts with a header row; the sender keeps the first batch's only and
            // leaves it out of the total count.
            List<string> melretroLogList = new List<string>();
            StringBuilder title = new StringBuilder();
            title.Append("Time");
            title.AppendFormat("\tHostName");
            title.AppendFormat("\tIPAddress");
            title.AppendFormat("\tThreatName");
            title.AppendFormat("\tOperation");
            // The "Clean Result" column is filled from each entry's Event value, not from a field
            // of that name.
            title.AppendFormat("\tClean Result");
            title.AppendFormat("\tObjectScanned");
            melretroLogList.Add(title.ToString());

            foreach (ClientSecurityLogInfo item in clientSecurityLogList)
            {
                StringBuilder threatInfo = new StringBuilder();
                threatInfo.AppendFormat("{0}", item.Time);
                threatInfo.AppendFormat("\t{0}", item.HostName);
                threatInfo.AppendFormat("\t{0}", item.IPAddress);
                threatInfo.AppendFormat("\t{0}", item.ThreatName);
                threatInfo.AppendFormat("\t{0}", item.Operation);
                threatInfo.AppendFormat("\t{0}", item.Event);
                threatInfo.AppendFormat("\t{0}", item.ObjectScanned);
                melretroLogList.Add(threatInfo.ToString());
            }

            // The batch is appended before Sender is set; mail goes out later on the sender's
            // timer, which reads the accumulated list rather than this batch.
            MelretroThreatDetectedSender.Instance.AddMelretroThreatDetected(melretroLogList);
            Sender = MelretroThreatDetectedSender.Instance;
            Sender.InitNotificationSender(SCHelper.AlertTypeEnum.MELRETRO_Threat_detected,
                AdminEventCategoryEnum.ClientAgentNotification, 
                null, 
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
            return "Melretro threat detected notification preparation";
        }
    }
}
