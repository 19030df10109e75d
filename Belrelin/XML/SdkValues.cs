/*
 * Loads custom test-code descriptors from SdkValues.xml and indexes them by name. The first read
 * of Inst triggers the load, and no default file is ever created.
 */
using Belrelin.DI;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Belrelin.XML {

    public class SdkValues {
        [XmlElement("TestCode")]
        public List<CustomTestCodeDescriptor> test_code_list;

        [XmlIgnore]
        public Dictionary<string, CustomTestCodeDescriptor> test_code_map { get; private set; } = new Dictionary<string, CustomTestCodeDescriptor>();
        private SdkValues() { }

        private static SdkValues g_instance = null;
        public static SdkValues Inst {
            get {
                if (g_instance == null) {
                    LoadSettings();
                }
                return g_instance;
            }
        }

        /// <summary>
        /// The folder above the application's base directory; CreateDirectory is used here only to
        /// get that folder's info.
        /// </summary>
        public static string folder = Directory.CreateDirectory(System.AppDomain.CurrentDomain.BaseDirectory).Parent.FullName;
        public static string file_name = Path.Combine(folder, "SdkValues.xml");

        public static void LoadSettings() {
            if (!File.Exists(file_name)) {
                // Fallback location. If the file is found here, the static path fields keep these
                // values; if neither file exists, loading throws.
                folder = @"C:\BelrelinMP\";
                file_name = folder + "SdkValues.xml";
                if (!File.Exists(file_name)) {
                    throw new System.Exception("Can't find SdkValues XML file.");
                }
            }

            g_instance = (SdkValues)DIMgr.get<XmlSer>().DeserializeObject(file_name, typeof(SdkValues));

            foreach (var ele in g_instance.test_code_list) {
                // Dictionary.Add throws on a duplicate descriptor name.
                g_instance.test_code_map.Add(ele.name, ele);
            }
        }
    }
}
