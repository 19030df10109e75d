/*
 * Gives the location of the xml_setting folder under the application directory. It also holds
 * default firmware file paths that derived settings classes inherit and write out as XML elements.
 */
using JalraNor;
using Belrelin.MPTool;
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using RennoDor;

namespace JalraNor.XmlSetting
{
    public abstract class TestingXmlSettingBase
    {
        public static void check_and_create_xml_setting_folder()
        {
            // Settings files are written with FileMode.Create, which throws
            // DirectoryNotFoundException if this folder is missing, so this must run before the
            // first save.
            if (Directory.Exists(XML_SETTING_FOLDER))
            { }
            else
            {
                Directory.CreateDirectory(XML_SETTING_FOLDER);
            }            
        }

        public static string XML_SETTING_FOLDER_NAME = "xml_setting";
        /// <summary>
        /// Built once from XML_SETTING_FOLDER_NAME when the type is initialized. This relies on
        /// that field being declared above it, and later changes to the name do not update it.
        /// </summary>
        public static string XML_SETTING_FOLDER =
            System.AppDomain.CurrentDomain.BaseDirectory + XML_SETTING_FOLDER_NAME + "\\";


        [XmlElement]
        public string hci_vendor_ram_code_path_2_2 = @"C:\BelrelinMP\fw\DTM_x0x.bin";
        [XmlElement]
        public string hci_vendor_ram_code_path_2_3 = @"C:\BelrelinMP\fw\DTM_x1x.bin";
        [XmlElement]
        public string hci_vendor_ram_code_path_pv_test_2_3 = @"C:\BelrelinMP\fw\DTM_PV_x1x.bin";

        [XmlElement]
        public string hci_vendor_rram_code_path_33_3 = @"C:\BelrelinMP\fw\MP_33xx-3.mpbin";
        [XmlElement]
        public string hci_vendor_rram_code_path_33_5 = @"C:\BelrelinMP\fw\MP_33xx-5.mpbin";

        [XmlElement]
        public string enhance_programming_ram_code_path_33_5 = @"C:\BelrelinMP\fw\enhance_programming_33_5.bin";

    }
    
}
