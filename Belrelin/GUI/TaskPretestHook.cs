/*
 * Runs a configured external command as a pre-test hook and judges it by its exit code.
 * set_parameter reads the command and timeout and builds a PreTestHookAttr with the start
 * timestamps, firmware path and each device's id, barcode, serial number and COM port. run writes
 * that as JSON to a temp file, runs the command with that path and a requested output path, and
 * logs the reply from the output JSON when the file exists. init_runtime_runners and set_parameter
 * must both run before run, which uses the runner and attribute object they create.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using static Belrelin.Common.DataConverter;
using Belrelin.Common;
using System.IO;

namespace Belrelin.GUI
{
    public class TaskPretestHook : GuiUnifiedTestTaskBase
    {
        private IWinCommandRunner cmd_runner;
        private PreTestHookAttr proc_attr;

        public override void init_runtime_runners()
        {
            cmd_runner = new WinCommandRunner(main_logger);
        }

        public override ReturnVar<bool> set_parameter(object setting)
        {
            // setting must be a SettingObjectForUnifiedTask; any other type makes the as-cast null
            // and the next line throws.
            var tool_setting = setting as SettingObjectForUnifiedTask;
            var pre_hook_setting = tool_setting.test.pretest_hook;
            ext_proc_timeout = pre_hook_setting.TaskThreadTimeoutMs;
            ext_proc_cmd = pre_hook_setting.ProcessCommand;

            // A new object on each call, so devices from earlier calls are not carried over.
            proc_attr = new PreTestHookAttr();
            // Year-first fields mean the text order of these stamps matches time order.
            proc_attr.mp_test_start_time = tool_setting.start_click_time.ToString("yyyy_MM_dd_HH_mm_ss");
            MDebug($"mp_test_start_time= {proc_attr.mp_test_start_time}");
            proc_attr.current_task_start_time = tool_setting.test_item_start_time.ToString("yyyy_MM_dd_HH_mm_ss");
            MDebug($"current_task_start_time= {proc_attr.current_task_start_time}");
            // A null firmware path is sent as an empty string.
            proc_attr.atm_file_path = tool_setting.storage.programming.FlashFwPath != null ? tool_setting.storage.programming.FlashFwPath : "";
            MDebug($"atm_file_path= {proc_attr.atm_file_path}");
            foreach (var device in tool_setting.devices.Values)
            {
                PreTestHookAttr.DeviceInfo dev_info = new PreTestHookAttr.DeviceInfo();
                dev_info.board_id = device.device_id;
                dev_info.barcode_text = device.barcode_text;
                MDebug($"barcode_text[{dev_info.board_id}]= " + dev_info.barcode_text);
                dev_info.sn = device.sn;
                MDebug($"sn[{dev_info.board_id}]= " + dev_info.sn);
                dev_info.comport = device.com_port;
                MDebug($"comport[{dev_info.board_id}]= " + dev_info.comport);

                proc_attr.devices.Add(dev_info);
            }

            return FunctionSuccess;
        }

        private int run_ext_proc(string temp_input_path, string request_output_path)
        {
            int ext_proc_exit_code = -1;
            // Each path is quoted so spaces survive; the command is used as given. With command
            // hook.exe the line reads: hook.exe "<input>" "<output>".
            var cmdline = ext_proc_cmd + $" \"{temp_input_path}\" \"{request_output_path}\"";
            MTrace($"Start external process: {cmdline}");
            ext_proc_exit_code = cmd_runner.run(cmdline, ext_proc_timeout);
            MTrace($"Finished external process, exit code: {ext_proc_exit_code}");
            return ext_proc_exit_code;
        }

        public override ReturnVar<bool> run()
        {
            string proc_in_str = JsonConvert.SerializeObject(proc_attr, Formatting.Indented);
            MTrace($"Temp input: \n{proc_in_str}\n");
            UniqueTempFilePath proc_in_temp_file = EnhanceFile.WriteAllTextToTempFile(proc_in_str, ".json");
            MTrace($"Temp input path: {proc_in_temp_file.Path}");

            if (proc_in_temp_file == null)
            {
                return new ReturnVar<bool>
                {
                    ret = false,
                    msg = "Can't create input temp file"
                };
            }

            // Only a path is reserved here; this code reads the file only if the process created
            // it.
            UniqueTempFilePath proc_out_temp_file = EnhanceFile.GetAutoDeleteTempFileName(".json");
            MTrace($"Request output path: {proc_out_temp_file.Path}");

            MTrace("Start external process");
            ext_proc_exit_code = run_ext_proc(proc_in_temp_file.Path, proc_out_temp_file.Path);
            MTrace("Finished external process");

            // Only exit code 0 passes, as pass_exit_code holds just that value; exit code 1 fails.
            var proc_ret_ok = pass_exit_code.Contains(ext_proc_exit_code);
            MTrace($"Check request output file exist.");
            // A missing output file is not an error by itself; the result then rests on the exit
            // code alone.
            if (System.IO.File.Exists(proc_out_temp_file.Path))
            {
                // read result
                MTrace($"Request output file exist.");
                var proc_out_str = System.IO.File.ReadAllText(proc_out_temp_file.Path);
                MTrace($"Request output: \n{proc_out_str}\n");

                try
                {
                    var ret_opr = JsonConvert.DeserializeObject<PreTestHookOutput>(proc_out_str);
                    if (proc_ret_ok)
                    {
                        MInfo($"Process reply = " + ret_opr.reply_message);
                    }
                    else
                    {
                        MError($"Process reply = " + ret_opr.reply_message);
                        // On failure the reply is also shown in a message box, which blocks until
                        // dismissed.
                        MessageBox.Show(ret_opr.reply_message);
                    }
                }
                catch
                {
                    // Any exception in the try, including reading reply_message when the file held
                    // JSON null, fails the task even if the exit code passed.
                    var msg = "Decode request output file failed.";
                    MError(msg);
                    return new ReturnVar<bool>
                    {
                        ret = false,
                        msg = msg
                    };
                }
            }

            if (!proc_ret_ok)
            {
                return new ReturnVar<bool>
                {
                    ret = false,
                    msg = "Run external process failed"
                };
            }
            return FunctionSuccess;
        }

        public override Dictionary<ushort, CsvReport> generate_csv_report(string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run)
        {
            // This hook adds no rows to the CSV report.
            return new Dictionary<ushort, CsvReport>();
        }

        string ext_proc_cmd = "";
        int ext_proc_timeout = 0;
        /// <summary>
        /// Exit codes counted as success.
        /// </summary>
        List<int> pass_exit_code = new List<int> { 0 };
        /// <summary>
        /// Holds the exit code of the latest run; -1 before any run.
        /// </summary>
        int ext_proc_exit_code = -1;
    }
}
