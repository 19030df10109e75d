/*
 * Loads SDK values, two RAM addresses and the RAM code used for enhanced programming, from
 * SdkValues.xml. It looks for the file first in the folder above the application directory and
 * then in a fixed folder. The folder where the file was found stays in folder, and RamInfo uses it
 * to resolve relative file paths. Addresses are held as UInt32 and appear in the XML only as
 * 0x-prefixed hex text.
 */
using Belrelin.Common;
using Belrelin.MPTool;
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RennoDor
{
    public class SdkValues
    {
        #region static
        /// <summary>
        /// CreateDirectory on the existing application directory changes nothing and returns its
        /// DirectoryInfo, whose Parent is the folder one level up.
        /// </summary>
        public static string folder = System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName;
        public static string file_name = folder + "\\SdkValues.xml";

        private static SdkValues g_instance = null;
        public static SdkValues Inst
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

        private SdkValues() { }

        public static void LoadSettings()
        {
            if (System.IO.File.Exists(file_name) == false)
            {
                // folder is changed before deserialization because RamInfo.filepath resolves
                // against SdkValues.folder while the XML is being read, so this order matters.
                folder = @"C:\BelrelinMP\";
                file_name = folder + "SdkValues.xml";
                if (System.IO.File.Exists(file_name) == false)
                {
                    // When neither location has the file, every read of Inst throws until the file
                    // appears.
                    throw new Exception("Can't find SdkValues XML file.");
                }
            }
            g_instance = (SdkValues)XmlSer.Inst.DeserializeObject(file_name, typeof(SdkValues));
        }        

        /// <summary>
        /// The getter writes lowercase hex, so 4096 becomes 0x1000; the setter passes the text to
        /// DataConverter.StrToUInt32.
        /// </summary>
        [XmlElement("RAM_ADDRESS_x1x")]
        public string str_RAM_ADDRESS_x1x
        {
            get
            {
                return "0x" + RAM_ADDRESS_x1x.ToString("x");
            }
            set
            {
                RAM_ADDRESS_x1x = DataConverter.StrToUInt32(value);
            }
        }
        [XmlIgnore]
        public UInt32 RAM_ADDRESS_x1x = 0;

        [XmlElement("RAM_ADDRESS_PV_x1x")]
        public string str_RAM_ADDRESS_PV_x1x
        {
            get
            {
                return "0x" + RAM_ADDRESS_PV_x1x.ToString("x");
            }
            set
            {
                RAM_ADDRESS_PV_x1x = DataConverter.StrToUInt32(value);
            }
        }
        [XmlIgnore]
        public UInt32 RAM_ADDRESS_PV_x1x = 0;

        [XmlElement("ram_info_33_enhance")]
        public RamInfo ram_info_33_enhance
        {
            get
            {
                return _ram_info_33_enhance;
            }
            set
            {
                _ram_info_33_enhance = value;
            }
        }
        private RamInfo _ram_info_33_enhance;
    } //End: class SdkValues

    public class RamInfo
    {
        [XmlElement("filepath")]
        public string filepath
        {
            get
            {
                return _filepath;
            }
            set
            {
                _filepath = value;
                // Computed at the moment the value is set, against whatever SdkValues.folder holds
                // then; changing folder later does not update it.
                absolute_filepath = PathLib.get_absolute_path(value, SdkValues.folder);
            }
        }
        private string _filepath;
        /// <summary>
        /// A public field with no XmlIgnore, so it is also written as an element when the object is
        /// serialized.
        /// </summary>
        public string absolute_filepath;

        [XmlElement("program_address")]
        public string str_program_address
        {
            get
            {
                return "0x" + program_address.ToString("x");
            }
            set
            {
                program_address = DataConverter.StrToUInt32(value);
            }
        }
        [XmlIgnore]
        public UInt32 program_address = 0;

        /// <summary>
        /// Uses the same hex round trip as str_program_address.
        /// </summary>
        [XmlElement("resume_address")]
        public string str_resume_address
        {
            get
            {
                return "0x" + resume_address.ToString("x");
            }
            set
            {
                resume_address = DataConverter.StrToUInt32(value);
            }
        }
        [XmlIgnore]
        public UInt32 resume_address = 0;
    }
}
