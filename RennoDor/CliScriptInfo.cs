/*
 * Reads a CliScript XML file into a script name and its parameters, which CliScriptParams parses
 * from the Params element as name-to-text pairs.
 */
namespace RennoDor
{
    using Belrelin.MPTool;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    [XmlRoot("CliScript")]
    public class CliScriptInfo
    {
        [XmlElement("Params")]
        public CliScriptParams parameters = new CliScriptParams();
        [XmlElement("Name")]
        public string script_name;

        public static CliScriptInfo Load(string xml_path)
        {
            return (CliScriptInfo) XmlSer.Inst.DeserializeObject(xml_path, typeof(CliScriptInfo));
        }

        public override string ToString()
        {
            // May be null when the file has no Name element.
            return this.script_name;
        }
    }
}
