/*
 * Maps a DescriptionAttribute text back to the enum member that carries it, by scanning the enum's
 * members through reflection.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Plugin.Common
{
    public static class EnumEx
    {
        /// <summary>
        /// The member of enum T whose Description is the given text.
        /// </summary>
        public static T GetValueFromDescription<T>(string description)
        {
            // An enum's public static fields are its members, scanned in declaration order. The
            // match is exact and case-sensitive, so ">=" on ConditionType gives GREATER_EQUAL.
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                DescriptionAttribute attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
                if (attribute != null && attribute.Description == description)
                {
                    return (T)field.GetValue(null);
                }
            }
            throw new ArgumentException("No " + typeof(T).Name + " has the description '" + description + "'.", nameof(description));
        }
    }
}
