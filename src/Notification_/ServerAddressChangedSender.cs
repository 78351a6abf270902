using System;
using SC.Common;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a server address changed sender used to send server address changed mail
    /// </summary>
    internal class ServerAddressChangedSender : NotificationSender
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerAddressChangedSender" /> class.
        /// </summary>
        public ServerAddressChangedSender(string currentServerAddress)
        {
            _currentServerAddress = currentServerAddress;
        }

        /// <summary>
        /// Creates the description.
        /// </summary>
        /// <returns>the description</returns>
        protected override string CreateDescription()
        {
            // Expects "address,clientPort,adminPort"; fewer than three parts throws
            // IndexOutOfRangeException when the mail is built.
            string[] addressArr = _currentServerAddress.Split(new char[] {','});
            string addressDetails = String.Format("{0}Server address: {1}{0}Client communication port: {2}{0}Server administration port: {3}",
                    Environment.NewLine,
                    addressArr[0],
                    addressArr[1],
                    addressArr[2]);
            return GetAlertContent().Replace(MacroConsts.ServerAddressDetails_Macro, addressDetails);
        }

        /// <summary>
        /// the current server address
        /// </summary>
        private string _currentServerAddress;
    }
}
