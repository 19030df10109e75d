/*
 * Runs a helper executable as a child process and talks to it in JSON, one message per line:
 * requests go to its standard input, and a background thread reads its standard output. send_task
 * writes a numbered task, then polls until the reader thread sees the runner-finished message and
 * returns the result taken from the run-finished message, so each task call blocks. Current
 * measurement uses this: after the start task, report_current events are stored with their arrival
 * time, and get_current averages the newest of them. open_assistant_process must run before any
 * task, and stop ends both the helper and the reader thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RennoDor
{
    public class MpToolAssistantProcess
    {
        static MpToolAssistantProcess g_instance;
        /// <summary>
        /// One current reading, with its arrival time in whole milliseconds since
        /// start_measure_current.
        /// </summary>
        class CurrentInfo
        {
            public int timimg;
            public float current;

            public override string ToString()
            {
                return string.Format("timing: {0}, current {1}", timimg, current);
            }
        }
        private DateTime time_start_measure_current = DateTime.Now;
        List<CurrentInfo> current_reports = new List<CurrentInfo>();

        /// <summary>
        /// Runs on the reader thread. The timing is taken on arrival here rather than from the
        /// message, so stored timings never decrease.
        /// </summary>
        void event_report_current(string json_str)
        { 
            var evt = Newtonsoft.Json.JsonConvert.DeserializeObject<MpToolAssistant.TaskEvent<MpToolAssistant.CurrentReport>>(json_str);

            var timing_msec = (DateTime.Now - time_start_measure_current).TotalMilliseconds;
            current_reports.Add(new CurrentInfo() { timimg = (int)Math.Round(timing_msec), current = evt.context.current });
        } 
        
        /// <summary>
        /// Clears old readings and resets the time origin before sending, then sends the connect
        /// task and the start task, each waiting for the helper to finish it. Range and resolution
        /// are sent as text with four decimals, so 0.1 becomes "0.1000".
        /// </summary>
        public void start_measure_current(string address, float range, float resolution)
        {
            current_reports.Clear();
            time_start_measure_current = DateTime.Now;
            send_task("mp_tool_assistant.connect_ks34465a", address);
            send_task("mp_tool_assistant.start_report_current", range.ToString("0.0000"), resolution.ToString("0.0000"));
        }

        /// <summary>
        /// Averages the readings that arrived in the last avg_by_msec milliseconds, walking back
        /// from the newest and stopping at the first older one. For example, at 5000 ms with
        /// avg_by_msec 1000 the cutoff is 4000: readings at 4900 and 4100 count, and one at 3900
        /// ends the loop. With no reading in range the result is 0.
        /// </summary>
        public float get_current(int avg_by_msec)
        { 
            var timing_msec = (int)Math.Round((DateTime.Now - time_start_measure_current).TotalMilliseconds);
            var start_stime = timing_msec - avg_by_msec;

            int sum_count = 0;
            float sum_current = 0;

            for (int i=current_reports.Count-1; i>=0; i--)
            {
                if (current_reports[i].timimg < start_stime)
                    break;

                sum_count++;
                sum_current += current_reports[i].current;
            }

            return sum_count != 0 ? (sum_current / sum_count) : 0;
        }

        public void stop_measure_current()
        {
            send_task("mp_tool_assistant.stop_report_current");
        }

        Process proc = null;

        Thread thread_catch_output = null;
        bool is_running_thread_catch_output = false;

        int last_task_index=0;
        bool is_task_running = false;
        bool task_finished_result = false;
        private MpToolAssistantProcess() { }
        public static MpToolAssistantProcess Inst
        {
            get
            {
                if (g_instance == null)
                    g_instance = new MpToolAssistantProcess();
                return g_instance;
            }
        }

        public void kill_all_process(string exe_name)
        {
            // Quotes are removed so the name can be wrapped in quotes on the command line; a null
            // name becomes empty.
            var safe_exe_name = (exe_name ?? "").Replace("\"", "");
            try
            {
                using (var p_kill = new Process())
                {
                    p_kill.StartInfo = new ProcessStartInfo()
                    { 
                        FileName = "taskkill",
                        CreateNoWindow=true,
                        WindowStyle = ProcessWindowStyle.Hidden,    
                        Arguments = "/F /IM \"" + safe_exe_name + "\"",
                    };
                    // taskkill /F /IM forcibly ends every process with that image name; if
                    // starting it throws, tskill is tried instead. Each attempt waits up to 60
                    // seconds.
                    p_kill.Start();
                    p_kill.WaitForExit(60000);
                }
            }
            catch
            { 
                // windows 7 
                using (var p_kill = new Process())
                {
                    p_kill.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "tskill",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = "\"" + safe_exe_name + "\" /A /V",
                    };
                    p_kill.Start();
                    p_kill.WaitForExit(60000);
                }

            }
        }

        /// <summary>
        /// Output must be redirected before Start for the reader thread to use StandardOutput.
        /// Error is redirected too and drained in the background, so the stderr pipe never fills.
        /// </summary>
        public void open_assistant_process(string exe_path)
        {
            proc = new Process();
            proc.StartInfo.FileName = exe_path;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;

            proc.Start();
            // With no ErrorDataReceived handler attached, the lines read from standard error are
            // discarded.
            proc.BeginErrorReadLine();

            thread_catch_output = new Thread(got_process_output);
            thread_catch_output.Start();
        }

        /// <summary>
        /// ReadLine blocks until a line arrives and returns null once the helper's output ends; the
        /// short sleep keeps the loop from spinning until stop clears the flag.
        /// </summary>
        private void got_process_output()
        {
            is_running_thread_catch_output = true;

            while (is_running_thread_catch_output)
            {
                string json_str = proc.StandardOutput.ReadLine();
                if (json_str == null)
                    Thread.Sleep(10);
                else
                    decode_receive(json_str);
            }
        }

        /// <summary>
        /// Parses each line twice, first for its type field and then as the type-specific message.
        /// Only task_run_finished, task_runner_finished and task_event change state; the other
        /// types are parsed and dropped. Any exception, such as one from malformed JSON, is
        /// swallowed, so one bad line does not end the reader thread.
        /// </summary>
        private void decode_receive(string json_str)
        {
            try
            {
                var header = Newtonsoft.Json.JsonConvert.DeserializeObject<MpToolAssistant.AssistantMessageBase>(json_str);

                switch (header.type)
                {
                    case "pipe_io":
                        var pipe_io = Newtonsoft.Json.JsonConvert.DeserializeObject<MpToolAssistant.PipeIo>(json_str);
                        break;
                    case "task_init":
                        var init_event = Newtonsoft.Json.JsonConvert.DeserializeObject<MpToolAssistant.TaskEvent<MpToolAssistant.TaskStatusBase>>(json_str);
                        break;
                    case "task_set_param":
                        var param_event = Newtonsoft.Json.JsonConvert.DeserializeObject<MpToolAssistant.TaskEvent<MpToolAssistant.TaskStatusBase>>(json_str);
                        break;
                    case "task_runner_start":
                        var start_runner = Newtonsoft.Json.JsonConvert.DeserializeObject<MpToolAssistant.TaskEvent<MpToolAssistant.TaskStatusBase>>(json_str);
                        break;
                    case "task_run_start":
                        var start_event = Newtonsoft.Json.JsonConvert.DeserializeObject<MpToolAssistant.TaskEvent<MpToolAssistant.TaskStatusBase>>(json_str);
                        break;
                    case "task_run_finished":
                        var finished_event = Newtonsoft.Json.JsonConvert.DeserializeObject<MpToolAssistant.TaskEvent<MpToolAssistant.TaskFinished>>(json_str);
                        // Records the result for wait_task_finished; this message must arrive
                        // before task_runner_finished, which ends the wait.
                        task_finished_result = finished_event.context.ret;
                        break;
                    case "task_runner_finished":
                        var finished_runner = Newtonsoft.Json.JsonConvert.DeserializeObject<MpToolAssistant.TaskEvent<MpToolAssistant.TaskStatusBase>>(json_str);
                        is_task_running = false;
                        break;
                    case "task_event":
                        var custom_event = Newtonsoft.Json.JsonConvert.DeserializeObject<MpToolAssistant.TaskEvent<MpToolAssistant.TaskEventContextBase>>(json_str);
                        if (custom_event.context.name != null)
                            decode_task_event(custom_event.context.name, json_str);
                        break;
                }
            }
            catch
            { 

            }
        }

        private void decode_task_event(string event_name, string json_str)
        {
            // Only report_current is acted on; other event names are ignored.
            switch (event_name)
            {
                case "report_current":
                    event_report_current(json_str);
                    break;
            }

        }

        private bool send_exit()
        {
            MpToolAssistant.AssistantMessageBase msg = new MpToolAssistant.AssistantMessageBase();
            msg.type = "exit";
            return send(msg);
        }

        private bool send_task(string task_name, params string[] args)
        {
            // The flag is set before writing, so a task_runner_finished that arrives quickly
            // clears it after this point rather than being overwritten.
            is_task_running = true;

            last_task_index++;
            MpToolAssistant.TaskSend task_msg = new MpToolAssistant.TaskSend();
            task_msg.type = "task";
            task_msg.name = task_name;
            task_msg.task_index = last_task_index;
            task_msg.args = args;

            if (!send(task_msg))
            {
                is_task_running = false;
                return false;
            }

            return wait_task_finished(task_msg.task_index);
        }

        private bool send(MpToolAssistant.AssistantMessageBase msg)
        {
            // Newtonsoft serializes without indentation by default, so each message is exactly one
            // line of input.
            var json_str = Newtonsoft.Json.JsonConvert.SerializeObject(msg);
            proc.StandardInput.WriteLine(json_str);
            return true;
        }

        private bool wait_task_finished(int task_index)
        {
            // Polls every 30 ms, with no time limit, until the reader thread clears the flag on
            // task_runner_finished.
            while (is_task_running)
            {
                Thread.Sleep(30);
            }

            return task_finished_result;
        }

        /// <summary>
        /// Sends exit without waiting for a reply and clears the reader flag. It then gives the
        /// helper one second to exit before killing it, and joins the reader, which leaves its loop
        /// once output ends and the flag is false.
        /// </summary>
        public void stop()
        {
            if (proc == null)
                return;
            send_exit();
            is_running_thread_catch_output = false;

            if (!proc.WaitForExit(1000))
            {
                proc.Kill();
            }
            thread_catch_output.Join();
        }
    }
}
