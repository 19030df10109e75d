/*
 * Defines per-step timeouts for production test runs, saved as TestTimeoutSetting.xml. There are
 * two tables. OpenocdTimeout gives a timeout per openocd proc name, and CSharpMpItemTimeout gives
 * one per test-item topic; each also has a default value. TestTimeoutSetting holds both and, like
 * the other settings classes, loads on the first use of Inst. When the file is missing, it writes
 * the built-in defaults to disk first.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.GUI;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Belrelin.XML {

    /// <summary>
    /// Timeouts for test items keyed by topic string; any topic not listed in exclude_item falls
    /// back to default_timeout_ms.
    /// </summary>
    public class CSharpMpItemTimeout {
        [XmlElement("item")]
        public List<CSharpExcludeItem> exclude_item;

        [XmlAttribute("default_timeout_ms")]
        public uint default_timeout_ms = 30000;

        /// <summary>
        /// Linear search by exact, case-sensitive topic match, and the first hit wins. With the
        /// defaults, the Scan_wifi description yields 20000, while an unlisted topic yields 30000.
        /// </summary>
        public uint get_timeout(string item_topic) {
            var v = exclude_item.Find(x => x.topic == item_topic);
            if (v == null) {
                return this.default_timeout_ms;
            } else {
                return v.timeout_ms;
            }
        }

        /// <summary>
        /// A bare instance leaves exclude_item null, so the list is filled here and the written
        /// default file contains every built-in item.
        /// </summary>
        public static CSharpMpItemTimeout get_default_mpitem_timeout() {
            var v = new CSharpMpItemTimeout();
            v.exclude_item = CSharpExcludeItem.get_default_exclude_items();
            return v;
        }
    }

    /// <summary>
    /// 如果openocd的proc名称属于exclude
    /// </summary>
    public class OpenocdExcludeProc {
        [XmlAttribute("name")]
        public string proc_name = "";
        [XmlAttribute("timeout_ms")]
        public uint timeout_ms;

        public override string ToString() {
            return $"{proc_name}: {timeout_ms}";
        }

        /// <summary>
        /// Built-in per-proc timeouts in milliseconds, written into a new settings file. The
        /// bin-loading procs get the longest budget, 300000 ms, which is five minutes.
        /// </summary>
        public static List<OpenocdExcludeProc> get_default_exclude_procs() {
            var exclude_procs = new List<OpenocdExcludeProc>();

            exclude_procs.Add(new OpenocdExcludeProc() { proc_name = "mpr", timeout_ms = 15000 });
            exclude_procs.Add(new OpenocdExcludeProc() { proc_name = "mp_write_flash", timeout_ms = 60000 });
            exclude_procs.Add(new OpenocdExcludeProc() { proc_name = "mp_write_flash_nvds", timeout_ms = 60000 });
            exclude_procs.Add(new OpenocdExcludeProc() { proc_name = "mp_dump_flash", timeout_ms = 180000 });
            exclude_procs.Add(new OpenocdExcludeProc() { proc_name = "mpfe", timeout_ms = 60000 });
            exclude_procs.Add(new OpenocdExcludeProc() { proc_name = "mpnp", timeout_ms = 60000 });
            exclude_procs.Add(new OpenocdExcludeProc() { proc_name = "mp_load_bins", timeout_ms = 300000 });
            exclude_procs.Add(new OpenocdExcludeProc() { proc_name = "mp_check_vbat_level_load_bins", timeout_ms = 300000 });
            exclude_procs.Add(new OpenocdExcludeProc() { proc_name = "mp_hci_vendor_bins", timeout_ms = 300000 });
            exclude_procs.Add(new OpenocdExcludeProc() { proc_name = "mp_write_rram_nvds", timeout_ms = 30000 });
            exclude_procs.Add(new OpenocdExcludeProc() { proc_name = "mp_erase_rram", timeout_ms = 180000 });
            return exclude_procs;
        }
    }

    /// <summary>
    /// One topic that needs a timeout other than the default; timeout_ms stays 8000 when the XML
    /// attribute is absent.
    /// </summary>
    public class CSharpExcludeItem {
        [XmlAttribute("topic")]
        public string topic = "";
        [XmlAttribute("timeout_ms")]
        public uint timeout_ms = 8000;

        /// <summary>
        /// Topics are stored as each ItemTopic's description text, so get_timeout matches only
        /// callers that pass that same description string.
        /// </summary>
        public static List<CSharpExcludeItem> get_default_exclude_items() {
            var exclude_procs = new List<CSharpExcludeItem>();
            // 350 seconds
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Dump_flash.GetDescription(), timeout_ms = 350000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Scan_wifi.GetDescription(), timeout_ms = 20000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Write_mpnv_data.GetDescription(), timeout_ms = 200000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Write_sdk_cfg.GetDescription(), timeout_ms = 200000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Write_custom_mac.GetDescription(), timeout_ms = 30000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Scan_Calderex_WiFi.GetDescription(), timeout_ms = 30000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.CMD_running_memory_dump.GetDescription(), timeout_ms = 30000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.CMD_ota_client_auto_check_interface.GetDescription(), timeout_ms = 30000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.CMD_scan_wifi.GetDescription(), timeout_ms = 20000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.BLE_TX_10M_NO_TIMEOUT.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.BLE_Coded_S2_500K_RX.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.BLE_Coded_S2_500K_TX.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.BLE_Coded_S8_125K_RX.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.BLE_Coded_S8_125K_TX.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.wifi_ble_concurrmp.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Stress_flash_test_mp.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Stress_wifi_ble_concurr_mp.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.FW_DOWNLOAD_NO_XO_TRIM_FACTORY_ROM.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Wifi_tx_mp.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Wifi_rx_mp.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Ble_tx_mp.GetDescription(), timeout_ms = 50000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Ble_rx_mp.GetDescription(), timeout_ms = 50000 });
            // The stress TX items get 100000 ms, twice the 50000 ms given to most radio items.
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Stress_wifi_tx.GetDescription(), timeout_ms = 100000 });
            exclude_procs.Add(new CSharpExcludeItem() { topic = ItemTopic.Stress_ble_tx.GetDescription(), timeout_ms = 100000 });

            return exclude_procs;
        }
    }

    /// <summary>
    /// Timeouts for openocd procs. default_timeout_ms is 10000 unless the XML sets it, and
    /// exclude_procs stays null until the factory or the XML fills it.
    /// </summary>
    public class OpenocdTimeout {
        [XmlAttribute("default_timeout_ms")]
        public uint default_timeout_ms = 10000;
        [XmlElement("proc")]
        public List<OpenocdExcludeProc> exclude_procs;

        public static OpenocdTimeout get_default_openocd_timeout() {
            var v = new OpenocdTimeout();
            v.exclude_procs = OpenocdExcludeProc.get_default_exclude_procs();
            return v;
        }
    }

    /// <summary>
    /// Root of TestTimeoutSetting.xml; the openocd and csharp_mpitem elements map to the two
    /// tables.
    /// </summary>
    public class TestTimeoutSetting {
        [XmlElement("openocd")]
        public OpenocdTimeout openocd;
        [XmlElement("csharp_mpitem")]
        public CSharpMpItemTimeout mp_item;
        private TestTimeoutSetting() { }

        private static TestTimeoutSetting g_instance = null;
        /// <summary>
        /// Only the first access loads from disk, so later edits to the file are not seen unless
        /// LoadSettings is called again.
        /// </summary>
        public static TestTimeoutSetting Inst {
            get {
                if (g_instance == null) {
                    LoadSettings();
                }
                return g_instance;
            }
        }

        public static string SETTING_FILE_NAME = XmlSettingFolder.FOLDER_PATH + "TestTimeoutSetting.xml";

        /// <summary>
        /// A missing file is first created from the built-in defaults and then read back, so the
        /// cached instance always comes from the file.
        /// </summary>
        public static void LoadSettings() {
            if (!File.Exists(SETTING_FILE_NAME)) {
                CreateDefaultSettingFile();
            }
            g_instance = (TestTimeoutSetting)DIMgr.get<XmlSer>().DeserializeObject(
                SETTING_FILE_NAME,
                typeof(TestTimeoutSetting)
            );
        }

        /// <summary>
        /// Fills both tables from the defaults before writing, because the bare constructor leaves
        /// openocd and mp_item null.
        /// </summary>
        public static void CreateDefaultSettingFile() {
            var x = new TestTimeoutSetting();

            x.openocd = OpenocdTimeout.get_default_openocd_timeout();
            x.mp_item = CSharpMpItemTimeout.get_default_mpitem_timeout();

            DIMgr.get<XmlSer>().SerializeObject(SETTING_FILE_NAME, x);
        }
    }
}
