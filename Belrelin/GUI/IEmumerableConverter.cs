/*
 * Displays any enumerable value as its elements' ToString results joined by commas, or "None" when
 * it has no elements.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Linq;

namespace Belrelin.GUI
{
    public class IEmumerableConverter : TypeConverter
    {
        /// <summary>
        /// destinationType is not checked, so a string is returned whatever target is requested. A
        /// string value is itself enumerable, so "ab" is shown as "a,b".
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (!(value is IEnumerable))
            {
                // The error message names the property's component type from the context, so this
                // path needs a context with a PropertyDescriptor.
                throw new ArgumentException("IEmumerableConverter should convert a enumerable type, but " + context.PropertyDescriptor.ComponentType.FullName + " is not enumerable type");
            }
            var obj = value as IEnumerable;
            var ret = obj.Cast<object>().Any() ?
                string.Join(",", obj.Cast<object>().Select(x => x.ToString()))
                : "None";
            return ret;
        }
    }

}
