using DALRITRO.Server.Model;
using DALRITRO.Server.DataAccess;

namespace DALRITRO.Server.WindowsService.Notification_
{
    /// <summary>
    /// a notification item will be added to notification queue.
    /// </summary>
    internal abstract class NotificationItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationItem" /> class.
        /// </summary>
        /// <param name="engine">The engine.</param>
        public NotificationItem(NotificationEngine engine)
        {
        }

        /// <summary>
        /// a flag to indicate ths notification should be sent
        /// </summary>
        private bool _requireSend = true;

        /// <summary>
        /// the notification sender
        /// </summary>
        private NotificationSender _sender;

        /// <summary>
        /// Gets or sets the sender.
        /// </summary>
        /// <value>The sender.</value>
        public NotificationSender Sender
        {
            get { return _sender; }
            // Set by each derived item's constructor; it may be null when RequireSend is false.
            protected set { _sender = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [require send].
        /// </summary>
        /// <value><c>true</c> if [require send]; otherwise, <c>false</c>.</value>
        public bool RequireSend
        {
            get { return _requireSend; }
            // Defaults to true, so items that never set it are always queued.
            protected set { _requireSend = value; }
        }
    }
}
