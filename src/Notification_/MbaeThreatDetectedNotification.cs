/*
 * Collects MBAE threat log lines from client reports and emails them in batches. Each item turns
 * incoming security logs into tab-separated lines and appends them to the one shared sender, whose
 * list is guarded by a static lock. The first SendMail call starts a timer. On each tick the
 * sender checks that notifications and this alert type are enabled and resets its per-period mail
 * count once the trunk period has passed. If it is under the per-period cap and lines are waiting,
 * it sends one mail and clears the list.
 */
using System;
using System.Collections.Generic;
using DALRITRO.Server.Business;
using SC.Common;
using SC.Common.SCHelper;
using DALRITRO.Server.Model;
using System.Timers;
using System.Text;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// This class is not quite like other NotificationSender.
    ///  mainly include:
    ///  1, This sender is a single instance class. That is, only one instance for this class in this program.
    ///  2, The public SendMail method is not called by NotificationItem, but is called by internal Timer. 
    ///      this Timer will get information from a public list every some second(define in DB)            
    /// </summary>
    internal sealed class MbaeThreatDetectedSender : NotificationSender
    {
        /// <summary>
        /// Created eagerly with the type; the private constructor reads the thresholds once through
        /// BusinessFacade, so they stay fixed for the life of the process.
        /// </summary>
        private static readonly MbaeThreatDetectedSender _instance = new MbaeThreatDetectedSender();
        /// <summary>
        /// Lock shared by AddMbaeThreatDetected and the send-and-clear step on the timer, so lines
        /// added during a send are not wiped by the Clear.
        /// </summary>
        private static Object _syncRoot = new Object();

        private List<string> _mbaeLogList;
        private ThreatDetectedThreshold _threshold;
        private System.Timers.Timer _sendMailTimer;
        /// <summary>
        /// Number of mails sent in the current period; compared with MaxAlertPerTrunk and reset
        /// once TrunkPeriod seconds have passed since _lastCheckTime.
        /// </summary>
        private int _sendMailCount;
        private DateTime _lastCheckTime;

        private MbaeThreatDetectedSender()
        {
            _mbaeLogList = new List<string>();
            BusinessFacade bf = new BusinessFacade();
            _threshold = bf.GetThreatDetectedThreshold(AlertProducts.MBAE);
        }

        public void AddMbaeThreatDetected(List<string> mbaeLogList)
        {
            lock (_syncRoot)
            {//this have thread safe issue. Every SecureCloud-Plus client will send request to this method.
                _mbaeLogList.AddRange(mbaeLogList);
            }
        }

        public static MbaeThreatDetectedSender Instance
        {
            get
            {
                return _instance;
            }
        }

        #region override from NotificationSender

        /// <summary>
        /// Does not send at once: it prepares the settings and creates the timer only when none
        /// exists; later calls while the timer runs only prepare the settings again.
        /// </summary>
        public override void SendMail(Notification notificationSetting)
        {
            this.PrepareSendMail(notificationSetting);
            //run timer to send mail async.
            if (_sendMailTimer == null)
            {
                this._sendMailCount = 0;
                this._lastCheckTime = DateTime.Now;
                _sendMailTimer = new System.Timers.Timer();
                // MinAlertInterval is in seconds, so 30 gives a tick every 30000 ms.
                this._sendMailTimer.Interval = this._threshold.MinAlertInterval * 1000;
                _sendMailTimer.Elapsed += this.SendMailTimer_Elapsed;
                _sendMailTimer.Enabled = true;
            }
        }
        
        #endregion

        #region implement abstract method in NotificationSender

        protected override string CreateDescription()
        {
            // The detail macro gets text built from the pending lines with
            // MaxEventDisplayedPerAlert as its limit, while the total macro gets the full count of
            // pending lines.
            int maxDisplayCount = _threshold.MaxEventDisplayedPerAlert;
            return GetAlertContent()
                .Replace(MacroConsts.ThreatDetails_Macro, CreateThreatDetailDescription(maxDisplayCount, _mbaeLogList))
                .Replace(MacroConsts.TotalCount_Macro, _mbaeLogList.Count.ToString());
        }
        #endregion

        #region private/internal methods

        private void SendMailTimer_Elapsed(object source, ElapsedEventArgs e)
        {
            // The timer is switched off for the whole tick so a slow send cannot overlap the next
            // tick; it is switched back on at the end.
            _sendMailTimer.Enabled = false;

            AlertTypeEnum alertType = AlertTypeEnum.MBAE_THREAT_DETECTED;
            // When notifications are off or this alert type is not enabled, the timer is unhooked,
            // disposed and set to null, so the next SendMail call builds a new one.
            if (!this._notificationSetting.IsEnabled || !_enabledAlertList.Contains(alertType))
            {//if mail function is disabled. stop timer.
                _sendMailTimer.Elapsed -= this.SendMailTimer_Elapsed;
                _sendMailTimer.Dispose();
                this._sendMailTimer = null;
                return;
            }

            // Period reset: with a TrunkPeriod of 3600, the count returns to 0 on the first tick
            // at least an hour after the last reset.
            if (DateTime.Now >= _lastCheckTime.AddSeconds(_threshold.TrunkPeriod))
            {
                this._sendMailCount = 0;
                this._lastCheckTime = DateTime.Now;
            }

            // Once MaxAlertPerTrunk mails have gone out in a period, no send is made and lines
            // keep building up until the period resets.
            if (_sendMailCount < _threshold.MaxAlertPerTrunk && _mbaeLogList.Count > 0)
            {
                try
                {
                    lock (_syncRoot)
                    {//this have thread safe issue. Every SecureCloud-Plus client will send request to this method.
                        //Send Mail
                        this.SendMail();
                        _sendMailCount++;
                        // The list is cleared only after a successful send; if SendMail throws,
                        // the catch skips the count and the Clear, so the lines wait for a later
                        // tick.
                        _mbaeLogList.Clear();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Send MBAE threat detected notification email failed. error: {0}", ex);
                }
            }

            //restart timer
            _sendMailTimer.Enabled = true;            
        }

        #endregion
    }

    /// <summary>
    /// Turns each client security log into one tab-separated line (time, host, IP, threat,
    /// operation, object, user, application, path, description) and queues the lines on the shared
    /// sender, which also becomes this item's Sender.
    /// </summary>
    internal class MbaeThreatDetectedItem : NotificationItem
    {
        public MbaeThreatDetectedItem(NotificationEngine engine, List<ClientSecurityLogInfo> clientSecurityLogList)
            : base(engine)
        {
            List<string> mbaeLogList = new List<string>();
            foreach (var securityLog in clientSecurityLogList)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}", securityLog.Time);
                sb.AppendFormat("\t{0}", securityLog.HostName);
                sb.AppendFormat("\t{0}", securityLog.IPAddress);
                sb.AppendFormat("\t{0}", securityLog.ThreatName);
                sb.AppendFormat("\t{0}", securityLog.Operation);
                sb.AppendFormat("\t{0}", securityLog.ObjectScanned);
                sb.AppendFormat("\t{0}", securityLog.LogonUser);
                sb.AppendFormat("\t{0}", securityLog.Application);
                sb.AppendFormat("\t{0}", securityLog.ApplicationFullPath);
                sb.AppendFormat("\t{0}", securityLog.Description);
                mbaeLogList.Add(sb.ToString());
            }
            // Lines are queued before the sender is initialized; the mail itself goes out later on
            // the sender's timer tick.
            MbaeThreatDetectedSender.Instance.AddMbaeThreatDetected(mbaeLogList);
            this.Sender = MbaeThreatDetectedSender.Instance;
            this.Sender.InitNotificationSender(AlertTypeEnum.MBAE_THREAT_DETECTED, AdminEventCategoryEnum.SecurityEvent, null, engine.ServerHost, engine.ServerDomain, engine.ServerIP, this.ToString());
        }

        public override string ToString()
        {
            return "MBAE threat detected notification preparation";
        }
    }
}
