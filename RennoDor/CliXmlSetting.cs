/*
 * Holds the CLI serial settings, baud rate and hardware flow control, together with the inherited
 * firmware paths, in xml_setting\CliXmlSetting.xml. Unlike the other settings classes, Inst does
 * not load the file by itself: LoadSettings must be called with a path first, or Inst throws.
 */
using JalraNor.XmlSetting;
using Belrelin.MPTool;
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RennoDor
{
    public class CliXmlSetting : TestingXmlSettingBase
    {
        #region static
        public static string XML_NAME = "CliXmlSetting.xml";
        public static string RELATIVE_PATH = XML_SETTING_FOLDER_NAME + "\\" +XML_NAME;
        /// <summary>
        /// Comes out the same as XML_SETTING_FOLDER plus XML_NAME, since both start from the
        /// application base directory.
        /// </summary>
        public static string SETTING_FILE_NAME = AppDomain.CurrentDomain.BaseDirectory + RELATIVE_PATH;

        private static CliXmlSetting g_instance = null;
        public static CliXmlSetting Inst
        {
            get
            {
                if (g_instance == null)
                {
                    throw new Exception("Please call LoadSettingsfirst");
                }
                return g_instance;
            }
        }

        public static void CreateDefaultSettingFile()
        {
            // Never overwrites an existing file, so edits made to it are kept.
            if (File.Exists(SETTING_FILE_NAME)) return;

            // Must run first because SerializeObject opens the file with FileMode.Create, which
            // throws if the folder is missing.
            TestingXmlSettingBase.check_and_create_xml_setting_folder(); //Must Call prior to avoid exception

            CliXmlSetting setting = new CliXmlSetting();
            XmlSer.Inst.SerializeObject(SETTING_FILE_NAME, setting);

        }

        public static void LoadSettings(string path)
        {
            if (File.Exists(path) == false)
            {
                throw new FileNotFoundException(path + " is not found.");
            }                      
            // Any path can be loaded, not only SETTING_FILE_NAME; the loaded values become the
            // shared instance.
            g_instance = (CliXmlSetting)XmlSer.Inst.DeserializeObject(path, typeof(CliXmlSetting));
        }
        #endregion

        private CliXmlSetting() { }

        [XmlElement]
        public UInt32 baudrate = 460800;

        [XmlElement]
        public bool uart_hard_flowcontrol = true;


    }


}
