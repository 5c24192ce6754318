using System;
using System.ComponentModel;
using System.Reflection;

namespace Ixmebex.Helpers
{
    public static class EnumSupport
    {
        /// <summary>
        /// The [Description] text of an enum value, or its name where it has none.
        /// </summary>
        public static string GetDescriptionAttributeFromEnumValue(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute description = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return description == null ? value.ToString() : description.Description;
        }
    }
}
