/*
 * Maps an XML list of scripts onto plain objects, loaded from a file and written back as a string
 * through XmlSer. Each script has a Name attribute, a Path, a Description and any number of Param
 * elements.
 */
using Belrelin.MPTool;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace JalraNor
{
    [System.Xml.Serialization.XmlRoot("ScriptMappings")]
    public class CliScriptMappings
    {
        public static CliScriptMappings Load(string xml_path)
        {
            // Throws if the file is missing or if its root element is not ScriptMappings.
            return (CliScriptMappings)XmlSer.Inst.DeserializeObject(xml_path, typeof(CliScriptMappings));
        }

        public string ToXml()
        {
            return XmlSer.Inst.Serialize(this);
        }

        /// <summary>
        /// Because XmlElement is on the list, each Script child of the root becomes one item, with
        /// no wrapping element.
        /// </summary>
        [XmlElement("Script")]
        public List<Script> infos = new List<Script>();

        public class Script
        {
            [System.Xml.Serialization.XmlAttribute("Name")]
            public string script_name;

            [System.Xml.Serialization.XmlElement("Path")]
            public string class_path;

            [System.Xml.Serialization.XmlElement("Description")]
            public string desc;

            [System.Xml.Serialization.XmlElement("Param")]
            public List<Param> param = new List<Param>();
        }

        public class Param
        {
            [System.Xml.Serialization.XmlAttribute("Name")]
            public string param_name = "";

            [System.Xml.Serialization.XmlAttribute("Description")]
            public string desc;

            /// <summary>
            /// Defaults to an empty string instead of null, so the serializer still writes
            /// ClassMember="" when no value is set.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute("ClassMember")]
            public string field_property_name = "";
        }
    }
}
