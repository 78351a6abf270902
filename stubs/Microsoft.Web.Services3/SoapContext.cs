// Stand-in for Microsoft WSE 3.0: the per-request SOAP context and its session state.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.Services3
{
    /// <summary>
    /// The SOAP context of the request being served on the current thread.
    /// </summary>
    public static class RequestSoapContext
    {
        [ThreadStatic]
        private static SoapContext current;

        /// <summary>
        /// The context of the current request, or null outside a request. The transport sets it
        /// on the thread that runs the call and sets it back to null afterwards.
        /// </summary>
        public static SoapContext Current
        {
            get { return current; }
            set { current = value; }
        }
    }

    /// <summary>
    /// The state of one SOAP request.
    /// </summary>
    public class SoapContext
    {
        /// <summary>
        /// Values that the transport keeps for the request, by key.
        /// </summary>
        public StateManager SessionState { get; } = new StateManager();
    }

    /// <summary>
    /// Values stored by key.
    /// </summary>
    public class StateManager
    {
        private readonly Dictionary<string, object> items = new Dictionary<string, object>();

        /// <summary>
        /// The value stored under key, or the default of T when there is none.
        /// </summary>
        public T Get<T>(string key)
        {
            object value;
            return items.TryGetValue(key, out value) ? (T)value : default(T);
        }

        /// <summary>
        /// Stores value under key.
        /// </summary>
        public void Set(string key, object value)
        {
            items[key] = value;
        }
    }
}
