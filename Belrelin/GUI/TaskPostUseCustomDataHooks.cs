/*
 * After a device is processed, reports its overall result to the "finished" commands of the device
 * data set hook and the custom bin hook. Each command receives the index that
 * TaskGenerateCustomDataHooks stored in the shared context, plus "PASS" or "FAIL" taken from
 * shared_context.is_fail_occurred. An index is cleared only after its command exits with 0, so a
 * device already reported is skipped next time. The call order is set_shared_context,
 * init_runtime_runners, set_parameter, then run.
 */
using System;
using Belrelin.Common;
using Belrelin.Lib;
using static Belrelin.GUI.TaskPostUseCustomDataHooks;
using Belrelin.XML;
using static Belrelin.DI.SysFunc;
using Belrelin.DI;

namespace Belrelin.GUI
{
    /// <summary>
    /// Binds the task to the ExternalNvdsFinished item under AfterExternalNvdsFinishedStage; the
    /// single log topic comes from the nested provider.
    /// </summary>
    [MpGuiTaskAttribute(GuiTestItemName.ExternalNvdsFinished, ItemTopic.AfterExternalNvdsFinishedStage, typeof(LogTopicProvider))]
    [TaskEnableChecker(typeof(TaskEnableChecker))]
    public class TaskPostUseCustomDataHooks : ForMPItemCollectionTask
    {
        /// <summary>
        /// Must be the same context the generate task filled, since the indexes and the failure
        /// flag are read from it.
        /// </summary>
        protected SharedContext shared_context;
        private WinCommandRunner win_cmd;

        private UInt16 device_id;
        private ExtProcAttr xml_attr;

        private string dev_data_set_cmd;
        private bool is_enable_dev_data_set_hook = false;

        private string custom_bin_cmd;
        private bool is_enable_custom_bin_hook = false;

        public override void set_shared_context(SharedContext shared_context)
        {

            this.shared_context = shared_context;
        }

        public override void init_runtime_runners()
        {
            win_cmd = ClassProxyMgr.create<WinCommandRunner>(device_logger);
        }

        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            return true;
        }

        /// <summary>
        /// Code 1 is the device data finish command failing, and code 2 is the custom bin result
        /// callback failing.
        /// </summary>
        [ErrorCodeForTestItemAttribute(GuiTestItemName.ExternalNvdsFinished)]
        public enum ErrorCode
        {
            SUCCESS = 0,
            CALL_DEV_DATA_HOOK_FAIL = 1,
            CALL_CUSTOM_BIN_HOOK_FAIL = 2,
        }

        public class TaskEnableChecker : ITaskEnableChecker
        {
            /// <summary>
            /// Enabled only when a hook kind is fully configured: both NVDS flags set, or both the
            /// bin generate command and the result callback command non-empty.
            /// </summary>
            public bool is_enabled()
            {
                if (MPSetting.Inst.storage.FlashNvdsTags.IsNeedGetExternalNvds && MPSetting.Inst.storage.FlashNvdsTags.IsNeedExternalNvdsFinished)
                {
                    return true;
                }
                else if (MPSetting.Inst.storage.bin_gen_hook.GenerateCmd != "" && MPSetting.Inst.storage.bin_gen_hook.ResultCallbackCmd != "")
                {
                    return true;
                }
                return false;
            }
        }

        public class LogTopicProvider : ILogTopicProvider
        {
            public string[] get_log_topics()
            {
                return new string[] {
                    AttributeUtils.GetDescription(ItemTopic.AfterExternalNvdsFinishedStage)
                };
            }
        }

        public override ErrorContext set_parameter(object setting)
        {
            SettingObjectForParallelTask setting_per_task = setting as SettingObjectForParallelTask;
            device_id = setting_per_task.runtime.device.device_id;

            xml_attr = new ExtProcAttr();
            // Uses a 24-hour clock (HH); the generate task's timestamp uses hh.
            xml_attr.current_task_start_time = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
            xml_attr.sn = setting_per_task.runtime.device.sn;
            xml_attr.barcode_text = setting_per_task.runtime.device.barcode_text;
            xml_attr.atm_file_path = MPSetting.Inst.storage.programming.FlashFwPath;
            xml_attr.board_id = device_id;

            DDebug("xml_attr.current_task_start_time= " + xml_attr.current_task_start_time);
            DDebug("xml_attr.sn= " + xml_attr.sn);
            DDebug("xml_attr.barcode_text= " + xml_attr.barcode_text);
            DDebug("xml_attr.atm_file_path= " + xml_attr.atm_file_path);
            DDebug("xml_attr.board_id= " + xml_attr.board_id);

            dev_data_set_cmd = setting_per_task.storage.FlashNvdsTags.FinishCmd;
            // Unlike the enable checker, only the finished flag is checked here, not
            // IsNeedGetExternalNvds.
            is_enable_dev_data_set_hook = setting_per_task.storage.FlashNvdsTags.IsNeedExternalNvdsFinished;

            custom_bin_cmd = setting_per_task.storage.bin_gen_hook.ResultCallbackCmd;
            // An empty result callback command disables the custom bin step.
            is_enable_custom_bin_hook = (custom_bin_cmd != "");

            return PASS();
        }

