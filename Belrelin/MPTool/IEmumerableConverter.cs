using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using including = System.ComponentModel;

namespace Belrelin.MPTool
{
    /// <summary>
    /// Shows any sequence as a comma-joined string, for example 1,5,9 for three items, and "None"
    /// for an empty one.
    /// </summary>
    public class IEmumerableConverter : including.TypeConverter
    {
        /// \brief Methode zur Konvertierung eines IEmumerable zu String.
        /// \param context Formatierungskontext.
        /// \param culture Spezifiziert die kulturellen Eigenschaften.
        /// \param value Wert mit dem IEmumerable zukonvertieren ist.
        /// \param destinationType Datentyp in dem konvertiert werden soll.
        /// \return Konvertierter Wert.
        public override object ConvertTo(including.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // Only the value is checked. The destination type is ignored, so the result is always
            // a string.
            if (!( value is System.Collections.IEnumerable))
            {
                throw new ArgumentException("IEmumerableConverter should convert a enumerable type, but " + context.PropertyDescriptor.ComponentType.FullName + " is not enumerable type");
            }

            var enumerable = value as System.Collections.IEnumerable;
            string obj = System.Linq.Enumerable.Any(enumerable.Cast<object>()) ?
                string.Join(",", enumerable.Cast<object>().Select(x => x.ToString())) : "None";

            return obj;
        }
    }
}
