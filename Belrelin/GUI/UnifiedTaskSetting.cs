using System;
using System.Collections.Generic;

namespace Belrelin.GUI
{
    /// <summary>
    /// The reply the pre-test hook program writes into its output JSON file.
    /// </summary>
    public class PreTestHookOutput
    {
        public string reply_message;
    }

    /// <summary>
    /// The run and device details handed to the pre-test hook program as its input JSON file.
    /// </summary>
    public class PreTestHookAttr
    {
        public class DeviceInfo
        {
            public int board_id = 0;
            public int comport = 0;
            public string sn = "";
            public string barcode_text = "";
        }
        public string mp_test_start_time = "";
        public string current_task_start_time = "";
        public string atm_file_path = "";
        public List<DeviceInfo> devices = new List<DeviceInfo>();
    }

    /// <summary>
    /// The settings handed to a unified task's set_parameter: one run over all devices at once.
    /// </summary>
    public class SettingObjectForUnifiedTask
    {
        public MPStOthers others;
        public MPStStorage storage;
        public MPStTest test;
        public DateTime start_click_time;
        public DateTime test_item_start_time;
        public Dictionary<ushort, DeviceInfoForTask> devices = new Dictionary<ushort, DeviceInfoForTask>();
    }
}
