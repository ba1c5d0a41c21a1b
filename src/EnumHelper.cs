using System;
using System.Reflection;

namespace Plugin.Common
{
    public static class EnumHelper
    {
        /// <summary>
        /// The attribute of type T on an enum value, or null when it has none.
        /// </summary>
        public static T GetAttributeOfType<T>(Enum enumValue) where T : Attribute
        {
            MemberInfo[] members = enumValue.GetType().GetMember(enumValue.ToString());
            return (T)Attribute.GetCustomAttribute(members[0], typeof(T));
        }
    }
}
