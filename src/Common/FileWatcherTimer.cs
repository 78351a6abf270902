using System;
using System.IO;
using System.Threading;

namespace SC.Common
{
    /// <summary>
    /// Turns a burst of file-watcher events (one save raises several) into one call of the handler, made once
    /// no event has come for a second.
    /// </summary>
    public class FileWatcherTimer
    {
        private const int QuietMilliseconds = 1000;

        private readonly FileSystemEventHandler _onChange;
        private readonly Timer _timer;
        private readonly object _syncRoot = new object();
        private object _sender;
        private FileSystemEventArgs _eventArgs;

        /// <summary>
        /// Watcher timer that calls <paramref name="onChange"/> with the last event of each burst.
        /// </summary>
        public FileWatcherTimer(FileSystemEventHandler onChange)
        {
            _onChange = onChange;
            _timer = new Timer(OnQuiet, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Handler for the watcher's events: (re)starts the wait.
        /// </summary>
        public void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            lock (_syncRoot)
            {
                _sender = sender;
                _eventArgs = e;
                _timer.Change(QuietMilliseconds, Timeout.Infinite);
            }
        }

        private void OnQuiet(object state)
        {
            object sender;
            FileSystemEventArgs e;
            lock (_syncRoot)
            {
                sender = _sender;
                e = _eventArgs;
            }
            try
            {
                _onChange(sender, e);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error handling the change of {0}: {1}", e.FullPath, ex);
            }
        }
    }
}
