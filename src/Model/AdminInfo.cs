using System;
using System.Collections.Generic;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// A console administrator: a local account, a domain account or an AD group.
    /// </summary>
    public class AdminInfo
    {
        /// <summary>Admin ID (for domain accounts and groups, the AD object GUID).</summary>
        public Guid x_ID { get; set; }

        /// <summary>Login name; "DOMAIN\user" or "user@domain" for domain accounts.</summary>
        public string UserName { get; set; }

        /// <summary>Display name.</summary>
        public string FullName { get; set; }

        /// <summary>The account is an AD group.</summary>
        public bool IsADGroup { get; set; }

        /// <summary>The account may log on.</summary>
        public bool IsEnabled { get; set; }

        /// <summary>Permission bit mask (see AdminPermission); -1 grants every right.</summary>
        public long Permission { get; set; }

        /// <summary>The AD groups the account belongs to.</summary>
        public List<Guid> Groups { get; set; }

        /// <summary>Role.</summary>
        public AdminRoleEnum Role { get; set; }

        /// <summary>Which client groups the account manages.</summary>
        public GroupRoleEnum GroupRole { get; set; }

        /// <summary>The client groups the account manages.</summary>
        public List<ClientGroup> ManagedClientGroups { get; set; }
    }

    /// <summary>
    /// One row of the audit (admin) log.
    /// </summary>
    public class AdminLogInfo
    {
        /// <summary>Row ID.</summary>
        public long x_ID { get; set; }

        /// <summary>The operator.</summary>
        public string UserName { get; set; }

        /// <summary>The operator's address.</summary>
        public string IPAddress { get; set; }

        /// <summary>When it happened.</summary>
        public DateTime LogTime { get; set; }

        /// <summary>Category.</summary>
        public AdminEventCategoryEnum Category { get; set; }

        /// <summary>Event.</summary>
        public AdminEventEnum Event { get; set; }

        /// <summary>Description.</summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// Search conditions for the audit log.
    /// </summary>
    public class AdminLogSearchFilter
    {
        /// <summary>Rows from (null: no limit).</summary>
        public DateTime? StartTime { get; set; }

        /// <summary>Rows until (null: no limit).</summary>
        public DateTime? EndTime { get; set; }

        /// <summary>Only this category (null: all).</summary>
        public AdminEventCategoryEnum? Category { get; set; }

        /// <summary>Operators whose name contains this (null or empty: all).</summary>
        public string UserName { get; set; }
    }
}
