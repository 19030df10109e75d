/*
 * Reads LNA/TIA calibration results from the device through the CLib native wrapper and stores the
 * raw bytes in the shared context. The attributes register the task. The nested classes hide its
 * option, report whether it is enabled from the setting's IsTest flag, and supply its single log
 * topic. The call order is set_shared_context, then set_parameter to capture the device id, then
 * run, then generate_csv_report.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using static Belrelin.GUI.ErrorContext;

namespace Belrelin.GUI
{
    [MpGuiTask(GuiTestItemName.ReadLnaTiaCaliResult, ItemTopic.ReadLnaTiaCaliResult, typeof(LogTopicProvider))]
    [GuiOptionHider((typeof(GuiOptionHider)))]
    [TaskEnableChecker((typeof(TaskEnableChecker)))]
    public class TaskReadLnaTiaCaliResult : ForMPItemCollectionTask
    {
        /// <summary>
        /// run writes the calibration bytes here, so set_shared_context has to be called before
        /// run.
        /// </summary>
        protected SharedContext shared_context;
        ushort device_id = 0;

        public override void set_shared_context(SharedContext shared_context)
        {
            this.shared_context = shared_context;
        }

        [ErrorCodeForTestItem(GuiTestItemName.ReadLnaTiaCaliResult)]
        public enum ErrorCode
        {
            SUCCESS,
            READ_REGISTER_FAIL,
        }

        public class GuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                // The option is hidden and its IsTest is forced to false, so TaskEnableChecker
                // then reports the task as disabled.
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, nameof(MPSetting.Inst.test.read_lna_tia_cali_result));
                MPSetting.Inst.test.read_lna_tia_cali_result.IsTest = false;
            }
        }

        public class TaskEnableChecker : ITaskEnableChecker
        {
            public bool is_enabled()
            {
                return MPSetting.Inst.test.read_lna_tia_cali_result.IsTest;
            }
        }

        public class LogTopicProvider : ILogTopicProvider
        {
            public string[] get_log_topics()
            {
                return new string[] { ItemTopic.ReadLnaTiaCaliResult.GetDescription() };
            }
        }

        public override void init_runtime_runners()
        {
        }

        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            return true;
        }

        public override ErrorContext set_parameter(object setting)
        {
            var setting_cast = setting as SettingObjectForParallelTask;
            // The device id stays 0 until set_parameter copies it from the parallel-task setting's
            // runtime device.
            device_id = setting_cast.runtime.device.device_id;
            return PASS();
        }

        public override ErrorContext run()
        {
            var temp_file = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            DTrace($"Call {nameof(CLib.read_lna_tia_cali_result)}");
            // The library writes its result to the temporary path. If the call returns false,
            // shared_context is left unchanged.
            if (!DIMgr.get<CLib>().read_lna_tia_cali_result(device_id, temp_file.Path))
                return ERROR(ErrorCode.READ_REGISTER_FAIL);

            // The whole file content, of any length, becomes the stored result.
            var data = File.ReadAllBytes(temp_file.Path);
            shared_context.lna_tia_cali_result = data;

            return PASS();
        }

        public override CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run)
        {
            CsvReportContext ctx = new CsvReportContext();
            // Only the first requested topic is filled in, with "fail" if either stage failed and
            // "pass" otherwise. The report itself is still returned through PASS_WITH_REPORT.
            if (ret_set_param.is_fail || ret_run.is_fail)
            {
                ctx[needed_log_topics[0]] = "fail";
            }
            else
            {
                ctx[needed_log_topics[0]] = "pass";
            }
            return PASS_WITH_REPORT(ctx);
        }
    }
}
