using System.Text.RegularExpressions;

namespace SC.Common
{
    /// <summary>
    /// Format checks of values typed into the console or reported by computers.
    /// </summary>
    public static class Validation
    {
        private static readonly Regex EmailPattern = new Regex(
            @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$");

        private static readonly Regex IPv4Pattern = new Regex(
            @"^((25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)$");

        private static readonly Regex HostnamePattern = new Regex(@"^[^\\/:*?""<>|.\s]{1,15}$");

        /// <summary>
        /// Whether the text (spaces around it ignored) is one e-mail address: local part, '@', a domain with
        /// at least two labels and a top-level label of letters, e.g. "admin@example.com".
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            return email != null && EmailPattern.IsMatch(email.Trim());
        }

        /// <summary>
        /// Whether the text is an IPv4 address in dotted form (four numbers 0-255).
        /// </summary>
        public static bool IsValidIPAddress(string ipAddress)
        {
            return ipAddress != null && IPv4Pattern.IsMatch(ipAddress);
        }

        /// <summary>
        /// Whether the text is a NetBIOS computer name: 1 to 15 characters, none of \ / : * ? " &lt; &gt; | . or space.
        /// </summary>
        public static bool IsValidHostname(string hostName)
        {
            return hostName != null && HostnamePattern.IsMatch(hostName);
        }
    }
}
