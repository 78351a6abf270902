using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace SC.Common
{
    /// <summary>
    /// One HTTP request to a URL: a form POST of the fields added (a GET when there are none).
    /// </summary>
    public class HttpHelper
    {
        private readonly string _url;
        private readonly List<KeyValuePair<string, string>> _postData = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Request to the given URL.
        /// </summary>
        public HttpHelper(string url)
        {
            _url = url;
        }

        /// <summary>
        /// User-Agent header of the request.
        /// </summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// Adds a form field to post.
        /// </summary>
        public void AddPostData(string name, string value)
        {
            _postData.Add(new KeyValuePair<string, string>(name, value ?? string.Empty));
        }

        /// <summary>
        /// Sends the request and returns the response; an HTTP error status is returned as a response too.
        /// Connection failures throw WebException.
        /// </summary>
        public HttpWebResponse GetResponse()
        {
            var request = (HttpWebRequest)WebRequest.Create(_url);
            request.UserAgent = UserAgent;
            if (_postData.Count > 0)
            {
                byte[] body = Encoding.UTF8.GetBytes(string.Join("&",
                    _postData.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))));
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        /// <summary>
        /// Body of a response as text (in its declared character set, else UTF-8).
        /// </summary>
        public string GetHTMLString(HttpWebResponse response)
        {
            Encoding encoding = Encoding.UTF8;
            try
            {
                if (!string.IsNullOrEmpty(response.CharacterSet))
                {
                    encoding = Encoding.GetEncoding(response.CharacterSet);
                }
            }
            catch (ArgumentException)
            {
            }
            using (var reader = new StreamReader(response.GetResponseStream(), encoding))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
