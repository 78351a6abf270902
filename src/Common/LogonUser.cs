namespace SC.Common
{
    /// <summary>
    /// The Windows user logged on at this server (see Utility.GetLogonUser).
    /// </summary>
    public class LogonUser
    {
        /// <summary>
        /// The user name without its domain.
        /// </summary>
        public string UserName { get; set; }
    }
}
