/*
 * Builds SOAP exceptions whose detail element carries an error number, message and source, and
 * gives the system user name from AppHelper. The caller chooses a client or server fault, and the
 * overload without a number uses 1000.
 */
using System.Web.Services.Protocols;
using System.Xml;
using DALRITRO.Server.Business;

namespace DALRITRO.Server.WindowsService
{
    internal class WebServiceHelper
    {
        /// <summary>
        /// Selects between SoapException.ClientFaultCode and SoapException.ServerFaultCode.
        /// </summary>
        public enum FaultCode
        { 
            ClientFault,
            ServerFault
        }

        /// <summary>
        /// Fault numbers, and the SQL error numbers that are reported as SQLServerErr.
        /// </summary>
        public enum ExceptionNumber
        {
            ServerNotFoundSQL = -1,
            ServerNotAccess = 2,
            ServerNoUser = 5,
            NetBiosError = 53,
            DuplicateServer = 87,
            ServerError = 100,
            SessionInvalid = 1001,
            SQLServerErr = 1005
        }
        public static SoapException RaiseException(string uri, string errMessage, string errSource, FaultCode code)
        {
            // Uses the default number 1000, which no ExceptionNumber member has.
            return RaiseException(uri, errMessage, 1000, errSource, code);
        }

        public static SoapException RaiseException(string uri, string errMessage, int errNumber, string errSource, FaultCode code)
        {
            XmlDocument doc = new XmlDocument();
            // Detail shape: Detail, then Error, holding ErrorNumber, ErrorMessage and ErrorSource,
            // appended in that order.
            doc.LoadXml("<Detail><Error></Error></Detail>");
            XmlNode error = doc.GetElementsByTagName("Error")[0];
            XmlElement elem = doc.CreateElement("ErrorNumber");
            // For example, errNumber 1001 gives an ErrorNumber element with the text 1001.
            elem.InnerText = errNumber.ToString();
            error.AppendChild(elem);
            elem = doc.CreateElement("ErrorMessage");
            // Setting InnerText escapes markup characters in the message and source.
            elem.InnerText = errMessage.ToString();
            error.AppendChild(elem);
            elem = doc.CreateElement("ErrorSource");
            elem.InnerText = errSource.ToString();
            error.AppendChild(elem);

            XmlQualifiedName faultcode = code == FaultCode.ClientFault ? SoapException.ClientFaultCode : SoapException.ServerFaultCode;
            // The root Detail element becomes the exception's detail node, and uri is passed as
            // the actor.
            return new SoapException(errMessage, faultcode, uri, doc.DocumentElement);
        }

        public static string GetUserName()
        {
            return AppHelper.SystemUser;
        }
    }
}
