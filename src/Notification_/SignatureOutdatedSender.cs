using System;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SC.Common;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a signature outdated sender used to send signature outdated mail
    /// </summary>
    internal class SignatureOutdatedSender: NotificationSender
    {
        /// <summary>
        /// The last time the signature was checked
        /// </summary>
        private DateTime _lastCheckSignatureTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="SignatureOutdatedSender" /> class.
        /// </summary>
        public SignatureOutdatedSender(DateTime lastCheckSignatureTime)
        {
            _lastCheckSignatureTime = lastCheckSignatureTime;
        }

        /// <summary>
        /// Creates the description.
        /// </summary>
        /// <returns>the description</returns>
        protected override string CreateDescription()
        {
            string description = GetAlertContent();
            // The days are rounded rather than truncated; for example, 2.6 days becomes 3.
            int notUpdateDays = Convert.ToInt32((DateTime.Now - _lastCheckSignatureTime).TotalDays);
            return description.Replace(MacroConsts.Days_Macro, notUpdateDays.ToString());
        }
    }
}
