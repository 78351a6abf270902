namespace SC.Common.SCHelper
{
    /// <summary>
    /// The rights of a console administrator: a bit mask with one bit per FunctionEnum value.
    /// -1 (every bit set) grants every right.
    /// </summary>
    public class AdminPermission
    {
        private readonly long _permission;

        /// <summary>
        /// No right at all.
        /// </summary>
        public AdminPermission()
        {
        }

        /// <summary>
        /// Wraps the stored bit mask.
        /// </summary>
        public AdminPermission(long permission)
        {
            _permission = permission;
        }

        /// <summary>
        /// Whether the bit of the function is set.
        /// </summary>
        public bool HasPermission(FunctionEnum function)
        {
            return (_permission & AdminPermissionTemplate.Bit(function)) != 0;
        }
    }

    /// <summary>
    /// Preset permission masks.
    /// </summary>
    public class AdminPermissionTemplate
    {
        /// <summary>
        /// Every right the server knows: the bits of all FunctionEnum values.
        /// </summary>
        public static readonly AdminPermissionTemplate PowerUser = new AdminPermissionTemplate(AllFunctions());

        private AdminPermissionTemplate(long permission)
        {
            Permission = permission;
        }

        /// <summary>
        /// The bit mask of the template.
        /// </summary>
        public long Permission { get; private set; }

        internal static long Bit(FunctionEnum function)
        {
            return 1L << (int)function;
        }

        private static long AllFunctions()
        {
            long mask = 0;
            foreach (FunctionEnum function in System.Enum.GetValues(typeof(FunctionEnum)))
            {
                mask |= Bit(function);
            }
            return mask;
        }
    }
}
