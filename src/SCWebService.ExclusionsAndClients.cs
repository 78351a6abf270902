/*
 * Exposes SOAP web methods that append path entries to the text lists stored in cached policies,
 * and that read, count and delete client records. Each public method first checks the session. The
 * writing methods also require the user to be named Admin (compared without case) or to hold a
 * function permission, then hand off to a private per-policy helper or to BusinessFacade. The
 * three per-policy helpers follow one sequence: fetch the policy from PolicyCache, normalize its
 * text, merge the new lines, and only if something changed save through
 * BusinessFacade.ModifyPolicy, update the cache and flag the session for a policy refresh. Every
 * public method logs any exception and rethrows it as a server fault built by
 * WebServiceHelper.RaiseException, with SQL connection failures folded into one error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Data.SqlClient;
using System.Web.Configuration;
using System.ServiceProcess;

using Microsoft.Web.Services3;
using SC.Common;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SCHelper = SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService{
    public partial class SCWebService : WebService
    {
        #region Web Method

        /// <summary>
        /// Appends the given paths to the MELRETRO exclusion list of every policy whose ID
        /// PolicyCache returns, one policy at a time through AddMELRETROExclusionToPolicyObject. A
        /// null ID list means nothing is done and the call succeeds. Each policy is saved
        /// separately, so an exception on one policy stops the loop and leaves the earlier policies
        /// already saved and cached.
        /// </summary>
        [WebMethod]
        public void AddMELRETROExclusionToAllPolicy(string sessionID, string[] objectPath)
        {
            try
            {
                #region validate session

                string userName;
                string ip;
                SCHelper.AdminPermission adminPermission;
                // An invalid or expired session becomes a MyException carrying SessionIDExpired,
                // so the caller receives that number in the fault rather than a fault with no
                // number.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out adminPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                // The user named Admin, in any letter case, passes without a permission lookup;
                // everyone else needs ADD_EXCLUSION_ITEM. The plain Exception thrown here is
                // handled by the last catch, so its fault carries the message but no error number.
                if (String.Compare(userName, "Admin",true) != 0 && !adminPermission.HasPermission(SCHelper.FunctionEnum.ADD_EXCLUSION_ITEM))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }
                #endregion

                IList<Guid> ids=PolicyCache.Current.GetPolicyIDList();
                if (ids != null)
                {
                    int policyCount = ids.Count;
                    for (int i = 0; i < policyCount; i++)
                    {
                        // The same objectPath array is passed for every policy; each call filters
                        // and dedups it again on its own against that policy's stored text.
                        AddMELRETROExclusionToPolicyObject(sessionID, userName, ip,ids[i], objectPath);

                    }
                }
            }
            catch (MyException e)
            {
                // MyException is caught ahead of the general handler so that its Number is
                // forwarded into the fault.
                Logger.Instance.Error(e,"Error adding ignored object to all policies: {0}",e);
                throw WebServiceHelper.RaiseException("AddIgnoreObjectToAllPolicy", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.Linq.ChangeConflictException ce)
            {
                // A LINQ change conflict is reported to the caller with the not-exists-policy
                // message instead of the exception's own text, while the full exception is still
                // logged.
                Logger.Instance.Error(ce,"Error adding ignored object to all policies (a policy may have been deleted by another user): {0}", ce);
                throw WebServiceHelper.RaiseException("AddIgnoreObjectToAllPolicy", GlobalStrings.NotExistsPolicy_Message, ce.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException e)
            {
                Logger.Instance.Error(e,"Error adding ignored object to all policies: {0}", e);
                // Any of these connection-level numbers, such as an unreachable server or denied
                // access, is reported under the single SQLServerConnectionFailed code; every other
                // SQL error keeps its message but goes out with no number.
                if (e.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    e.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    e.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("AddIgnoreObjectToAllPolicy", e.Message, (int)DBErrorCodes.SQLServerConnectionFailed, e.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                throw WebServiceHelper.RaiseException("AddIgnoreObjectToAllPolicy", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e,"Error adding ignored object to all policies: {0}", e);
                throw WebServiceHelper.RaiseException("AddIgnoreObjectToAllPolicy", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Treats clientInfoArray and objectPath as parallel arrays, so entry i of objectPath is
        /// the exclusion path for client i. Paths are grouped by each client's policy, and every
        /// affected policy gets one AddExclusionObjectToPolicy call with its whole group. If any
        /// client is unknown to ClientCache, the method throws before any policy is touched.
        /// </summary>
        [WebMethod]
        public void AddExclusionObjectToClientPolicy(string sessionID, ClientInfo[] clientInfoArray, string[] objectPath)
        {
            try
            {
                #region validate session

                string userName;
                string ip;
                SCHelper.AdminPermission adminPermission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName,out adminPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                // Permission is checked before the null and length checks below, so an
                // unauthorized caller gets a fault even for an empty request.
                if (String.Compare(userName, "Admin",true) != 0 && !adminPermission.HasPermission(SCHelper.FunctionEnum.ADD_EXCLUSION_ITEM))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }
                
                #endregion

                // A null array on either side, or arrays of different lengths, returns quietly
                // with no fault and no change.
                if (clientInfoArray == null )
                {
                    return ;
                }
                if (objectPath == null)
                {
                    return;
                }
                int clientCount = clientInfoArray.Length;
                int pathCount = objectPath.Length;
                if (clientCount != pathCount)
                {
                    return;
                }

                // Maps each policy ID to the paths collected for it, so two clients under one
                // policy lead to a single save of that policy.
                Dictionary<System.Guid, List<String>> policyPathMap = new Dictionary<Guid, List<string>>();
                ClientInfo clientInfo;
                int ignoreUpdateCount = 0;
                System.Text.StringBuilder ignoreNameBuilder = new System.Text.StringBuilder();
                // Remembers IDs already found missing, so a missing client listed twice is counted
                // and named only once.
                List<Guid> invalidClientIDs = new List<Guid>();
                for (int i = 0; i < clientCount; i++)
                {
                    if (invalidClientIDs.Contains(clientInfoArray[i].x_ID))
                    {
                        continue;
                    }
                    // Clients are looked up in ClientCache only; a client in the database but not
                    // in the cache counts as missing.
                    if (!ClientCache.Current.GetClientByID(clientInfoArray[i].x_ID, out clientInfo))
                    {
                        invalidClientIDs.Add(clientInfoArray[i].x_ID);
                        // The count passes 10 only on the eleventh distinct missing client, and
                        // that one breaks the loop before its host name is added, so the message
                        // lists at most ten names. Example: with 12 unknown clients the loop stops
                        // at the eleventh, with ten names in the builder and a count of 11.
                        ignoreUpdateCount++;
                        if (ignoreUpdateCount > 10)
                        {
                            break;
                        }
                        ignoreNameBuilder.AppendFormat("{0},", clientInfoArray[i].HostName);
                        continue;
                    }

                    // Clients that share a policy add to the same list in array order; duplicate
                    // paths are not removed here but in AddExclusionObjectToPolicy.
                    if (policyPathMap.ContainsKey(clientInfo.x_PolicyID.Value))
                    {
                        policyPathMap[clientInfo.x_PolicyID.Value].Add(objectPath[i]);
                    }
                    else
                    {
                        List<string> pathList = new List<string>();
                        pathList.Add(objectPath[i]);
                        policyPathMap.Add(clientInfo.x_PolicyID.Value, pathList);
                    }
                }

                if (ignoreUpdateCount > 0)
                {
                    // The first missing client always appends a name before any break can happen,
                    // so there is at least one trailing comma to drop, e.g. "pc1,pc2," becomes
                    // "pc1,pc2".
                    ignoreNameBuilder.Length--;
                    if (ignoreUpdateCount > 10)
                    {
                        // Marks that more than ten clients were missing and the list of names is
                        // cut short.
                        ignoreNameBuilder.Append("...");

                    }
                    // The last argument picks the singular or plural wording: a count of 1 passes
                    // " has" and a count of 3 passes "s have".
                    throw new Exception(String.Format(GlobalStrings.ExcludeObject_Message, ignoreNameBuilder.ToString(),
                        ignoreUpdateCount == 1 ? " has" : "s have"));
                }

                // pathCount is reused here to hold the number of distinct policies, not paths.
                pathCount = policyPathMap.Count;
                for (int i = 0; i < pathCount; i++)
                {
                    // A Dictionary that is not modified enumerates Keys and Values in matching
                    // order, so ElementAt(i) on both yields a matching ID and path list; ElementAt
                    // walks from the start on each call.
                    AddExclusionObjectToPolicy(sessionID, userName, ip, policyPathMap.Keys.ElementAt(i), policyPathMap.Values.ElementAt(i).ToArray());
                }
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e,"Error adding exclusion object to client policy: {0}", e);
                throw WebServiceHelper.RaiseException("AddExclusionObjectToClientPolicy", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.Linq.ChangeConflictException ce)
            {
                Logger.Instance.Error(ce,"Error adding exclusion object to client policy (the policy may have been removed by another user): {0}", ce);
                throw WebServiceHelper.RaiseException("AddExclusionObjectToClientPolicy", GlobalStrings.NotExistsPolicy_Message, ce.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException e)
            {
                Logger.Instance.Error(e,"Error adding exclusion object to client policy: {0}", e);
                if (e.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    e.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    e.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                
                {
                    throw WebServiceHelper.RaiseException("AddExclusionObjectToClientPolicy", e.Message, (int)DBErrorCodes.SQLServerConnectionFailed, e.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                throw WebServiceHelper.RaiseException("AddExclusionObjectToClientPolicy", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);

            }
            catch (Exception e)
            {
                Logger.Instance.Error(e,"Error adding exclusion object to client policy: {0}", e);
                throw WebServiceHelper.RaiseException("AddExclusionObjectToClientPolicy", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// 加入忽略对象到所有的策略中。
        /// </summary>
        [WebMethod]
        public void AddIgnoreObjectToAllPolicy(string sessionID, string[] objectPath)
        {
            // Same flow as AddMELRETROExclusionToAllPolicy, except each policy is updated through
            // AddSOLSALIXIgnoreObjectToPolicy, which writes the policy's IgnoreList.
            try
            {
                #region validate session

                string userName;
                string ip;
                SCHelper.AdminPermission adminPermission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out adminPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                if (String.Compare(userName, "Admin",true) != 0 && !adminPermission.HasPermission(SCHelper.FunctionEnum.ADD_EXCLUSION_ITEM))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }
                #endregion

                IList<Guid> ids = PolicyCache.Current.GetPolicyIDList();
                if (ids != null)
                {
                    int policyCount = ids.Count;
                    for (int i = 0; i < policyCount; i++)
                    {
                        // One policy per call; a policy removed from the cache between the ID list
                        // and this call throws and ends the loop.
                        AddSOLSALIXIgnoreObjectToPolicy(sessionID, userName, ip, ids[i], objectPath);
                        
                    }
                }
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "Error adding ignored object to all policies: {0}", e);
                throw WebServiceHelper.RaiseException("AddIgnoreObjectToAllPolicy", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.Linq.ChangeConflictException ce)
            {
                Logger.Instance.Error(ce, "Error adding ignored object to all policies (a policy may have been deleted by another user): {0}", ce);
                throw WebServiceHelper.RaiseException("AddIgnoreObjectToAllPolicy", GlobalStrings.NotExistsPolicy_Message, ce.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException e)
            {
                Logger.Instance.Error(e, "Error adding ignored object to all policies: {0}", e);
                if (e.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    e.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    e.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("AddIgnoreObjectToAllPolicy", e.Message, (int)DBErrorCodes.SQLServerConnectionFailed, e.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                throw WebServiceHelper.RaiseException("AddIgnoreObjectToAllPolicy", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error adding ignored object to all policies: {0}", e);
                throw WebServiceHelper.RaiseException("AddIgnoreObjectToAllPolicy", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Appends paths to the ExclusionList of every cached policy through
        /// AddExclusionObjectToPolicy, where a path is skipped when its host part already appears
        /// in that policy's list. As with the other all-policy methods, policies handled before a
        /// failure stay saved.
        /// </summary>
        [WebMethod]
        public void AddExclusionObjectToAllPolicy(string sessionID, string[] objectPath)
        {
            try
            {
                #region validate session

                string userName;
                string ip;
                SCHelper.AdminPermission adminPermission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName, out adminPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                if (String.Compare(userName, "Admin",true) != 0 && !adminPermission.HasPermission(SCHelper.FunctionEnum.ADD_EXCLUSION_ITEM))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }
                #endregion

                // A null list from PolicyCache leaves every policy as it is and the call succeeds.
                IList<Guid> ids = PolicyCache.Current.GetPolicyIDList();

                if (ids != null)
                {
                    int policyCount = ids.Count;                    
                    for (int i = 0; i < policyCount; i++)
                    {                        
                        AddExclusionObjectToPolicy(sessionID, userName, ip,ids[i], objectPath);
                    }
                }
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e,"Error adding exclusion object to all policies: {0}", e);
                throw WebServiceHelper.RaiseException("AddExclusionObjectToAllPolicy", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (System.Data.Linq.ChangeConflictException ce)
            {
                Logger.Instance.Error(ce,"Error adding exclusion object to all policies (a policy may have been removed by another user): {0}", ce);
                throw WebServiceHelper.RaiseException("AddExclusionObjectToAllPolicy", GlobalStrings.NotExistsPolicy_Message, ce.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException e)
            {
                Logger.Instance.Error(e,"Error adding exclusion object to all policies: {0}", e);
                if (e.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    e.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    e.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                
                {
                    throw WebServiceHelper.RaiseException("AddExclusionObjectToAllPolicy", e.Message, (int)DBErrorCodes.SQLServerConnectionFailed, e.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                throw WebServiceHelper.RaiseException("AddExclusionObjectToAllPolicy", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);

            }
            catch (Exception e)
            {
                Logger.Instance.Error(e,"Error adding exclusion object to all policies: {0}", e);
                throw WebServiceHelper.RaiseException("AddExclusionObjectToAllPolicy", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Merges paths into one policy's MELRETRO exclusion text, a newline-separated string, and
        /// saves it only when at least one new line was added. Comparisons ignore case, so
        /// "C:\Temp" is not added when "c:\temp" is already stored. A null paths array returns
        /// without touching the policy; a policy missing from the cache throws the remove-policy
        /// message, which the web method reports as a fault.
        /// </summary>
        private void AddMELRETROExclusionToPolicyObject(string sessionID, string userName, string ip, Guid policyID, string[] paths)
        {
            if (paths == null)
            {
                return;
            }
            PolicyInfo policyInfo = PolicyCache.Current.GetPolicyByID(policyID);
            if (policyInfo == null)
            {
                throw new Exception(GlobalStrings.RemovePolicy_Message);
            }

            // A missing list object or a null PlainText is replaced with an empty string, so the
            // string calls below never meet null.
            if (policyInfo.PolicyContent.MELRETROSetting.ExclusionList == null)
            {
                policyInfo.PolicyContent.MELRETROSetting.ExclusionList = new MELRETROExclusionList();
                policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText = String.Empty;
            }
            else
            {
                if (policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText == null)
                {
                    policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText = String.Empty;
                }
            }

            // Text that uses bare "\n" separators and contains no Environment.NewLine (CRLF on
            // Windows) is converted to CRLF throughout, so the EndsWith check and the separator
            // added below match the stored style. Example: "a\nb" becomes "a\r\nb"; text that
            // already holds one CRLF is left as it is.
            if (policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText.IndexOf("\n") > -1 &&
                policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText.IndexOf(Environment.NewLine) == -1)
            {
                policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText =
                    policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText.Replace("\n", Environment.NewLine);
            }

            // Null and empty paths are dropped before deduplication and comparison.
            IList<string> path = new List<string>();
            int pathCount = paths.Length;
            for (int i = 0; i < pathCount; i++)
            {
                if (paths[i] != null && paths[i].Length > 0)
                {
                    path.Add(paths[i]);
                }
            }

            pathCount = path.Count;

            // Removes case-insensitive duplicates in place, keeping the first occurrence. Each
            // inner step either deletes the element at j or moves j on, so j never runs past the
            // shrinking list. Example: [A, a, B, A] loses index 1, keeps B, then loses the last A,
            // giving [A, B].
            for (int i = 0; i < pathCount - 1; i++)
            {
                int j = i + 1;
                for (int k = i + 1; k < pathCount; k++)
                {
                    if (String.Compare(path[i], path[j], true) == 0)
                    {
                        path.RemoveAt(j);
                    }
                    else
                    {
                        j++;
                    }
                }
                // Shrinks the outer bound so later passes see only the items that are left.
                pathCount = path.Count;
            }

            bool isModified = false;
            // Splitting on the characters of Environment.NewLine breaks at every '\r' and '\n'
            // separately, and RemoveEmptyEntries drops the empty piece between them, so "a\r\nb"
            // yields ["a", "b"]. This snapshot is not updated as paths are appended, which is fine
            // because the paths were already made distinct.
            string[] list = policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pathCount; i++)
            {
                bool isExist = false;
                for (int j = 0; j < list.Length;j++ )
                {
                    if (String.Compare(path[i], list[j], true) == 0)
                    {
                        isExist = true;
                        break;
                    }
                }
                if (!isExist)
                {
                    isModified = true;
                    // A separator is added only when the text is nonempty and does not already end
                    // with one. Example: "x" plus "y" gives "x\r\ny", and "x\r\n" plus "y" also
                    // gives "x\r\ny".
                    if (policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText.EndsWith(Environment.NewLine) || policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText.Length == 0)
                    {
                        policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText += path[i];
                    }
                    else
                    {
                        policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText += Environment.NewLine + path[i];
                    }
                }
            }
            // Nothing is saved, cached or flagged when every path was already listed.
            if(!isModified)
            {
                return;
            }

            // EncryptedText is recomputed from the final plain text so both forms hold the same
            // entries.
            policyInfo.PolicyContent.MELRETROSetting.ExclusionList.EncryptedText = EncryptIgnoreList(policyInfo.PolicyContent.MELRETROSetting.ExclusionList.PlainText);

            // The last-modification person is read from the session object, not from the userName
            // argument.
            policyInfo.PolicyContent.x_LastModificationPerson = DALRITRO.Server.WindowsService.Session.Current.GetSessionByID(sessionID).UserName;
            BusinessFacade business = new BusinessFacade(userName, ip);
            // If ModifyPolicy throws, the cache update and refresh flag below are skipped and the
            // exception reaches the web method's handlers.
            business.ModifyPolicy(policyInfo.PolicyContent);
            PolicyCache.Current.ModifyPolicyInCache(policyInfo.PolicyContent);


            // Sets RefreshPolicy as the notify data type of this session once the save and cache
            // update are done.
            DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshPolicy);
        }


        /// <summary>
        /// Same merge as AddMELRETROExclusionToPolicyObject, applied to the policy's IgnoreList:
        /// null-safe setup, CRLF normalization, case-insensitive dedup within the request and
        /// against the stored lines, then encrypt, save, cache and flag only when a line was added.
        /// </summary>
        private void AddSOLSALIXIgnoreObjectToPolicy(string sessionID, string userName, string ip, Guid policyID, string[] objectPath)
        {
            if (objectPath == null)
            {
                return;
            }
            PolicyInfo policyInfo = PolicyCache.Current.GetPolicyByID(policyID);
            if (policyInfo == null)
            {
                throw new Exception(GlobalStrings.RemovePolicy_Message);
            }

            // Gives the policy an empty ignore list so later string operations work on a
            // first-time policy.
            if (policyInfo.PolicyContent.IgnoreList == null)
            {
                policyInfo.PolicyContent.IgnoreList = new PolicyIgnoreList();
                policyInfo.PolicyContent.IgnoreList.PlainText = String.Empty;

            }
            else
            {
                if (policyInfo.PolicyContent.IgnoreList.PlainText == null)
                {
                    policyInfo.PolicyContent.IgnoreList.PlainText = String.Empty;
                }
            }

            // Same bare-"\n" to CRLF conversion; text that mixes both styles is left alone, and
            // the character-wise Split below still separates its lines.
            if (policyInfo.PolicyContent.IgnoreList.PlainText.IndexOf("\n") > -1 &&
                policyInfo.PolicyContent.IgnoreList.PlainText.IndexOf(Environment.NewLine) == -1)
            {
                policyInfo.PolicyContent.IgnoreList.PlainText =
                    policyInfo.PolicyContent.IgnoreList.PlainText.Replace("\n", Environment.NewLine);
            }

            IList<string> path = new List<string>();
            int pathCount = objectPath.Length;
            for (int i = 0; i < pathCount; i++)
            {
                if (objectPath[i] != null && objectPath[i].Length > 0)
                {
                    path.Add(objectPath[i]);
                }
            }

            pathCount = path.Count;
            // Keeps the first of any paths that differ only in case, e.g. "D:\x" and "d:\X" reduce
            // to "D:\x".
            for (int i = 0; i < pathCount - 1; i++)
            {
                int j = i + 1;
                for (int k = i + 1; k < pathCount; k++)
                {
                    if (String.Compare(path[i], path[j], true) == 0)
                    {
                        path.RemoveAt(j);
                    }
                    else
                    {
                        j++;
                    }
                }
                pathCount = path.Count;
            }

            bool isModified = false;
            // Stored ignore entries split correctly whether they are separated by CRLF, bare "\n"
            // or bare "\r".
            string[] list = policyInfo.PolicyContent.IgnoreList.PlainText.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pathCount; i++)
            {
                bool isExist = false;
                for (int j = 0; j < list.Length; j++)
                {
                    if (String.Compare(path[i], list[j], true) == 0)
                    {
                        isExist = true;
                        break;
                    }
                }
                if(!isExist)
                {
                    isModified = true;
                    // Appends with a CRLF only when the existing text has content and lacks a
                    // trailing separator.
                    if (policyInfo.PolicyContent.IgnoreList.PlainText.EndsWith(Environment.NewLine) || policyInfo.PolicyContent.IgnoreList.PlainText.Length == 0)
                    {
                        policyInfo.PolicyContent.IgnoreList.PlainText += path[i];
                    }
                    else
                    {
                        policyInfo.PolicyContent.IgnoreList.PlainText += Environment.NewLine + path[i];
                    }
                }
            }
            // An unchanged list leaves the database, cache and session flag untouched.
            if (!isModified)
            {
                return;
            }
            // Keeps the encrypted copy in step with the updated plain text before the policy is
            // saved.
            policyInfo.PolicyContent.IgnoreList.EncryptedText = EncryptIgnoreList(policyInfo.PolicyContent.IgnoreList.PlainText);

            policyInfo.PolicyContent.x_LastModificationPerson = DALRITRO.Server.WindowsService.Session.Current.GetSessionByID(sessionID).UserName;
            BusinessFacade business = new BusinessFacade(userName, ip);
            business.ModifyPolicy(policyInfo.PolicyContent);
            PolicyCache.Current.ModifyPolicyInCache(policyInfo.PolicyContent);


            DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshPolicy);
        }

        
        /// <summary>
        /// Merges paths into a policy's ExclusionList, where each line's key is the text before its
        /// first ';'. A new path is taken only if its key is nonempty and not yet present, so new
        /// paths never add a second line for a host that is already listed. Unlike the other two
        /// helpers, the whole text is rebuilt from the parsed lines rather than appended to.
        /// </summary>
        private void AddExclusionObjectToPolicy(string sessionID, string userName, string ip, Guid policyID, string[] objectPath)
        {
            if (objectPath == null)
            {
                return;
            }
            PolicyInfo policyInfo = PolicyCache.Current.GetPolicyByID(policyID);
            if (policyInfo == null)
            {
                throw new Exception(GlobalStrings.RemovePolicy_Message);
            }

            if (policyInfo.PolicyContent.ExclusionList == null)
            {
                policyInfo.PolicyContent.ExclusionList = new MBAEExclusionList();
                policyInfo.PolicyContent.ExclusionList.PlainText = String.Empty;
            }
            else
            {
                if (policyInfo.PolicyContent.ExclusionList.PlainText == null)
                {
                    policyInfo.PolicyContent.ExclusionList.PlainText = String.Empty;
                }
            }

            // Same normalization of bare "\n" separators to CRLF as in the other helpers.
            if (policyInfo.PolicyContent.ExclusionList.PlainText.IndexOf("\n") > -1 &&
                policyInfo.PolicyContent.ExclusionList.PlainText.IndexOf(Environment.NewLine) == -1)
            {
                policyInfo.PolicyContent.ExclusionList.PlainText =
                    policyInfo.PolicyContent.ExclusionList.PlainText.Replace("\n", Environment.NewLine);
            }

            List<string> exclusionList = new List<string>();
            List<string> exclusionHostNameList = new List<string>();
            // Each stored line keeps its full text in exclusionList and its host part in
            // exclusionHostNameList at the same index. Example: "pc1;C:\a" stores "pc1" as its
            // host.
            string[] storedExclusions = policyInfo.PolicyContent.ExclusionList.PlainText.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < storedExclusions.Length; i++)
            {
                if (storedExclusions[i] == null || storedExclusions[i].Length == 0)
                {
                    continue;
                }
                exclusionList.Add(storedExclusions[i]);
                exclusionHostNameList.Add(storedExclusions[i].Split(';')[0]);
            }
            // The line count before merging is kept so the method can tell afterwards whether
            // anything was added.
            int exclusionCount = exclusionList.Count;
            string hostName = String.Empty;

            for (int i = 0; i < objectPath.Length; i++)
            {
                if (objectPath[i] == null || objectPath[i].Length == 0)
                {
                    continue;
                }
                // Split(';')[0] returns the whole string when there is no ';', and an empty string
                // when the path starts with ';', which the next check skips.
                hostName = objectPath[i].Split(';')[0];
                // List.Contains compares with ordinal, case-sensitive equality, so "PC1" is still
                // added when "pc1" is stored. A host repeated within the request is kept only the
                // first time, because it joins the host list right away.
                if (String.IsNullOrEmpty(hostName) || exclusionHostNameList.Contains(hostName))
                {
                    continue;
                }
                exclusionHostNameList.Add(hostName);
                exclusionList.Add(objectPath[i]);

            }

            // Equal counts mean no path was accepted, so the policy is left unsaved.
            if (exclusionCount == exclusionList.Count)
            {
                return;
            }

            // Join rewrites the text with CRLF between lines, which drops blank lines and any
            // trailing separator from the stored text.
            policyInfo.PolicyContent.ExclusionList.PlainText = String.Join(Environment.NewLine,exclusionList);
            policyInfo.PolicyContent.x_LastModificationPerson = DALRITRO.Server.WindowsService.Session.Current.GetSessionByID(sessionID).UserName;
            BusinessFacade business = new BusinessFacade(userName,ip);
            business.ModifyPolicy(policyInfo.PolicyContent);
            // The cache is updated only after ModifyPolicy returns without throwing.
            PolicyCache.Current.ModifyPolicyInCache(policyInfo.PolicyContent);
            
            
            DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshPolicy);
        }
        
        /// <summary>
        /// Returns one client read through BusinessFacade.GetClientByID, not the ClientCache used
        /// by the write methods. Only the session is checked, through the overload without outputs,
        /// and no function permission is required. The facade is built from
        /// WebServiceHelper.GetUserName() and no IP.
        /// </summary>
        [WebMethod]
        public ClientInfo GetClientInfoByID(string sessionID, Guid clientID)
        {
            try
            {
                #region validate session

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                #endregion


                BusinessFacade business = new BusinessFacade(WebServiceHelper.GetUserName());
                return business.GetClientByID(clientID);
            }
            catch (MyException e)
            {
                // The requested client ID is written into each log entry, so a failed lookup can
                // be matched to its request.
                Logger.Instance.Error(e,"Error getting client {0}: {1}",clientID, e);
                throw WebServiceHelper.RaiseException("GetClientInfoByID", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException e)
            {
                Logger.Instance.Error(e,"Error getting client {0}: {1}", clientID, e);
                if (e.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    e.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    e.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetClientInfoByID", e.Message, (int)DBErrorCodes.SQLServerConnectionFailed, e.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                throw WebServiceHelper.RaiseException("GetClientInfoByID", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e,"Error getting client {0}: {1}", clientID, e);
                throw WebServiceHelper.RaiseException("GetClientInfoByID", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns one page of clients matching the filter; the sort key, direction, page index and
        /// row count are passed unchanged to BusinessFacade.GetClientList. isManualAccess goes into
        /// the session check, and the user ID that check returns decides through UserCache whether
        /// the user has the all-groups role, which the facade receives as its last argument. No
        /// function permission is checked.
        /// </summary>
        [WebMethod]
        public List<ClientInfo> GetClientList(string sessionID, ClientSearchFilter filter, string sortBy, bool descend, int indexPage, int pageRows, bool isManualAccess)
        {
            try
            {
                #region validate session

                string userName;
                string ip;
                Guid userID;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID,isManualAccess, out ip, out userName,out userID))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                bool isAllGroupsRole = UserCache.Current.isAllGroupsRole(userID);
                #endregion

                BusinessFacade business = new BusinessFacade(userName, ip);
                return business.GetClientList(filter, sortBy, descend, indexPage, pageRows,isAllGroupsRole);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e,"Error getting client list: {0}", e);
                throw WebServiceHelper.RaiseException("GetClientList", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException e)
            {
                Logger.Instance.Error(e,"Error getting client list: {0}", e);
                if (e.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    e.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    e.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetClientList", e.Message, (int)DBErrorCodes.SQLServerConnectionFailed, e.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                throw WebServiceHelper.RaiseException("GetClientList", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e,"Error getting client list: {0}", e);
                throw WebServiceHelper.RaiseException("GetClientList", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Counts clients for the same filter and all-groups rule as GetClientList and returns them
        /// as a ClientStatusStatisticInfo. Here the facade is built from
        /// WebServiceHelper.GetUserName() rather than the session's user name and IP.
        /// </summary>
        [WebMethod]
        public ClientStatusStatisticInfo GetClientCount(string sessionID, ClientSearchFilter filter,bool isManualAccess)
        {
            try
            {
                #region validate session

                string userName;
                string ip;
                Guid userID;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID,isManualAccess, out ip, out userName,out userID))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                
                bool isAllGroupsRole = UserCache.Current.isAllGroupsRole(userID);
                #endregion

                BusinessFacade business = new BusinessFacade(WebServiceHelper.GetUserName());
                return business.GetClientCount(filter, isAllGroupsRole);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e,"Error getting client count: {0}", e);
                throw WebServiceHelper.RaiseException("GetClientCount", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException e)
            {
                Logger.Instance.Error(e,"Error getting client count: {0}", e);
                if (e.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    e.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    e.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetClientCount", e.Message, (int)DBErrorCodes.SQLServerConnectionFailed, e.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                throw WebServiceHelper.RaiseException("GetClientCount", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e,"Error getting client count: {0}", e);
                throw WebServiceHelper.RaiseException("GetClientCount", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Deletes the given clients after the session check, requiring REMOVE_CLIENT unless the
        /// user is named Admin in any letter case. The work is done by the private overload of the
        /// same name.
        /// </summary>
        [WebMethod]
        public void RemoveClients(string sessionID,ClientInfo[] clientInfoArray)
        {
            try
            {
                #region validate session
                string userName;
                string ip;
                SCHelper.AdminPermission adminPermission;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out ip, out userName,out adminPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                if (String.Compare(userName, "Admin",true) != 0 && !adminPermission.HasPermission(SCHelper.FunctionEnum.REMOVE_CLIENT))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }
                #endregion

                // Resolves to the private three-parameter overload, which does the database and
                // cache work.
                RemoveClients(userName, ip, clientInfoArray);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e,"Error removing clients: {0}", e);
                throw WebServiceHelper.RaiseException("RemoveClients", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException e)
            {
                Logger.Instance.Error(e,"Error removing clients: {0}", e);
                if (e.Number == (int)ServerErrorCodes.CanntConnetToDB ||
                    e.Number == (int)DBErrorCodes.SQLServer_ServerNotExist ||
                    e.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible ||
                    e.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("RemoveClients", e.Message, (int)DBErrorCodes.SQLServerConnectionFailed, e.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                throw WebServiceHelper.RaiseException("RemoveClients", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e,"Error removing clients: {0}", e);
                throw WebServiceHelper.RaiseException("RemoveClients", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// 从数据库和缓存中删除Client
        /// </summary>
        private void RemoveClients(string userName, string ip, ClientInfo[] clientInfoArray)
        {
            // A null or empty array does nothing and raises no error, even while OU
            // synchronization is running.
            if (clientInfoArray != null && clientInfoArray.Length != 0)
            {
                // While _isSynchronizingOU is true the request is refused before any database or
                // cache change.
                if (_isSynchronizingOU)
                {
                    throw new Exception(GlobalStrings.OUSynchronizing_Message);
                }
                BusinessFacade business = new BusinessFacade(userName,ip);
                // The cache entries below are removed only after BatchDeleteClients returns, so a
                // failed delete leaves the cache as it was.
                business.BatchDeleteClients(clientInfoArray, true);

                int clientCount = clientInfoArray.Length;

                for (int i = 0; i < clientCount; i++)
                {
                    // Each client is dropped from ClientCache by its x_ID, in array order.
                    ClientCache.Current.RemoveClientFromCache(clientInfoArray[i].x_ID);
                }
            }
        }

        /// <summary>
        /// 从数据库和缓存中删除Client
        /// </summary>
        private void RemoveClientsAndLogs(string userName,string ip, ClientInfo[] clientInfoArray)
        {
            // Client rows and cache entries go first; if that step throws, the log deletion below
            // does not run.
            RemoveClients(userName, ip,clientInfoArray);
            //删除用户资料
            if (clientInfoArray != null && clientInfoArray.Length != 0)
            {
                BusinessFacade business = new BusinessFacade(userName,ip);
                // Logs are removed in a separate facade call, so a failure here leaves the clients
                // already deleted from the database and cache.
                business.DeleteClientLog(clientInfoArray);
            }
        }
        #endregion
    }
}
