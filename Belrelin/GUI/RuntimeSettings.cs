using System;
using Belrelin.Common;

namespace Belrelin.GUI
{
    /// <summary>
    /// The device a registry task runs on, as the collection knows it at the start of a run.
    /// </summary>
    public class DeviceInfoForTask
    {
        public ushort device_id;
        public byte[] current_BD_address;
        public ROM_VERSION chip_type;
        public string barcode_text = "";
        public string sn = "";
        public int com_port = 0;
    }

    /// <summary>
    /// Per-device values of the current run, handed to every registry task in
    /// SettingObjectForParallelTask.runtime. SharedContextNotifier keeps the BD address in step
    /// with the shared context.
    /// </summary>
    public class RuntimeSettings
    {
        public DeviceInfoForTask device = new DeviceInfoForTask();
        public GetInforMethod BD_address_from = GetInforMethod.DISABLE;
        public DateTime test_flow_start_time;
        public bool use_zephyr_process = false;
    }
}
