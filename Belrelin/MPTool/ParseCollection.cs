/*
 * Decodes the value of a TLV record into a list of named Parse entries and exposes each entry to a
 * property grid as its own property. Parser switches on the TLV tag. It handles BDADDR, DEVNAME,
 * ADVDAT and ADVCRT and adds nothing for any other tag. It writes into tlv.Readable and remembers
 * the TLV in me. ParseCollection implements ICustomTypeDescriptor: most members defer to
 * TypeDescriptor, while GetProperties builds one ParseCollectionPropertyDescriptor for each index.
 * ParseCollectionConverter uses me to show the whole collection as the hex string of the raw TLV
 * value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using RennoDor;
using RennoDor.Source;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Belrelin.MPTool
{
    public class ParseCollection : List<Parse>, ICustomTypeDescriptor
    {
    #region System.ComponentModel.ICustomTypeDescriptor implementation
        /// <summary>
        /// Set by Parser. When it is null, ParseCollectionConverter renders an empty string.
        /// </summary>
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

        public EventDescriptorCollection GetEvents(System.Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            // Every generated property reads from this collection itself, so the collection is
            // returned as the owner.
            return this;
        }

        public PropertyDescriptorCollection GetProperties(System.Attribute[] attributes)
        {
            // The attribute filter is ignored, and the grid always gets one descriptor per
            // element.
            return GetProperties();
        }

        public PropertyDescriptorCollection GetProperties()
        {
            // A new set of descriptors is built on every call, so it follows the current Count. A
            // collection with three entries yields properties "#0", "#1" and "#2".
            PropertyDescriptorCollection pds = new PropertyDescriptorCollection(null);
            for (int i = 0; i < this.Count; ++i)
            {
                // suffer from https://stackoverflow.com/questions/15551090/cast-from-collectiontypedescriptor-to-collectionitemtype-is-not-supported/44380041
                ParseCollectionPropertyDescriptor pd =
                    new ParseCollectionPropertyDescriptor(this, i);
                pds.Add(pd);
            }
            return pds;
    }
    #endregion

    #region Parser
        /// <summary>
        /// Decodes the advertising filter policy byte at offset 8 of an ADVCRT value.
        /// </summary>
        public enum adv_filter_policy
        {
            ADV_ALLOW_SCAN_ANY_CON_ANY  = 0x00,      //!< No filtering on scan and connection
            ADV_ALLOW_SCAN_WLST_CON_ANY,             //!< Allow connection for all, filter scan
            ADV_ALLOW_SCAN_ANY_CON_WLST,             //!< Allow scan for all, filter connection
            ADV_ALLOW_SCAN_WLST_CON_WLST,            //!< Filter both scan and connection requests
        }
        [Flags]
        //! Extended advertising channel bit field values
        public enum channel_map
        {
            ADV_CHNL_37_EN                = 0x01,               //!< Advertising channel 37 enabled
            ADV_CHNL_38_EN                = 0x02,               //!< Advertising channel 38 enabled
            ADV_CHNL_39_EN                = 0x04,               //!< Advertising channel 39 enabled
        }
        public enum gapm_adv_type
        {
            GAPM_ADV_TYPE_LEGACY,
            GAPM_ADV_TYPE_EXTENDED,
            GAPM_ADV_TYPE_PERIODIC,
        }
        public enum addr_type
        {
            PUB,
            PRIVATE,
        }
        public enum gapm_own_addr
        {
            GAPM_STATIC_ADDR = 0,  /// Public or Private Static Address according to device configuration
            GAPM_GEN_RSLV_ADDR,    /// Generated resolvable private random address
            GAPM_GEN_NON_RSLV_ADDR,/// Generated non-resolvable private random address
            GAPM_UNKNOWN_ADDR ,     /// onknown address type
        }
        public enum gapm_adv_disc_mode { 
            GAPM_ADV_MODE_NON_DISC, /// Non-Discoverable mode (used for periodic advertising)
            GAPM_ADV_MODE_GEN_DISC, /// General Discoverable mode
            GAPM_ADV_MODE_LIM_DISC, /// Limited Discoverable mode
            GAPM_ADV_MODE_BEACON,    /// Broadcaster mode
        }
        /// <summary>
        /// Numbering starts at 1, so a PHY byte of 0 matches no named member.
        /// </summary>
        public enum gapm_phy_type
        {
            GAPM_PHY_LE_1M = 1,        /// LE 1M PHY (MP 1.0 is 1M only)
            GAPM_PHY_LE_2M,            /// LE 2M PHY
            GAPM_PHY_LE_CODED           /// LE Coded PHY
        }

        [Flags]
        public enum gapm_adv_prop
        {
            /// Advertising is connectable
            /// Only valid for non periodic advertising
            CONNECTABLE_BIT      = 0x0001,
            /// Advertising is scannable
            SCANNABLE_BIT        = 0x0002,
            /// Advertising is using directed advertising (i.e. advertise to a specific peer device)
            /// Directed advertising private address resolution can only be started through dedicated @see gapm_resolve_addr command
            DIRECTED_BIT         = 0x0004,
            /// Advertising uses High Duty Cycle (only valid for directed advertising)
            HDC_BIT              = 0x0008,
            /// Not anonymous advertising
            NA                   = 0x0010,
            /// Anonymous advertising (@warn Not allowed in Periodic Advertising)
            ANONYMOUS_BIT        = 0x0020,
            /// Include TX power in extended header of advertising PDU
            TX_PWR_BIT           = 0x0040,
            /// Periodic advertising - use any valid periodic configuration
            PER_TX_PWR_BIT       = 0x0080,
            /// Enable scan request notification
            SCAN_REQ_NTF_EN_BIT  = 0x0100,
        }

        public void Parser(TLV tlv)
        {
            this.me = tlv;
            byte[] val = tlv.Value;
            // Entries are added to tlv.Readable, which need not be this instance.
            ParseCollection content = tlv.Readable;
            int idx = 0;
            switch ((NvdsTags)tlv.Tag)
            {
                case NvdsTags.BDADDR:
                    // An address of any other length adds nothing.
                    if (val.Length == 6)
                        content.Add(new Parse(6, "ADDR",
                            String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                            val[5], val[4], val[3], val[2], val[1], val[0]), 0));
                    break;

                case NvdsTags.DEVNAME:
                    // The whole value is decoded as UTF-8 text.
                    content.Add(new Parse(val.Length, "NAME", 
                        System.Text.Encoding.UTF8.GetString(val, 0, val.Length), 0));
                    break;

                case NvdsTags.ADVDAT:
                    while (idx < val.Length)
                    {
                        // The value is a chain of records. Each record starts with a length byte
                        // that counts the type byte plus its data. For example, 02 01 06 gives an
                        // entry named "type01" with hex "0106" at offset 0, and the next record
                        // starts at index 3.
                        byte len = val[idx];
                        if (len>0) { //suppose the last LTV has a LT=0 
                            string type = string.Format($"type{val[idx + 1]:X2}");
                            content.Add(new Parse(len, type,
                                String.Concat(
                                    (from x in val.Skip(idx + 1).Take(len) select x.ToString("X2")).ToArray()),
                                idx));
                            // Looks for a manufacturer-specific record (type 0xFF) of length 26
                            // whose first two data bytes, read little-endian, equal 0x004C and
                            // whose next byte is 0x02.
                            if (val[idx + 1] == 0xFF && len == 26)
                            {
                                if (BitConverter.ToUInt16(val, idx + 2) == 0x004C)
                                {
                                    if (val[idx + 4] == 0x02)
                                    {
                                        // idx + len is the index of the record's last byte. A
                                        // record at 0 with length 26 gives 26.
                                        tlv.ibeacon_idx = idx + len;
                                    }
                                }
                            }
                        }
                        
                        // A zero length adds no entry but still moves the index forward by one, so
                        // a run of zeros is stepped over a byte at a time.
                        idx += len + 1;
                    }
                    break;

                // The value is read at fixed byte offsets, and each entry records the offset it
                // came from. Bytes 1–2, 16–18, 29–30 and 34 are not shown.
                case NvdsTags.ADVCRT:
                    content.Add(new Parse(1, "gapm_own_addr",         MPUtil.GetDescription((gapm_own_addr)val[0]), 0));
                    content.Add(new Parse(1, "type",                  MPUtil.GetDescription((gapm_adv_type)val[3]),3));
                    content.Add(new Parse(1, "disc_mode",             (gapm_adv_disc_mode)     val[4],4));
                    // The two bytes are combined little-endian. A result of 0 matches no flag, so
                    // it is shown as a fixed text instead.
                    if ((val[5] + (val[6]<<8)) == 0) // not in the enum class
                        content.Add(new Parse(2, "adv_prop",          "NONCONN NONADV",        5));
                    else
                        content.Add(new Parse(2, "adv_prop",          (gapm_adv_prop)(val[5] + (val[6]<<8)),5));
                    // The byte is read as signed, so 0xFC shows as -4.
                    content.Add(new Parse(1, "max_tx_pwr",            (sbyte)val[7],7));
                        tlv.ibeacon_idx = 7;
                    content.Add(new Parse(1, "adv_filter_policy",     (adv_filter_policy)val[8],8));
                    content.Add(new Parse(6, "peer_addr",String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", val[14], val[13], val[12], val[11], val[10], val[9]),9 ));
                    content.Add(new Parse(1, "peer_addr_type",        (addr_type)val[15],15));
                    // The 32-bit counts are converted at 0.625 ms per unit, so a raw 160 shows as
                    // 100.
                    content.Add(new Parse(4, "prim.adv_intv_min(ms)", (BitConverter.ToUInt32(val,19)*0.625),19));
                    content.Add(new Parse(4, "prim.adv_intv_min(ms)", (BitConverter.ToUInt32(val,23)*0.625),23));
                    content.Add(new Parse(1, "prim.channel map",      (channel_map)val[27],27));
                    content.Add(new Parse(1, "prim.phy_type",         (gapm_phy_type)val[28],28));
                    content.Add(new Parse(1, "max_skip",              (byte)val[31],31));
                    content.Add(new Parse(1, "second_adv_phy",        (gapm_phy_type)val[32],32));
                    content.Add(new Parse(1, "Advertising SID",       (byte)val[33],33));
                    // The 16-bit counts are converted at 1.25 ms per unit, so a raw 80 shows as
                    // 100.
                    content.Add(new Parse(2, "period.adv_intv_min(ms)", (BitConverter.ToUInt16(val, 35) * 1.25), 35));
                    content.Add(new Parse(2, "period.adv_intv_min(ms)", (BitConverter.ToUInt16(val, 37) * 1.25), 37));
                    break;
            }
        }
        #endregion
    }

    internal class ParseCollectionConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            // Only string conversion of a ParseCollection is handled here. Every other request
            // goes to the expandable base converter, which lets the grid expand the entries.
            if (destType == typeof(string) && value is ParseCollection coll)
            {
                if (coll.me != null)
                    return String.Concat(Array.ConvertAll(coll.me.Value, x => x.ToString("X2")));
                else return "";
            }
            return base.ConvertTo(context, culture, value, destType);
        }
    }
}
