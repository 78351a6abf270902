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
    internal sealed class MelretroThreatDetectedSender : NotificationSender
    {
        /// <summary>
        /// The single instance
        /// </summary>
        private static readonly MelretroThreatDetectedSender _instance = new MelretroThreatDetectedSender();

        private static object _syncRoot = new object();
        /// <summary>
        /// The melretro list 
        /// </summary>
        private List<string> _melretroLogList;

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
        /// Initializes a new instance of the <see cref="MelretroThreatDetectedSender" /> class.
        /// </summary>
        public MelretroThreatDetectedSender()
        {
            // One shared instance batches MELRETRO entries from all items until a timer tick sends and
            // clears them.
            _melretroLogList = new List<string>();
            _threshold = new BusinessFacade().GetThreatDetectedThreshold(AlertProducts.MELRETRO);
        }

        public void AddMelretroThreatDetected(List<string> melretroLogList)
        {
            lock (_syncRoot)
            {
                // Each batch starts with its header row; the list keeps the first batch's only.
                this._melretroLogList.AddRange(this._melretroLogList.Count == 0 ? melretroLogList : melretroLogList.Skip(1));
            }
        }

        /// <summary>
        /// Gets the Instance.
        /// </summary>
        public static MelretroThreatDetectedSender Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Sends the mail.
        /// </summary>
        public override void SendMail(Notification notificationSetting)
        {
            // Only the settings are taken here; the timer below sends the accumulated list, so
            // mail goes out per timer tick and never per item.
            PrepareSendMail(notificationSetting);
            if (_sendMailTimer == null)
            {
                _sendMailTimer = new Timer();
                // Interval is MinAlertInterval seconds converted to milliseconds.
                _sendMailTimer.Interval = _threshold.MinAlertInterval * 1000;
                _sendMailTimer.Elapsed += new ElapsedEventHandler(_sendMailTimer_Elapsed);
                _sendMailTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Creates the description.
        /// </summary>
        /// <returns>the description</returns>
        protected override string CreateDescription()
        {
            int maxDisplayCount = _threshold.MaxEventDisplayedPerAlert;
            return GetAlertContent().Replace(MacroConsts.ThreatDetails_Macro, CreateThreatDetailDescription(maxDisplayCount, _melretroLogList)).Replace(MacroConsts.TotalCount_Macro, (_melretroLogList.Count - 1).ToString());
        }

        /// <summary>
        /// Sends the mail timer_ Elapsed.
        /// </summary>
        void _sendMailTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _sendMailTimer.Enabled = false;

            SCHelper.AlertTypeEnum alertType = SCHelper.AlertTypeEnum.MELRETRO_Threat_detected;
            // When alerts are disabled, the timer is disposed; the next SendMail creates a new
            // one.
            if (_notificationSetting == null || !_notificationSetting.IsEnabled || !_enabledAlertList.Contains(alertType))
            {
                _sendMailTimer.Elapsed -= new ElapsedEventHandler(_sendMailTimer_Elapsed);
                _sendMailTimer.Dispose();
                _sendMailTimer = null;
                return;
            }

            DateTime now = DateTime.Now;
            try
            {
                // _lastCheckTime starts at its default value, so the first tick always resets the
                // window.
                if (now >= _lastCheckTime.AddSeconds(_threshold.TrunkPeriod))
                {
                    _sendMailCount = 0;
                    _lastCheckTime = DateTime.Now;
                }

                // At most MaxAlertPerTrunk mails go out per TrunkPeriod window; entries beyond
                // that wait for the next window.
                if (_sendMailCount < _threshold.MaxAlertPerTrunk && _melretroLogList.Count > 0)
                {
                    lock (_syncRoot)
                    {
                        SendMail();
                        _sendMailCount++;

                        //We need to clear the melretro event or else we'll send the same ones again 
                        //the next time the sendmail job comes around again
                        _melretroLogList.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(String.Format("Send {0} threat detected notification email failed. {1}", AlertProducts.MELRETRO, ex));
            }
            finally
            {
                // The finally block keeps the timer running even when the send throws, so unsent
                // entries are retried.
                _sendMailTimer.Enabled = true;
            }
        }
    }
}
