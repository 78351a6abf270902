/*
 * Formats SOLSALIX client security entries into tab-separated rows, with no header row, and queues
 * them on the shared SolsalixThreatDetectedSender. Filters read from the engine's notification
 * settings decide which rows are kept: when no threat-name or action filter is selected every row
 * is kept, otherwise a row is kept only if it matches one of them. As in the MELRETRO item, Sender
 * is set to the singleton and reinitialized by every item, and RequireSend stays true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SC.Common;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// Formats client security log entries as tab-separated lines, filters them by the alert's
    /// advanced options, and hands them to the shared SOLSALIX sender.
    /// </summary>
    internal class SolsalixThreatDetectedItem : NotificationItem
    {
        public SolsalixThreatDetectedItem(NotificationEngine engine, List<ClientSecurityLogInfo> clientSecurityLogList)
            : base(engine)
        {
            List<string> threatNameFilter;
            List<string> pathFilter;
            List<string> actionFilter;
            GetAdvanceFilters(engine, out threatNameFilter, out pathFilter, out actionFilter);

            List<string> solsalixLogList = new List<string>();
            foreach (ClientSecurityLogInfo item in clientSecurityLogList)
            {
                StringBuilder threatInfo = new StringBuilder();
                threatInfo.AppendFormat("{0}", item.Time);
                threatInfo.AppendFormat("\t{0}", item.HostName);
                threatInfo.AppendFormat("\t{0}", item.IPAddress);
                threatInfo.AppendFormat("\t{0}", item.ThreatName);
                threatInfo.AppendFormat("\t{0}", Utility.GetThreatOperation(item.Operation.Trim()));
                threatInfo.AppendFormat("\t{0}", item.ObjectScanned);

                // Both lists are empty when no option is "True" or when "All Actions" is selected,
                // so every entry passes.
                if (threatNameFilter.Count == 0 && actionFilter.Count == 0)
                {
                    solsalixLogList.Add(threatInfo.ToString());
                }
                else
                {
                    bool needSend = false;
                    if (threatNameFilter.Count > 0)
                    {
                        foreach (string threat in threatNameFilter)
                        {
                            // Only an entry whose trimmed ThreatName is "Blocked web site" (any
                            // case) can match, and only against the "Blocked Website" filter, the
                            // single name GetAdvanceFilters puts in this list. For example, a
                            // ThreatName of " blocked web site " with that filter selected is
                            // kept.
                            if (string.Compare("Blocked web site", item.ThreatName.Trim(), true) == 0 &&
                                string.Compare(threat, "Blocked Website", true) == 0)
                            {
                                needSend = true;
                                break;
                            }
                        }

                        if (needSend)
                        {
                            solsalixLogList.Add(threatInfo.ToString());
                            // continue skips the action check, so a row matching both filters is
                            // added only once.
                            continue;
                        }
                    }

                    // Entries that fail the threat-name check still get a second chance through
                    // the action filter; an entry matching neither is dropped.
                    needSend = false;
                    if (actionFilter.Count > 0)
                    {
                        foreach (string action in actionFilter)
                        {
                            // Compared against the trimmed Operation, as the displayed text uses.
                            if (string.Compare(action, item.Operation.Trim(), true) == 0)
                            {
                                needSend = true;
                                break;
                            }
                        }

                        if (needSend)
                        {
                            solsalixLogList.Add(threatInfo.ToString());
                            continue;
                        }
                    }
                }
            }

            // No header row is added here, so the sender's total count is the plain number of
            // rows.
            SolsalixThreatDetectedSender.Instance.AddSolsalixThreatDetected(solsalixLogList);
            Sender = SolsalixThreatDetectedSender.Instance;
            Sender.InitNotificationSender(SCHelper.AlertTypeEnum.SOLSALIX_Threat_detected,
                AdminEventCategoryEnum.ClientAgentNotification,
                null,
                engine.ServerHost,
                engine.ServerDomain,
                engine.ServerIP,
                ToString());
        }

        /// <summary>
        /// Reads only the first SOLSALIX threat-detected alert; only parameters whose value is "True"
        /// count as selected options.
        /// </summary>
        private void GetAdvanceFilters(NotificationEngine engine, out List<string> threatNameFilter, out List<string> pathFilter, out List<string> actionFilter)
        {
            threatNameFilter = new List<string>();
            pathFilter = new List<string>();
            actionFilter = new List<string>();
            foreach (Alert alert in engine.NotificationSetting.AlertList)
            {
                if (alert.AlertType == (long)SCHelper.AlertTypeEnum.SOLSALIX_Threat_detected)
                {
                    foreach (Parameter filter in alert.Parameters)
                    {
                        // The value test is case-insensitive, so "true" counts too; any other
                        // value leaves the option unselected.
                        if (string.Compare(filter.Value, "True", true) == 0)
                        {
                            // "All Actions" wins even over options read before it: both lists are
                            // emptied and reading stops, which turns filtering off.
                            if (string.Compare(filter.Name, "All Actions", true) == 0)
                            {
                                actionFilter.Clear();
                                threatNameFilter.Clear();
                                return;
                            }
                            else if (string.Compare(filter.Name, "Blocked Website", true) == 0)
                            {
                                threatNameFilter.Add(filter.Name);
                            }
                            else
                            {
                                if (string.Compare(filter.Name, "None", true) == 0)
                                {
                                    //for keeping print content with existing code
                                    actionFilter.Add(string.Empty);
                                }
                                if (string.Compare(filter.Name, "Quarantine", true) == 0)
                                {
                                    //for keeping print content with existing code
                                    actionFilter.Add("Success");
                                }
                                // Every action name is also added as itself, so "None" yields both
                                // an empty string, matching an Operation that trims to nothing,
                                // and "None"; "Quarantine" yields "Success" and "Quarantine".
                                actionFilter.Add(filter.Name);
                            }
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // This text is passed as the log message the sender writes around each mail it sends.
            return "SOLSALIX threat detected notification preparation";
        }
    }
}
