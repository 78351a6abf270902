using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using SC.Common.Syslog;

namespace SC.Common
{
    /// <summary>
    /// The application log (singleton <see cref="Instance"/>). Each line goes to a file beside the executable
    /// (&lt;entry assembly name&gt;.log), to the console when its output is not redirected (console mode), and,
    /// for Info, Warn and Error, to the syslog server when <see cref="SysLogger"/> is enabled.
    /// Logging never throws.
    /// </summary>
    public class Logger
    {
        private static readonly Logger _instance = new Logger();

        private readonly object _syncRoot = new object();
        private readonly string _filePath;
        private StreamWriter _writer;

        private Logger()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            string name = entry != null ? entry.GetName().Name : "SC.Common";
            _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".log");
        }

        /// <summary>
        /// The one logger of the process.
        /// </summary>
        public static Logger Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Logs a debug message as it is.
        /// </summary>
        public void Debug(string message)
        {
            Write("DEBUG", message, false);
        }

        /// <summary>
        /// Logs a formatted debug message.
        /// </summary>
        public void Debug(string format, params object[] args)
        {
            Write("DEBUG", Format(format, args), false);
        }

        /// <summary>
        /// Logs an information message as it is.
        /// </summary>
        public void Info(string message)
        {
            Write("INFO", message, true);
        }

        /// <summary>
        /// Logs a formatted information message.
        /// </summary>
        public void Info(string format, params object[] args)
        {
            Write("INFO", Format(format, args), true);
        }

        /// <summary>
        /// Logs a warning as it is.
        /// </summary>
        public void Warn(string message)
        {
            Write("WARN", message, true);
        }

        /// <summary>
        /// Logs a formatted warning.
        /// </summary>
        public void Warn(string format, params object[] args)
        {
            Write("WARN", Format(format, args), true);
        }

        /// <summary>
        /// Logs an error message as it is.
        /// </summary>
        public void Error(string message)
        {
            Write("ERROR", message, true);
        }

        /// <summary>
        /// Logs a formatted error message.
        /// </summary>
        public void Error(string format, params object[] args)
        {
            Write("ERROR", Format(format, args), true);
        }

        /// <summary>
        /// Logs a formatted error message for an exception. Callers usually pass the exception among
        /// the arguments; when they do not, its text is appended.
        /// </summary>
        public void Error(Exception ex, string format, params object[] args)
        {
            string message = Format(format, args);
            if (ex != null && (args == null || Array.IndexOf(args, ex) < 0))
            {
                message += Environment.NewLine + ex;
            }
            Write("ERROR", message, true);
        }

        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                // A message that is not a valid format (remote text, exception text) is kept as it is.
                return format + " " + string.Join(", ", args);
            }
        }

        private void Write(string level, string message, bool toSyslog)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}",
                DateTime.Now, level, Thread.CurrentThread.ManagedThreadId, message);
            lock (_syncRoot)
            {
                try
                {
                    if (_writer == null)
                    {
                        var stream = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        _writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };
                    }
                    _writer.WriteLine(line);
                }
                catch (Exception)
                {
                    // The log file cannot be written (folder not writable): the console still gets the line.
                    _writer = null;
                }
                if (!Console.IsOutputRedirected)
                {
                    Console.WriteLine(line);
                }
            }
            if (toSyslog)
            {
                SysLogger.Instance.Send(level + ": " + message);
            }
        }
    }
}
