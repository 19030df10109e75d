/*
 * Defines the XML-mapped settings model for the GUI, plus the record types that live in it or in
 * related XML documents. GuiXmlSetting keeps one shared instance. The CreateDefault methods each
 * write a default file for one chip family, but only when that file is missing. LoadSettings reads
 * a chosen file into the shared instance and checks its hw_otps, and Inst returns that instance
 * afterwards, so LoadSettings must run before Inst is read. The other types are pieces of that
 * file or separate documents: return values parsed into ClibRet, device data sets that reconcile
 * two element layouts after loading, and bin lists whose relative paths resolve against their own
 * file's folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization;
using Belrelin.Common;
using Belrelin.DI;

namespace Belrelin.XML
{
    /// <summary>
    /// The main xml for GUI.
    /// </summary>
    public class GuiXmlSetting
    {
        /// <summary>
        /// Set only by LoadSettings and null until then, which is what makes Inst throw.
        /// </summary>
        private static GuiXmlSetting g_instance = null;

        public static string XML_NAME_ATM2_ATM3 = "GuiXmlSetting_atm2_atm3.xml";
        public static string RELATIVE_PATH_ATM2_ATM3 = Path.Combine(XmlSettingFolder.FOLDER_NAME, XML_NAME_ATM2_ATM3);
        /// <summary>
        /// Built by joining the application base directory and the relative path under the settings
        /// folder as plain strings; the ATM33 and ATM34 groups below follow the same pattern.
        /// </summary>
        public static string SETTING_FILE_NAME_ATM2_ATM3 = AppDomain.CurrentDomain.BaseDirectory + RELATIVE_PATH_ATM2_ATM3;

        public static string XML_NAME_ATM33 = "GuiXmlSetting_atm33.xml";
        public static string RELATIVE_PATH_ATM33 = Path.Combine(XmlSettingFolder.FOLDER_NAME, XML_NAME_ATM33);
        public static string SETTING_FILE_NAME_ATM33 = AppDomain.CurrentDomain.BaseDirectory + RELATIVE_PATH_ATM33;

        public static string XML_NAME_ATM34 = "GuiXmlSetting_atm34.xml";
        public static string RELATIVE_PATH_ATM34 = Path.Combine(XmlSettingFolder.FOLDER_NAME, XML_NAME_ATM34);
        public static string SETTING_FILE_NAME_ATM34 = AppDomain.CurrentDomain.BaseDirectory + RELATIVE_PATH_ATM34;



        /// <summary>
        /// Has no initializer, so a file without this element leaves the enum at its zero value;
        /// the CreateDefault methods always set it.
        /// </summary>
        [XmlElement("chip_family")]
        public ROM_GROUP chip_family;

        /// <summary>
        /// Field initializers act as defaults: the serializer builds the object with the
        /// parameterless constructor, so an element missing from the file keeps the value given
        /// here, such as 460800.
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
        /// Written with enable and count attributes (see DeviceCheckXml); by default the check is
        /// off and the count is 1.
        /// </summary>
        [XmlElement]
        public DeviceCheckXml check_device_count = new DeviceCheckXml();

        [XmlElement("test_flows")]
        public GuiTestIFlowXml gui_test_items = new GuiTestIFlowXml();

        /// <summary>
        /// Each entry is one otp element inside hw_otps. After loading, check_paris_otp_valid
        /// checks every entry's bit count against its options.
        /// </summary>
        [XmlArray("hw_otps"), XmlArrayItem("otp")]
        public List<HwOtpGui> hw_otps = new List<HwOtpGui>();

        /// <summary>
        /// Each key is one options element inside hidden_options. The CreateDefault methods fill it
        /// with a dotted-key list for their chip family.
        /// </summary>
        [XmlArray("hidden_options"), XmlArrayItem("options")]
        public List<String> hidden_options = new List<String>();

        [XmlElement]
        public bool auto_device_refresh = true;

        [XmlElement("test_code")]
        public GuiTestCodeConfig test_code = new GuiTestCodeConfig();

        [XmlElement("external_test_kill_process_time")]
        public uint external_test_kill_process_time = 2000;

        [XmlElement]
        public bool enable_tx_per_test = false;

        /// <summary>
        /// Shows the notices about risky settings (HW OTP, battery) after a setting file loads.
        /// </summary>
        [XmlElement]
        public bool pop_risky_action_message = true;

        /// <summary>
        /// Never creates a default: reading it before a successful LoadSettings throws a plain
        /// Exception.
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
        /// Writes the defaults only when the file is missing, so an existing file is never
        /// overwritten. The settings folder is ensured first so the serializer has somewhere to
        /// write. For this family hw_otps stays an empty list, unlike ATM33 and ATM34.
        /// </summary>
        public static void CreateDefaultAtm2Atm3SettingFile()
        {
            if (File.Exists(SETTING_FILE_NAME_ATM2_ATM3) == false)
            {
                XmlSettingFolder.check_and_create_xml_setting_folder();
                var xml = new GuiXmlSetting();
                xml.chip_family = ROM_GROUP.ATM2_ATM3;
                xml.gui_test_items = GuiTestIFlowXml.get_default_atm2_atm3_test_flow();
                xml.hidden_options = get_default_atm2_atm3_hidden_options();
                xml.test_code = GuiTestCodeConfig.get_default_atm2_atm3_test_codes();

                DIMgr.get<XmlSer>().SerializeObject(SETTING_FILE_NAME_ATM2_ATM3, xml);
            }
        }

        /// <summary>
        /// Same flow as the ATM2_ATM3 variant, filled with the ATM33 test flow, OTP list, hidden
        /// options and test codes.
        /// </summary>
        public static void CreateDefaultAtm33SettingFile()
        {
            if (File.Exists(SETTING_FILE_NAME_ATM33) == false)
            {
                XmlSettingFolder.check_and_create_xml_setting_folder();
                var xml = new GuiXmlSetting();
                xml.chip_family = ROM_GROUP.ATM33;
                xml.gui_test_items = GuiTestIFlowXml.get_default_atm33_test_flow();
                xml.hw_otps = HwOtpGui.get_default_atm33_otp_list();
                xml.hidden_options = get_default_atm33_hidden_options();
                xml.test_code = GuiTestCodeConfig.get_default_atm33_test_codes();
                DIMgr.get<XmlSer>().SerializeObject(SETTING_FILE_NAME_ATM33, xml);
            }
        }

        public static void CreateDefaultAtm34SettingFile()
        {
            if (File.Exists(SETTING_FILE_NAME_ATM34) == false)
            {
                XmlSettingFolder.check_and_create_xml_setting_folder();
                var xml = new GuiXmlSetting();
                xml.chip_family = ROM_GROUP.ATM34;
                xml.gui_test_items = GuiTestIFlowXml.get_default_atm34_test_flow();
                xml.hw_otps = HwOtpGui.get_default_atm34_otp_list();
                xml.hidden_options = get_default_atm34_hidden_options();
                xml.test_code = GuiTestCodeConfig.get_default_atm34_test_codes();
                DIMgr.get<XmlSer>().SerializeObject(SETTING_FILE_NAME_ATM34, xml);
            }
        }

        /// <summary>
        /// This family hides the secure debug entries and storage.otp.IsCheckFixOtp one by one
        /// rather than the whole storage.otp key. It also lists permanent data and the battery
        /// setting.
        /// </summary>
        private static List<string> get_default_atm2_atm3_hidden_options()
        {
            var list = new List<string>();
            list.Add("storage.programming.EraseFullyFlash");
            list.Add("storage.programming.secure_debug_status");
            list.Add("storage.programming.secure_debug_pem");
            list.Add("storage.otp.IsCheckFixOtp");
            list.Add("storage.permanent_data");
            list.Add("storage.calibration");
            list.Add("storage.calibration.IsWriteTimeStamp");
            list.Add("storage.calibration.TimeStampGenerateMethod");
            list.Add("storage.calibration.TimeStampValue");
            list.Add("storage.calibration.calibration_target");
            list.Add("others.HWResetSetting");
            list.Add("others.SWDWakeupSetting");
            list.Add("others.battery_setting");
            return list;
        }

        /// <summary>
        /// Unlike ATM2_ATM3, this list names the whole storage.otp key and lists no secure debug or
        /// battery entries.
        /// </summary>
        private static List<string> get_default_atm33_hidden_options()
        {
            var list = new List<string>();
            list.Add("storage.programming.EraseFullyFlash");
            list.Add("storage.otp");
            list.Add("storage.calibration");
            list.Add("storage.calibration.IsWriteTimeStamp");
            list.Add("storage.calibration.TimeStampGenerateMethod");
            list.Add("storage.calibration.TimeStampValue");
            list.Add("storage.calibration.calibration_target");
            list.Add("others.HWResetSetting");
            list.Add("others.SWDWakeupSetting");
            return list;
        }
        /// <summary>
        /// Lists storage.calibration but none of its sub-keys, and adds storage.otp and the two
        /// secure debug entries.
        /// </summary>
        private static List<string> get_default_atm34_hidden_options()
        {
            var list = new List<string>();
            list.Add("storage.programming.EraseFullyFlash");
            list.Add("storage.programming.secure_debug_status");
            list.Add("storage.programming.secure_debug_pem");
            list.Add("storage.otp");
            list.Add("storage.calibration");
            list.Add("others.HWResetSetting");
            list.Add("others.SWDWakeupSetting");
            return list;
        }


        /// <summary>
        /// Path of the last file that LoadSettings deserialized; it is set nowhere else.
        /// </summary>
        public static string loaded_setting_path { get; private set; }

        /// <summary>
        /// A missing file throws FileNotFoundException before any state changes. Otherwise the
        /// instance and its path are stored before check_paris_otp_valid runs, so a FormatException
        /// from that check still leaves both pointing at the file it rejected.
        /// </summary>
        public static void LoadSettings(string path)
        {
            if (File.Exists(path) == false)
            {
                throw new FileNotFoundException(path + " is not found.");
            }
            else
            {
                g_instance = (GuiXmlSetting)DIMgr.get<XmlSer>().DeserializeObject(path, typeof(GuiXmlSetting));
                loaded_setting_path = path;

                check_paris_otp_valid();
            }
        }

        /// <summary>
        /// The number of bit_indexs picks the rule for each OTP entry. With one bit the entry may
        /// have no options; with any other count, including zero, every option must list exactly
        /// that many bit_values. Example: two bit indexes and an option with three bit_values
        /// fails. The first entry that breaks a rule is logged, then thrown as FormatException.
        /// </summary>
        private static void check_paris_otp_valid()
        {
            foreach (var otp in g_instance.hw_otps)
            {
                int bit_num = otp.bit_indexs.Count();
                if (bit_num == 1)
                {
                    // A null options list and an empty one are both accepted for a single-bit
                    // entry.
                    if (otp.options != null && otp.options.Count > 0)
                    {
                        var error_message = "In \"" + SETTING_FILE_NAME_ATM33 + "\", "
                                          + "the count of bit number of ParisOTP " + string.Format("\"{0}\" is 1, but has option elements.", otp);

                        MPLoggerService.Main.Error(error_message);
                        throw new FormatException(error_message);
                    }
                }
                else
                {
                    foreach (var opt in otp.options)
                    {
                        if (opt.bit_values.Count() != bit_num)
                        {
                            var error_message = "In \"" + SETTING_FILE_NAME_ATM33 + "\", "
                                              + "the count of bit number of ParisOTP " + string.Format("\"{0}\" is not the same as the bit ", otp)
                                              + string.Format("number of \"{0}\".", opt);
                            MPLoggerService.Main.Error(error_message);
                            throw new FormatException(error_message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Not serialized. True for any path other than the empty string, null included.
        /// </summary>
        [XmlIgnore]
        public bool has_mp_tool_assistant
        {
            get { return mp_tool_assistant_path != ""; }
        }
    }

    /// <summary>
    /// device part in xml setting.
    /// </summary>
    public class DeviceCheckXml
    {
        /// <summary>
        /// Both fields are attributes on the check_device_count element.
        /// </summary>
        [XmlAttribute("enable")]
        public bool enable = false;

        [XmlAttribute("count")]
        public uint count = 1;
    }

    [XmlRoot("CppLibReturn")]
    public class CppLibReturnXml
    {
        [XmlElement]
        public bool result;

        /// <summary>
        /// Each val element carries its key as an attribute and its value as element text.
        /// </summary>
        [XmlArray("retvals"), XmlArrayItem("val")]
        public List<Retval> retvals = new List<Retval>();
    }

    public class Retval
    {
        [XmlAttribute("key")]
        public string key;

        [XmlText]
        public string value;
    }

    public class ClibRet
    {
        public bool result;
        public Dictionary<string, string> val = new Dictionary<string, string>();

        /// <summary>
        /// Copies result and loads retvals into the dictionary in file order. A repeated key makes
        /// Dictionary.Add throw ArgumentException, and a missing key attribute (null) makes it
        /// throw ArgumentNullException.
        /// </summary>
        public ClibRet(CppLibReturnXml xml)
        {
            this.result = xml.result;
            foreach (var item in xml.retvals)
            {
                this.val.Add(item.key, item.value);
            }
        }

        /// <summary>
        /// Hands the XML text to the serializer's Deserialize, while LoadSettings and UserBins.Load
        /// pass a file path to DeserializeObject. The result is cast with as before being wrapped.
        /// </summary>
        public static ClibRet load_ret(string xml)
        {
            var s = DIMgr.get<XmlSer>().Deserialize(xml.ToString(), typeof(CppLibReturnXml)) as CppLibReturnXml;
            return new ClibRet(s);
        }
    }

    [XmlRoot("root")]
    public class DeviceDataSet
    {
        /// <summary>
        /// The element name picks the subclass: Volatile gives VolatileEntry and Persistent gives
        /// PersistentEntry, both read directly under root.
        /// </summary>
        [XmlElement("Volatile" , typeof(VolatileEntry))]
        [XmlElement("Persistent" , typeof(PersistentEntry))]
        public List<DeviceDataEntry> device_data_entries = null;

        /// <summary>
        /// Older layout: a single device element that holds NVDS entries, each with a type
        /// attribute.
        /// </summary>
        [XmlElement("device")]
        public DeviceLegacyWrapper legacy_wrapper = null;

        [XmlAttribute("index")]
        public string index;

        /// <summary>
        /// Post deserialization conversion between the new and the legacy structure.
        /// </summary>
        /// <param name="context"></param>
        [AfterXmlDeserialized]
        public void AfterXmlDeserializedMethod(StreamingContext context)
        {
            // For either layout, a list counts as present only when it is non-null and non-empty.
            bool hasNew    = device_data_entries != null && device_data_entries.Count > 0;
            bool hasLegacy = legacy_wrapper?.device_data_entries != null && legacy_wrapper.device_data_entries.Count > 0;

            // Both layouts at once is rejected. When neither is present the method returns at once
            // and leaves index untouched.
            if (hasNew && hasLegacy)
            {
                throw new InvalidOperationException("DeviceDataSet cannot contain both new and legacy entries.");
            }
            if (!hasNew && !hasLegacy) return;

            // Preserve index from legacy wrapper if available
            if (!string.IsNullOrEmpty(legacy_wrapper?.index) && string.IsNullOrEmpty(index))
            {
                // An index already set on root is kept; only an empty one takes the wrapper's
                // value.
                index = legacy_wrapper.index;
            }

            // Afterwards both layouts hold the same entries. Example: root with one Volatile entry
            // tagged a yields a wrapper with one NVDS entry tagged a, of type Volatile. This
            // branch replaces any existing wrapper; the other branch keeps the wrapper and
            // rebuilds only the new list.
            if (hasNew)
            {
                // new -> legacy
                legacy_wrapper = new DeviceLegacyWrapper
                {
                    index = this.index,
                    device_data_entries = device_data_entries
                        .Select(entry => ConvertToLegacy(entry))
                        .ToList()
                };
            }
            else
            {
                // legacy -> new
                device_data_entries = legacy_wrapper.device_data_entries
                    .Select(entry => ConvertToNew(entry))
                    .ToList();
            }
            return;
        }

        /// <summary>
        /// Maps the runtime subclass to a storage region. A plain DeviceDataEntry or any other
        /// subclass throws.
        /// </summary>
        private LegacyDeviceDataEntry ConvertToLegacy(DeviceDataEntry entry)
        {
            LegacyStorageRegion region;

            if (entry is VolatileEntry)
            {
                region = LegacyStorageRegion.Volatile;
            }
            else if (entry is PersistentEntry)
            {
                region = LegacyStorageRegion.Persistent;
            }
            else
            {
                throw new InvalidOperationException($"Unknown DeviceDataEntry type: {entry.GetType().Name}");
            }

            return new LegacyDeviceDataEntry
            {
                tag = entry.tag,
                value = entry.value,
                storage_region = region
            };
        }

        /// <summary>
        /// Reverses ConvertToLegacy, copying tag and value. Any storage_region other than the two
        /// named values throws.
        /// </summary>
        private DeviceDataEntry ConvertToNew(LegacyDeviceDataEntry legacy)
        {
            switch (legacy.storage_region)
            {
                case LegacyStorageRegion.Volatile:
                    return new VolatileEntry
                    {
                        tag = legacy.tag,
                        value = legacy.value
                    };
                case LegacyStorageRegion.Persistent:
                    return new PersistentEntry
                    {
                        tag = legacy.tag,
                        value = legacy.value
                    };
                default:
                    throw new InvalidOperationException();
            }
        }
    }


    /// <summary>
    /// Shared shape of both new-layout kinds: tag is an attribute, value is the element text, and
    /// both default to empty strings.
    /// </summary>
    public class DeviceDataEntry
    {
        [XmlAttribute]
        public string tag = "";

        [XmlText]
        public string value = "";
    }


    public class VolatileEntry : DeviceDataEntry
    {
        // new structure
    }

    public class PersistentEntry : DeviceDataEntry
    {
        // new structure
    }

    public class DeviceLegacyWrapper
    {
        [XmlAttribute]
        public string index = "";

        [XmlElement("NVDS")]
        public List<LegacyDeviceDataEntry> device_data_entries = new List<LegacyDeviceDataEntry>();
    }

    public class LegacyDeviceDataEntry
    {
        /// <summary>
        /// Read from the type attribute; an entry without it is treated as Volatile.
        /// </summary>
        [XmlAttribute("type")]
        public LegacyStorageRegion storage_region = LegacyStorageRegion.Volatile;

        [XmlAttribute]
        public string tag = "";

        [XmlText]
        public string value = "";
    }

    [XmlRoot("Bins")]
    public class UserBins
    {
        /// <summary>
        /// Base folder for relative bin paths. It starts as the application directory, and Load
        /// replaces it with the XML file's folder.
        /// </summary>
        [XmlIgnore]
        string xml_base_folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Path.Combine returns path unchanged when it is rooted, so only relative paths are
        /// joined. Example: base dir/bins and fw.bin give dir/bins/fw.bin.
        /// </summary>
        public string get_absolute_path_inner_xml(string path)
        {
            return Path.Combine(this.xml_base_folder, path);
        }

        /// <summary>
        /// Deserializes the file, then points xml_base_folder at the file's directory so relative
        /// Bin paths resolve beside the XML. Instances built any other way keep the application
        /// directory.
        /// </summary>
        public static UserBins Load(string xml_path)
        {
            UserBins bins = (UserBins)DIMgr.get<XmlSer>().DeserializeObject(xml_path, typeof(UserBins));
            bins.xml_base_folder = Path.GetDirectoryName(xml_path);
            return bins;
        }
        [XmlElement("Bin")]
        public List<Bin> bins = new List<Bin>();
    }

    public class Bin
    {
        [XmlElement("Path")]
        public string path;
        /// <summary>
        /// The three numeric fields are not serialized directly; they travel through the string
        /// properties below.
        /// </summary>
        [XmlIgnore]
        public uint address = 0;
        [XmlIgnore]
        public uint region_start = 0;
        [XmlIgnore]
        public uint region_size = 0;
        [XmlElement("Name")]
        public string name = "";

        /// <summary>
        /// Written as lowercase hex with a 0x prefix, e.g. address 4096 gives 0x1000. The setter
        /// parses the text through DataConverter.StrToUInt32; the two properties below do the same.
        /// </summary>
        [XmlElement("Address")]
        public string str_address
        {
            get { return "0x" + this.address.ToString("x"); }
            set { this.address = DataConverter.StrToUInt32(value, false); }
        }
        [XmlElement("Region_start")]
        public string str_region_start
        {
            get { return "0x" + this.region_start.ToString("x"); }
            set { this.region_start = DataConverter.StrToUInt32(value, false); }
        }
        [XmlElement("Region_size")]
        public string str_region_size
        {
            get { return "0x" + this.region_size.ToString("x"); }
            set { this.region_size = DataConverter.StrToUInt32(value, false); }
        }
    }

    /// <summary>
    /// The "test_item" node in xml.
    /// </summary>
    public class GuiTestIFlowXml
    {
        /// <summary>
        /// Each test element becomes one GuiTestItemXml, kept in file order.
        /// </summary>
        [XmlElement("test")]
        public List<GuiTestItemXml> items;

        [XmlAttribute("using_pretest_hook")]
        public bool using_pretest_hook = false;

        /// <summary>
        /// Collects, in list order, the topic of each item whose name is exactly ExternalProcess.
        /// Example: items Flash, ExternalProcess with topic A and ExternalProcess with topic B give
        /// [A, B]; with no such item the array is empty.
        /// </summary>
        public string[] ExternalTaskName
        {
            get
            {
                List<string> list = new List<string>();
                foreach(var item in this.items)
                {
                    if (item.name == "ExternalProcess")
                    {
                        list.Add(item.topic);
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Each default flow wraps the item list that GuiTestItemXml builds for its family;
        /// using_pretest_hook keeps its false default.
        /// </summary>
        public static GuiTestIFlowXml get_default_atm2_atm3_test_flow()
        {
            var flow = new GuiTestIFlowXml();
            flow.items = GuiTestItemXml.get_default_atm2_atm3_test_item();
            return flow;
        }

        public static GuiTestIFlowXml get_default_atm33_test_flow()
        {
            var flow = new GuiTestIFlowXml();
            flow.items = GuiTestItemXml.get_default_atm33_test_item();
            return flow;
        }

        public static GuiTestIFlowXml get_default_atm34_test_flow()
        {
            var flow = new GuiTestIFlowXml();
            flow.items = GuiTestItemXml.get_default_atm34_test_item();
            return flow;
        }
    }

    public class GuiTestCodeConfig
    {
        /// <summary>
        /// The element name picks the descriptor subclass: candidate_sdk yields
        /// SdkTestCodeDescriptor and candidate yields CustomTestCodeDescriptor.
        /// </summary>
        [XmlElement("candidate_sdk", typeof(SdkTestCodeDescriptor))]
        [XmlElement("candidate", typeof(CustomTestCodeDescriptor))]
        public List<TestCodeDescriptor> test_codes;

        /// <summary>
        /// Stored in the deafult attribute. DefaultValue("") makes the serializer leave the
        /// attribute out when the name is empty.
        /// </summary>
        [XmlAttribute("deafult")]
        [DefaultValue("")]
        public string default_test_code_name = "";

        /// <summary>
        /// List.Find returns the first match, so among duplicate names the earlier candidate wins;
        /// with no match it returns null.
        /// </summary>
        public TestCodeDescriptor get_test_code_by_name(string name)
        {
            return this.test_codes.Find(x=>x.name == name);
        }

        /// <summary>
        /// Same first-match rule, applied to filepath.
        /// </summary>
        public TestCodeDescriptor get_test_code_by_path(string path)
        {
            return this.test_codes.Find(x=>x.filepath == path);
        }

        [XmlIgnore]
        public TestCodeDescriptor default_test_code
        {
            // Never returns null: an unmatched or empty default name yields a new, empty
            // TestCodeDescriptor instead.
            get
            {
                var item = this.get_test_code_by_name(this.default_test_code_name);
                return (item != null)?item : new TestCodeDescriptor();
            }
        }

        /// <summary>
        /// The default name must equal one candidate's name for default_test_code to find it; here
        /// HCI_vendor matches the first entry.
        /// </summary>
        public static GuiTestCodeConfig get_default_atm2_atm3_test_codes()
        {
            var cfg = new GuiTestCodeConfig();
            cfg.default_test_code_name = "HCI_vendor";
            cfg.test_codes = new List<TestCodeDescriptor>();
            cfg.test_codes.Add(new SdkTestCodeDescriptor() { name = "HCI_vendor", sdk_name = "x1x" });
            cfg.test_codes.Add(new SdkTestCodeDescriptor() { name = "HCI_vendor with PV", sdk_name = "x1x_PV" });
            return cfg;
        }

        /// <summary>
        /// The default, HCI_vendor for VBAT, matches the first of the two candidates.
        /// </summary>
        public static GuiTestCodeConfig get_default_atm33_test_codes()
        {
            var cfg = new GuiTestCodeConfig();
            cfg.default_test_code_name = "HCI_vendor for VBAT";
            cfg.test_codes = new List<TestCodeDescriptor>();
            cfg.test_codes.Add(new SdkTestCodeDescriptor() { name = "HCI_vendor for VBAT", sdk_name = "33-5" });
            cfg.test_codes.Add(new SdkTestCodeDescriptor() { name = "HCI_vendor for VBATLI", sdk_name = "33-5_vbatli" });
            return cfg;
        }

        /// <summary>
        /// A single candidate that is also the default.
        /// </summary>
        public static GuiTestCodeConfig get_default_atm34_test_codes()
        {
            var cfg = new GuiTestCodeConfig();
            cfg.default_test_code_name = "HCI_vendor";
            cfg.test_codes = new List<TestCodeDescriptor>();
            cfg.test_codes.Add(new SdkTestCodeDescriptor() { name = "HCI_vendor", sdk_name = "34-5" });
            return cfg;
        }
    }
}
