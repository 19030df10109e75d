/*
 * Wraps a UInt32 so XML stores it in hex but accepts either hex or decimal when read, with
 * implicit conversions to and from UInt32.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Belrelin.XML {

    public struct HexUInt32: IXmlSerializable {
        public UInt32 Value;
        public HexUInt32(UInt32 value) {
            Value = value;
        }
        public XmlSchema GetSchema() => null;
        /// <summary>
        /// A 0x or 0X prefix selects base 16, so "0x1F" gives 31; anything else parses as decimal,
        /// so "1F" throws.
        /// </summary>
        public void ReadXml(XmlReader reader) {
            string ds = reader.ReadElementContentAsString();
            if (ds.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                Value = Convert.ToUInt32(ds, 16);
            else
                Value = UInt32.Parse(ds);
        }
        public void WriteXml(XmlWriter writer) {
            writer.WriteString("0x" + Value.ToString("X"));
        }
        /// <summary>
        /// Shows both forms; 31 prints as 31(0000001F).
        /// </summary>
        public override string ToString() {
            return String.Format("{0}({1})", Value, Value.ToString("X8"));
        }
        public static implicit operator UInt32(HexUInt32 h) => h.Value;
        public static implicit operator HexUInt32(UInt32 v) => new HexUInt32(v);
    }
}
