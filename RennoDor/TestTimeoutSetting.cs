/*
 * Holds timeout limits in milliseconds in TestTimeoutSetting.xml. There is a default for OpenOCD
 * procedures with per-procedure overrides, and a default for C# MP items with per-topic overrides.
 * Inst loads the file on first use and writes the built-in defaults if it does not exist.
 * get_timeout picks an override by topic, or falls back to the default.
 */
using RennoDor;
using JalraNor.XmlSetting;
using Belrelin.MPTool;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;

namespace RennoDor
{
    public class TestTimeoutSetting
    {
        #region static

        public static string SETTING_FILE_NAME 
            = TestingXmlSettingBase.XML_SETTING_FOLDER + "TestTimeoutSetting.xml";

        private static TestTimeoutSetting g_instance = null;
        public static TestTimeoutSetting Inst
        {
            get
            {
                if (g_instance == null)
                {
                    // LoadSettings assigns g_instance; if the file cannot be written or read it
                    // throws instead, and the instance stays null.
                    LoadSettings();
                }
                return g_instance;
            }
        }

        #endregion

        private TestTimeoutSetting() { }

        [XmlElement("openocd")]
        public OpenocdTimeout openocd;

        [XmlElement("csharp_mpitem")]
        public CSharpMpItemTimeout mp_item;

        public static void LoadSettings()
        {
            // The default file is written into XML_SETTING_FOLDER, which must already exist, since
            // this class does not create it.
            if (File.Exists(SETTING_FILE_NAME) == false)
            {
                CreateDefaultSettingFile();
            }

            // A file without an openocd or csharp_mpitem element leaves that field null.
            g_instance = 
                (TestTimeoutSetting)XmlSer.Inst.DeserializeObject(SETTING_FILE_NAME, typeof(TestTimeoutSetting));
        }

        public static void CreateDefaultSettingFile()
        {
            TestTimeoutSetting testTimeOutSet = new TestTimeoutSetting();
            testTimeOutSet.openocd = OpenocdTimeout.get_default_openocd_timeout();
            testTimeOutSet.mp_item = CSharpMpItemTimeout.get_default_mpitem_timeout();

            XmlSer.Inst.SerializeObject(TestTimeoutSetting.SETTING_FILE_NAME, testTimeOutSet);

        }
    }

    public class OpenocdTimeout
    {

        /// <summary>
        /// 10 seconds. This is also the value kept when the attribute is missing, because the field
        /// initializer runs before the XML is applied.
        /// </summary>
        [XmlAttribute("default_timeout_ms")]
        public UInt32 default_timeout_ms = 1 * 10 * 1000;

        /// <summary>
        /// Each proc element under openocd becomes one entry, with no wrapping element.
        /// </summary>
        [XmlElement("proc")]
        public List<OpenocdExcludeProc> exclude_procs;

        public static OpenocdTimeout get_default_openocd_timeout()
        {
            var obj = new OpenocdTimeout();
            obj.exclude_procs = OpenocdExcludeProc.get_default_exclude_procs();
            return obj;
        }

    }


    public class OpenocdExcludeProc
    {
        [XmlAttribute("name")]
        public string proc_name = "";

        /// <summary>
        /// Stays 0 when the attribute is missing; text that is not a whole number fitting in UInt32
        /// makes deserialization throw.
        /// </summary>
        [XmlAttribute("timeout_ms")]
        public UInt32 timeout_ms;

