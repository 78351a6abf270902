using System;
using System.Net;

namespace SC.Common
{
    /// <summary>
    /// WebClient whose requests accept gzip and deflate answers and unpack them.
    /// </summary>
    public class WebClientWithDecompression : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            var httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }
            return request;
        }
    }
}
