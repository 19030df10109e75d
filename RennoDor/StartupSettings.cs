/*
 * Records which GUI setting files are offered and which CLI setting file to use, in
 * StartupSettings.xml. When that file is missing, LoadSettings first writes the default CLI and
 * GUI setting files and then its own, so a first run gets a full set of files before anything is
 * read.
 */
using RennoDor;
using JalraNor.XmlSetting;
using Belrelin.MPTool;
using System.Windows;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;

namespace RennoDor
{
    public class StartupSettings
    {

        #region static

        public static string XML_NAME = "StartupSettings.xml"; 
        public static string SETTING_FILE_NAME
            = TestingXmlSettingBase.XML_SETTING_FOLDER + XML_NAME;

        private static StartupSettings g_instance = null;
        public static StartupSettings Inst
        {
            get
            {
                if (g_instance == null)
                {
                    LoadSettings();
                }
                return g_instance;
            }
        }

        #endregion

        private StartupSettings() { }

        [XmlElement("GuiOptions")]
        public GuiXmlFiles gui_xml_files;

        [XmlElement("Cli")]
        public XmlFileSelector cli_xml_file;

        public static void CreateDefaultSettingFile()
        {
            StartupSettings setting = new StartupSettings();
            setting.gui_xml_files = GuiXmlFiles.get_default();
            setting.cli_xml_file = XmlFileSelector.get_default_cli_setting();          

            XmlSer.Inst.SerializeObject(StartupSettings.SETTING_FILE_NAME, setting);

        }

        public static void LoadSettings()
        {
            // The CLI default is written first because it creates the xml_setting folder that
            // CreateDefaultSettingFile below writes into; if its own file already exists, it skips
            // itself.
            if (File.Exists(SETTING_FILE_NAME) == false)
            {
                // XmlSerializer current not Serialzer UTF-8 encoding xml
                CliXmlSetting.CreateDefaultSettingFile();
                GuiXmlSetting.CreateDefaultAtm2Atm3SettingFile();
                GuiXmlSetting.CreateDefaultAtm33SettingFile();
                GuiXmlSetting.CreateDefaultAtm34SettingFile();
                
                CreateDefaultSettingFile();
            }

            // Always read back from disk, including right after the defaults are written.
            g_instance = 
                (StartupSettings)XmlSer.Inst.DeserializeObject(SETTING_FILE_NAME, typeof(StartupSettings));
        }

        public void save_file()
        {
            // Overwrites the file with the current gui_xml_files and cli_xml_file.
            XmlSer.Inst.SerializeObject(StartupSettings.SETTING_FILE_NAME, this);
        }

    }





}
