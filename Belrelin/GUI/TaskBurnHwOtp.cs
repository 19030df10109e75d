/*
 * Burns the configured hardware OTP indexes into one device in a single library call and reports
 * one pass or fail column. set_parameter converts the index list to bytes and copies three log
 * flags and the device id; run passes them with the count to Atm_MpSetOtpAtm33 and treats any
 * return other than 1 as BURN_OTP_FAIL. The task is added only when enabled with a non-empty list
 * and only for the Paris_B0 and Perth chip versions; nested classes hide its option, report
 * whether it is enabled, and supply its single log topic.
 */
using Belrelin.Common;
using System;
using System.Linq;
using Belrelin.Lib;
using Belrelin.DI;
using Belrelin.XML;

namespace Belrelin.GUI
{
    [MpGuiTask(GuiTestItemName.BurnHwOtp, ItemTopic.BurnOtp, typeof(LogTopicProvider))]
    [GuiOptionHider(typeof(GuiOptionHider))]
    [TaskEnableChecker(typeof(TaskEnableChecker))]
    public class TaskBurnHwOtp : ForMPItemCollectionTask
    {
        [ErrorCodeForTestItem(GuiTestItemName.BurnHwOtp)]
        public enum ErrorCode
        {
            SUCCESS = 0,//必须有0是success

            BURN_OTP_FAIL
        }
        protected internal SharedContext shared_context;
        bool is_log_before_burn = false;
        bool is_log_after_burn = false;
        bool is_log_after_reset = false;
        byte[] otp_indexes;
        private ushort device_id;

        public override void set_shared_context(SharedContext shared_context)
        {
            this.shared_context = shared_context;
        }

        public override void init_runtime_runners()
        {
        }
        public override bool is_test_item_need_to_add()
        {
            return MPSetting.Inst.test.burn_hw_otp.IsTest && MPSetting.Inst.test.burn_hw_otp.HwOtp.Count != 0;
        }

        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            if (rom_version != ROM_VERSION.Paris_B0
                && rom_version != ROM_VERSION.Perth)
            {
                return false;
            }
            return base.limited_chip_version(rom_version);
        }

        public override ErrorContext set_parameter(Object setting)
        {
            //自动化工程师写的规格和SetParam的代码写在这里，不要写Run
            SettingObjectForParallelTask new_setting = setting as SettingObjectForParallelTask;


            // Convert.ToByte throws for values outside 0 to 255, and that exception surfaces as
            // UNEXPECTED_EXCEPTION from run_for_MPItemCollection.
            otp_indexes = new_setting.test.burn_hw_otp.HwOtp.Select(Convert.ToByte).ToArray();

            is_log_before_burn = new_setting.test.burn_hw_otp.is_log_before_burn;
            is_log_after_burn = new_setting.test.burn_hw_otp.is_log_after_burn;
            is_log_after_reset = new_setting.test.burn_hw_otp.is_log_after_reset;


            device_id = new_setting.runtime.device.device_id;
            DDebug(string.Format("device_id= {0}", device_id));

            return PASS();
        }

        public override ErrorContext run()
        {
            // is_test_item_need_to_add returns false for an empty list, but run still guards it
            // and passes without touching the device.
            if(otp_indexes.Length==0)
            {
                DInfo("No otp need to update.");
                return PASS();
            }
            // The count is passed as a byte beside the array, e.g. indexes {3, 7} send a count of
            // 2.
            if (AtmMeasure.Atm_MpSetOtpAtm33(device_id, is_log_before_burn, is_log_after_burn, is_log_after_reset, otp_indexes, (byte)otp_indexes.Length) != 1)
            {
                return ERROR((int)ErrorCode.BURN_OTP_FAIL);
            }
            return PASS();
        }
        /// <summary>
        /// 需要的log topic:
        /// needed_log_topics[0] --- 需要打上的log topics: pass, fail
        /// </summary>
        public override CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run)
        {
            // Only column 0 is filled, matching the one topic LogTopicProvider supplies; adding
            // topics there needs entries here, because handle_csv_report_result rejects any topic
            // missing from the map.
            CsvReportContext csv_report = new CsvReportContext();

            // ret_run is null when set_param failed; the || then never reads it.
            if (ret_set_param.is_fail || ret_run.is_fail)
            {
                csv_report[needed_log_topics[0]] = "fail";

            }
            else
            {
                csv_report[needed_log_topics[0]] = "pass";
            }
            return PASS_WITH_REPORT(csv_report);

        }


        public class GuiOptionHider : IGuiOptionHider
        {
            /// <summary>
            /// Hides the option without any condition and clears IsTest.
            /// </summary>
            public void hide()
            {
                //隐藏gui选项
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "burn_hw_otp");
                MPSetting.Inst.test.burn_hw_otp.IsTest = false;
            }
        }
        public class TaskEnableChecker : ITaskEnableChecker
        {
            public bool is_enabled()
            {



                // Checks only IsTest, unlike is_test_item_need_to_add, which also requires a
                // non-empty list.
                return MPSetting.Inst.test.burn_hw_otp.IsTest;
            }
        }

        public class LogTopicProvider : ILogTopicProvider
        {
            public string[] get_log_topics()
            {
                return new string[]
                {
                    ItemTopic.BurnOtp.ToString(),
                };
            }
        }
    }
}