        /// <summary>
        /// Inheritance
        /// </summary>
        /// <returns>error context t</returns>
        public override ErrorContext run()
        {
            DInfo("Started");

            // The device data step runs first; its failure skips the custom bin step.
            if (is_enable_dev_data_set_hook)
            {
                ErrorContext ret = run_post_use_dev_data();
                if (ret.is_fail)
                {
                    return ret;
                }
            }

            if (is_enable_custom_bin_hook)
            {
                ErrorContext ret = run_post_use_custom_bin();
                if (ret.is_fail)
                {
                    return ret;
                }
            }

            return PASS();
        }

        public override CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run)
        {
            CsvReportContext cxt = new CsvReportContext();

            // Uses is_fail rather than comparing error codes; the report itself is always returned
            // as passing.
            if (ret_set_param.is_fail || ret_run.is_fail)
            {
                cxt[needed_log_topics[0]] = "fail";
            }
            else
            {
                cxt[needed_log_topics[0]] = "pass";
            }

            return PASS_WITH_REPORT(cxt);
        }

        /// <summary>
        /// Report the test result of the last device to the post-use device data set hook
        /// </summary>
        /// <returns>error context t</returns>
        public ErrorContext run_post_use_dev_data()
        {
            // An empty index means no device data index was recorded, or it was already reported,
            // so the command is not run and the step passes.
            if (shared_context.custom_dev_data_set_hook_identify == "")
            {
                DInfo("No last device index, do not update!");
                return PASS();
            }

            // Reports the whole device's result, not just the hook's own stage.
            var result = shared_context.is_fail_occurred ? "FAIL" : "PASS";

            lock (LockMgr.Inst.get_custom_data_lock)
            {
               
                // The quotes are stripped from the index so it stays a single quoted argument. For
                // example, index ab"c with a FAIL result gives: finishcmd "abc" "FAIL".
                string cmd = dev_data_set_cmd + " \"" + (shared_context.custom_dev_data_set_hook_identify ?? "").Replace("\"", "") + "\" \"" + result + "\"";
                int ret = win_cmd.run(cmd, -1);
                if (ret != 0)
                {
                    return ERROR((int)ErrorCode.CALL_DEV_DATA_HOOK_FAIL, msg: "run_post_use_dev_data");
                }

                // Cleared only after exit code 0. On failure the index stays set and the error is
                // returned.
                shared_context.custom_dev_data_set_hook_identify = "";
            }

            DInfo("Call post-use device data set hook success !");
            return PASS();
        }

        /// <summary>
        /// Report the test result of the last device to the post-use custom bin hook
        /// </summary>
        /// <returns>error context t</returns>
        public ErrorContext run_post_use_custom_bin()
        {
            // Same skip rule as run_post_use_dev_data, applied to the custom bin index.
            if (shared_context.custom_bin_hook_identify == "")
            {
                DInfo("No last device index, do not update!");
                return PASS();
            }
            string result = shared_context.is_fail_occurred ? "FAIL" : "PASS";
            lock (LockMgr.Inst.get_custom_data_lock )
            {
                // Same argument layout: the quote-stripped index, then PASS or FAIL.
                string cmd = custom_bin_cmd + " \"" + (shared_context.custom_bin_hook_identify ?? "").Replace("\"", "") + "\" \"" + result + "\"";
                int ret = win_cmd.run(cmd, -1);
                if (ret != 0)
                {
                    return ERROR((int)ErrorCode.CALL_CUSTOM_BIN_HOOK_FAIL, msg: "run_post_use_custom_bin");
                }

                // Cleared under the lock so another task using the same lock cannot report it
                // twice.
                shared_context.custom_bin_hook_identify = "";
            }

            DInfo("Call post-use custom bin hook success !");
            return PASS();
        }

    }
}    // End: namespace Belrelin.GUI
