using System;
using System.ComponentModel;

namespace SC.Common.SCHelper
{
    /// <summary>
    /// Display texts of enum values.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// The value's [Description] text, else its name.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute != null ? attribute.Description : value.ToString();
        }
    }
}
