/*
 * Describes one element of a ParseCollection as a property-grid property named "#" plus its index.
 * It shows the element's name as the label, its value as the property value and "name,value" as
 * the description. Every getter indexes the collection live, so the index must stay valid for as
 * long as the grid uses the descriptor. ParseCollection.GetProperties creates a new set of these
 * on every call.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace Belrelin.MPTool
{
    public class ParseCollectionPropertyDescriptor : PropertyDescriptor
    {
        ParseCollection collection = null;
        int index = -1;

        public ParseCollectionPropertyDescriptor(ParseCollection coll, int idx)
            : base("#" + idx.ToString(), null)
        {
            this.collection = coll;
            this.index = idx;
        }

        public override AttributeCollection Attributes
        {
            get
            {
                return new AttributeCollection(null);
            }
        }

        public override bool CanResetValue(object component)
        {
            return true;
        }

        public override Type ComponentType
        {
            get
            {
                return this.collection.GetType();
            }
        }

        public override string DisplayName
        {
            get
            {
                // The label is read from the element on each call, so it follows any later change
                // to the entry's name.
                Parse parse = this.collection[index];
                return parse.name ;
            }
        }

        public override string Description
        {
            get
            {
                Parse parse = this.collection[index];
                StringBuilder sb = new StringBuilder();
                sb.Append(parse.name);
                sb.Append(",");
                sb.Append(parse.value);
                // For an entry named "ADDR" with value "06:05:04:03:02:01", this gives
                // "ADDR,06:05:04:03:02:01".
                return sb.ToString();
            }
        }

        public override object GetValue(object component)
        {
            // The component argument is ignored. The value always comes from the collection
            // captured in the constructor.
            return this.collection[index].value;
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override string Name
        {
            get { return "#" + index.ToString(); }
        }

        public override Type PropertyType
        {
            // This is the type of the Parse element itself, not of the value it holds.
            get { return this.collection[index].GetType(); }
        }

        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return true;
        }

        public override void SetValue(object component, object value)
        {
        }
    }
}
