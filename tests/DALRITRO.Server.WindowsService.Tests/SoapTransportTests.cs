using System;
using System.Net;
using System.Text;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using DALRITRO.HttpSysTransport;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Messaging;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    public class EchoService : WebService
    {
        [WebMethod]
        public string Echo(string text)
        {
            // The transport puts the HttpListenerContext into the SOAP session state under
            // "HttpSysAdapter"; the caller's address comes from it.
            var caller = RequestSoapContext.Current.SessionState.Get<HttpListenerContext>("HttpSysAdapter");
            return text + "@" + caller.Request.RemoteEndPoint.Address;
        }

        [WebMethod]
        public int Fail()
        {
            var detail = new XmlDocument();
            detail.LoadXml("<Detail><Error><ErrorNumber>1001</ErrorNumber></Error></Detail>");
            // The fault code is the client one and the detail is a full element; the test expects
            // both back, with status 500.
            throw new SoapException("Session timeout", SoapException.ClientFaultCode, "urn:echo", detail.DocumentElement);
        }
    }

    public class SoapTransportTests : IDisposable
    {
        private readonly string url;

        public SoapTransportTests()
        {
            // Each test registers a receiver on its own free port; the trailing slash is part of
            // the registered URI.
            url = "http://127.0.0.1:" + TestSupport.FreePort() + "/Echo/";
            SoapReceivers.Add(new Uri(url), new WsdlEnabledReceiver(typeof(EchoService)));
        }

        public void Dispose()
        {
            // Clearing removes every receiver, so none is left over from one test for the next.
            SoapReceivers.Clear();
        }

        private XmlDocument Call(string method, string parameters, out HttpStatusCode status)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // The SOAPAction value is quoted and in the tempuri.org namespace that the web methods
            // answer to.
            request.Headers.Add("SOAPAction", "\"http://tempuri.org/" + method + "\"");
            var body = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<" + method + " xmlns=\"http://tempuri.org/\">" + parameters + "</" + method + "></soap:Body></soap:Envelope>");
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            {
                status = response.StatusCode;
                var doc = new XmlDocument();
                doc.Load(response.GetResponseStream());
                return doc;
            }
        }

        [Fact]
        public void WebMethod_IsCalledOverHttpWithTheCallersContext()
        {
            HttpStatusCode status;
            var doc = Call("Echo", "<text>hi</text>", out status);

            Assert.Equal(HttpStatusCode.OK, status);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("t", "http://tempuri.org/");
            Assert.Equal("hi@127.0.0.1", doc.SelectSingleNode("//t:EchoResponse/t:EchoResult", ns)?.InnerText);
        }

        [Fact]
        public void SoapException_ComesBackAsFaultWithItsDetail()
        {
            HttpStatusCode status;
            var doc = Call("Fail", "", out status);

            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("soap:Client", doc.SelectSingleNode("//faultcode")?.InnerText);
            Assert.Equal("Session timeout", doc.SelectSingleNode("//faultstring")?.InnerText);
            Assert.Equal("1001", doc.SelectSingleNode("//Detail/Error/ErrorNumber")?.InnerText);
        }
    }
}
