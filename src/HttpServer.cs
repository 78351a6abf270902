using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using SC.Common;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// HttpServer
    /// </summary>
    class HttpServer : IDisposable
    {
        /// <summary>
        /// The worker thread number
        /// </summary>
        private const int WORKER_THREAD_NUMBER = 10;

        /// <summary>
        /// The _virtual dir
        /// </summary>
        private string _virtualDir;
        /// <summary>
        /// The _physical dir
        /// </summary>
        private string _physicalDir;
        /// <summary>
        /// The _listener
        /// </summary>
        private HttpListener _listener;
        /// <summary>
        /// The _listener thread
        /// </summary>
        private Thread _listenerThread;
        /// <summary>
        /// The _workers
        /// </summary>
        private Thread[] _workers;
        /// <summary>
        /// The _stop
        /// </summary>
        private ManualResetEvent _stop;
        /// <summary>
        /// The _ready
        /// </summary>
        private ManualResetEvent _ready;
        /// <summary>
        /// The _queue
        /// </summary>
        private Queue<HttpListenerContext> _queue;

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpServer" /> class.
        /// </summary>
        /// <param name="protocol">The protocol.</param>
        /// <param name="port">The port.</param>
        /// <param name="vdir">The vdir.</param>
        /// <param name="pdir">The pdir.</param>
        public HttpServer(string protocol, int port, string vdir, string pdir)
        {
            // Normalised to a leading slash with no trailing slash, e.g. "files/" becomes
            // "/files"; ProcessRequest relies on this length.
            if (!vdir.StartsWith("/"))
            {
                vdir = String.Format("/{0}", vdir);
            }

            if (vdir.EndsWith("/"))
            {
                vdir = vdir.Substring(0, vdir.Length - 1);
            }

            _virtualDir = vdir;
            _physicalDir = pdir;

            _workers = new Thread[WORKER_THREAD_NUMBER];
            _queue = new Queue<HttpListenerContext>();
            _stop = new ManualResetEvent(false);
            _ready = new ManualResetEvent(false);

            // "+" binds every host name; on Windows, registering the prefix may need rights or a
            // URL reservation for the service account.
            string prefix = String.Format("{0}://+:{1}{2}/", protocol, port, vdir);
            _listener = new HttpListener();
            _listener.Prefixes.Add(prefix);
            _listenerThread = new Thread(HandleRequests);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        /// <value><c>true</c> if this instance is running; otherwise, <c>false</c>.</value>
        public bool IsRunning
        {
            get { return _listener != null && _listener.IsListening; }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            // The listener starts before the threads, because HandleRequests exits at once when
            // the listener is not listening.
            _listener.Start();
            _listenerThread.Start();

            for (int i = 0; i < WORKER_THREAD_NUMBER; ++i)
            {
                _workers[i] = new Thread(Worker);
                _workers[i].Start();
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            // Threads are joined before the listener stops, so Stop blocks until each worker has
            // finished its current request.
            _stop.Set();
            _listenerThread.Join();
            foreach (Thread worker in _workers)
            {
                worker.Join();
            }

            _listener.Stop();
        }

        /// <summary>
        /// Handles the requests.
        /// </summary>
        private void HandleRequests()
        {
            while (_listener.IsListening)
            {
                IAsyncResult result = _listener.BeginGetContext(ContextReady, null);

                // Index 0 is the stop event; otherwise the loop waits for one accepted connection
                // before it calls BeginGetContext again.
                if (0 == WaitHandle.WaitAny(new WaitHandle[] { _stop, result.AsyncWaitHandle }))
                    return;
            }
        }

        /// <summary>
        /// Contexts the ready.
        /// </summary>
        /// <param name="ar">The async result.</param>
        private void ContextReady(IAsyncResult ar)
        {
            try
            {
                lock (_queue)
                {
                    // After the listener stops, pending callbacks are dropped instead of being
                    // queued.
                    if (_listener.IsListening)
                    {
                        _queue.Enqueue(_listener.EndGetContext(ar));
                        _ready.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Workers this instance.
        /// </summary>
        private void Worker()
        {
            WaitHandle[] wait = new ManualResetEvent[] { _ready, _stop };
            // Index 0 is _ready; a signalled _stop (index 1) ends the worker, even when requests
            // are still queued.
            while (0 == WaitHandle.WaitAny(wait))
            {
                HttpListenerContext context;
                lock (_queue)
                {
                    if (_queue.Count > 0)
                        context = _queue.Dequeue();
                    else
                    {
                        // _ready is reset only while the lock is held and the queue is empty, so a
                        // context enqueued under the same lock cannot be missed.
                        _ready.Reset();
                        continue;
                    }
                }

                try { ProcessRequest(context); }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex.ToString());
                    // A request that failed midway still gives its connection back.
                    context.Response.Abort();
                }
            }
        }

        /// <summary>
        /// Processes the request.
        /// </summary>
        /// <param name="ctx">The listener context.</param>
        private void ProcessRequest(HttpListenerContext ctx)
        {
            HttpListenerRequest request = ctx.Request;
            HttpListenerResponse response = ctx.Response;

            if (request.HttpMethod.ToUpper() != "GET")
            {
                response.ContentLength64 = 0;
                response.StatusCode = (int)HttpStatusCode.NotFound;
                response.Abort();
                return;
            }

            // The path without the query string.
            String rawUrl = HttpUtility.UrlDecode(request.Url.AbsolutePath);
            // Drops the virtual directory and its following slash, for example "/files/a/b.yaml"
            // becomes "a/b.yaml".
            rawUrl = rawUrl.Substring(_virtualDir.Length + 1);
            string reqFile = rawUrl.Replace("/", Path.DirectorySeparatorChar.ToString());
            string basePath = Path.GetFullPath(String.IsNullOrEmpty(_physicalDir) ? "." : _physicalDir);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            reqFile = Path.GetFullPath(Path.Combine(basePath, reqFile));

            // Resolved paths outside the base directory, such as "..\" paths, are answered with
            // 404, the same as missing files.
            if (!reqFile.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || !File.Exists(reqFile))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                response.Close();
                return;
            }

            using (FileStream fs = new FileStream(reqFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                response.ContentLength64 = fs.Length;
                response.ContentType = GetContentType(Path.GetExtension(reqFile));

                // Files are streamed in 1 MiB chunks; ContentLength64 was already set, so the
                // status set after the body only counts if the headers have not gone out yet.
                byte[] buf = new byte[1048576];
                int bytesRead = 0;
                while ((bytesRead = fs.Read(buf, 0, buf.Length)) != 0)
                {
                    ctx.Response.OutputStream.Write(buf, 0, bytesRead);
                }

                response.StatusCode = (int)HttpStatusCode.OK;
                response.StatusDescription = "OK";
                response.Close();

                fs.Close();
            }
        }

        /// <summary>
        /// Gets the type of the content.
        /// </summary>
        /// <param name="fileExtension">The file extension.</param>
        /// <returns>System.String.</returns>
        private string GetContentType(string fileExtension)
        {
            fileExtension = fileExtension.ToLower();

            // Only these two extensions are served as text; every other file is served as a binary
            // download.
            if (fileExtension == ".database" || fileExtension == ".yaml")
                return "text/plain";

            return "application/octet-stream";
        }
    }
}
