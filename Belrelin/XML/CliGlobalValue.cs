/*
 * Holds the program-wide serial and chip settings, saved as CliGlobalValue.xml in the settings
 * folder. The first read of Inst loads the file and caches one shared object; if no file exists, a
 * default-valued one is written first. save_values and set_test_code_rom_version write that object
 * back in full.
 */
using Belrelin.Common;
using Belrelin.DI;
using System.IO;
using System.Xml.Serialization;

namespace Belrelin.XML {
    public class CliGlobalValue {
        [XmlElement]
        public uint baudrate = 460800;

        [XmlElement]
        public uint ag_baudrate = 460800;

        [XmlElement]
        public bool is_print_interface_log = true;

        [XmlElement]
        public bool uart_hard_flowcontrol = false;

        [XmlElement]
        public bool ag_uart_hard_flowcontrol = true;

        /// <summary>
        /// ROM_not_CHECK means no chip has been chosen; is_explicit_chip tests this.
        /// </summary>
        [XmlElement]
        public ROM_VERSION rom_version = ROM_VERSION.ROM_not_CHECK;

        [XmlElement]
        public ROM_VERSION ag_rom_version = ROM_VERSION.Sydney2_3;

        /// <summary>
        /// EN:use secure debug.If you change secure debug, please erase first.
        /// </summary>
        [XmlElement("secure_debug")]
        public CliGlobalSecureDebug secure_debug = new CliGlobalSecureDebug();

        private CliGlobalValue() { }

        // Read the settings.

        private static CliGlobalValue g_instance = null;

        /// <summary>
        /// Only the first access loads from disk, so later edits to the file are not seen unless
        /// LoadSettings is called again.
        /// </summary>
        public static CliGlobalValue Inst {
            get {
                if (g_instance == null) {
                    LoadSettings();
                }

                return g_instance;
            }
        }

        /// <summary>
        /// Goes through the DI container rather than the g_instance that Inst caches.
        /// </summary>
        public static CliGlobalValue Resolve() {
            return DIMgr.get<CliGlobalValue>();
        }

        public static string SETTING_FILE_NAME = XmlSettingFolder.FOLDER_PATH + "CliGlobalValue.xml";

        public void save_values() {
            DIMgr.get<XmlSer>().SerializeObject(SETTING_FILE_NAME, this);
        }

        /// <summary>
        /// Even on first run, the instance is read back from the file just written, so Inst always
        /// reflects what was on disk at load time.
        /// </summary>
        public static void LoadSettings() {
            if (!File.Exists(SETTING_FILE_NAME)) {
                CreateDefaultSettingFile();
            }
            g_instance = (CliGlobalValue)DIMgr.get<XmlSer>().DeserializeObject(
                SETTING_FILE_NAME, typeof(CliGlobalValue));
        }

        public static void CreateDefaultSettingFile() {
            CliGlobalValue x = new CliGlobalValue();
            DIMgr.get<XmlSer>().SerializeObject(SETTING_FILE_NAME, x);
        }

        /// <summary>
        /// Saves at once and rewrites the whole object, including the baudrates and secure_debug,
        /// not just rom_version.
        /// </summary>
        public void set_test_code_rom_version(ROM_VERSION rom_version) {
            this.rom_version = rom_version;
            save_values();
        }

        public bool is_explicit_chip => this.rom_version != ROM_VERSION.ROM_not_CHECK;

        /// <summary>
        /// With the default ag_rom_version of Sydney2_3 this is true until the setting is changed
        /// to ROM_not_CHECK.
        /// </summary>
        public bool is_explicit_ag_chip => this.ag_rom_version != ROM_VERSION.ROM_not_CHECK;
    }
}
