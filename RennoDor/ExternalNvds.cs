/*
 * Models an XML document whose root element holds one device element. That device has an index
 * attribute, defaulting to ANCDEF, and NVDS children. Each NVDS child carries an OTP or Flash type
 * attribute, a tag attribute and a text value.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RennoDor
{
    [XmlRoot("root")]
    public class ExternalNvds
    {
        [XmlElement("device")]
        public Device device = new Device();
    }

    public enum NvdsType
    {
        OTP,
        Flash
    }

    public class Device
    {
        [XmlAttribute]
        public string index = "ANCDEF";
        [XmlElement("NVDS")]
        public List<Nvds> nvdses = new List<Nvds>();
    }

    public class Nvds
    {
        [XmlAttribute("type")]
        public NvdsType nvds_type = NvdsType.Flash;
        [XmlAttribute]
        public string tag = "";
        [XmlText]
        public string value = "";
    }
}
