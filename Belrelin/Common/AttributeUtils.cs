/*
 * Extension that returns the DescriptionAttribute text of an enum value, or its ToString text when
 * the member has no such attribute or no single member matches, as with combined flags.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace Belrelin.Common
{
    public static class AttributeUtils
    {
        public static string GetDescription(this Enum value)
        {
            var member = value.GetType().GetMember(value.ToString()).FirstOrDefault();
            var attr = member?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            return attr != null ? attr.Description : value.ToString();
        }
    }
}
