/*
 * Turns the raw byte value of one NVDS TLV into a list of named fields, each tagged with its
 * offset and length, and shows that list in a property grid. Parser switches on the TLV tag and
 * either reads fixed offsets or walks length-prefixed records. It adds one Parse per field to the
 * TLV's Readable collection and records in tlv.ibeacon_idx where a beacon power byte sits, for
 * later rewriting. ParseCollection implements ICustomTypeDescriptor so each Parse appears as its
 * own grid row, and ParseCollectionConverter collapses the whole list to the hex of the raw value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using DataAnnotations = System.ComponentModel.DataAnnotations;
using System.Globalization;
using Belrelin.Common;

namespace Belrelin.Lib
{

    /// <summary>
    /// Read-only display record for one decoded field: its label, the decoded value, and the byte
    /// offset and length it came from inside the TLV value.
    /// </summary>
    [DisplayName, ReadOnly(true)]
    public sealed class Parse
    {

        [DisplayName, DataAnnotations.Display(Order = 0),  Browsable(true)]
        public string name
        {
            get;
            set;
        }

        [DisplayName, DataAnnotations.Display(Order = 1), Browsable(true)]
        public object value
        {
            get;
            set;
        }
        /// <summary>
        /// Byte position of the field within TLV.Value, counted from 0.
        /// </summary>
        [DisplayName, DataAnnotations.Display(Order = 1), Browsable(true)]
        public int offset
        {
            get;
            set;
        }

        [DisplayName, DataAnnotations.Display(Order = 1), Browsable(true)]
        public int len
        {
            get;
            set;
        }

        public Parse() { }

        /// <summary>
        /// The label gets " (offset, len)" appended, so new Parse(6, "ADDR", v, 0) is named "ADDR
        /// (0, 6)"; the parameterless constructor appends nothing.
        /// </summary>
        public Parse(int len,string name, object value,int offset=0)
        {
            this.name = name;
            this.value = value;
            this.offset = offset;
            this.len = len;
            this.name += string.Format(string.Format(" ({0}, {1})", offset, len));
        }
    }


    /// <summary>
    /// A list of decoded fields that describes itself to a property grid as one property per entry,
    /// rather than exposing its list members.
    /// </summary>
    public class ParseCollection : List<Parse>, ICustomTypeDescriptor
    {

        // this memeber is not for GUI display but for programming usage
        public TLV me;

        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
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

        /// <summary>
        /// The attribute filter is ignored, and the same per-entry set is returned as for the
        /// unfiltered call.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return GetProperties();
        }

        /// <summary>
        /// Builds fresh descriptors on each call, one per current entry, named "#0", "#1" and so
        /// on, so entries added later appear the next time the grid asks.
        /// </summary>
        public PropertyDescriptorCollection GetProperties()
        {
            PropertyDescriptorCollection pdc = new PropertyDescriptorCollection(null);
            for (int i = 0; i < this.Count; i++)
            {
                ParseCollectionPropertyDescriptor pd = new ParseCollectionPropertyDescriptor(this, i);
                pdc.Add(pd);
            }
            return pdc;
        }

        /// <summary>
        /// Every descriptor reads its entry from this collection, so the collection itself is
        /// reported as the owner.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        /// <summary>
        /// Value names for the byte at offset 3 of an ADVCRT payload; the members take 0, 1 and 2
        /// in order.
        /// </summary>
        public enum gapm_adv_type
        {
            GAPM_ADV_TYPE_LEGACY,
            GAPM_ADV_TYPE_EXTENDED,
            GAPM_ADV_TYPE_PERIODIC
        }

        /// <summary>
        /// Names for the byte at offset 0 of an ADVCRT payload, numbered 0 to 3.
        /// </summary>
        public enum gapm_own_addr
        {
            GAPM_STATIC_ADDR,
            GAPM_GEN_RSLV_ADDR,
            GAPM_GEN_NON_RSLV_ADDR,
            GAPM_UNKNOWN_ADDR,
        }
        /// <summary>
        /// Decoded from offset 4; a byte above 3 has no member and prints as a bare number.
        /// </summary>
        public enum gapm_adv_disc_mode
        {
            /// <summary>
            /// Discovery mode: Non-Discoverable
            /// </summary>
            GAPM_ADV_MODE_NON_DISC,

            /// <summary>
            /// Discovery mode: General Discoverable
            /// </summary>
            GAPM_ADV_MODE_GEN_DISC,

            /// <summary>
            /// Discovery mode: Limited Discoverable
            /// </summary>
            GAPM_ADV_MODE_LIM_DISC,

            /// <summary>
            /// Discovery mode: Broadcaster
            /// </summary>
            GAPM_ADV_MODE_BEACON,
        };

        /// <summary>
        /// Built from bytes 5 and 6 as one 16-bit value; [Flags] makes a value such as 0x0003 print
        /// as "CONNECTABLE_BIT, SCANNABLE_BIT".
        /// </summary>
        [Flags]
        public enum gapm_adv_prop
        {
            /// Connectable advertising mode if this bit is set.
            CONNECTABLE_BIT = (1 << 0),
            /// Scannable advertising mode if this bit is set.
            SCANNABLE_BIT = (1 << 1),
            /// Directed advertising mode if this bit is set.
            DIRECTED_BIT = (1 << 2),
            /// High Duty Cycle advertising mode if this bit is set.
            HDC_BIT = (1 << 3),
            /// Not available
            NA = (1 << 4),
            /// Anonymous advertising is set
            ANONYMOUS_BIT = (1 << 5),
            /// TX Power set in the advertising PDU (1 byte)
            TX_PWR_BIT = (1 << 6),
            /// Periodic advertising transmit power present.
            PER_TX_PWR_BIT = (1 << 7),
            /// Scan request notifications enabled.
            SCAN_REQ_NTF_EN_BIT = (1 << 8),
        };


        /// <summary>
        /// Names for peer_addr_type at offset 15, with values 0 and 1.
        /// </summary>
        public enum addr_type
        {
            PUB,
            PRIVATE
        };

        public enum adv_filter_policy
        {
            /// Process scan and connection requests from all devices
            ADV_ALLOW_SCAN_ANY_CON_ANY = 0x00,
            /// Process connection requests from all devices and scan requests only from devices
            /// that are in the Filter Accept List.
            ADV_ALLOW_SCAN_WLST_CON_ANY,
            /// Process scan requests from all devices and connection requests only from devices
            /// that are in the Filter Accept List
            ADV_ALLOW_SCAN_ANY_CON_WLST,
            ///  Process scan and connection requests only from devices in the Filter Accept List.
            ADV_ALLOW_SCAN_WLST_CON_WLST
        }

        /// <summary>
        /// Numbering starts at 1, so a phy byte of 0 has no member and shows as 0.
        /// </summary>
        public enum gapm_phy_type
        {
            GAPM_PHY_LE_1M = 1,
            GAPM_PHY_LE_2M = 2,
            GAPM_PHY_LE_CODED = 3,
        };

        /// <summary>
        /// Covers the low three bits of offset 27, so a byte of 0x07 prints as all three channel
        /// flags.
        /// </summary>
        [Flags]
        public enum channel_map {
            ADV_CHNL_37_EN = (1 << 0),
            ADV_CHNL_38_EN = (1 << 1),
            ADV_CHNL_39_EN = (1 << 2)
        };


        /// <summary>
        /// Fills tlv.Readable, which is this same collection when called from TLV's constructor,
        /// and remembers the TLV in me. Tags without a case add nothing. Entries are only appended,
        /// so a second call on the same TLV lists every field twice.
        /// </summary>
        public void Parser(TLV tlv)
        {
            this.me = tlv;
            byte[] value = tlv.Value;
            ParseCollection pc = tlv.Readable;
            int idx = 0;
            switch ((NvdsTags)tlv.Tag)
            {
                case NvdsTags.BDADDR:
                {
                    // A BD address must be exactly 6 bytes or no entry is added. Bytes print last
                    // to first, so stored 01 02 03 04 05 06 reads 06:05:04:03:02:01.
                    if (value.Length != 6)
                        return;
                    pc.Add(new Parse(6, "ADDR", string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", value[5], value[4], value[3], value[2], value[1], value[0]), 0));
                    break;
                }
                case NvdsTags.DEVNAME:
                {
                    // The whole value is decoded as UTF-8 with no terminator handling, so trailing
                    // zero bytes become NUL characters in the shown name.
                    pc.Add(new Parse(value.Length, "NAME", Encoding.UTF8.GetString(value, 0, value.Length), 0));
                    break;
                }
                case NvdsTags.ADVCRT:
                {
                    // ADVCRT is read at fixed offsets; bytes 1-2, 16-18, 29-30 and 34 are not
                    // shown as fields.
                    pc.Add(new Parse(1, "gapm_own_addr", ((gapm_own_addr)value[0]).GetDescription(), 0));
                    pc.Add(new Parse(1, "type", ((gapm_adv_type)value[3]).GetDescription(), 3));
                    pc.Add(new Parse(1, "disc_mode", ((ParseCollection.gapm_adv_disc_mode)value[4]), 4));
                    // adv_prop is little-endian with value[5] as the low byte, so 03 00 gives 3
                    // and a flags name. 00 00 shows the text NONCONN NONADV instead of an empty
                    // flag set.
                    if ((value[5] + (value[6] << 8)) == 0)
                        pc.Add(new Parse(2, "adv_prop", "NONCONN NONADV", 5));
                    else
                        pc.Add(new Parse( 2, "adv_prop", (gapm_adv_prop)(value[5] + (value[6] << 8)), 5));
                    // The byte is reinterpreted as signed, so 0xF6 shows as -10.
                    pc.Add(new Parse(1, "max_tx_pwr", (sbyte)value[7], 7));
                    // Offset 7 is the max_tx_pwr byte, and TLVCollection.ReplaceBeaconPower writes
                    // its new value there; every parsed ADVCRT sets this position.
                    tlv.ibeacon_idx = 7;
                    pc.Add(new Parse(1, "adv_filter_policy", (ParseCollection.adv_filter_policy)value[8], 8));
                    // The peer address prints last byte first, in the same way as BDADDR.
                    pc.Add(new Parse(6, "peer_addr", string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", value[14], value[13], value[12], value[11], value[10], value[9]), 9));
                    pc.Add(new Parse(1, "peer_addr_type", ((addr_type)value[15]), 15));
                    // The raw 32-bit count (read by BitConverter in platform byte order) is
                    // multiplied by 0.625 for the ms label, so a count of 160 shows as 100.
                    pc.Add(new Parse(4, "prim.adv_intv_min(ms)", BitConverter.ToUInt32(value, 19) * 0.625, 19));
                    pc.Add(new Parse(4, "prim.adv_intv_max(ms)", BitConverter.ToUInt32(value, 23) * 0.625, 23));
                    pc.Add(new Parse(1, "prim.channel map", ((ParseCollection.channel_map)value[27]), 27));
                    pc.Add(new Parse(1, "prim.phy_type", ((gapm_phy_type)value[28]), 28));
                    pc.Add(new Parse(1, "max_skip", (value[31]), 31));
                    pc.Add(new Parse(1, "second_adv_phy", ((gapm_phy_type)value[32]), 32));
                    pc.Add(new Parse(1, "Advertising SID", (value[33]), 33));
                    // Periodic intervals are 16-bit counts scaled by 1.25, so a count of 80 shows
                    // as 100.
                    pc.Add(new Parse(2, "period.adv_intv_min(ms)", BitConverter.ToUInt16(value, 35) * 1.25, 35));
                    pc.Add(new Parse(2, "period.adv_intv_max(ms)", BitConverter.ToUInt16(value, 37) * 1.25, 37));
     
                    break;
                }
                case NvdsTags.ADVDAT:
                {
                    // ADVDAT is a run of records, each a length byte followed by that many bytes,
                    // the first of which is the type. For example, 02 01 06 gives one entry named
                    // type01 with value 0106 at offset 0.
                    while (idx < value.Length)
                    {
                        byte len = value[idx];
                        // A zero length byte adds no entry, and the loop moves on by one byte.
                        if (len > 0)
                        {
                            string name = string.Format(string.Format("type{0:X2}", value[idx + 1]));
                            // The hex value includes the type byte, and the recorded offset idx
                            // points at the length byte, not at the data.
                            pc.Add(new Parse(len, name, string.Concat(Array.ConvertAll(value.Skip(idx + 1).Take(len).ToArray(), x => x.ToString("X2"))), idx));
                            // A record is marked only when its type byte is 0xFF, its length is
                            // 0x1a and the next bytes pass the two checks below. BitConverter
                            // reads value[idx+2] and value[idx+3] in platform byte order.
                            if (value[idx + 1] == 0xFF && len == 0x1a)
                            {
                                if (BitConverter.ToUInt16(value, idx + 2) == 0x4c)
                                {
                                    if (value[idx + 4] == 0x2)
                                    {
                                        // idx + len is the last byte of this record: with the
                                        // length byte at 3 and a length of 26 it is 29, the byte
                                        // ReplaceBeaconPower later overwrites.
                                        tlv.ibeacon_idx = idx + len;
                                    }
                                }
                            }
                        }
                        // Skips the length byte plus len bytes, so with 02 01 06 at position 0 the
                        // next record starts at 3.
                        idx += (len + 1);
                    }
                    break;
                }

                default:
                    break;
            }
            return;
        }
    }

    /// <summary>
    /// Presents one entry of a ParseCollection as a grid row. The index is fixed at construction,
    /// so reading a row after the collection has shrunk below that index throws.
    /// </summary>
    public class ParseCollectionPropertyDescriptor : PropertyDescriptor
    {
        private ParseCollection collection = null;
        private int index = -1;

        public ParseCollectionPropertyDescriptor(ParseCollection coll, int idx) :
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

        public override bool CanResetValue(object component)
        {
            return true;
        }

        public override Type ComponentType
        {
            get
            {
                return collection.GetType();
            }
        }

        /// <summary>
        /// The row label is the Parse name, including its (offset, len) suffix.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                Parse p = collection[index];
                return p.name;
            }
        }

        /// <summary>
        /// Help text of the form "name,value", for example "max_tx_pwr (7, 1),-10".
        /// </summary>
        public override string Description
        {
            get
            {
                Parse p = collection[index];
                StringBuilder sb = new StringBuilder();
                sb.Append(p.name);
                sb.Append(",");
                sb.Append(p.value);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns the decoded value rather than the Parse, so the grid shows, for example, the
        /// address string directly.
        /// </summary>
        public override Object GetValue(Object component)
        {
            return collection[index].value;
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override string Name
        {
            get { return "#" + index.ToString(); }
        }

        /// <summary>
        /// Reports the Parse type rather than the type of its value.
        /// </summary>
        public override Type PropertyType
        {
            get { return collection[index].GetType(); }
        }

        public override void ResetValue(Object component)
        {
        }

        public override bool ShouldSerializeValue(Object component)
        {
            return true;
        }

        /// <summary>
        /// Has no effect; entries change only through Parser.
        /// </summary>
        public override void SetValue(Object component, Object value)
        {
        }
    }


    /// <summary>
    /// Shows a ParseCollection in its parent row as the hex of the owning TLV's raw bytes, so value
    /// {0x01, 0xAB} shows as 01AB. It shows empty text when me was never set by Parser.
    /// </summary>
    class ParseCollectionConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
        {
            

            if (destType == typeof(string) && value is ParseCollection)
            {
                ParseCollection collection = value as ParseCollection;
                if (collection.me!=null)
                    return string.Concat(Array.ConvertAll(collection.me.Value, x => x.ToString("X2")));
                else
                    return "";
            }
            

            // Other conversions fall to ExpandableObjectConverter, which lets the row expand into
            // the per-field properties.
            return base.ConvertTo(context, culture, value, destType);
        }
    }
}
