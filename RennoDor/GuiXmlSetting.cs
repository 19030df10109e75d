/*
 * Holds the GUI tool's XML settings and one process-wide loaded instance. Three static creators
 * each write a default file for one chip family if none exists. Each fills in the family, test
 * flow and hidden-option paths, and two of them also fill in OTP or test-code defaults.
 * LoadSettings must run before Inst is read: it deserializes a chosen file into the shared
 * instance, records its path, then validates the OTP entries and throws FormatException on a
 * mismatch. The file paths are computed once from the application base directory.
 */
using Belrelin.Common;
using Belrelin.MPTool;
using JalraNor.XmlSetting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace RennoDor
{
    public class GuiXmlSetting : TestingXmlSettingBase
    {
        [XmlElement("chip_family")]
        public ROM_GROUP chip_family;
        /// <summary>
        /// Value-type elements without DefaultValue are always written, so defaults such as 460800
        /// appear in every created file.
        /// </summary>
        [XmlElement]
        public uint baudrate = 460800;

        [XmlElement]
        public uint AG_baudrate = 460800;
        [XmlElement]
        public bool uart_hard_flowcontrol = false;
        [XmlElement]
        public bool set_uart_pin = true;
        [XmlElement]
        public bool set_rx_enable = true;
        [XmlElement]
        public string mp_tool_assistant_path = "";
        /// <summary>
        /// Serialized as a check_device_count element carrying enable and count attributes.
        /// </summary>
        [XmlElement]
        public DeviceCheckXml check_device_count = new DeviceCheckXml();
        [XmlElement("test_flows")]
        public GuiTestIFlowXml gui_test_items = new GuiTestIFlowXml();
        /// <summary>
        /// Empty by default; only the ATM33 creator fills it, and LoadSettings validates every
        /// entry.
        /// </summary>
        [XmlArray("paris_otps")]
        [XmlArrayItem("otp")]
        public List<ParisOtpGui> paris_otps = new List<ParisOtpGui>();
        /// <summary>
        /// Each entry is a dotted setting path such as GlobalSetting.otp; the defaults differ per
        /// family.
        /// </summary>
        [XmlArray("hidden_options")]
        [XmlArrayItem("options")]
        public List<string> hidden_options = new List<string>();
        [XmlElement]
        public bool auto_device_refresh = true; // defalt is true
        /// <summary>
        /// The ATM34 creator keeps this constructor default while the other two creators replace
        /// it.
        /// </summary>
        [XmlElement("test_code")]
        public TestCode test_code = new TestCode();
        [XmlElement("external_test_kill_process_time")]
        public uint external_test_kill_process_time = 2000;

        [XmlElement]
        public bool enable_tx_per_test = false;

        public GuiXmlSetting() { }

        /// <summary>
        /// Assigned only by LoadSettings; null until then.
        /// </summary>
        private static GuiXmlSetting g_instance = null;
        /// <summary>
        /// Throws instead of returning null, so a read before LoadSettings fails at once.
        /// </summary>
        public static GuiXmlSetting Inst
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

        /// <summary>
        /// These statics are computed once at type initialization in declaration order, so
        /// assigning a new XML_NAME_ value later does not change the RELATIVE_PATH_ or
        /// SETTING_FILE_NAME_ values built from it. The full path is the base directory directly
        /// followed by the folder name, a backslash and the file name.
        /// </summary>
        public static string XML_NAME_ATM2_ATM3 = "GuiXmlSetting_atm2_atm3.xml";
        public static string RELATIVE_PATH_ATM2_ATM3 = $@"{XML_SETTING_FOLDER_NAME}\{XML_NAME_ATM2_ATM3}";
        public static string SETTING_FILE_NAME_ATM2_ATM3 = AppDomain.CurrentDomain.BaseDirectory + RELATIVE_PATH_ATM2_ATM3;

        public static string XML_NAME_ATM33 = "GuiXmlSetting_atm33.xml";
        public static string RELATIVE_PATH_ATM33 = $@"{XML_SETTING_FOLDER_NAME}\{XML_NAME_ATM33}";
        public static string SETTING_FILE_NAME_ATM33 = AppDomain.CurrentDomain.BaseDirectory + RELATIVE_PATH_ATM33;

        public static string XML_NAME_ATM34 = "GuiXmlSetting_atm34.xml";
        public static string RELATIVE_PATH_ATM34 = $@"{XML_SETTING_FOLDER_NAME}\{XML_NAME_ATM34}";
        public static string SETTING_FILE_NAME_ATM34 = AppDomain.CurrentDomain.BaseDirectory + RELATIVE_PATH_ATM34;

        /// <summary>
        /// Does nothing when the file already exists, so an edited file is never overwritten;
        /// otherwise it writes a fresh default object.
        /// </summary>
        public static void CreateDefaultAtm2Atm3SettingFile()
        {
            if (File.Exists(SETTING_FILE_NAME_ATM2_ATM3))
            {
                return;
            }

            check_and_create_xml_setting_folder();

            GuiXmlSetting setting = new GuiXmlSetting();

            // The shared ATM2/ATM3 file records ATM2 as its chip family.
            setting.chip_family = ROM_GROUP.ATM2;
            setting.gui_test_items = GuiTestIFlowXml.get_default_atm2_atm3_test_flow();
            setting.hidden_options = get_default_atm2_atm3_hidden_options();
            setting.test_code = TestCode.get_default_atm2_atm3_test_codes();
            XmlSer.Inst.SerializeObject(SETTING_FILE_NAME_ATM2_ATM3, setting);
        }

        public static void CreateDefaultAtm33SettingFile()
        {
            if (File.Exists(SETTING_FILE_NAME_ATM33))
            {
                return;
            }

            check_and_create_xml_setting_folder();

            GuiXmlSetting setting = new GuiXmlSetting();

            setting.chip_family = ROM_GROUP.ATM33;
            setting.gui_test_items = GuiTestIFlowXml.get_default_atm33_test_flow();
            setting.paris_otps = ParisOtpGui.get_default_paris_otp_list();
            setting.hidden_options = get_default_atm33_hidden_options();
            setting.test_code = TestCode.get_default_atm33_test_codes();
            XmlSer.Inst.SerializeObject(SETTING_FILE_NAME_ATM33, setting);
        }

        /// <summary>
        /// Unlike the other creators, sets neither test_code nor paris_otps, so both keep their
        /// constructor defaults.
        /// </summary>
        public static void CreateDefaultAtm34SettingFile()
        {
            if (File.Exists(SETTING_FILE_NAME_ATM34))
            {
                return;
            }

            check_and_create_xml_setting_folder();

            GuiXmlSetting setting = new GuiXmlSetting();

            setting.chip_family = ROM_GROUP.ATM34;
            setting.gui_test_items = GuiTestIFlowXml.get_default_atm34_test_flow();
            setting.hidden_options = get_default_atm34_hidden_options();
            XmlSer.Inst.SerializeObject(SETTING_FILE_NAME_ATM34, setting);
        }

        /// <summary>
        /// Hides only the IsCheckFixOtp item of GlobalSetting.otp, where the ATM33 and ATM34 lists
        /// hide GlobalSetting.otp as a whole.
        /// </summary>
        static List<string> get_default_atm2_atm3_hidden_options()
        {
            List<string> options = new List<string>();
            
            options.Add("GlobalSetting.programming.EraseFullyFlash");
            
            options.Add("GlobalSetting.programming.secure_debug_status");
            options.Add("GlobalSetting.programming.secure_debug_pem");
            
            options.Add("GlobalSetting.otp.IsCheckFixOtp");
            
            options.Add("GlobalSetting.calibration");
            options.Add("GlobalSetting.calibration.IsWriteTimeStamp");
            options.Add("GlobalSetting.calibration.TimeStampGenerateMethod");
            options.Add("GlobalSetting.calibration.TimeStampValue");
            options.Add("GlobalSetting.calibration.calibration_target");
            
            options.Add("NvdsSetting.HWResetSetting");
            options.Add("NvdsSetting.SWDWakeupSetting");

            return options;
        }

        static List<string> get_default_atm33_hidden_options()
        {
            List<string> options = new List<string>();
            options.Add("GlobalSetting.programming.EraseFullyFlash");
            options.Add("GlobalSetting.otp");
            options.Add("GlobalSetting.calibration");
            options.Add("GlobalSetting.calibration.IsWriteTimeStamp");
            options.Add("GlobalSetting.calibration.TimeStampGenerateMethod");
            options.Add("GlobalSetting.calibration.TimeStampValue");
            options.Add("GlobalSetting.calibration.calibration_target");
            options.Add("NvdsSetting.HWResetSetting");
            options.Add("NvdsSetting.SWDWakeupSetting");

            return options;
        }

        /// <summary>
        /// Hides GlobalSetting.calibration without listing its sub-entries.
        /// </summary>
        static List<string> get_default_atm34_hidden_options()
        {
            List<string> options = new List<string>();
            options.Add("GlobalSetting.programming.EraseFullyFlash");
            options.Add("GlobalSetting.programming.secure_debug_status");
            options.Add("GlobalSetting.programming.secure_debug_pem");
            options.Add("GlobalSetting.otp");
            options.Add("GlobalSetting.calibration");
            options.Add("NvdsSetting.HWResetSetting");
            options.Add("NvdsSetting.SWDWakeupSetting");

            return options;
        }

        /// <summary>
        /// Assigned together with g_instance once deserialization succeeds.
        /// </summary>
        public static string loaded_setting_path { get; private set; }
        /// <summary>
        /// The file is deserialized and both statics are assigned before check_paris_otp_valid
        /// runs. So if validation throws, Inst already returns the newly loaded object and
        /// loaded_setting_path names its file.
        /// </summary>
        public static void LoadSettings(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(path + " is not found.");
            }

            g_instance = (GuiXmlSetting)XmlSer.Inst.DeserializeObject(path, typeof(GuiXmlSetting));
            loaded_setting_path = path;

            check_paris_otp_valid();
        }

        /// <summary>
        /// Enforces two rules on each OTP entry. With one bit index it may have no options; with
        /// any other count, every option's value must have exactly that many bits. For example,
        /// bits 46,45,44 with an option value of 1,0 gives 2 against 3 and throws. Ranges are not
        /// checked here.
        /// </summary>
        static void check_paris_otp_valid()
        {
            foreach (ParisOtpGui i in g_instance.paris_otps)
            {
                int bit_count = i.bit_indexs.Count();
                if (bit_count == 1)
                {
                    if(i.options != null && i.options.Count != 0)
                    {
                        string error_message = $"In \"{GuiXmlSetting.SETTING_FILE_NAME_ATM33}\", the count of bit number of ParisOTP " +
                            $"\"{i}\" is 1, but has option elements.";

                        MPLoggerService.Main.Error(error_message);

                        throw new FormatException(error_message);
                    }
                }
                else
                {
                    // Multi-bit entries without options, such as range entries, leave options
                    // null, and are treated here as having no options to check.
                    foreach (ParisOtpGui.Options j in i.options ?? Enumerable.Empty<ParisOtpGui.Options>())
                    {
                        if (j.bit_values.Count() != bit_count)
                        {
                            string error_message = $"In \"{GuiXmlSetting.SETTING_FILE_NAME_ATM33}\", the count of bit number of ParisOTP " +
                              $"\"{i}\" is not the same as the bit " +
                              $"number of \"{j}\".";

                            MPLoggerService.Main.Error(error_message);

                            throw new FormatException(error_message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Not serialized; true whenever mp_tool_assistant_path differs from the empty string.
        /// </summary>
        [XmlIgnore]
        public bool has_mp_tool_assistant
        {
            get
            {
                return this.mp_tool_assistant_path != "";
            }
        }
     }

    /// <summary>
    /// Written as attributes of check_device_count; defaults are enable false and count 1.
    /// </summary>
    public class DeviceCheckXml
    {
        [XmlAttribute("enable")]
        public bool enable = false;
        [XmlAttribute("count")]
        public uint count = 1;

        public DeviceCheckXml()
        {

        }
    }
}
