/*
 * Keeps the program's settings as one shared object backed by an XML file next to the executable.
 * LoadSettings writes a default file if none exists and then replaces the shared object with the
 * copy read from that file. The finalizer writes the shared object back to the same file. Reading
 * Inst before LoadSettings gives the built-in defaults.
 */
using System;
using System.Xml.Serialization;

namespace RennoDor
{
    public class BelrelinMpXmlSetting 
    {
        // 单例对象
        static BelrelinMpXmlSetting g_instance = null;
        // 配置文件名
        public static String SETTING_FILE_NAME = AppDomain.CurrentDomain.BaseDirectory + "BelrelinMpXmlSetting.xml";

        // 配置参数
        [XmlElement]
        public String hci_vendor_ram_code_path_2_2 = "C:\\BelrelinMP\\fw\\DTM_x0x.bin";
        /// <summary>
        /// These public fields are the values written to and read from the settings file.
        /// </summary>
        [XmlElement]
        public String hci_vendor_ram_code_path_2_3 = "C:\\BelrelinMP\\fw\\DTM_x1x.bin";
        [XmlElement]
        public UInt32 gui_baudrate = 460800;
        [XmlElement]
        public UInt32 cli_baudrate = 460800;

        // 构造函数
        private BelrelinMpXmlSetting() { }
        ~BelrelinMpXmlSetting() {
            // 对象销毁的时候自动保存配置
            Belrelin.XML.XmlSer.Inst.SerializeObject(SETTING_FILE_NAME, g_instance);
        }

        // 单例函数
        public static BelrelinMpXmlSetting Inst {
            get {
                if (g_instance == null) {
                    // Until LoadSettings runs, this object holds the field defaults, not the
                    // values in the file.
                    g_instance = new BelrelinMpXmlSetting();
                }

                return g_instance;
            }
        }

        // 生成一个默认的配置文件
        public static void CreateDefaultSettingFile() {

            // 使用默认参数创建一个对象，然后将该对象的参数序列化到配置文件中
            Belrelin.XML.XmlSer.Inst.SerializeObject(SETTING_FILE_NAME, new BelrelinMpXmlSetting());
        }

        public static void LoadSettings() {
            // 如果文件不存在，就创建一个配置文件
            if (System.IO.File.Exists(SETTING_FILE_NAME) == false) {
                // The new file is read back below, so on a first run the field defaults come from
                // disk.
                CreateDefaultSettingFile();
            }

            // 从配置文件反序列化
            g_instance = (BelrelinMpXmlSetting)Belrelin.XML.XmlSer.Inst.DeserializeObject(SETTING_FILE_NAME, typeof(BelrelinMpXmlSetting));
        }
    }
}
