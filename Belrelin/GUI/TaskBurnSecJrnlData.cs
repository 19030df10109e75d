/*
 * Merges calibration values into the chip's secure journal. set_parameter gathers the TLV entries
 * to write (BD address and the shared permanent entries), the CAP value, and the skip/lock rule
 * exceptions. run pulls the journal from the device into a temp file and parses it. For Perth or
 * Paris_B0 it adds a CAP entry when the value differs, filters all entries through the skip/lock
 * rules, writes them into the parsed journal, and pushes it back only if a write changed
 * something. set_shared_context must precede set_parameter, which reads shared_context.cap and
 * addition_permanent_nvds. set_parameter must precede run, which uses the lists it creates.
 */
using Belrelin.Common;
using Belrelin.Lib;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace Belrelin.GUI
{
    /// <summary>
    /// These attributes are what MpTaskRegistry.init_class_task reads to register this class under
    /// BurnSecJrnlData with its topic, log topics and enable checker.
    /// </summary>
    [MpGuiTask(GuiTestItemName.BurnSecJrnlData, ItemTopic.Otp_Secure_Journal, typeof(LogTopicProvider))]
    [TaskEnableChecker(typeof(TaskEnableChecker))]
    public class TaskBurnSecJrnlData : ForMPItemCollectionTask
    {
        public class TaskEnableChecker : ITaskEnableChecker
        {
            /// <summary>
            /// Enabled when external NVDS is needed at all, or when the calibration target is
            /// OTP_SecJrnl and at least one of CAP, BD address or timestamp writing is switched on.
            /// </summary>
            public bool is_enabled()
            {
                MPStStorage_Calibration calibration = MPSetting.Inst.storage.calibration;
                NVDSTags nvds_tags = MPSetting.Inst.storage.FlashNvdsTags;

                if (nvds_tags.IsNeedGetExternalNvds)
                {
                    return true;
                }

                if (calibration.calibration_target == MPStStorage_Calibration.DataTarget.OTP_SecJrnl)
                {
                    if (calibration.IsWriteCapToOtp)
                    {
                        return true;
                    }
                    if (nvds_tags.is_write_bdaddress_to_cali_area)
                    {
                        return true;
                    }
                    if (calibration.IsWriteTimeStampToOtp)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Registry maps this enum to BurnSecJrnlData, so get_errorcode parses these names. Values
        /// run from SUCCESS = 0 up to PUSH_NEW_SEC_JRNL_FAIL = 5.
        /// </summary>
        [ErrorCodeForTestItem(GuiTestItemName.BurnSecJrnlData)]
        public enum ErrorCode
        {
            SUCCESS = 0,
            BDA_NOT_SET,
            PULL_SEC_JRNL_FAIL,
            INVALID_SEC_JRNNL_IN_CHIP,
            GENERATE_TEMP_FILE_FAIL,
            PUSH_NEW_SEC_JRNL_FAIL
        }

        public class LogTopicProvider : ILogTopicProvider
        {
            public string[] get_log_topics()
            {
                // generate_csv_report writes to needed_log_topics[0] and [1], so it needs at least
                // two topic names.
                return new string[] { "POTP_Result", "POTP_BD_Addr_Result" };
            }
        }

        protected internal SharedContext shared_context;
        private ushort device_id;
        /// <summary>
        /// Entries to write into the journal: BD address and permanent entries from set_parameter,
        /// plus the CAP entry appended in run.
        /// </summary>
        private List<TLV> addition_nvds;

        private bool is_write_cap;
        private uint cap;

        private bool is_write_bd_addr;
        /// <summary>
        /// Default rule plus the tags whose rule differs from it; see the XOR build in
        /// set_parameter.
        /// </summary>
        private bool is_default_skip_exist;
        private List<byte> skip_exist_extend_tags;

        private bool is_default_lock;
        private List<byte> lock_extend_tags;

        public override void set_shared_context(SharedContext shared_context)
        {
            this.shared_context = shared_context;
        }

        public override void init_runtime_runners()
        {
            // nothing
        }

        /// <summary>
        /// Returns false for Sydney2_2 and Sydney2_3 and true for every other ROM version.
        /// </summary>
        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            if (rom_version == ROM_VERSION.Sydney2_2 || rom_version == ROM_VERSION.Sydney2_3)
            {
                return false;
            }
            return true;
        }

        public override ErrorContext set_parameter(object setting)
        {
            // Lists are recreated on each call, so calling set_parameter again does not stack
            // entries from an earlier call.
            addition_nvds = new List<TLV>();
            skip_exist_extend_tags = new List<byte>();
            lock_extend_tags = new List<byte>();

            var s_obj = setting as SettingObjectForParallelTask;

            device_id = s_obj.runtime.device.device_id;
            DDebug(string.Format("device_id= {0}", device_id));

            is_write_cap = s_obj.storage.calibration.IsWriteCapToOtp;
            if (is_write_cap)
            {
                // With trimming off the configured fixed CAP is used; otherwise the trimmed value
                // left in shared_context.cap.
                if (s_obj.test.XtalCal.IsOnlyWriteFixedCap) // no trim
                {
                    cap = s_obj.test.XtalCal.fixed_cap;
                    DInfo("Trim setting not enable, write fixed CAP " + string.Format("0x{0:X2} to Secure Journal", cap));
                }
                else
                { // trimmed
                    cap = shared_context.cap;
                    DInfo(string.Format("Crystal trimmed, write 0x{0:X2} to Secure ", cap) + "Journal");
                }
            }

            is_write_bd_addr = s_obj.storage.FlashNvdsTags.is_write_bdaddress_to_cali_area;
            if (is_write_bd_addr)
            {
                if (s_obj.runtime.device.current_BD_address == null)
                {
                    // This early return happens before the permanent entries and rule lists are
                    // filled, so those stay empty.
                    return ERROR(ErrorCode.BDA_NOT_SET);
                }
                DTrace(string.Format("add bdaddr={0} to ", s_obj.runtime.device.current_BD_address) + "addition_nvds");
                addition_nvds.Add(new TLV(NvdsTags.BDADDR, TLV.NOT_LOCKED_ERASED, s_obj.runtime.device.current_BD_address));
            }

            // Shared permanent entries are appended after the BD address, keeping that order in
            // addition_nvds.
            foreach (var one in shared_context.addition_permanent_nvds)
            {
                DTrace(string.Format("add {0} to addition_nvds", one));
                addition_nvds.Add(one);
            }

            is_default_skip_exist = s_obj.storage.permanent_data.secjrnl_rule.is_default_skip_when_exist;
            is_default_lock = s_obj.storage.permanent_data.secjrnl_rule.is_default_need_lock;
            // A tag is recorded only where its rule differs from the default. Example: default
            // skip true and rule for tag 0x05 skip false gives false ^ true = true, so 0x05 enters
            // skip_exist_extend_tags. In run, true ^ true = false means 0x05 is rewritten even
            // when the chip already has it.
            foreach (var one in s_obj.storage.permanent_data.secjrnl_rule.extend_rules)
            {
                if (one.is_skip_when_exist ^ is_default_skip_exist)
                {
                    skip_exist_extend_tags.Add(one.tag);
                }
                if (one.is_need_lock ^ is_default_lock)
                {
                    lock_extend_tags.Add(one.tag);
                }
            }

            return PASS();
        }

        /// <summary>
        /// Returns null when the journal already holds the same CAP. Otherwise it updates the
        /// existing XTAL_CAL payload, or builds a new one, with the low 16 bits of cap.
        /// </summary>
        private TLV add_atm34_cap(NVDSFile nvds)
        {
            DTrace("Start");
            DTrace("Get TLV object from nvm object");
            DTrace("Create atm34_xtal_cal with device secure journal");

            TLV old_xtal_cal = nvds.FindTag(NvdsTags.XTAL_CAL);
            var new_tlv_xtal_cal = (old_xtal_cal != null) ? Atm34XtalCalHelper.load_from_bytes(old_xtal_cal.Value) : Atm34XtalCalHelper.create_new();
            if (old_xtal_cal != null)
            {
                DInfo("Original CAP value in" + " Secure Journal is " + string.Format("0x{0:X2}", new_tlv_xtal_cal.xtal_cal.Cap));
                // Comparison uses the ushort-truncated cap, the same value that would be written.
                if (new_tlv_xtal_cal.xtal_cal.Cap == (ushort)cap)
                { // no need update
                    return null;
                }
            }
            new_tlv_xtal_cal.xtal_cal.Cap = (ushort)cap;
            return new TLV(NvdsTags.XTAL_CAL, TLV.NOT_LOCKED_ERASED, new_tlv_xtal_cal.bytes);

        }

        /// <summary>
        /// Same pattern as add_atm34_cap, but stores CAP in the CUST_CFG entry.
        /// </summary>
        private TLV add_atm33_cap(NVDSFile nvds)
        {
            DTrace("Start");
            DTrace("Get TLV object from nvm object");
            DTrace("Create PSEQ_XTAL_BITS0 with final cap value");
            TLV old_cust_cfg = nvds.FindTag(NvdsTags.CUST_CFG);
            var new_tlv_cust_cfg = (old_cust_cfg != null) ? ParisCustCfgHelper.load_cust_cfg_from_bytes(old_cust_cfg.Value) : ParisCustCfgHelper.create_new_cust_cfg();
            if (old_cust_cfg != null)
            {
                DInfo("Original CAP value in" + " Secure Journal is " + string.Format("0x{0:X2}", new_tlv_cust_cfg.cust_cfg.Cap));
                if (new_tlv_cust_cfg.cust_cfg.Cap == (ushort)cap)
                { // no need update
                    return null;
                }
            }
            new_tlv_cust_cfg.cust_cfg.Cap = (ushort)cap;
            return new TLV(NvdsTags.CUST_CFG, TLV.NOT_LOCKED_ERASED, new_tlv_cust_cfg.cust_cfg_bytes);
        }

        public override ErrorContext run()
        {
            // Skips pulling from the device when there is neither a CAP nor any other entry to
            // write.
            if (!is_write_cap && addition_nvds.Count == 0)
            {
                DInfo("No addition secure " + "journal need to update");
                return PASS();
            }

            // The temp file is auto-deleted, so the pulled journal never needs explicit cleanup.
            UniqueTempFilePath sec_jrnl_file = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            DTrace(string.Format("Get tmep file path: {0}, call PrisaRenOtpPull", sec_jrnl_file));
            StringBuilder n_bytes_str = new StringBuilder(20);
            // The native call returns 1 on success and writes the pulled byte count as text into
            // n_bytes_str.
            int success_ret = AtmMeasure.Atm_MpDumpSecJrnl(device_id, sec_jrnl_file.Path, n_bytes_str);
            if (success_ret != 1)
            {
                return ERROR(ErrorCode.PULL_SEC_JRNL_FAIL);
            }
            int pulled_size = Convert.ToInt32(n_bytes_str.ToString());

            NVDSFile nvds_obj = NVDSFile.load_serjrnl_file(sec_jrnl_file.Path, pulled_size);
            if (!nvds_obj.is_valid)
            {
                return ERROR(ErrorCode.INVALID_SEC_JRNNL_IN_CHIP);
            }

            if (nvds_obj.Tags == null)
            {
                return ERROR(ErrorCode.INVALID_SEC_JRNNL_IN_CHIP);
            }
            DDebug(string.Format("Origin nvm size: {0} byte", nvds_obj.BinFileSize));

            // is extend CAP? if yes, add to nvds
            if (is_write_cap)
            {
                TLV cap_tlv = null;

                // Only Perth and Paris_B0 get a CAP entry. Any other chip type leaves cap_tlv null
                // and takes the same branch as an unchanged CAP.
                switch (shared_context.chip_type)
                {
                    case ROM_VERSION.Perth:
                        cap_tlv = add_atm34_cap(nvds_obj);
                        break;

                    case ROM_VERSION.Paris_B0:
                        cap_tlv = add_atm33_cap(nvds_obj);
                        break;
                }

                if (cap_tlv != null)
                {
                    DDebug(string.Format("Add CAP to nvm: {0}, isForce: true", cap_tlv));
                    addition_nvds.Add(cap_tlv);
                }
                else
                {
                    DInfo(string.Format("New cap is same as original CAP: 0x{0:X2}", cap));
                }
            }

            // Checked again because the CAP may have been skipped as unchanged, leaving nothing to
            // write.
            if (addition_nvds.Count == 0)
            {
                DInfo("No addition secure " + "journal need to update");
                return PASS();
            }

            var tags_of_inside_secjrnl = new List<byte>();
            foreach (var one in nvds_obj.Tags)
            {
                tags_of_inside_secjrnl.Add((byte)one.Tag);
            }

            var addition_lock = new List<TLV>();
            var addition_unlock = new List<TLV>();
            foreach (var one in addition_nvds)
            {
                byte current_tag = (byte)one.Tag;
                // ^ binds tighter than &&, so an entry is skipped only if its tag already exists
                // in the chip and its effective skip rule (default XOR exception) is true. Absent
                // tags are always written.
                if (tags_of_inside_secjrnl.Contains(current_tag) && is_default_skip_exist ^ skip_exist_extend_tags.Contains(current_tag))
                {
                    continue;
                }

                // Effective lock rule is the default flipped for tags listed in lock_extend_tags.
                if (is_default_lock ^ lock_extend_tags.Contains(current_tag))
                {
                    addition_lock.Add(one);
                }
                else
                {
                    addition_unlock.Add(one);
                }
            }
            if (addition_lock.Count == 0 && addition_unlock.Count == 0)
            {
                DInfo("All addition secure journal are existing and skiping");
                return PASS();
            }

            var need_modifiy = false;
            foreach (var one in addition_lock)
            {
                // A true result is counted as a change to the journal; false leaves need_modifiy
                // untouched.
                if (nvds_obj.OverwriteProtectTag(one, false))
                {
                    DTrace(string.Format("Add lock tag: {0}", one));
                    need_modifiy = true;
                }
            }

            foreach (var one in addition_unlock)
            {
                if (nvds_obj.OverwriteTag(one, false, -1))
                {
                    DTrace(string.Format("Add unlock tag: {0}", one));
                    need_modifiy = true;
                }
            }

            // Avoids pushing to the chip when every write left the journal unchanged.
            if (!need_modifiy)
            {
                DInfo("All addition secure journal are the same"
                    + " as inside the chip, no secure journal need to update.");
                return PASS();
            }

            // ToTmpFile returns the written path, or null, which maps to GENERATE_TEMP_FILE_FAIL.
            var combined_file = nvds_obj.ToTmpFile();
            DDebug(string.Format("Combined nvm size: {0} byte", nvds_obj.BinFileSize));
            if (combined_file == null)
            {
                return ERROR(ErrorCode.GENERATE_TEMP_FILE_FAIL);
            }
            // The push carries new_ratchet_value taken from the modified journal object.
            success_ret = AtmMeasure.Atm_MpPushSecJrnl(device_id, combined_file, nvds_obj.new_ratchet_value);
            if (success_ret != 1)
            {
                return ERROR(ErrorCode.PUSH_NEW_SEC_JRNL_FAIL);
            }
            return PASS();
        }

        /// <summary>
        /// Topic 0 gets the overall result. Topic 1 repeats it only when a BD address was to be
        /// written, and is empty otherwise.
        /// </summary>
        public override CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run)
        {
            var ret_obj = new CsvReportContext();
            if (ret_set_param.is_fail || ret_run.is_fail)
            {
                ret_obj[needed_log_topics[0]] = "fail";
                ret_obj[needed_log_topics[1]] = is_write_bd_addr ? "fail" : "";
            }
            else
            {
                ret_obj[needed_log_topics[0]] = "pass";
                ret_obj[needed_log_topics[1]] = is_write_bd_addr ? "pass" : "";
            }
            return PASS_WITH_REPORT(ret_obj);
        }

    }
}
