/*
 * Merges the entries of a secure-journal binary file named in the settings into the chip's secure
 * journal, using the same skip/lock rules as TaskBurnSecJrnlData. set_parameter checks that the
 * file exists, parses it and builds the rule exception lists. run pulls the chip's journal,
 * selects which file entries to write, applies them, and pushes the journal back only if something
 * changed. Unlike the data task, run always pulls from the device first. The GUI hider and enable
 * checker both act on the burn_sec_jrnl_file setting.
 */
using Belrelin.Common;
using Belrelin.Lib;
using System;
using System.Collections.Generic;
using System.Text;

namespace Belrelin.GUI
{
    [MpGuiTask(GuiTestItemName.BurnSecJrnlFile, ItemTopic.Otp_Pull_Push_Sec_Jrnl, typeof(LogTopicProvider))]
    [GuiOptionHider(typeof(GuiOptionHider))]
    [TaskEnableChecker(typeof(TaskEnableChecker))]
    public class TaskBurnSecJrnlFile : ForMPItemCollectionTask
    {
        public class GuiOptionHider : IGuiOptionHider
        {
            /// <summary>
            /// Hides the burn_sec_jrnl_file property in the settings view and clears IsTest, after
            /// which TaskEnableChecker reports the task as disabled.
            /// </summary>
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, nameof(MPStTest.burn_sec_jrnl_file));
                MPSetting.Inst.test.burn_sec_jrnl_file.IsTest = false;
            }
        }

        public class TaskEnableChecker : ITaskEnableChecker
        {
            public bool is_enabled()
            {
                return MPSetting.Inst.test.burn_sec_jrnl_file.IsTest;
            }
        }

        public class LogTopicProvider : ILogTopicProvider
        {
            public string[] get_log_topics()
            {
                // A single topic, the description text of Otp_Pull_Push_Sec_Jrnl, matching the one
                // entry generate_csv_report fills.
                return new string[] { ItemTopic.Otp_Pull_Push_Sec_Jrnl.GetDescription() };
            }
        }

        /// <summary>
        /// Values run from SUCCESS = 0 to PUSH_NEW_SEC_JRNL_FAIL = 4.
        /// </summary>
        [ErrorCodeForTestItem(GuiTestItemName.BurnSecJrnlFile)]
        public enum ErrorCode
        {
            SUCCESS = 0,
            SEC_JRNL_FILE_NOT_EXIST,
            PULL_SEC_JRNL_FAIL,
            INVALID_SEC_JRNNL_IN_CHIP,
            PUSH_NEW_SEC_JRNL_FAIL
        }

        protected internal SharedContext shared_context;
        private ushort device_id;
        /// <summary>
        /// Parsed in set_parameter from the user's file; run iterates its Tags as the entries to
        /// merge.
        /// </summary>
        private NVDSFile extend_sec_jrnl = null;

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
        /// Accepts every ROM version.
        /// </summary>
        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            return true;
        }

        public override ErrorContext set_parameter(object setting)
        {
            skip_exist_extend_tags = new List<byte>();
            lock_extend_tags = new List<byte>();

            var s_obj = setting as SettingObjectForParallelTask;

            device_id = s_obj.runtime.device.device_id;
            DDebug(string.Format("device_id= {0}", device_id));

            var sec_jrnl_file = s_obj.test.burn_sec_jrnl_file.sec_jrnl_bin;
            if (!System.IO.File.Exists(sec_jrnl_file))
            {
                // The missing path is passed as the "filepath" variable of the error context.
                return ERROR(ErrorCode.SEC_JRNL_FILE_NOT_EXIST, new ErrorContextVariable { { "filepath", sec_jrnl_file} });
            }

            extend_sec_jrnl = NVDSFile.load_serjrnl_file(sec_jrnl_file, 0);

            is_default_skip_exist = s_obj.storage.permanent_data.secjrnl_rule.is_default_skip_when_exist;
            is_default_lock = s_obj.storage.permanent_data.secjrnl_rule.is_default_need_lock;
            // Same XOR scheme as the data task: only tags whose rule differs from the default are
            // listed.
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

        public override ErrorContext run()
        {
            UniqueTempFilePath sec_jrnl_file = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            DTrace(string.Format("Get tmep file path: {0}, call pull secure ", sec_jrnl_file)
                        + "journal");
            StringBuilder n_bytes_str = new StringBuilder(20);
            // A return of 1 means success; n_bytes_str receives the pulled byte count as text.
            bool success_ret = (AtmMeasure.Atm_MpDumpSecJrnl(device_id, sec_jrnl_file.Path, n_bytes_str) == 1);
            if (!success_ret)
            {
                return ERROR(ErrorCode.PULL_SEC_JRNL_FAIL);
            }

            NVDSFile nvds_obj = NVDSFile.load_serjrnl_file(sec_jrnl_file.Path, Convert.ToInt32(n_bytes_str.ToString()));
            if (!nvds_obj.is_valid)
            {
                return ERROR(ErrorCode.INVALID_SEC_JRNNL_IN_CHIP);
            }

            var tags_of_inside_secjrnl = new List<byte>();
            foreach (var one in nvds_obj.Tags)
            {
                tags_of_inside_secjrnl.Add((byte)one.Tag);
            }

            var addition_lock = new List<TLV>();
            var addition_unlock = new List<TLV>();
            foreach (var one in extend_sec_jrnl.Tags)
            {
                byte current_tag = (byte)one.Tag;
                // ^ binds tighter than &&: an entry is skipped only when its tag already exists in
                // the chip and its effective skip rule is true.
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
                // A true result is counted as a change; the journal is pushed only if some write
                // returns true.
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

            if (!need_modifiy)
            {
                DInfo("All addition secure journal are the same"
                        + " as inside the chip, no secure journal need to update.");
                return PASS();
            }

            // Here the caller supplies an auto-deleting temp path for the merged journal, instead
            // of taking the path ToTmpFile returns.
            UniqueTempFilePath combined_file = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            nvds_obj.ToTmpFile(combined_file.Path);
            // The push carries new_ratchet_value from the modified journal object.
            success_ret = (AtmMeasure.Atm_MpPushSecJrnl(device_id, combined_file.Path, nvds_obj.new_ratchet_value) == 1);
            if (!success_ret)
            {
                return ERROR(ErrorCode.PUSH_NEW_SEC_JRNL_FAIL);
            }

            return PASS();
        }

        public override CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run)
        {
            var ret_obj = new CsvReportContext();
            // A failure in either set_parameter or run marks the single topic as fail.
            if (ret_set_param.is_fail || ret_run.is_fail)
            {
                ret_obj[needed_log_topics[0]] = "fail";
            }
            else
            {
                ret_obj[needed_log_topics[0]] = "pass";
            }
            return PASS_WITH_REPORT(ret_obj);
        }
    }
}
