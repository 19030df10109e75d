/*
 * Loads the SDK test-code candidates from CliXmlSetting.xml and indexes them by name. Unlike the
 * other settings classes, Inst never loads on demand: LoadSettings must first run with an explicit
 * path, or Inst throws. CreateDefaultSettingFile only seeds a file holding three candidates when
 * none exists.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.GUI;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Belrelin.XML {
    public class CliXmlSetting {
        [XmlElement("candidate")]
        public List<SdkTestCodeDescriptor> test_codes;

        /// <summary>
        /// Filled only by LoadSettings from test_codes, with each candidate's name as its key.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, TestCodeDescriptor> test_code_map { get; set; } = new Dictionary<string, TestCodeDescriptor>();

        private CliXmlSetting() { }

        // Read the settings.

        private static CliXmlSetting g_instance = null;
        public static CliXmlSetting Inst {
            get {
                if (g_instance == null) {
                    throw new System.Exception("Please call LoadSettingsfirst");
                }
                return g_instance;
            }
        }
        public static string XML_NAME = "CliXmlSetting.xml";
        public static string RELATIVE_PATH = Path.Combine(XmlSettingFolder.FOLDER_NAME, XML_NAME);
        /// <summary>
        /// Absolute path under the application's base directory; RELATIVE_PATH alone is what
        /// StartupSettings stores for the CLI option.
        /// </summary>
        public static string SETTING_FILE_NAME = System.AppDomain.CurrentDomain.BaseDirectory + RELATIVE_PATH;

        public static void CreateDefaultSettingFile() {
            // An existing file is never overwritten, so edits made to it survive repeated calls.
            if (File.Exists(SETTING_FILE_NAME)) {
                return;
            }

            XmlSettingFolder.check_and_create_xml_setting_folder();

            CliXmlSetting x = new CliXmlSetting();
            x.test_codes = new List<SdkTestCodeDescriptor>();
            x.test_codes.Add(new SdkTestCodeDescriptor() {
                name = ROM_VERSION.Sydney2_3.GetDescription(),
                sdk_name = $"x1x"
            });
            x.test_codes.Add(new SdkTestCodeDescriptor() {
                name = ROM_VERSION.Paris_B0.GetDescription(),
                sdk_name = $"33-5"
            });
            x.test_codes.Add(new SdkTestCodeDescriptor() {
                name = ROM_VERSION.Perth.GetDescription(),
                sdk_name = $"34-5"
            });

            DIMgr.get<XmlSer>().SerializeObject(SETTING_FILE_NAME, x);
        }

        public static void LoadSettings(string path) {
            if (!File.Exists(path)) {
                throw new System.IO.FileNotFoundException(path + " is not found.");
            }
            g_instance = (CliXmlSetting)DIMgr.get<XmlSer>().DeserializeObject(path, typeof(CliXmlSetting));

            // Dictionary.Add throws on a duplicate name, so two candidates with the same name stop
            // loading after g_instance has already been replaced.
            foreach (var e in g_instance.test_codes) {
                g_instance.test_code_map.Add(e.name, e);
            }
        }
    }
}
