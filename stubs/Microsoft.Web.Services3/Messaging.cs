// Stand-in for Microsoft WSE 3.0: endpoint references and the registry of SOAP receivers.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.Services3.Addressing
{
    /// <summary>
    /// The address of an endpoint.
    /// </summary>
    public class EndpointReference
    {
        /// <summary>
        /// The endpoint at address.
        /// </summary>
        public EndpointReference(Uri address)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));
        }

        /// <summary>
        /// The endpoint's URI.
        /// </summary>
        public Uri Address { get; }

        /// <summary>
        /// The endpoint at address.
        /// </summary>
        public static implicit operator EndpointReference(Uri address)
        {
            return new EndpointReference(address);
        }
    }
}

namespace Microsoft.Web.Services3.Messaging
{
    using Microsoft.Web.Services3.Addressing;

    /// <summary>
    /// A receiver of SOAP messages. The transport is the receiver's own: Start begins listening
    /// at the endpoint's URI, Stop ends it.
    /// </summary>
    public abstract class SoapReceiver
    {
        /// <summary>
        /// Starts listening at address.
        /// </summary>
        public abstract void Start(Uri address);

        /// <summary>
        /// Stops listening.
        /// </summary>
        public abstract void Stop();
    }

    /// <summary>
    /// The receivers registered in this process, by endpoint URI.
    /// </summary>
    public static class SoapReceivers
    {
        private static readonly Dictionary<Uri, SoapReceiver> receivers = new Dictionary<Uri, SoapReceiver>();

        /// <summary>
        /// Registers receiver at endpoint and starts it listening. An endpoint already
        /// registered throws ArgumentException.
        /// </summary>
        public static void Add(EndpointReference endpoint, SoapReceiver receiver)
        {
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            if (receiver == null) throw new ArgumentNullException(nameof(receiver));
            lock (receivers)
            {
                if (receivers.ContainsKey(endpoint.Address))
                {
                    throw new ArgumentException("A receiver is already registered at " + endpoint.Address, nameof(endpoint));
                }
                receiver.Start(endpoint.Address);
                receivers.Add(endpoint.Address, receiver);
            }
        }

        /// <summary>
        /// Stops and removes every registered receiver; the first error from a Stop is thrown
        /// after all have been stopped.
        /// </summary>
        public static void Clear()
        {
            Exception first = null;
            lock (receivers)
            {
                foreach (var receiver in receivers.Values)
                {
                    try
                    {
                        receiver.Stop();
                    }
                    catch (Exception ex)
                    {
                        first = first ?? ex;
                    }
                }
                receivers.Clear();
            }
            if (first != null)
            {
                throw first;
            }
        }
    }
}
