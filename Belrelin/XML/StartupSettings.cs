/*
 * Holds the startup choices, saved as StartupSettings.xml: which GUI settings file each combobox
 * entry points to, which entry is preselected, and the CLI settings file. The first read of Inst
 * loads it. When the file is missing, LoadSettings first seeds the CLI settings file and three GUI
 * settings files, then writes a StartupSettings file that points at them by relative path.
 * XmlFileSelector.absolute_path turns such a stored path into a full one.
 */
using Belrelin.Common;
using Belrelin.DI;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace Belrelin.XML {
    public class GuiXmlFiles {
        /// <summary>
        /// Name of the option preselected in the combobox; because of DefaultValue, an empty string
        /// is left out of the written XML.
        /// </summary>
        [XmlAttribute("default")]
        [DefaultValue("")]
        public string default_choose = "";

        /// <summary>
        /// EN: GuiXmlFile mapping for the combobox<br/>
        ///
        /// ZH: combobox中的<br/>
        /// </summary>
        [XmlElement("option")]
        public List<XmlFileSelector> gui_xml_file;

        /// <summary>
        /// Builds a new map on each call; two options with the same name make Add throw.
        /// </summary>
        public Dictionary<string, XmlFileSelector> gui_xml_name_mapping() {
            var map = new Dictionary<string, XmlFileSelector>();
            foreach (var e in this.gui_xml_file) {
                map.Add(e.name, e);
            }
            return map;
        }

        public static GuiXmlFiles get_default() {
            var v = new GuiXmlFiles() {
                gui_xml_file = XmlFileSelector.get_default_gui_setting()
            };

            return v;
        }
    }

    public class XmlFileSelector {
        /// <summary>
        /// the name in the combobox<br/>
        /// combobox中的<br/>
        /// </summary>
        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public string path;

        [XmlIgnore]
        public string absolute_path {
            // Worked out again on every read, against the cwd of the module that
            // BelrelinMpModuleSingleton.Inst returns at that moment.
            get =>
                PathLib.get_absolute_path(path
#pragma warning disable CS0618 //GhPathLib no longer get_absolute_path
                                          , BelrelinMpModuleSingleton.Inst.module.cwd
#pragma warning restore CS0618
                );
        }

        /// <summary>
        /// Three defaults, one for each GUI settings file that LoadSettings seeds, keyed by the
        /// names shown in the combobox.
        /// </summary>
        public static List<XmlFileSelector> get_default_gui_setting() {
            var v = new List<XmlFileSelector>();
            v.Add(
                new XmlFileSelector() {
                    name = "Atm2/Atm3",
                    path = GuiXmlSetting.RELATIVE_PATH_ATM2_ATM3,
                }
            );
            v.Add(
                new XmlFileSelector() {
                    name = "Atm33",
                    path = GuiXmlSetting.RELATIVE_PATH_ATM33,
                }
            );
            v.Add(
                new XmlFileSelector() {
                    name = "Atm34",
                    path = GuiXmlSetting.RELATIVE_PATH_ATM34,
                }
            );
            return v;
        }

        /// <summary>
        /// Stores CliXmlSetting.RELATIVE_PATH, the relative part of the path CliXmlSetting writes
        /// its default file to.
        /// </summary>
        public static XmlFileSelector get_default_cli_setting() {
            var v = new XmlFileSelector() {
                name = "Cli",
                path = CliXmlSetting.RELATIVE_PATH,
            };
            return v;
        }
    }

    public class StartupSettings {
        [XmlElement("GuiOptions")]
        public GuiXmlFiles gui_xml_files;
        [XmlElement("Cli")]
        public XmlFileSelector cli_xml_file;

        [XmlElement("GuiPassword")]
        public string gui_password = "<GUI_PASSWORD>";

        private StartupSettings() { }

        // Read the settings.

        private static StartupSettings g_instance = null;
        public static StartupSettings Inst {
            get {
                if (g_instance == null) {
                    LoadSettings();
                }
                return g_instance;
            }
        }

        public static string XML_NAME = "StartupSettings.xml";

        public static string SETTING_FILE_NAME = XmlSettingFolder.FOLDER_PATH + XML_NAME;

        public static void CreateDefaultSettingFile() {
            var x = new StartupSettings();

            x.gui_xml_files = GuiXmlFiles.get_default();
            x.cli_xml_file = XmlFileSelector.get_default_cli_setting();
            DIMgr.get<XmlSer>().SerializeObject(SETTING_FILE_NAME, x);
        }

        /// <summary>
        /// The referenced files are seeded before StartupSettings itself, so a new startup file
        /// does not point at missing files. Once StartupSettings.xml exists, none of this runs,
        /// even if a referenced file is later deleted.
        /// </summary>
        public static void LoadSettings() {
            if (!File.Exists(SETTING_FILE_NAME)) {
                CliXmlSetting.CreateDefaultSettingFile();
                GuiXmlSetting.CreateDefaultAtm2Atm3SettingFile();
                GuiXmlSetting.CreateDefaultAtm33SettingFile();
                GuiXmlSetting.CreateDefaultAtm34SettingFile();
                StartupSettings.CreateDefaultSettingFile();
            }
            g_instance = (StartupSettings)DIMgr.get<XmlSer>().DeserializeObject(SETTING_FILE_NAME, typeof(StartupSettings));
        }

        /// <summary>
        /// Writes back the whole cached object, including any change to default_choose.
        /// </summary>
        public void save_file() {
            DIMgr.get<XmlSer>().SerializeObject(SETTING_FILE_NAME, this);
        }
    }
}
