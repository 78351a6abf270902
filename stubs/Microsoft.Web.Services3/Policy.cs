// Stand-in for Microsoft WSE 3.0: the policy attribute and the Design namespace. No policy is applied.
using System;

namespace Microsoft.Web.Services3
{
    /// <summary>
    /// Names the WSE policy of a web service. Kept for the attribute only; nothing reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PolicyAttribute : Attribute
    {
        /// <summary>
        /// Names the policy.
        /// </summary>
        public PolicyAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The policy name.
        /// </summary>
        public string Name { get; }
    }
}

namespace Microsoft.Web.Services3.Design
{
    /// <summary>
    /// A named policy. Present so that the Design namespace exists; nothing uses it.
    /// </summary>
    public class Policy
    {
        /// <summary>
        /// The policy name.
        /// </summary>
        public string Name { get; set; }
    }
}
