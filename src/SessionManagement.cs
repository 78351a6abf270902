/*
 * Keeps the console's logged-in administrator sessions in memory, keyed by a random 128-bit
 * session ID string. Session.Current is a lazily created instance for the whole process that holds
 * a concurrent dictionary of UserSession records. A session is live while its last access time
 * plus AppHelper.ConsoleSessionTimeout seconds is later than now. Validation can move that time
 * forward, and JudgeExpiredSession removes sessions past it. The class also removes sessions by
 * IP, user or group, passes change flags between sessions, and holds temporary domain admin
 * credentials per session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DALRITRO.Server.Model;
using SC.Common.SCHelper;
using SC.Common;
using DALRITRO.Server.DataAccess;
using Microsoft.Win32;
using DALRITRO.Server.Business;


namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// One logged-in session; Session changes its fields in place and locks the object only around
    /// NotifyDataType.
    /// </summary>
    internal class UserSession
    {
        public string SessionID { get; set; }
        public string UserName { get; set; }
        public Guid UserID { get; set; }
        public AdminPermission UserPermission { get; set; }
        public List<Guid> Groups { get; set; }
        public string IP { get; set; }
        public DateTime LastAccessTime { get; set; }
        public NotifyDataTypeEnum NotifyDataType { get; set; }
        public string DomainAdminName { get; set; }
        public string DomainAdminPass { get; set; }
        public bool IsSavedDomainAdmin { get; set; }

        public UserSession(string sessionID, string userName, Guid userID,
            long userPermission, List<Guid> groups, string ip, DateTime lastAccessTime)
        {
            this.SessionID = sessionID;
            this.UserName = userName;
            this.UserID = userID;
            // The permission arrives as a long and is wrapped in AdminPermission.
            this.UserPermission = new AdminPermission(userPermission);
            this.Groups = groups;
            this.IP = ip;
            this.LastAccessTime = lastAccessTime;
            // A new session starts with no pending change flags.
            this.NotifyDataType = NotifyDataTypeEnum.None;
        }
    }

    internal class Session
    {
        /// <summary>
        /// Private, so Current is the only way to get an instance.
        /// </summary>
        private Session()
        {
            userSessionList = new ConcurrentDictionary<string, UserSession>();
        }

        public static Session Current
        {
            get
            {
                // Double-checked locking: the first check avoids the lock once the instance
                // exists, and the second, inside the lock, makes sure only one instance is built
                // when threads race.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new Session();
                    }
                }
                return instance;
            }
        }

        public string CreateSession(string userName, Guid userID, long userPermission, List<Guid> groups, string ip)
        {
            // TryAdd fails only if the random ID is already present; that throws rather than
            // replacing the other session.
            string sessionID = RandomUtility.GetRandom128BitsString();
            UserSession userSession = new UserSession(sessionID, userName, userID, userPermission, groups, ip, DateTime.Now);
            if (!this.userSessionList.TryAdd(sessionID, userSession))
                throw new Exception("Failed to create session.");
            return sessionID;
        }

        public void DestroySession(string sessionID)
        {
            UserSession session = null;
            // Removing an unknown or already-removed ID does nothing.
            this.userSessionList.TryRemove(sessionID, out session);
        }

        public void RemoveAllSession()
        {
            this.userSessionList.Clear();
        }

        public bool ValidateSession(string sessionID)
        {
            // Counts as manual access, so a successful check also refreshes the timeout.
            return ValidateSession(sessionID, true);
        }

        public bool ValidateSession(string sessionID, bool isManualAccess)
        {
            string ip;
            string userName;
            AdminPermission userPermission;
            return ValidateSession(sessionID, isManualAccess, out ip, out userName, out userPermission);
        }

        public bool ValidateSession(string sessionID, out string ip, out string userName)
        {
            AdminPermission userPermission;
            return ValidateSession(sessionID, true, out ip, out userName, out userPermission);
        }

        public bool ValidateSession(string sessionID, out string ip, out string userName, out Guid userID, out List<Guid> groups)
        {
            AdminPermission userPermission;
            return ValidateSession(sessionID, true, out ip, out userName, out userID, out userPermission, out groups);
        }

        public bool ValidateSession(string sessionID, out string ip, out string userName, out AdminPermission userPermission)
        {
            return ValidateSession(sessionID, true, out ip, out userName, out userPermission);
        }

        public bool ValidateSession(string sessionID, out string ip, out string userName, out Guid userID, out AdminPermission userPermission)
        {
            List<Guid> groups;
            // Unlike the other overloads that do not take isManualAccess, this one and the next
            // pass false, so they never refresh the access time.
            return ValidateSession(sessionID, false, out ip, out userName, out userID, out userPermission, out groups);
        }

        public bool ValidateSession(string sessionID, out string ip, out string userName, out Guid userID, out AdminPermission userPermission, out List<Guid> groups)
        {
            return ValidateSession(sessionID, false, out ip, out userName, out userID, out userPermission, out groups);
        }

        public bool ValidateSession(string sessionID, bool isManualAccess, out string ip, out string userName, out Guid userID, out AdminPermission userPermission, out List<Guid> groups)
        {
            // All outputs are assigned on every path: for a null or empty ID, an unknown ID or an
            // expired session they are empty strings, Guid.Empty, a new AdminPermission and an
            // empty list, and the result is false.
            if (string.IsNullOrEmpty(sessionID))
            {
                ip = string.Empty;
                userName = string.Empty;
                userPermission = new AdminPermission();
                userID = Guid.Empty;
                groups = new List<Guid>();
                return false;
            }

            UserSession targetSession;
            bool isActiveSession = false;
            DateTime now = DateTime.Now;
            if (this.userSessionList.TryGetValue(sessionID, out targetSession))
            {
                // Strict comparison: with a timeout of 1800 and a last access at 10:00:00, a check
                // at 10:29:59 passes and one at 10:30:00 fails. An expired session stays in the
                // dictionary until it is removed.
                if (targetSession.LastAccessTime.AddSeconds(AppHelper.ConsoleSessionTimeout) > now)
                {
                    isActiveSession = true;
                    // Only manual access moves the window forward; calls with false leave the last
                    // access time alone, so such calls alone let a session expire.
                    if (isManualAccess)
                        targetSession.LastAccessTime = now;
                    ip = targetSession.IP;
                    userName = targetSession.UserName;
                    userPermission = targetSession.UserPermission;
                    userID = targetSession.UserID;
                    // Returns the session's own groups list, not a copy.
                    groups = targetSession.Groups;
                }
                else
                {
                    ip = string.Empty;
                    userName = string.Empty;
                    userPermission = new AdminPermission();
                    userID = Guid.Empty;
                    groups = new List<Guid>();
                }
            }
            else
            {
                ip = string.Empty;
                userName = string.Empty;
                userPermission = new AdminPermission();
                userID = Guid.Empty;
                groups = new List<Guid>();
            }
            return isActiveSession;
        }

        public bool ValidateSession(string sessionID, bool isManualAccess, out string ip, out string userName)
        {
            AdminPermission userPermission;
            return ValidateSession(sessionID, isManualAccess, out ip, out userName, out userPermission);
        }

        public bool ValidateSession(string sessionID, bool isManualAccess, out string ip, out string userName, out Guid userID, out List<Guid> groups)
        {
            AdminPermission userPermission;
            return ValidateSession(sessionID, isManualAccess, out ip, out userName, out userID, out userPermission, out groups);
        }

        public bool ValidateSession(string sessionID, bool isManualAccess, out string ip, out string userName, out Guid userID)
        {
            AdminPermission userPermission;
            List<Guid> groups;
            return ValidateSession(sessionID, isManualAccess, out ip, out userName, out userID, out userPermission, out groups);
        }

        public bool ValidateSession(string sessionID, bool isManualAccess, out string ip, out string userName, out AdminPermission userPermission)
        {
            Guid userID;
            List<Guid> groups;
            return ValidateSession(sessionID, isManualAccess, out ip, out userName, out userID, out userPermission, out groups);
        }

        public void JudgeExpiredSession()
        {
            // IDs are collected with ToList before removal. A session exactly at the timeout is
            // not removed here, though ValidateSession already rejects it.
            foreach (var sessionID in this.userSessionList.Where(session => session.Value.LastAccessTime.AddSeconds(AppHelper.ConsoleSessionTimeout) < DateTime.Now).Select(session => session.Key).ToList())
                DestroySession(sessionID);
        }

        public bool ValidateIP(string ip)
        {
            // True when no session uses this IP, false when at least one does, expired or not.
            return this.userSessionList.Where(session => session.Value.IP == ip).Select(session => session.Key).Count() == 0;
        }

        public void RemoveSessionAtSameIP(string ip, string excludedSession)
        {
            // Removes every other session from that IP and keeps only excludedSession.
            foreach (string sessionID in this.userSessionList.Where(session => session.Value.IP == ip && session.Key != excludedSession).Select(session => session.Key).ToList())
                this.DestroySession(sessionID);
        }

        public void RemoveSessionByUserID(Guid userID, bool isGroup = false)
        {
            List<string> removeSessionIDList;
            // With isGroup true, userID is treated as a group ID and matches sessions whose Groups
            // contain it; sessions with null Groups are skipped.
            if (!isGroup)
                removeSessionIDList = this.userSessionList.Where(session => session.Value.UserID == userID).Select(session => session.Key).ToList();
            else
                removeSessionIDList = this.userSessionList.Where(session => session.Value.Groups != null && session.Value.Groups.Contains(userID)).Select(session => session.Key).ToList();
            foreach (string sessionID in removeSessionIDList)
                DestroySession(sessionID);
        }

        public UserSession GetSessionByID(string sessionID)
        {
            // Returns null for an unknown ID; it neither checks expiry nor updates the access
            // time.
            UserSession userSession = null;
            this.userSessionList.TryGetValue(sessionID, out userSession);
            return userSession;
        }

        public bool IsActiveUser(Guid userID, bool isGroup = false)
        {
            // No expiry check, so expired sessions that have not been removed still count as
            // active.
            if (!isGroup)
                return this.userSessionList.Where(session => session.Value.UserID == userID).Select(session => session.Key).Any();
            else
                return this.userSessionList.Where(session => session.Value.Groups != null && session.Value.Groups.Contains(userID)).Select(session => session.Key).Any();
        }

        /// <summary>
        /// Sets the change flags with OR on every session except the one that made the change. The
        /// flags pile up until that session reads them; the OR and the read-and-clear lock the session.
        /// </summary>
        public void SetNotifyDataType(string sessionIdExcluded, NotifyDataTypeEnum dataType)
        {
            foreach (KeyValuePair<string, UserSession> session in this.userSessionList)
            {
                if (session.Key != sessionIdExcluded)
                    lock (session.Value)
                        session.Value.NotifyDataType |= dataType;
            }
        }

        public NotifyDataTypeEnum GetNotifyDataType(string sessionID)
        {
            UserSession userSession;
            // Read-and-clear under the session lock: each flag is returned once, and None comes
            // back for an unknown ID or when nothing is pending.
            if (this.userSessionList.TryGetValue(sessionID, out userSession))
            {
                lock (userSession)
                {
                    NotifyDataTypeEnum dataType = userSession.NotifyDataType;
                    userSession.NotifyDataType = NotifyDataTypeEnum.None;
                    return dataType;
                }
            }
            else
                return NotifyDataTypeEnum.None;
        }

        public void SetTempDomainAdmin(string sessionID, string domainAdminName, string domainAdminPass, bool isSavedDomainAdmin)
        {
            UserSession userSession;
            // Does nothing when the session ID is unknown.
            if (this.userSessionList.TryGetValue(sessionID, out userSession))
            {
                userSession.DomainAdminName = domainAdminName;
                userSession.DomainAdminPass = domainAdminPass;
                userSession.IsSavedDomainAdmin = isSavedDomainAdmin;
            }
        }

        public void RemoveTempDomainAdmin(string sessionID)
        {
            UserSession userSession;
            // Clears the credentials only when they are marked as saved; unsaved temporary
            // credentials stay.
            if (this.userSessionList.TryGetValue(sessionID, out userSession) && userSession.IsSavedDomainAdmin)
            {
                userSession.DomainAdminName = null;
                userSession.DomainAdminPass = null;
                userSession.IsSavedDomainAdmin = false;
            }
        }

        public bool GetTempDomainAdmin(string sessionID, out string domainAdminName, out string domainAdminPass)
        {
            bool foundAdmin = false;
            domainAdminName = null;
            domainAdminPass = null;
            UserSession userSession;
            // Found only when a name is present; with an empty name the result is false and both
            // outputs are null, even if a password is stored.
            if (this.userSessionList.TryGetValue(sessionID, out userSession) && !String.IsNullOrEmpty(userSession.DomainAdminName))
            {
                domainAdminName = userSession.DomainAdminName;
                domainAdminPass = userSession.DomainAdminPass;
                foundAdmin = true;
            }
            return foundAdmin;
        }

        /// <summary>
        /// Volatile, so the unlocked read in Current sees the instance once it has been published.
        /// </summary>
        private static volatile Session instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// Concurrent dictionary, so adds, removals and lookups from many request threads need no
        /// outer lock.
        /// </summary>
        private ConcurrentDictionary<string, UserSession> userSessionList;
    }
}
