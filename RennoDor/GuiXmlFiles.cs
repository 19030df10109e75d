/*
 * Lists the GUI setting files that can be chosen, each a name paired with a relative path, plus an
 * optional default choice. It also supplies the built-in option lists that StartupSettings uses
 * when it writes its default file.
 */
using RennoDor;
using JalraNor.XmlSetting;
using Belrelin.MPTool;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Xml.Schema;
using System.Xml.Serialization;
using Belrelin.Common;

namespace RennoDor
{
    public class GuiXmlFiles
    {
        public Dictionary<string, XmlFileSelector> gui_xml_name_mapping()
        {
            // Dictionary.Add throws ArgumentException when two options share a name and
            // ArgumentNullException on a null name; a null gui_xml_file list throws before the
            // loop starts.
            Dictionary<string, XmlFileSelector> name_to_path = new Dictionary<string, XmlFileSelector>();
            foreach (var settingFile in gui_xml_file)
            {
                name_to_path.Add(settingFile.name, settingFile);
            }
            return name_to_path;
        }

        /// <summary>
        /// An empty choice is not written to the XML.
        /// </summary>
        [XmlAttribute("default")]
        [DefaultValue("")]
        public string default_choose = "";

        [XmlElement("option")]
        public List<XmlFileSelector> gui_xml_file;

        public static  GuiXmlFiles get_default()
        {
            GuiXmlFiles setting = new GuiXmlFiles();
            // default_choose stays empty here, so the default file names no preferred option.
            setting.gui_xml_file = XmlFileSelector.get_default_gui_setting();
            
            return setting;
        }
    }

    public class XmlFileSelector
    {
        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("path")]
        public string path;

        [XmlIgnore]
        public string absolute_path
        {
            get
            {
                // Resolved on every read, so a changed path takes effect at once.
                return PathLib.get_absolute_path(this.path);
            }
        }

        public static List<XmlFileSelector> get_default_gui_setting()
        {
            List<XmlFileSelector> list_xml_file = new List<XmlFileSelector>();
            list_xml_file.Add(new XmlFileSelector() { name = "Atm2/Atm3",
                path = GuiXmlSetting.RELATIVE_PATH_ATM2_ATM3 });
            list_xml_file.Add(new XmlFileSelector() { name = "Atm33",
                path = GuiXmlSetting.RELATIVE_PATH_ATM33 });
            list_xml_file.Add(new XmlFileSelector() { name = "Atm34",
                path = GuiXmlSetting.RELATIVE_PATH_ATM34 });
            return list_xml_file;
        }

        public static XmlFileSelector get_default_cli_setting()
        {           
            // Points at the same relative file that CliXmlSetting writes its defaults to.
            XmlFileSelector cliXmlSetName = new XmlFileSelector() { name = "Cli",
                path = CliXmlSetting.RELATIVE_PATH };

            return cliXmlSetName;
        }


    }


}
