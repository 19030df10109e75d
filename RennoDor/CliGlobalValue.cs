/*
 * Keeps one shared set of global values, a ROM version and secure debug paths, in
 * CliGlobalValue.xml inside the xml_setting folder. Inst loads this on first use and writes a
 * default file first if none exists. set_test_code_rom_version saves the whole object back at
 * once.
 */
using RennoDor;
using JalraNor.XmlSetting;
using Belrelin.Common;
using Belrelin.MPTool;
using System.IO;
using System.Windows;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RennoDor
{
    public class CliGlobalValue
    {
        #region statisc

        public static string SETTING_FILE_NAME = TestingXmlSettingBase.XML_SETTING_FOLDER + "CliGlobalValue.xml";

        private static CliGlobalValue g_instance = null;
        public static CliGlobalValue Inst
        {
            get
            {
                if (g_instance == null)
                {
                    // LoadSettings fills g_instance; calling it again later replaces the instance
                    // with what is on disk and drops unsaved changes.
                    LoadSettings();
                }
                return g_instance;
            }
        }

        public void save_values()
        {
            XmlSer.Inst.SerializeObject(SETTING_FILE_NAME, this);
        }
        #endregion

        private CliGlobalValue() { }

        public static void LoadSettings()
        {
            if (File.Exists(SETTING_FILE_NAME) == false)
            {
                // Writing the default file needs the xml_setting folder to exist already, and no
                // code in this class creates it.
                CreateDefaultSettingFile();
            }

            // A freshly written default is also read back from disk, so the instance always
            // matches the file.
            g_instance =
                (CliGlobalValue)XmlSer.Inst.DeserializeObject(SETTING_FILE_NAME, typeof(CliGlobalValue));
        }

        public static void CreateDefaultSettingFile()
        {
            CliGlobalValue global_value = new CliGlobalValue();           
            XmlSer.Inst.SerializeObject(CliGlobalValue.SETTING_FILE_NAME, global_value);
        }

        [XmlElement]
        public ROM_VERSION rom_version = ROM_VERSION.NONE;

        [XmlElement("secure_debug")]
        public CliGlobalSecureDebug secure_debug = new CliGlobalSecureDebug();

        public void set_test_code_rom_version(ROM_VERSION rom_version)
        {
            this.rom_version = rom_version;
            // Each call rewrites the whole file immediately.
            save_values();
        }

        public bool is_explicit_chip
        {
            get
            {
                return rom_version != ROM_VERSION.NONE;
            }
        }
    }

}
