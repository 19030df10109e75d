/*
 * A base test code descriptor in which only name goes to XML; the virtual type, filepath and
 * program_address are ignored there, leaving their storage to subclasses.
 */
using System;
using System.Xml.Serialization;

namespace Belrelin.XML
{
    public class TestCodeDescriptor
    {
        [XmlAttribute("name")]
        public virtual String name { get; set; } = "";

        [XmlIgnore]
        public virtual TestCodeType type { get; set; }
        [XmlIgnore]
        public virtual String filepath { get; set; }
        [XmlIgnore]
        public virtual UInt32 program_address { get; set; }
    }
}
