// Stands in for the HTTP.sys transport of WSE 3.0 ("HttpSysAdapter"): here the listening is done by
// HttpListener (Mono's managed listener on this machine) and the SOAP 1.1 dispatch by this class.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Messaging;

namespace DALRITRO.HttpSysTransport
{
    /// <summary>
    /// Serves the [WebMethod]s of a web service class over SOAP 1.1 with the wire shape ASMX gives
    /// them (document/literal, wrapped), and its WSDL on GET ?wsdl.
    /// </summary>
    public class WsdlEnabledReceiver : SoapReceiver
    {
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly Type serviceType;
        private readonly string serviceNamespace;
        private readonly Dictionary<string, MethodInfo> methods;
        /// <summary>
        /// Keyed by method name, as methods is, so each web method's pair of serializers is built
        /// once.
        /// </summary>
        private readonly ConcurrentDictionary<string, XmlSerializer[]> serializers = new ConcurrentDictionary<string, XmlSerializer[]>();
        private HttpListener listener;

        /// <summary>
        /// A receiver for the web methods of serviceType.
        /// </summary>
        public WsdlEnabledReceiver(Type serviceType)
        {
            this.serviceType = serviceType;
            var attribute = (WebServiceAttribute)Attribute.GetCustomAttribute(serviceType, typeof(WebServiceAttribute));
            serviceNamespace = attribute?.Namespace ?? WebServiceAttribute.DefaultNamespace;
            // ToDictionary throws on two web methods with the same name, so overloaded web methods
            // make the constructor fail.
            methods = serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.IsDefined(typeof(WebMethodAttribute), true))
                .ToDictionary(m => m.Name);
        }

