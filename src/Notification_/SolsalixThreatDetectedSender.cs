using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SC.Common;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// threat detected sender class.
    /// </summary>
    internal sealed class SolsalixThreatDetectedSender : NotificationSender
    {
        /// <summary>
        /// The single instance
        /// </summary>
        private static readonly SolsalixThreatDetectedSender _instance = new SolsalixThreatDetectedSender();
        
        private static object _syncRoot = new object();
        /// <summary>
        /// The solsalix list 
        /// </summary>
        private List<string> _solsalixLogList;

        /// <summary>
        /// threat detected threshold
        /// </summary>
        private ThreatDetectedThreshold _threshold;

        /// <summary>
        /// The send mail timer
        /// </summary>
        private Timer _sendMailTimer;

        /// <summary>
        /// send mail count
        /// </summary>
        private int _sendMailCount;

        /// <summary>
        /// last check time
        /// </summary>
        private DateTime _lastCheckTime;

        /// <summary>
        /// Prevents a default instance of the <see cref="SolsalixThreatDetectedSender" /> class from being created.
        /// </summary>
        private SolsalixThreatDetectedSender()
        {
            // One instance is shared by every threat-detected item, so this list accumulates
            // entries across items until a timer tick mails and clears it.
            _solsalixLogList = new List<string>();
            BusinessFacade facade = new BusinessFacade();
            // Threshold values are read once, when the singleton is created; later changes to them
            // are not picked up by this instance.
            _threshold = facade.GetThreatDetectedThreshold(AlertProducts.SOLSALIX);
        }

        /// <summary>
        /// Called from item constructors on other threads, hence the lock around the append.
        /// </summary>
        public void AddSolsalixThreatDetected(List<string> solsalixLogList)
        {
            lock (_syncRoot)
            {
                this._solsalixLogList.AddRange(solsalixLogList);
            }
        }

        /// <summary>
        /// Gets the Instance.
        /// </summary>
        public static SolsalixThreatDetectedSender Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Sends the mail.
        /// </summary>
        public override void SendMail(Notification notificationSetting)
        {
            PrepareSendMail(notificationSetting);
            // The first call starts one repeating timer; later calls only refresh the settings, so
            // mail goes out per timer tick and never per item.
            if (_sendMailTimer == null)
            {
                _sendMailCount = 0;
                _lastCheckTime = DateTime.Now;
                _sendMailTimer = new Timer();
                // MinAlertInterval is in seconds; for example, 300 gives a 300000 ms interval.
                _sendMailTimer.Interval = _threshold.MinAlertInterval * 1000;
                _sendMailTimer.Elapsed += new ElapsedEventHandler(SendMailTimer_Elapsed);
                _sendMailTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Creates the description.
        /// </summary>
        /// <returns>the description</returns>
        protected override string CreateDescription()
        {
            // Caps how many lines appear in the body; the total-count placeholder still reports
            // every batched entry.
            int maxDisplayCount = _threshold.MaxEventDisplayedPerAlert;
            return GetAlertContent().Replace(MacroConsts.ThreatDetails_Macro, CreateThreatDetailDescription(maxDisplayCount, _solsalixLogList)).Replace(MacroConsts.TotalCount_Macro, _solsalixLogList.Count.ToString());
        }

        /// <summary>
        /// Sends the mail timer_ elapsed.
        /// </summary>
        private void SendMailTimer_Elapsed(object source, ElapsedEventArgs e)
        {
            // The timer is paused while this tick runs so a slow SMTP send cannot overlap the next
            // tick.
            _sendMailTimer.Enabled = false;

            SCHelper.AlertTypeEnum alertType = SCHelper.AlertTypeEnum.SOLSALIX_Threat_detected;
            // When alerts are turned off, the timer is torn down; the next SendMail call creates a
            // fresh one and resets the counters.
            if (!_notificationSetting.IsEnabled || !_enabledAlertList.Contains(alertType))
            {
                _sendMailTimer.Elapsed -= new ElapsedEventHandler(SendMailTimer_Elapsed);
                _sendMailTimer.Dispose();
                _sendMailTimer = null;
                return;
            }

            DateTime now = DateTime.Now;
            // The rate-limit window restarts after TrunkPeriod seconds; for example, with 3600 the
            // send count resets once an hour.
            if (now >= _lastCheckTime.AddSeconds(_threshold.TrunkPeriod))
            {
                _sendMailCount = 0;
                _lastCheckTime = DateTime.Now;
            }

            // Once MaxAlertPerTrunk mails have gone out in the window, entries keep accumulating
            // and are sent in one mail after the window resets.
            if (_sendMailCount < _threshold.MaxAlertPerTrunk && _solsalixLogList.Count > 0)
            {
                try
                {
                    lock (_syncRoot)
                    {
                        // The lock keeps new entries from being appended between building the body
                        // and clearing the list.
                        SendMail();
                        _sendMailCount++;

                        //We need to clear the mbarw event or else we'll send the same ones again 
                        //the next time the sendmail job comes around again
                        _solsalixLogList.Clear();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Send SOLSALIX threat detected notification email failed. error: {0}", ex);
                }
            }

            // Re-enabled even after a failed send; the entries are still in the list, so the next
            // tick retries them.
            _sendMailTimer.Enabled = true;
        }
    }
}
