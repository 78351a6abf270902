using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// CertificateValidator
    /// </summary>
    internal class CertificateValidator
    {
        /// <summary>
        /// The synchronize root
        /// </summary>
        private static readonly object syncRoot = new object();
        /// <summary>
        /// The exclude URL
        /// </summary>
        private static Dictionary<Guid, string> excludeUrl = new Dictionary<Guid, string>();

        /// <summary>
        /// Adds the exclude URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns>Guid.</returns>
        public static Guid AddExcludeUrl(string url)
        {
            Guid id;
            lock (syncRoot)
            {
                id = Guid.NewGuid();
                // Each call returns a new id, so the same address can be added more than once and
                // each entry must be removed by its own id.
                excludeUrl.Add(id, url);
            }

            return id;
        }

        /// <summary>
        /// Removes the exclude URL.
        /// </summary>
        /// <param name="id">The id.</param>
        public static void RemoveExcludeUrl(Guid id)
        {
            lock (syncRoot)
            {
                excludeUrl.Remove(id);
            }
        }

        /// <summary>
        /// Validates the server certificate.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="certificate">The certificate.</param>
        /// <param name="chain">The chain.</param>
        /// <param name="sslPolicyErrors">The SSL policy errors.</param>
        /// <returns>bool.</returns>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // A certificate with no policy errors is accepted for every request; the list below
            // only matters when there are errors.
            if (certificate != null && sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            HttpWebRequest request = sender as HttpWebRequest;
            if (request != null)
            {
                Uri uri = request.RequestUri;
                string url = String.Format("{0}://{1}:{2}{3}", uri.Scheme, uri.Host, uri.Port, uri.PathAndQuery);

                lock (syncRoot)
                {
                    int count = excludeUrl.Count;
                    for (int i = 0; i < count; i++)
                    {
                        // The match is exact and ignores case; prefixes and wildcards do not
                        // match.
                        if (String.Compare(url, excludeUrl.ElementAt(i).Value, true) == 0)
                        {
                            return true;
                        }
                    }
                }
            }

            // Senders that are not HttpWebRequest are always rejected when there are policy
            // errors.
            return false;
        }
    }
}
