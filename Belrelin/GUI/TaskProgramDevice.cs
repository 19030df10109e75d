/*
 * Programs one device in a single MpProgramBins call. set_parameter gathers the configuration from
 * SettingObjectForParallelTask, and the values earlier tasks left in SharedContext, into a
 * ProgramDeviceContext; it also checks the firmware file and reads its bins. run hands that
 * context to five builders in a fixed order. Each builder appends OpenocdInfo entries to one
 * shared list and records what it added in its own output object, and the finished list is
 * programmed at once. generate_csv_report turns those output objects into report columns;
 * set_shared_context must come before set_parameter, and set_parameter before run, since each
 * reads what the previous one stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;

namespace Belrelin.GUI
{
    /// <summary>
    /// Programs firmware, device data (NVDS or Zephyr NVS), secure journal tags and HW OTP bits in
    /// one MpProgramBins call; the list is built by the FwBins, Nvds, Nvs, HwOtp and SecJrnlTag
    /// builders from a ProgramDeviceContext filled in set_parameter.
    /// </summary>
    [MpGuiTask(GuiTestItemName.ProgramDevice, ItemTopic.WFNvds, typeof(LogTopicProvider))]
    [TaskEnableChecker(typeof(TaskEnableChecker))]
    public class TaskProgramDevice : ForMPItemCollectionTask
    {
        /// <summary>
        /// Assigned by set_shared_context and read throughout set_parameter, so it must be set
        /// first.
        /// </summary>
        public SharedContext shared_context;
        /// <summary>
        /// Built anew by set_parameter. Its lists, NVDSFile and helper are the shared context's own
        /// objects, so the builders see what earlier tasks added to them.
        /// </summary>
        private ProgramDeviceContext _ctx;
        private string secure_debug_pem;
        private bool is_change_pem_after_programming;
        private string pem_after_programming;

        /// <summary>
        /// Recreated at the start of run and null until then; generate_csv_report checks them for
        /// null to tell whether run took place.
        /// </summary>
        private FwBinsBuilderOutput fw_output;
        private NvdsBuilderOutput nvds_output;
        private NvsBuilderOutput nvs_output;
        private HwOtpBuilderOutput hw_otp_output;
        private SecJrnlTagBuilderOutput sec_jrnl_output;

        public override void set_shared_context(SharedContext shared_context)
        {
            this.shared_context = shared_context;
        }

        /// <summary>
        /// Nothing to prepare here; all per-run state is built in set_parameter and run.
        /// </summary>
        public override void init_runtime_runners()
        {
        }

        public override ErrorContext set_parameter(object setting)
        {
            var s = setting as SettingObjectForParallelTask;
            MPStStorage_Programming prog = s.storage.programming;
            NVDSTags nvds_tags = s.storage.FlashNvdsTags;
            // An address set in the context by an earlier task wins. When it is null, the address
            // the runtime settings held at the start of the run is used instead.
            _ctx = new ProgramDeviceContext
            {
                device_id = s.runtime.device.device_id,
                rom_version = s.runtime.device.chip_type,
                chip_type = shared_context.chip_type,
                fw_file_path = prog.FlashFwPath,
                user_bin_file_path = prog.UserBinFilePath,
                user_bin_from = prog.user_bin_file_from,
                nvds_size = prog.TypingNvdsSize,
                nvds_start = prog.TypingNvdsStart,
                is_need_get_external_nvds = nvds_tags.IsNeedGetExternalNvds,
                is_write_bdaddress_to_cali_area = nvds_tags.is_write_bdaddress_to_cali_area,
                flash_nvds_method = nvds_tags.Method,
                is_write_devname = nvds_tags.IsWriteDevname,
                xtal_cal_is_test = s.test.XtalCal.IsTest,
                xtal_cal_write_to_cali_data = s.test.XtalCal.WriteToCaliData,
                calibration_target = s.storage.calibration.calibration_target,
                is_only_write_fixed_cap = s.test.XtalCal.IsOnlyWriteFixedCap,
                fixed_cap = s.test.XtalCal.fixed_cap,
                burn_sec_jrnl_file_enabled = s.test.burn_sec_jrnl_file.IsTest,
                sec_jrnl_file_path = s.test.burn_sec_jrnl_file.sec_jrnl_bin,
                hw_otp_enabled = s.test.burn_hw_otp.IsTest,
                hw_otp_indexes = s.test.burn_hw_otp.HwOtp,
                fixed_32k_cap = s.storage.permanent_data.fixed_32k_cap,
                secjrnl_rule = s.storage.permanent_data.secjrnl_rule,
                battery_setting = s.others != null ? s.others.battery_setting : BatterySetting.NOT_SELECT,
                is_use_ram_code = prog.IsUseRamCode,
                erase_fully_flash = prog.EraseFullyFlash,
                cap = shared_context.cap,
                bd_address = shared_context.bd_address ?? s.runtime.device.current_BD_address,
                addition_permanent_nvds = shared_context.addition_permanent_nvds,
                nvds_pending_burn = shared_context.nvds_pending_burn,
                volatile_dev_data_helper = shared_context.volatile_dev_data_helper,
                bins_pending_burn = shared_context.bins_pending_burn,
                sec_jrnl = shared_context.sec_jrnl,
                lna_tia_cali_result = shared_context.lna_tia_cali_result,
            };
            // The CAP goes to the secure journal when the calibration data targets it.
            _ctx.is_write_cap = _ctx.calibration_target == MPStStorage_Calibration.DataTarget.OTP_SecJrnl
                && (s.storage.calibration.IsWriteCapToOtp || (_ctx.xtal_cal_is_test && _ctx.xtal_cal_write_to_cali_data));
            // A device name is only acquired when names come from the UI; with any other method
            // devname keeps its default.
            if (_ctx.is_write_devname && _ctx.flash_nvds_method == GetInforMethod.BY_UI)
            {
                _ctx.devname = nvds_tags.AcquireName();
            }

            // With secure debug disabled, NO_SECURE_DEBUG_FILE goes to MpProgramBins. Otherwise
            // the configured PEM is used during programming, and with EnabledAfterProgramming run
            // sets it again once programming succeeds.
            secure_debug_pem = prog.secure_debug_status != MPStStorage_Programming.SecureDebugType.Disabled ? prog.secure_debug_pem : GlobalValue.NO_SECURE_DEBUG_FILE;
            is_change_pem_after_programming = prog.secure_debug_status == MPStStorage_Programming.SecureDebugType.EnabledAfterProgramming;
            pem_after_programming = prog.secure_debug_pem;

            // With no firmware path the task passes without reading bins, so find_slot is never
            // called and both slots stay unset.
            if (string.IsNullOrEmpty(_ctx.fw_file_path))
            {
                return PASS();
            }
            if (!File.Exists(_ctx.fw_file_path))
            {
                return ERROR(TaskProgramDeviceErrorCode.ATM_NOT_EXIST, new ErrorContextVariable() { { "program_fw_file_path", _ctx.fw_file_path } });
            }
            // The extension check ignores case, so "fw.atm" gives ".ATM"; any other extension is
            // read as an .mpbin image.
            bool is_atm = Path.GetExtension(_ctx.fw_file_path).ToUpper() == ".ATM";
            if (is_atm)
            {
                _ctx.atm_file_info = DIMgr.get<CLib>().GetAtmFileInfor(_ctx.fw_file_path);
                // Zephyr images get NVS device data and all other .atm images get NVDS; for an
                // .mpbin image dev_data_type is not set here.
                _ctx.dev_data_type = _ctx.atm_file_info.is_zephyr ? VolatileDeviceDataType.Zephyr_NVS : VolatileDeviceDataType.BareMetal_NVDS;
            }
            // The bins of an .mpbin image are read the same way, so they go into the one program list.
            bool ret = is_atm ? DIMgr.get<CLib>().GetBinsFromAtm(out _ctx.raw_bins, _ctx.fw_file_path)
                : DIMgr.get<CLib>().GetBinsFromMpbin(out _ctx.raw_bins, _ctx.fw_file_path);
            if (!ret)
            {
                return ERROR(TaskProgramDeviceErrorCode.GET_BIN_FROM_ATM_FAIL, new ErrorContextVariable() { { "program_fw_file_path", _ctx.fw_file_path } });
            }
            // Both lookups are null when the image has no bin of that name.
            _ctx.bare_metal_nvds_slot = find_slot("NVDS");
            _ctx.zephyr_factory_data_slot = find_slot("FACTORY_DATA");
            return PASS();
        }

        /// <summary>
        /// Returns the first bin whose name matches exactly and case-sensitively, or null when none
        /// does.
        /// </summary>
        private ProgramInfo? find_slot(string bin_name)
        {
            foreach (ProgramInfo info in _ctx.raw_bins)
            {
                if (info.bin_name == bin_name) return info;
            }
            return null;
        }

        public override ErrorContext run()
        {
            // Fresh outputs are made each run, so flags from an earlier run never reach the
            // report.
            fw_output = new FwBinsBuilderOutput();
            nvds_output = new NvdsBuilderOutput();
            nvs_output = new NvsBuilderOutput();
            hw_otp_output = new HwOtpBuilderOutput();
            sec_jrnl_output = new SecJrnlTagBuilderOutput();
            List<OpenocdInfo> infos = new List<OpenocdInfo>();
            try
            {
                // Each builder runs only while the previous one passed, so the first failure stops
                // the chain and is returned; the entries land in infos in this builder order.
                InnerErrorContext x = new FwBinsBuilder().build(_ctx, infos, fw_output);
                if (x.is_pass) x = new NvdsBuilder().build(_ctx, infos, nvds_output);
                if (x.is_pass) x = new NvsBuilder().build(_ctx, infos, nvs_output);
                if (x.is_pass) x = new SecJrnlTagBuilder().build(_ctx, infos, sec_jrnl_output);
                if (x.is_pass) x = new HwOtpBuilder().build(_ctx, infos, hw_otp_output);
                if (x.is_fail) return ERROR(x);

                device_logger?.Trace("call MpProgramBins with " + infos.Count + " entries");
                if (!DIMgr.get<CLib>().MpProgramBins(_ctx.device_id, infos, true, _ctx.is_use_ram_code, _ctx.erase_fully_flash, secure_debug_pem, true, false))
                {
                    return ERROR(TaskProgramDeviceErrorCode.PROGRAM_BINS_FAIL);
                }
            }
            finally
            {
                // Runs on every exit from the try, whether a builder fails, MpProgramBins fails or
                // an exception is thrown, so the NVS builder's temporary file is removed.
                if (nvs_output.nvs_tmp_path != null && File.Exists(nvs_output.nvs_tmp_path))
                {
                    File.Delete(nvs_output.nvs_tmp_path);
                }
            }

            // Only reached after programming passed, since both failure paths return before this.
            if (is_change_pem_after_programming)
            {
                device_logger?.Info("Change PEM of secure debug to \"" + pem_after_programming + "\"");
                DIMgr.get<CLib>().SetSecureDebugPem(_ctx.device_id, pem_after_programming);
            }
            return PASS();
        }

        public override CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run)
        {
            // The task passes only when set_parameter and run both passed; a null ret_run, as when
            // run was not executed, counts as fail. The same value fills FW download and
            // POTP_Result.
            string result = ret_set_param.is_pass && ret_run != null && ret_run.is_pass ? "pass" : "fail";
            // NVDS is "pass" when either the NVDS or the NVS builder added data. Columns that
            // depend on the output objects stay empty when run never created them. The BD address
            // goes through BDADDR2String with "" as its second argument.
            var values = new Dictionary<string, string>
            {
                { "FW download", result },
                { "FW name", string.IsNullOrEmpty(_ctx?.fw_file_path) ? "" : Path.GetFileName(_ctx.fw_file_path) },
                { "NVDS", nvds_output != null && (nvds_output.is_nvds_added || nvs_output.is_nvs_added) ? "pass" : "" },
                { "POTP_Result", result },
                { "POTP_BD_Addr_Result", sec_jrnl_output != null && sec_jrnl_output.is_bd_addr_added ? MPUtil.BDADDR2String(_ctx.bd_address, "") : "" },
                { "OTPBit", hw_otp_output != null && hw_otp_output.is_hw_otp_added ? string.Join(" ", _ctx.hw_otp_indexes) : "" },
            };
            CsvReportContext csv_report = new CsvReportContext();
            // Only the requested topics are reported, in the order given; a topic without a value
            // here gets "".
            foreach (string topic in needed_log_topics)
            {
                csv_report[topic] = values.ContainsKey(topic) ? values[topic] : "";
            }
            return PASS_WITH_REPORT(csv_report);
        }

        public class LogTopicProvider : ILogTopicProvider
        {
            public string[] get_log_topics()
            {
                // These names must match the keys in generate_csv_report, or their columns come
                // out empty.
                return new string[] { "FW download", "FW name", "NVDS", "POTP_Result", "POTP_BD_Addr_Result", "OTPBit" };
            }
        }

        /// <summary>
        /// Enabled when any of the things this item programs is configured.
        /// </summary>
        public class TaskEnableChecker : ITaskEnableChecker
        {
            /// <summary>
            /// Reads the global MPSetting.Inst, not a per-run setting. The item is enabled by any
            /// one of these: a firmware path, a user bin from a file, external NVDS, an NVDS
            /// method, CAP written to the secure journal by XtalCal, or the BD address going to the
            /// calibration area. It is also enabled by a secure journal burn, an LNA/TIA result
            /// read, a nonzero 32k CAP, HW OTP with at least one index, or a battery setting other
            /// than NOT_SELECT and EXPERIMENT.
            /// </summary>
            public bool is_enabled()
            {
                MPSetting st = MPSetting.Inst;
                MPStStorage_Programming prog = st.storage.programming;
                NVDSTags nvds_tags = st.storage.FlashNvdsTags;
                return !string.IsNullOrEmpty(prog.FlashFwPath)
                    || prog.user_bin_file_from == UserBinFileFrom.UserBinSettingFile || prog.user_bin_file_from == UserBinFileFrom.MergeUserBinAndAtmFile
                    || nvds_tags.IsNeedGetExternalNvds
                    || nvds_tags.Method != GetInforMethod.DISABLE
                    || (st.test.XtalCal.IsTest && st.test.XtalCal.WriteToCaliData && st.storage.calibration.calibration_target == MPStStorage_Calibration.DataTarget.OTP_SecJrnl)
                    || nvds_tags.is_write_bdaddress_to_cali_area
                    || st.test.burn_sec_jrnl_file.IsTest
                    || st.test.read_lna_tia_cali_result.IsTest
                    || st.storage.permanent_data.fixed_32k_cap != 0
                    || (st.test.burn_hw_otp.IsTest && st.test.burn_hw_otp.HwOtp.Count != 0)
                    || (st.others.battery_setting != BatterySetting.NOT_SELECT && st.others.battery_setting != BatterySetting.EXPERIMENT);
            }
        }
    }
}
