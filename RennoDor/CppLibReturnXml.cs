/*
 * Turns an XML reply into a result flag and a key-value map: XmlSer deserializes the text into
 * CppLibReturnXml, and ClibRet then copies its retvals list into a dictionary.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Belrelin.MPTool;

namespace RennoDor
{
    [XmlRoot("CppLibReturn")]
    public class CppLibReturnXml
    {
        [XmlElement]
        public bool result;

        [XmlArray("retvals")]
        [XmlArrayItem("val")]
        public List<Retval> retvals = new List<Retval>();

        public CppLibReturnXml()
        {
        }
    }

    public class Retval
    {
        [XmlAttribute("key")]
        public string key;
        [XmlText]
        public string value;

    }

    public class ClibRet
    {
        public bool result = false;
        public Dictionary<string, string> val = new Dictionary<string, string>();
        public ClibRet(CppLibReturnXml xml)
        {
            result = xml.result;
            foreach(Retval i in xml.retvals)
            {
                // Dictionary.Add throws on a duplicate or null key, so each val key in the reply
                // must be present and unique.
                this.val.Add(i.key, i.value);
            }
        }

        public static ClibRet load_ret(string xml)
        {
            CppLibReturnXml result = XmlSer.Inst.Deserialize(xml.ToString(), typeof(CppLibReturnXml)) as CppLibReturnXml;
            return new ClibRet(result);
        }

    }
}
