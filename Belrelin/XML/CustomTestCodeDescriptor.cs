/*
 * A test code descriptor whose type, path and program address come from its own XML elements; the
 * address is stored in the HexUInt32 field, and the UInt32 property reads and writes its Value.
 */
using System;
using System.Xml.Serialization;

namespace Belrelin.XML
{
    public class CustomTestCodeDescriptor : TestCodeDescriptor
    {
        [XmlElement("type")]
        public override TestCodeType type { set; get; }
        [XmlElement("path")]
        public override String filepath { set; get; }
        [XmlIgnore]
        public override UInt32 program_address
        {
            set { program_address_.Value = value; }
            get { return program_address_.Value; }
        }

        [XmlElement("program_address")]
        [System.ComponentModel.DefaultValue(0)]
        public HexUInt32 program_address_ = 0;
    }
}