        /// <summary>
        /// Listens on the address's port and path for every host name.
        /// </summary>
        public override void Start(Uri address)
        {
            var httpListener = new HttpListener();
            httpListener.Prefixes.Add($"{address.Scheme}://+:{address.Port}{address.AbsolutePath.TrimEnd('/')}/");
            httpListener.Start();
            listener = httpListener;
            // The loop gets the listener itself, so Stop clearing the field does not affect it.
            // Close ends IsListening and the loop.
            new Thread(() => Listen(httpListener)) { IsBackground = true, Name = "SOAP " + address }.Start();
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public override void Stop()
        {
            listener?.Close();
            listener = null;
        }

        private void Listen(HttpListener httpListener)
        {
            while (httpListener.IsListening)
            {
                try
                {
                    var context = httpListener.GetContext();
                    // Each request runs on the thread pool, so a slow web method does not hold up
                    // accepting the next one.
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
                catch (Exception)
                {
                    // Closed by Stop, or a failed accept: the loop ends or goes on with IsListening.
                }
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            try
            {
                // Preset so any request that is neither a POST nor GET ?wsdl ends as 405 with an
                // empty body.
                context.Response.StatusCode = 405;
                if (request.HttpMethod == "POST")
                {
                    ServeSoap(context);
                }
                else if (request.HttpMethod == "GET" && string.Equals(request.Url.Query, "?wsdl", StringComparison.OrdinalIgnoreCase))
                {
                    var reflector = new ServiceDescriptionReflector();
                    reflector.Reflect(serviceType, request.Url.GetLeftPart(UriPartial.Path));
                    var body = new MemoryStream();
                    reflector.ServiceDescriptions[0].Write(body);
                    Reply(context.Response, 200, body);
                }
                // A failure here, or in ServeSoap's reply, takes the Abort path instead.
                context.Response.Close();
            }
            catch (Exception)
            {
                // The caller went away, or the WSDL could not be made: the connection is dropped.
                context.Response.Abort();
            }
        }

        private void ServeSoap(HttpListenerContext context)
        {
            var soapContext = new SoapContext();
            // Web method code finds the HttpListenerContext in the session state under
            // "HttpSysAdapter".
            soapContext.SessionState.Set("HttpSysAdapter", context);
            RequestSoapContext.Current = soapContext;
            try
            {
                // Whitespace and comments are skipped so MoveToContent and ReadStartElement see
                // only elements.
                var reader = XmlReader.Create(context.Request.InputStream, new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true });
                reader.MoveToContent();
                reader.ReadStartElement("Envelope", SoapNamespace);
                reader.MoveToContent();
                if (reader.IsStartElement("Header", SoapNamespace))
                {
                    // SOAP headers are skipped unread.
                    reader.Skip();
                }
                reader.ReadStartElement("Body", SoapNamespace);
                reader.MoveToContent();

                // The request element names the method (SOAPAction carries the same name).
                MethodInfo method;
                // Only the element's local name picks the method.
                if (!methods.TryGetValue(reader.LocalName, out method))
                {
                    throw new SoapException("Unknown web method " + reader.LocalName + ".", SoapException.ClientFaultCode);
                }
                var serializer = GetSerializers(method);
                // Yields the non-out parameter values in declaration order, without the method's
                // wrapper element.
                var inputs = (object[])serializer[0].Deserialize(reader);

                var parameters = method.GetParameters();
                var args = new object[parameters.Length];
                var index = 0;
                // Out parameters are not in the request, so index counts only the others and the
                // out slots stay null until Invoke fills them.
                foreach (var parameter in parameters.Where(p => !p.IsOut))
                {
                    args[parameter.Position] = inputs[index++];
                }
                // A new service instance for each request, disposed once the call returns.
                var service = Activator.CreateInstance(serviceType);
                var outputs = new List<object>();
                var result = method.Invoke(service, args);
                (service as IDisposable)?.Dispose();
                if (method.ReturnType != typeof(void))
                {
                    outputs.Add(result);
                }
                // Ref and out values follow the return value in parameter order, the same order
                // GetSerializers maps for the response.
                outputs.AddRange(parameters.Where(p => p.ParameterType.IsByRef).Select(p => args[p.Position]));

                Reply(context.Response, 200, Envelope(w => serializer[1].Serialize(w, outputs.ToArray())));
            }
            catch (Exception ex)
            {
                // Invoke wraps the method's own exception, so the inner one is unwrapped for the
                // fault.
                var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                // A SoapException is sent as is. Any other error gets the ASMX text and the Server
                // fault code.
                var fault = error as SoapException
                    ?? new SoapException("Server was unable to process request. ---> " + error.Message, SoapException.ServerFaultCode, error);
                Reply(context.Response, 500, Envelope(w => WriteFault(w, fault)));
            }
            finally
            {
                RequestSoapContext.Current = null;
            }
        }

        /// <summary>
        /// The serializers of the request element (M) and the response element (MResponse: MResult,
        /// then the out and ref parameters), made once per method.
        /// </summary>
        private XmlSerializer[] GetSerializers(MethodInfo method)
        {
            // GetOrAdd may run this factory more than once under concurrent first calls, but only
            // one result is kept.
            return serializers.GetOrAdd(method.Name, name =>
            {
                var parameters = method.GetParameters();
                var outputs = parameters.Where(p => p.ParameterType.IsByRef).Select(Member).ToList();
                if (method.ReturnType != typeof(void))
                {
                    // The return value comes first, named after the method, e.g. GetInfo gives
                    // GetInfoResult.
                    outputs.Insert(0, new XmlReflectionMember { MemberName = name + "Result", MemberType = method.ReturnType, XmlAttributes = new XmlAttributes(method.ReturnTypeCustomAttributes) });
                }
                // One mapping per FromMappings call: Mono fails on two that share a member type.
                var importer = new XmlReflectionImporter(serviceNamespace);
                // true asks for the wrapper element, named after the method for the request and
                // MethodResponse for the reply.
                var request = importer.ImportMembersMapping(name, serviceNamespace, parameters.Where(p => !p.IsOut).Select(Member).ToArray(), true);
                var response = importer.ImportMembersMapping(name + "Response", serviceNamespace, outputs.ToArray(), true);
                return new[] { XmlSerializer.FromMappings(new XmlMapping[] { request })[0], XmlSerializer.FromMappings(new XmlMapping[] { response })[0] };
            });
        }

        private static XmlReflectionMember Member(ParameterInfo parameter)
        {
            var type = parameter.ParameterType;
            // A ref or out parameter is mapped as its element type, e.g. ref int as int.
            return new XmlReflectionMember { MemberName = parameter.Name, MemberType = type.IsByRef ? type.GetElementType() : type, XmlAttributes = new XmlAttributes(parameter) };
        }

        private static void WriteFault(XmlWriter writer, SoapException fault)
        {
            writer.WriteStartElement("soap", "Fault", SoapNamespace);
            writer.WriteStartElement("faultcode", "");
            // faultcode holds a qualified name, so its namespace needs a prefix. The SOAP codes
            // find "soap" from the envelope, giving e.g. "soap:Server".
            var prefix = writer.LookupPrefix(fault.Code.Namespace);
            if (prefix == null)
            {
                prefix = "q0";
                writer.WriteAttributeString("xmlns", prefix, null, fault.Code.Namespace);
            }
            // An empty prefix means the default namespace, so the bare name is written.
            writer.WriteString(prefix.Length > 0 ? prefix + ":" + fault.Code.Name : fault.Code.Name);
            writer.WriteEndElement();
            writer.WriteElementString("faultstring", "", fault.Message);
            if (!string.IsNullOrEmpty(fault.Actor))
            {
                writer.WriteElementString("faultactor", "", fault.Actor);
            }
            fault.Detail?.WriteTo(writer);
            writer.WriteEndElement();
        }

        private static MemoryStream Envelope(Action<XmlWriter> writeBody)
        {
            var stream = new MemoryStream();
            // No BOM, matching the charset in the Content-Type. The writer is disposed before
            // return, so all output is flushed into the stream.
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("soap", "Envelope", SoapNamespace);
                writer.WriteAttributeString("xmlns", "xsi", null, XmlSchema.InstanceNamespace);
                writer.WriteAttributeString("xmlns", "xsd", null, XmlSchema.Namespace);
                writer.WriteStartElement("soap", "Body", SoapNamespace);
                writeBody(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return stream;
        }

        private static void Reply(HttpListenerResponse response, int status, MemoryStream body)
        {
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            // The length must be set before the first write.
            response.ContentLength64 = body.Length;
            // GetBuffer can be longer than the content, so only Length bytes are sent. The stream
            // position is not used.
            response.OutputStream.Write(body.GetBuffer(), 0, (int)body.Length);
        }
    }
}
