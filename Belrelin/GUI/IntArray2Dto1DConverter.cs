/*
 * A TypeConverter that turns a uint[] into a comma-separated string for the property grid and
 * parses such a string back; any other type falls through to the base converter.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Belrelin.GUI
{
    /// <summary>
    /// Shows a uint[] in the property grid as one comma-separated line and reads it back.
    /// </summary>
    public class IntArray2Dto1DConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string s)
            {
                // Empty entries are dropped, so "1, 2,,3" gives {1,2,3} and "" gives an empty
                // array; any entry that is not an unsigned number makes uint.Parse throw.
                return s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => uint.Parse(v.Trim())).ToArray();
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is uint[] values)
            {
                // The values are joined with bare commas, a form ConvertFrom reads back.
                return string.Join(",", values);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
