/*
 * Sends one registration POST carrying a newly generated id and basic system details while no id
 * is stored, at most once every 24 hours, and keeps the id only when the server answers 200. A
 * static timestamp and a double-checked lock make sure concurrent callers start at most one
 * attempt per window. The user agent reports the licensing state and the assembly version.
 */
using System;
using DALRITRO.Server.Business.Licensing;
using System.Web;
using DALRITRO.Server.DataAccess.WebServices;
using Microsoft.Web.Services3.Design;
using System.Net;
using SC.Common;
using SCHelper = SC.Common.SCHelper;
using SC.Common.Collections;

namespace DALRITRO.Server.WindowsService
{
    internal class AnalyticsAPI
    {
        /// <summary>
        /// Time of the last attempt, shared by all callers. Null means no attempt yet in this
        /// process, so the first call with an empty id posts at once.
        /// </summary>
        private static DateTime? lastPostToClientURL = null;
        private static object syncRoot = new object();

        public static void PostToClientURL()
        {
            // Read once before the lock, so a caller that waited on the lock still compares
            // against its own start time.
            DateTime now = DateTime.Now;
            Guid meeId = AppHelper.MEEId;
            // This check without the lock skips locking in the common case. Example: last attempt
            // 10:00, next call 09:59 the following day gives about 23.98 hours, so nothing is
            // sent.
            if (meeId == Guid.Empty &&
                (lastPostToClientURL == null || ((now - lastPostToClientURL.Value).TotalHours >= 24)))
            {
                lock (syncRoot)
                {
                    // Checked again under the lock because another thread may have stored the id
                    // or stamped the time while this one waited.
                    meeId = AppHelper.MEEId;
                    if (meeId == Guid.Empty &&
                        (lastPostToClientURL == null || ((now - lastPostToClientURL.Value).TotalHours >= 24)))
                    {
                        // call only 1 time per day
                        lastPostToClientURL = now;

                        string url = AppHelper.ClientRequestUrl;
                        Logger.Instance.Debug("Call Analytics API: {0}", url);
                        HttpHelper helper = new HttpHelper(url);
                        helper.UserAgent = CreateUserAgent();

                        // params
                        meeId = Guid.NewGuid();
                        // This id is sent as uuid but is kept only if the request succeeds.
                        helper.AddPostData("uuid", meeId.ToString());
                        helper.AddPostData("osversion", SC.Common.SystemInfo.GetOSVersion());
                        helper.AddPostData("arch", SC.Common.SystemInfo.GetProcessorArchitecture());
                        helper.AddPostData("language", SC.Common.SystemInfo.GetLanguage());
                        helper.AddPostData("filesys", SC.Common.SystemInfo.GetDiskFileSystem(System.IO.Path.GetPathRoot(AppHelper.Path)));

                        HttpWebResponse response = null;
                        bool result = false;
                        string content = string.Empty;
                        try
                        {
                            response = helper.GetResponse();
                            if (response != null)
                            {
                                // Success requires status OK. Any other status, a null response or
                                // an exception leaves the id empty, so the next attempt waits 24
                                // hours.
                                Logger.Instance.Debug("Response status code: {0}", response.StatusCode);
                                
                                // check HTTP Response code: http status codes: http://msdn.microsoft.com/en-us/library/system.net.httpstatuscode.aspx
                                result = (response.StatusCode == HttpStatusCode.OK);
                                content = helper.GetHTMLString(response);
                                Logger.Instance.Debug("Response content: {0}", content);
                            }
                        }
                        catch (Exception exc)
                        {
                            // The error is logged and not rethrown, so a network failure never
                            // reaches the caller.
                            Logger.Instance.Error(exc.ToString());
                        }
                        finally
                        {
                            // Closes the response even when reading the content threw.
                            if (response != null)
                                response.Close();
                        }

                        if (result)
                        {
                            // A non-empty stored id makes both checks fail, which ends all later
                            // posts.
                            AppHelper.MEEId = meeId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The result is licensed if any product's license info has a key in any state, and
        /// unlicensed otherwise, including when there are no entries.
        /// </summary>
        private static string CreateUserAgent()
        {
            SerializableDictionary<SCHelper.LicenseTypeEnum, Model.ProductLicenseInfo> licenseKeys = LicenseManager.CreateObject().GetAllProductLicenseInfo();

            bool blnLicensed = false;
            foreach (SCHelper.LicenseTypeEnum productType in licenseKeys.Keys)
            {
                Model.ProductLicenseInfo info = licenseKeys[productType];
                if (info != null && info.HasKeyInAnyState)
                {
                    blnLicensed = true;
                    break;
                }
            }

            string strLicense = string.Empty;
            if (blnLicensed)
            {
                strLicense = "licensed";
            }
            else
            {
                strLicense = "unlicensed";
            }

            String version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            string strUserAgent = string.Format("{0} - {1}_{2} ({3}) - base:{4} - ", "mee-server", "enterprise", strLicense, "Service", version);
            return strUserAgent;
        }

    }
}
