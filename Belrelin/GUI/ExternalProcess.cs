/*
 * Runs one configured external command for a device as a test step and turns its exit code and
 * optional JSON reply into a result. set_parameter reads slot index_of_external from the test
 * settings and gathers device and flash details; run writes them to a temporary JSON file,
 * optionally frees the device's UART, runs the command with that file and a requested output path
 * as arguments, then reopens the UART. Exit code 0 passes, 1 passes but stops the following tests
 * via next_action, and any other code fails. generate_csv_report reads the exit code and output
 * path that run leaves in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using Belrelin.XML;
using Belrelin.Lib;
using Belrelin.Common;
using System.Diagnostics;
using System.Runtime.CompilerServices;
namespace Belrelin.GUI
{
    [MpGuiTask(GuiTestItemName.ExternalProcess, ItemTopic.ExternalProcess, new string[] { })]
    [GuiOptionHider(typeof(GuiOptionHider))]
    public class ExternalProcess : ForMPItemCollectionTask
    {
        // Codes follow declaration order from SUCCESS = 0, so EXCEEDS_MAX_TASK_COUNTS is 1 and
        // RUN_TASK_PROC_FAIL is 6; each is cast to int for ERROR, so reordering them changes the
        // reported numbers.
        [ErrorCodeForTestItem(GuiTestItemName.ExternalProcess)]
        public enum ErrorCode
        {
            SUCCESS = 0,//必须有0是success
            EXCEEDS_MAX_TASK_COUNTS,
            CREATE_INPUT_FILE_FAIL,
            CLOSE_UART_FAILED,
            REOPEN_UART_FAILED,
            DECODE_OUTPUT_FILE_FAIL,
            RUN_TASK_PROC_FAIL
        }
        protected SharedContext shared_context;

        // Created in init_runtime_runners with the device logger; run_ext_proc calls it, so
        // init_runtime_runners must run before run.
        private IWinCommandRunner cmd_runner;
        // Selects which ExtProc slot this instance runs and which shared lock it uses; set it
        // through set_index_of_external so the lock entry exists.
        public int index_of_external = 0;
        private string command_ext_proc = "";
        private bool ext_proc_need_UART = false;
        private bool need_call_by_sequential = false;
        private ExtProcAttr ext_proc_attr_xml;
        // Upper bound that set_parameter checks index_of_external against with a strict
        // greater-than, so an index equal to it still passes the check.
        public static int MAX_EXTERNAL_PROC_TASK=5;
        // Static, so all instances share one lock object per slot index; with
        // need_call_by_sequential set, runs of the same slot on different devices wait for each
        // other, while different slots still run side by side.
        private static Dictionary<int, object> ext_proc_lock=new Dictionary<int, object>();
        // An exit code in pass_exit_code passes; one in skip_exit_code also passes but makes
        // next_action return Terminate; any other code fails, e.g. 2 gives RUN_TASK_PROC_FAIL.
        private List<int> pass_exit_code = new List<int>() { 0 };
        private List<int> skip_exit_code = new List<int>() { 1 };

        private ushort device_id;
        // Set in run before the process starts and read again in generate_csv_report; stays null
        // if run never got that far, such as after a failed set_parameter or a failed input file.
        private UniqueTempFilePath request_output_path;

        // Set in set_parameter from the task timeout minus the configured kill time and logged as
        // milliseconds, e.g. 30000 minus 5000 gives 25000.
        private int ext_proc_timeout = 0;
        // Stays -1 until run_ext_proc returns; the report writes this value, so a set_parameter
        // failure shows -1 in the exit code column.
        private int ext_proc_exit_code = -1;
        public override void set_shared_context(SharedContext shared_context)
        {
            this.shared_context = shared_context;
        }

        public override void init_runtime_runners()
        {
            cmd_runner = new WinCommandRunner(device_logger);
        }

        // Call before run: the slot lock is added only on the first call for an index, so every
        // instance with the same index gets the same lock object.
        public void set_index_of_external(int index)
        {
            index_of_external = index;
            if (!ext_proc_lock.ContainsKey(index))
            {
                ext_proc_lock.Add(index, new object());
            }
        }

        public override ErrorContext set_parameter(Object setting)
        {
            if(index_of_external> MAX_EXTERNAL_PROC_TASK)
            {
                return ERROR((int)ErrorCode.EXCEEDS_MAX_TASK_COUNTS);
            }
            // The as cast yields null for any other type, and the later dereference then throws,
            // which run_for_MPItemCollection turns into UNEXPECTED_EXCEPTION.
            SettingObjectForParallelTask new_setting = setting as SettingObjectForParallelTask;
            ext_proc_timeout=(int)(mp_thread_timeout - GuiXmlSetting.Inst.external_test_kill_process_time);
            ExternalProcessSetting one_ExtProc = new_setting.test.ExtProc[index_of_external];
            command_ext_proc = one_ExtProc.ProcessCommand;
            DDebug("command_ext_proc= "+ command_ext_proc);
            device_id = new_setting.runtime.device.device_id;
            DDebug(string.Format("device_id= {0}", device_id));
            ext_proc_need_UART = one_ExtProc.ExtProcNeedUart;
            DDebug(string.Format("ext_proc_need_UART= {0}", ext_proc_need_UART));
            need_call_by_sequential = one_ExtProc.IsNeedSequential;
            DDebug("need_call_by_sequential= "+ need_call_by_sequential);

            ext_proc_attr_xml = new ExtProcAttr();
            //启动测试按钮时打开flash的时间
            ext_proc_attr_xml.mp_test_start_time = new_setting.start_click_time.ToString("yyyy_MM_dd_hh_mm_ss"); ;
            DDebug("mp_test_start_time= " + ext_proc_attr_xml.mp_test_start_time);
            //本单测项开始的时间
            ext_proc_attr_xml.current_task_start_time = new_setting.test_item_start_time.ToString("yyyy_MM_dd_hh_mm_ss"); ;
            DDebug("current_task_start_time= " + ext_proc_attr_xml.current_task_start_time);
            ext_proc_attr_xml.comport = new_setting.runtime.device.com_port;
            DDebug(string.Format("comport= {0}", ext_proc_attr_xml.comport));
            ext_proc_attr_xml.sn = new_setting.runtime.device.sn;
            DDebug("sn= " + ext_proc_attr_xml.sn);
            ext_proc_attr_xml.barcode_text = new_setting.runtime.device.barcode_text;
            DDebug("barcode_text= " + ext_proc_attr_xml.barcode_text);
            // Reverses a clone so the device's stored array keeps its order; bytes 01 02 03 04 05
            // 06 become the text 060504030201. With no address, bd_address keeps its default.
            if (new_setting.runtime.device.current_BD_address!=null)
            {
                byte[] reverseArray = (byte[])new_setting.runtime.device.current_BD_address.Clone(); ;
                Array.Reverse(reverseArray);
                ext_proc_attr_xml.bd_address = BitConverter.ToString(reverseArray).Replace("-", string.Empty);
            }            
            DDebug("bd_address= " + ext_proc_attr_xml.bd_address);
            ext_proc_attr_xml.atm_file_path = new_setting.storage.programming.FlashFwPath;
            DDebug("atm_file_path= " + ext_proc_attr_xml.atm_file_path);
            // board_id carries device_id into the JSON input for the external process.
            ext_proc_attr_xml.board_id = device_id;
            return PASS();
        }

        // Builds the command line by appending both paths in double quotes, e.g. command tool.exe
        // with paths a.json and b.json gives tool.exe "a.json" "b.json". In sequential mode the
        // lock is held across the whole call, so another device on the same slot starts only after
        // this call returns.
        private int run_ext_proc(string temp_input_path, string request_output_path)
        {
            int exit_code = -1;
            string parm = command_ext_proc + " \"" + temp_input_path + "\"" + " \"" + request_output_path + "\"";
            DTrace("Start external process: [" + parm + "], timeout: " + String.Format("{0} ms", ext_proc_timeout));

            if (need_call_by_sequential)
            {
                lock (ext_proc_lock[index_of_external])
                {
                    exit_code = cmd_runner.run(parm, ext_proc_timeout);
                }
            }
            else
            {
                exit_code = cmd_runner.run(parm,ext_proc_timeout);
            }

            DTrace(String.Format("Finished external process, exit code: {0}", exit_code));
            return exit_code;
        }


        public override ErrorContext run()
        {
            // Serializes the attribute object built in set_parameter as indented JSON;
            // set_parameter must have passed first, which run_for_MPItemCollection ensures by
            // skipping run otherwise.
            string temp_inputs = JsonConvert.SerializeObject(ext_proc_attr_xml, Formatting.Indented);
            DTrace("Temp input: \n" + temp_inputs + "\n");
            UniqueTempFilePath temp_input_path = EnhanceFile.WriteAllTextToTempFile(temp_inputs, ".json");
            DTrace("Temp input path: " + temp_input_path?.Path);
            // The log line before this uses ?. so a null path logs as empty instead of throwing;
            // the null check then stops the task.
            if (temp_input_path == null)
            {
                return ERROR((int)ErrorCode.CREATE_INPUT_FILE_FAIL);
            }

            // Assigned before the UART handling so the report step can still look for the file
            // when a later step fails; this code only checks afterward whether the process created
            // it.
            request_output_path = EnhanceFile.GetAutoDeleteTempFileName(".json");
            DTrace("Request output path: " + request_output_path.Path);

            if (ext_proc_need_UART)
            {
                DTrace("Close UART comport");


                // Any return other than 1 counts as failure; returning here skips the process
                // entirely, so ext_proc_exit_code stays as it was.
                if (AtmMeasure.Atm_CloseUartComport(device_id) != 1)
                {
                    return ERROR((int)ErrorCode.CLOSE_UART_FAILED);
                }

                DTrace("Close UART comport finished");
            }

            DTrace("Start external process");
            ext_proc_exit_code = run_ext_proc(temp_input_path.Path, request_output_path.Path);
            DTrace("Finished external process");
            // Reopening happens before the exit code is judged, and a reopen failure returns
            // REOPEN_UART_FAILED whatever the process result was.
            if (ext_proc_need_UART)
            {
                DTrace("Reopen UART comport");
                if (AtmMeasure.Atm_ReOpenUartComport(device_id) != 1)
                {
                    return ERROR((int)ErrorCode.REOPEN_UART_FAILED);
                }
                DTrace("Reopen UART comport finished");
            }

            // True only when the code is in neither list; e.g. 0 or 1 give false, 2 or -1 give
            // true.
            bool is_task_test_result_fail = (skip_exit_code.Contains(ext_proc_exit_code) == false
                && pass_exit_code.Contains(ext_proc_exit_code) == false);
            DTrace("Check request output file exist.");
            // A missing output file is not an error, and the result then rests on the exit code
            // alone. A present file that fails to parse returns DECODE_OUTPUT_FILE_FAIL even when
            // the exit code passed; a file holding only JSON null also lands in the catch once
            // reply_message is read.
            if (File.Exists(request_output_path.Path))
            {
                DTrace("Request output file exist.");
                var request_output = File.ReadAllText(request_output_path.Path);
                DTrace("Request output: \n" + request_output + "\n");
                try
                {
                    ExtProcOutput jsonObject = JsonConvert.DeserializeObject<ExtProcOutput>(request_output);
                    // The reply is logged at Info on success and at Error on failure; it does not
                    // change the result.
                    if (is_task_test_result_fail == false)
                    {
                        DInfo("Process reply = " + jsonObject.reply_message);
                    }
                    else
                    {
                        DError("Process reply = " + jsonObject.reply_message);
                    }

                }
                catch
                {
                    return ERROR((int)ErrorCode.DECODE_OUTPUT_FILE_FAIL);
                }
            }
            if (is_task_test_result_fail)
            {
                return ERROR((int)ErrorCode.RUN_TASK_PROC_FAIL);
            }
            return PASS();
        }
        /// <summary>
        /// 需要的log topic: 固定2个数组
        /// needed_log_topics[0] --- 需要打上的log topics: pass, fail
        /// needed_log_topics[1] --- ext_proc_exit_code
        /// 额外的就是写在用户自定义的 process_output_log_topics
        /// 要求TC写这些json的topic全部都要存在输出中的request output  (参考MpPSiteFile_Moonstone里面的request output)
        /// </summary>
        public override CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run)
        {
            // Column 0 gets pass or fail, column 1 the exit code, and each later column the
            // same-named key from the output file, or an empty string when the file or key is
            // missing. Every topic in needed_log_topics gets an entry, which
            // handle_csv_report_result requires.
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
            csv_report[needed_log_topics[1]] = ext_proc_exit_code.ToString();
            if (needed_log_topics.Length > 2)
            {
                Dictionary<string, string> jsonObject = null;
                if (request_output_path != null && File.Exists(request_output_path.Path))
                {
                    var request_output = File.ReadAllText(request_output_path.Path);
                    // The whole file must deserialize as string-to-string; a nested object or
                    // array value makes this throw, and the exception leaves through
                    // run_for_MPItemCollection's catch as UNEXPECTED_EXCEPTION.
                    jsonObject = JsonConvert.DeserializeObject < Dictionary<string, string>>(request_output);
                }
                for (int i = 2; i < needed_log_topics.Length; i++)
                {
                    if (jsonObject == null || jsonObject.ContainsKey(needed_log_topics[i]) == false)
                    {
                        csv_report[needed_log_topics[i]] = "";
                    }
                    else
                    {
                        csv_report[needed_log_topics[i]] = jsonObject[needed_log_topics[i]];
                    }

                }
            }

            return PASS_WITH_REPORT(csv_report);
        }

        public override NextActionOfTask next_action()
        {
            // Exit code 1 stops the tests that follow; run_for_MPItemCollection only logs this and
            // still returns PASS.
            if (skip_exit_code.Contains(ext_proc_exit_code))
            {
                return NextActionOfTask.Terminate;
            }
            return base.next_action();
        }

        // Hides the ExtProc slots numbered above external_test_count and turns their IsTest off,
        // e.g. a count of 3 hides ExtProc4 and ExtProc5, and a count of 0 hides all five.
        public class GuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                //隐藏gui选项
                if (GuiSetting.Inst.external_test_count<5)
                {
                    MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "ExtProc5");
                    MPSetting.Inst.test.ExtProc5.IsTest = false;
                }
                if (GuiSetting.Inst.external_test_count < 4)
                {
                    MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "ExtProc4");
                    MPSetting.Inst.test.ExtProc4.IsTest = false;
                }
                if (GuiSetting.Inst.external_test_count < 3)
                {
                    MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "ExtProc3");
                    MPSetting.Inst.test.ExtProc3.IsTest = false;
                    
                }
                if (GuiSetting.Inst.external_test_count < 2)
                {
                    MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "ExtProc2");
                    MPSetting.Inst.test.ExtProc2.IsTest = false;
                    
                }
                if (GuiSetting.Inst.external_test_count < 1)
                {
                    MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "ExtProc1");
                    MPSetting.Inst.test.ExtProc1.IsTest = false;
                    
                }
            }
        }
    }
}