        public override string ToString()
        {
            // Formats as name and milliseconds, for example mpr: 15000.
            return string.Format("{0}: {1}", proc_name, timeout_ms);
        }

        
        /// <summary>
        /// The built-in overrides range from 15000 ms for mpr to 300000 ms for mp_load_bins.
        /// </summary>
        public static List<OpenocdExcludeProc> get_default_exclude_procs()
        {
            List<OpenocdExcludeProc> list_o = new List<OpenocdExcludeProc>();
            list_o.Add(new OpenocdExcludeProc() { proc_name = "mpr", timeout_ms = (1 * 15 * 1000) });
            list_o.Add(new OpenocdExcludeProc() { proc_name = "mp_write_flash", timeout_ms = (1 * 60 * 1000) });
            list_o.Add(new OpenocdExcludeProc() { proc_name = "mp_dump_flash", timeout_ms = (1 * 180 * 1000) });
            list_o.Add(new OpenocdExcludeProc() { proc_name = "mpfe", timeout_ms = (1 * 60 * 1000) });
            list_o.Add(new OpenocdExcludeProc() { proc_name = "mpnp", timeout_ms = (1 * 60 * 1000) });
            list_o.Add(new OpenocdExcludeProc() { proc_name = "mp_load_bins", timeout_ms = (1 * 300 * 1000) });

            list_o.Add(new OpenocdExcludeProc() { proc_name = "mp_write_flash", timeout_ms = (1 * 60 * 1000) });
            list_o.Add(new OpenocdExcludeProc() { proc_name = "mp_write_rram_nvds", timeout_ms = (1 * 30 * 1000) });
            list_o.Add(new OpenocdExcludeProc() { proc_name = "mp_erase_rram", timeout_ms = (1 * 180 * 1000) });
            return list_o;
        }
    }

    public class CSharpMpItemTimeout
    {

        /// <summary>
        /// 30 seconds, returned by get_timeout for any topic without an entry of its own.
        /// </summary>
        [XmlAttribute("default_timeout_ms")]
        public UInt32 default_timeout_ms = 1 * 30 * 1000;

        [XmlElement("item")]
        public List<CSharpExcludeItem> exclude_item;

        /// <summary>
        /// Scans exclude_item in order and returns the timeout of the first entry whose topic
        /// matches item_topic exactly, otherwise the default. With the built-in lists, Burn_FW
        /// gives 200000, while burn_fw or an unknown topic gives 30000. exclude_item must not be
        /// null.
        /// </summary>
        public UInt32 get_timeout(string item_topic)
        {
            CSharpExcludeItem found = this.exclude_item.Find(x => x.topic == item_topic);
            if (found == null)
            {
                return default_timeout_ms;
            }
            else
            {
                return found.timeout_ms;
            }
        }

        public static CSharpMpItemTimeout get_default_mpitem_timeout()
        {
            var obj = new CSharpMpItemTimeout();
            obj.exclude_item = CSharpExcludeItem.get_default_exclude_items();
            return obj;
        }
    }

    public class CSharpExcludeItem
    {
        [XmlAttribute("topic")]
        public string topic = "";

        /// <summary>
        /// 8 seconds when an item element leaves out timeout_ms.
        /// </summary>
        [XmlAttribute("timeout_ms")]
        public UInt32 timeout_ms = 8 * 1000;

        public static List<CSharpExcludeItem> get_default_exclude_items()
        {
            List<CSharpExcludeItem> list_o = new List<CSharpExcludeItem>();
            // Callers must pass these topic strings exactly, including spaces and the & in
            // Check&Fix_OTP, which the serializer writes as &amp;.
            list_o.Add(new CSharpExcludeItem() { topic = "Burn Test Code", timeout_ms = 350 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "Get_External_NVDS", timeout_ms = 20 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "Burn_FW_NVDS", timeout_ms = 200 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "Burn_FW", timeout_ms = 200 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "Burn_NVDS", timeout_ms = 30 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "Burn_Nvm_File", timeout_ms = 30 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "Burn_CAL_Data", timeout_ms = 30 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "Check&Fix_OTP", timeout_ms = 30 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "Notify_NVDS_Used", timeout_ms = 20 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "Crystal Trim", timeout_ms = 50 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "FOS_1M", timeout_ms = 50 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "RX_1M", timeout_ms = 50 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "RX_2M", timeout_ms = 50 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "TX_1M", timeout_ms = 50 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "TX_2M", timeout_ms = 50 * 1000 });
            // Current_Test_Wait and Current_Test are separate topics; the whole-string comparison
            // in get_timeout never lets one match the other.
            list_o.Add(new CSharpExcludeItem() { topic = "Current_Test_Wait", timeout_ms = 100 * 1000 });
            list_o.Add(new CSharpExcludeItem() { topic = "Current_Test", timeout_ms = 100 * 1000 });
            return list_o;
        }
    }


}
