/*
 * Gives a TLVCollection the one-line summary "N Tags" in a property grid (three entries show "3
 * Tags") and leaves all other conversions, including expansion, to ExpandableObjectConverter.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Globalization;

namespace Belrelin.Lib
{
    class TLVCollectionConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
        {


            if (destType == typeof(string) && value is TLVCollection)
            {
                TLVCollection collection = value as TLVCollection;
                return string.Format(string.Format("{0} Tags", collection.Count));
            }

            return base.ConvertTo(context, culture, value, destType);
        }
    }
}
