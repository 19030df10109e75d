/*
 * Describes CLI scripts for XML. CliScriptInfo names a script and carries parameter overrides, and
 * CliScriptMappings lists each script's class file, description and parameters. Both load through
 * the XmlSer service taken from DIMgr. CliScriptParams serializes its dictionary by hand, because
 * XmlSerializer does not handle dictionaries, writing each pair as an element named after its key.
 */
using Belrelin.Common;
using Belrelin.DI;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace Belrelin.XML {

    [XmlRoot("CliScript")]
    public class CliScriptInfo {
        /// <summary>
        /// mapped with cli_xml_setting.xml script_name
        /// </summary>
        [XmlElement("Name")]
        public string script_name;

        /// <summary>
        /// EN: The parameters to override the default parameters in a Cli script class XML file<br/>
        /// ZH: 脚本的参数
        /// </summary>
        [XmlElement("Params")]
        public CliScriptParams parameters = new CliScriptParams();

        public static CliScriptInfo Load(string xml_path) {
            return (CliScriptInfo)DIMgr.get<XmlSer>().DeserializeObject(xml_path, typeof(CliScriptInfo));
        }

        public override string ToString() {
            return this.script_name;
        }
    }

    public class CliScriptParams : Dictionary<string, string>, IXmlSerializable {
        public System.Xml.Schema.XmlSchema GetSchema() {
            return null;
        }

        /// <summary>
        /// Reads child elements until the end tag, storing each element name as the key and its
        /// text as the value; e.g. &lt;Params&gt;&lt;baud&gt;9600&lt;/baud&gt;&lt;/Params&gt;
        /// yields {"baud":"9600"}. An empty &lt;Params/&gt; has no end tag, so it returns right
        /// after the start element. A repeated element name throws from Add.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader) {
            bool is_empty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (is_empty) {
                return;
            }
            while (reader.IsStartElement()) {
                string field_property_name = reader.Name;
                //cli不用listview所以不用转描述， 直接输入成员名称
                string member_value = reader.ReadElementContentAsString();
                this.Add(field_property_name, member_value);
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes only the child elements; the serializer writes the enclosing Params element
        /// itself.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer) {
            //cli不用listview所以不用转描述， 直接输入成员名称
            foreach (var e in this) {
                writer.WriteElementString(e.Key, e.Value);
            }
        }
    }

    /// <summary>
    /// a mapping between a script name and class file for .script files
    /// </summary>
    [XmlRoot("ScriptMappings")]
    public class CliScriptMappings {
        [XmlElement("Script")]
        public List<Script> infos = new List<Script>();

        public class Script {
            [XmlAttribute("Name")]
            public string script_name;
            [XmlElement("Path")]
            public string class_path;

            [XmlElement("Description")]
            public string desc;

            [XmlElement("Param")]
            public List<Param> param = new List<Param>();
        }

        /// <summary>
        /// field_property_name is the class member a parameter maps to; both names default to empty
        /// strings rather than null.
        /// </summary>
        public class Param {
            [XmlAttribute("Description")]
            public string desc;
            [XmlAttribute("Name")]
            public string param_name = "";
            [XmlAttribute("ClassMember")]
            public string field_property_name = "";
        }

        public static CliScriptMappings Load(string xml_path) {
            return (CliScriptMappings)DIMgr.get<XmlSer>().DeserializeObject(xml_path, typeof(CliScriptMappings));
        }

        public string ToXml() {
            return DIMgr.get<XmlSer>().Serialize(this);
        }
    }
}
