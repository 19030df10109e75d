/*
 * Models NVDS tag-length-value entries and a list of them for display and editing. A TLV built
 * from a tag, a status byte and a value names itself from the tag and immediately decodes the
 * value into a ParseCollection. That decoding may record a beacon power position in ibeacon_idx.
 * TLVCollection shows each TLV as an expandable grid row and uses those positions to detect a
 * beacon and overwrite its power bytes in place. The status byte packs valid, locked and erased
 * flags, where a cleared bit means the condition holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using DataAnnotations = System.ComponentModel.DataAnnotations;
using Belrelin.Common;
using System.Globalization;

namespace Belrelin.Lib
{

    /// <summary>
    /// ExpandableObjectConverter lets the grid open a TLV into its browsable properties; Len, Tag
    /// and Value are hidden, which leaves Readable.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    [DisplayName, ReadOnly(true), Browsable(true)]
    public sealed class TLV
    {
        public string _name;
        public byte _status;
        /// <summary>
        /// Position in Value of the beacon power byte, set by ParseCollection.Parser; 0 means no
        /// position was found.
        /// </summary>
        public int ibeacon_idx;
        public int _offset;

        public bool _boRatchetProtect;
        /// <summary>
        /// Copied element by element in clone when present; otherwise it stays null.
        /// </summary>
        public byte[] _orilen = null;
        /// <summary>
        /// Deep-copies the value and _orilen arrays so that edits to the copy do not reach the
        /// original. Readable is not copied and stays null on the clone, so the clone has no
        /// decoded fields.
        /// </summary>
        public TLV clone()
        {
            TLV nTLV = new TLV();
            nTLV._name = this._name;
            if (_orilen != null)
            {
                nTLV._orilen = new byte[_orilen.Length];
                Array.Copy(_orilen, nTLV._orilen, _orilen.Length);
            }

            nTLV._status = this._status;
            nTLV.ibeacon_idx = this.ibeacon_idx;
            nTLV._offset = this._offset;
            nTLV._boRatchetProtect = this._boRatchetProtect;
            nTLV._len = this._len;
            nTLV._tag = this._tag;
            nTLV._value = new byte[_value.Length];
            Array.Copy(_value, nTLV._value, nTLV._value.Length);
            return nTLV;
        }

        public TLV() { }

        /// <summary>
        /// Status bits use inverted sense: bit 0 clear means valid, bit 1 clear means locked, and
        /// bit 2 clear means erased.
        /// </summary>
        public static byte VALID_MASK = 1;
        public static byte VALID = 0;
        public static byte NOT_VALID = 1;
        /// <summary>
        /// Checks valid and not erased while ignoring the lock bit. Status 6 gives (6 &amp; 5) ==
        /// 4, which is true, and a locked status 4 is also true. Status 2 gives 0, which is false
        /// because the erased bit is clear.
        /// </summary>
        public bool IS_TAG_OK()
        {
            return (_status & (VALID_MASK | ERASED_MASK)) == (VALID | NOT_ERASED);
        }

        public static byte LOCKED_MASK = 2;
        public static byte LOCKED = 0;
        public static byte NOT_LOCKED = 2;
        public static byte NOT_LOCKED_ERASED = 6;
        /// <summary>
        /// True when bit 1 is clear, for example for status 4 or 5.
        /// </summary>
        public bool IS_TAG_LOCKED()
        {
            return (_status & LOCKED_MASK) == LOCKED;
        }
        public static byte ERASED_MASK = 4;
        public static byte ERASED = 0;
        public static byte NOT_ERASED = 4;
        public static byte OK = 6;   // valid & not locked & not erased
        /// <summary>
        /// Erasing or locking clears one bit and keeps the rest, so status 6 becomes 2 after
        /// SET_TAG_ERASED or 4 after SET_TAG_LOCKED. SET_TAG_OK overwrites the whole byte with 6,
        /// dropping any other bits.
        /// </summary>
        public void SET_TAG_ERASED() { _status = (byte)((_status & ~ERASED_MASK) | ERASED); }
        public void SET_TAG_LOCKED() { _status = (byte)((_status & ~LOCKED_MASK) | LOCKED); }
        public void SET_TAG_OK() { _status = (byte)(VALID | NOT_LOCKED | NOT_ERASED); }

        /// <summary>
        /// Stores the value and decodes it at once, so a TLV built this way has a Readable
        /// collection, which is empty for tags Parser does not handle.
        /// </summary>
        public TLV(NvdsTags tag, byte status, byte[] value)
        {
            TLVinit((int)tag, status, value);
        }

        private void TLVinit(int tag, byte status, byte[] value)
        {
            // Reset before parsing, because Parser sets ibeacon_idx only when it finds a position.
            ibeacon_idx = 0;
            _tag = tag;
            _len = value.Length;
            // The caller's array is kept rather than copied, so later changes to it show in Value
            // but not in Readable, which is decoded now.
            _value = value;
            _status = status;
            // The name starts with the tag as two hex digits in brackets (tag 11 gives "(0B) ").
            // Known tags append a label, and other tags keep just the prefix.
            _name = string.Format(string.Format("({0:X2}) ", tag));
            
            // Readable must exist before Parser runs, since Parser adds its entries through
            // tlv.Readable.
            Readable = new ParseCollection();
            switch ((NvdsTags)tag)
            {
                case NvdsTags.BDADDR:
                    _name += "BD_ADDRESS";
                    break;
                case NvdsTags.DEVNAME:
                    _name += "DEVICE_NAME";

                    break;
                case NvdsTags.ADVCRT:
                    _name += "APP_BLE_ACT_CRT_CMD";

                    break;
                case NvdsTags.ADVDAT:
                    _name += "APP_BLE_ADV_DATA";

                    break;
                case NvdsTags.SLEEPEN:
                    _name += "SLEEP_ENABLE HIBERNATE";
                    break;
                
                case NvdsTags.WAKEUPEN:
                    _name += "EXT_WAKEUP_ENABLE";
                    break;
                case NvdsTags.GYRO_CALIBRATION:
                    _name += "GYRO_CALIBRATION";
                    break;
                case NvdsTags.TIMESTAMP:
                    _name += "TIMESTAMP";
                    break;
            }

            
            Readable.Parser(this);
        }


        private int _len;
        [DisplayName, DataAnnotations.Display(Order = 1), Browsable(false)]
        public int Len
        {
            get { return _len; }
            set { _len = value; }
        }

        /// <summary>
        /// Excluded from XML serialization; the grid shows it through ParseCollectionConverter.
        /// </summary>
        [DataAnnotations.Display(Order = 2),TypeConverter(typeof(ParseCollectionConverter)), System.Xml.Serialization.XmlIgnore]
        public ParseCollection Readable { get; set; }

        private int _tag;
        [DisplayName, DataAnnotations.Display(Order = 0), Browsable(false)]
        public int Tag
        {
            get
            {
                return _tag;
            }
            set
            {
                _tag = value;
            }
        }

        private byte[] _value;
        [DisplayName, DataAnnotations.Display(Order = 2), Browsable(false)]
        public byte[] Value
        {
            get { return _value; }
            set { _value = value; }
        }


        /// <summary>
        /// For string, copies the bytes into a char array of length Len one for one, so bytes 0x41
        /// 0x42 give "AB". For byte[] it returns the stored array itself. Any other type gives
        /// null.
        /// </summary>
        public object GetData(Type type)
        {

            if (type == typeof(string))
            {
                char[] v = new char[Len];
                Value.CopyTo(v, 0);
                return new string(v, 0, Len);
            }
            else if (type == typeof(System.Byte[]))
            {
                return Value;
            }
            return null;
        }

        /// <summary>
        /// The offset prints as three hex digits (an _offset of 16 shows as 010), and the value
        /// prints as hex through DataConverter.
        /// </summary>
        public override string ToString()
        {
            return string.Format("({0}) [offset: {1:X3}, val:{2}]", _name,_offset, DataConverter.ByteArrayToHexString(this.Value));
        }

    }

    /// <summary>
    /// A list of tags shown as one grid row per TLV, with descriptors rebuilt on each GetProperties
    /// call so the rows follow the current contents.
    /// </summary>
    public class TLVCollection : List<TLV>, ICustomTypeDescriptor
    {
        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        public string GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return GetProperties();
        }

        public PropertyDescriptorCollection GetProperties()
        {
            PropertyDescriptorCollection pdc = new PropertyDescriptorCollection(null);
            for (int i = 0; i < this.Count; i++)
            {
                TLVCollectionPropertyDescriptor pd = new TLVCollectionPropertyDescriptor(this, i);
                pdc.Add(pd);
            }
            return pdc;
        }

        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        /// <summary>
        /// True only when a TLV with tag 6 and one with tag 11 both exist and both have a nonzero
        /// ibeacon_idx. Find takes the first match, so later duplicates of a tag are not examined.
        /// </summary>
        public bool CheckBeacon()
        {
            TLV APP_BLE_ACT_CRT_CMD = this.Find(x => x.Tag == 6);
            TLV APP_BLE_ADV_DATA = this.Find(x => x.Tag == 11);

            if (APP_BLE_ACT_CRT_CMD == null || APP_BLE_ADV_DATA == null) return false;
            if ((APP_BLE_ACT_CRT_CMD.ibeacon_idx != 0 && APP_BLE_ADV_DATA.ibeacon_idx != 0) )       // if we can find iBeacon
            {               
                return true;
            }
            return false;
        }
        public void ReplaceBeaconPower(GAIN gain)
        {
            // With D0DB, neither Value array is modified.
            if (gain == GAIN.D0DB)
            {
                return;
            }
            TLV APP_BLE_ACT_CRT_CMD = this.Find(x => x.Tag == 6);
            TLV APP_BLE_ADV_DATA = this.Find(x => x.Tag == 11);
            // Does nothing unless both tags are present and both carry a beacon position, which is
            // the same test CheckBeacon makes.
            if (APP_BLE_ACT_CRT_CMD== null || APP_BLE_ADV_DATA == null) return;
            if ((APP_BLE_ACT_CRT_CMD.ibeacon_idx != 0 && APP_BLE_ADV_DATA.ibeacon_idx != 0))       // if we can find iBeacon
            {
                // replace
                byte apc0 = 0;
                byte txpower0 = 0;
                // Each gain maps to a pair of bytes. A gain with no case here leaves both at 0,
                // and those zeros are still written below.
                switch (gain)
                {
                    case GAIN.D6DB:
                        apc0 = 0xEC;
                        txpower0 = 0xB8;
                        break;
                    case GAIN.D4DB:
                        apc0 = 0xF6;
                        txpower0 = 0xBE;
                        break;
                    case GAIN.D3DB:
                        apc0 = 0xFA;
                        txpower0 = 0xC4;
                        break;
                    case GAIN.D2DB:
                        apc0 = 0xFC;
                        txpower0 = 0xC5;
                        break;
                    case GAIN.D1DB:
                        apc0 = 0xFE;
                        txpower0 = 0xC6;
                        break;
                    case GAIN.D00DB:
                        apc0 = 0x00;
                        txpower0 = 0xC8;
                        break;
                    case GAIN._P1DB:
                        apc0 = 0x02;
                        txpower0 = 0xCA;
                        break;
                    case GAIN._P2DB:
                        apc0 = 0x04;
                        txpower0 = 0xCC;
                        break;

                }
                // Writes straight into the Value arrays in place; the Readable entries keep the
                // values decoded earlier.
                APP_BLE_ACT_CRT_CMD.Value[APP_BLE_ACT_CRT_CMD.ibeacon_idx] = apc0;
                APP_BLE_ADV_DATA.Value[APP_BLE_ADV_DATA.ibeacon_idx] = txpower0;
            }
        }
    }


    /// <summary>
    /// Grid row for the TLV at a fixed index. It is labelled with the TLV's _name and its value is
    /// the TLV object itself, so the row expands through TLV's converter into Readable.
    /// </summary>
    public class TLVCollectionPropertyDescriptor : PropertyDescriptor
    {
        private TLVCollection collection = null;
        private int index = -1;

        public TLVCollectionPropertyDescriptor(TLVCollection coll, int idx) :
           base("#" + idx.ToString(), null)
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

        public override Type ComponentType
        {
            get
            {
                return collection.GetType();
            }
        }

        public override string Description
        {
            get
            {
                TLV tlv = collection[index];
                StringBuilder sb = new StringBuilder();
                sb.Append(tlv.Tag);
                sb.Append(",");
                sb.Append(tlv.Len);
                sb.Append(",");
                sb.Append(tlv.Value);
                return sb.ToString();
            }
        }

        public override string DisplayName
        {
            get
            {
                return collection[index]._name;
            }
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
            get { return collection[index].GetType(); }
        }

        public override bool CanResetValue(object component)
        {
            return true;
        }

        public override object GetValue(object component)
        {
            return collection[index];
        }

        public override void ResetValue(object component)
        {
        }

        /// <summary>
        /// Ignores the value; the entry at index is never replaced through this descriptor.
        /// </summary>
        public override void SetValue(object component, object value)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return true;
        }
    }

    /// <summary>
    /// need to overwrite this class otherwise the property return null
    /// </summary>
    class NVDSFileConverter : TypeConverter
    {
        /// <summary>
        /// Returns the value as is, whatever destType is asked for, so no conversion happens for
        /// properties that use this converter.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            return value;
        }
    }
}
