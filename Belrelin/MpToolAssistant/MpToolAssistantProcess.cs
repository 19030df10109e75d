/*
 * Drives a helper process over its standard input and output with one JSON object per line.
 * open_assistant_process starts the helper and a reader thread; send_task writes a task message
 * and blocks its caller until the reader thread sees the runner-finished message, then returns the
 * result stored from the run-finished message. The fields is_task_running and task_finished_result
 * are the only link between the two threads. Current readings from the helper are timestamped into
 * a list that get_current averages over a trailing window, and stop sends an exit message and
 * tears down the process and the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace Belrelin.MpToolAssistant
{
    /// <summary>
    /// Context of a task_run_finished message; ret becomes the value send_task returns.
    /// </summary>
    public class TaskFinished : TaskStatusBase
    {
        public bool ret = false;
    }
    public class TaskStatusBase
    {
        public int task_index;
    }
    /// <summary>
    /// Context of a report_current task event, carrying one reading.
    /// </summary>
    public class CurrentReport : TaskEventContextBase
    {
        public float current = 0;
    }

    public class TaskEventContextBase
    {
        public String name;
    }

    /// <summary>
    /// Incoming message whose context field is decoded as T, the class chosen from the type string.
    /// </summary>
    public class TaskEvent<T> : AssistantMessageBase
    {
        public T context;
    } // TaskEvent

    /// <summary>
    /// Outgoing task request; task_index counts up from 1 across send_task calls.
    /// </summary>
    public class TaskSend : AssistantMessageBase
    {
        public String name;
        public int task_index;
        public String[] args;

    } // TaskSend

    public class PipeIo : AssistantMessageBase
    {
        public String action;
    } // PipeIo

    /// <summary>
    /// Every message carries a type string, which decode_receive reads first to pick the concrete
    /// class.
    /// </summary>
    public class AssistantMessageBase
    {
        public string type;
    }

    // The external process run TaskRunner for mp tool
    public class MpToolAssistantProcess
    {
        /// <summary>
        /// One shared instance through Inst, built on first use without locking.
        /// </summary>
        private MpToolAssistantProcess() { }

        static MpToolAssistantProcess g_instance = null;
        public static MpToolAssistantProcess Inst
        {
            get
            {
                if (g_instance == null)
                {
                    g_instance = new MpToolAssistantProcess();
                }
                return g_instance;
            } // get
        } // Inst

        // Normal, use taskkill, forceful termination of processes is faster
        // Special, use tskill
        public void kill_all_process(string exe_name)
        {
            // Double quotes are stripped because the name goes inside quotes on the command line;
            // null becomes an empty name.
            string safe_name = (exe_name ?? "").Replace("\"", "");
            // taskkill and tskill are Windows commands; elsewhere there is nothing to run.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "taskkill",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = $"/F /IM \"{safe_name}\"",
                    };
                    process.Start();
                    // Waits at most 60 seconds and ignores the exit code, so tskill runs only when
                    // starting taskkill throws.
                    process.WaitForExit(60000);
                }
            } // try
            catch
            {
                // Use tskill if taskkill fails
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "tskill",
                        Arguments = $"\"{safe_name}\" /A /V",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    };
                    process.Start();
                    process.WaitForExit(60000);
                }
            }
        } // kill_all_process

        Process proc = null;
        public void open_assistant_process(string exe_path)
        {
            proc = new Process();
            proc.StartInfo.FileName = exe_path;
            // Redirecting the standard streams requires UseShellExecute to be false.
            proc.StartInfo.UseShellExecute = false; // must
            proc.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
            proc.StartInfo.RedirectStandardInput = true; //  MtaApi
            proc.StartInfo.RedirectStandardOutput = true; //  MtaApi
            proc.StartInfo.RedirectStandardError = true; // MtaApi
            proc.Start();
            // stderr is drained in the background, so a helper that writes much there never blocks.
            proc.BeginErrorReadLine();

            // The reader thread must run before any send_task call, since only it clears
            // is_task_running.
            thread_catch_output = new Thread(got_process_output);
            thread_catch_output.Start();
        } // open_assistant_process

        Thread thread_catch_output = null;
        bool is_running_thread_catch_output = false;
        private void got_process_output()
        {
            is_running_thread_catch_output = true;
            while (is_running_thread_catch_output)
            {
                // ReadLine blocks until a line or the end of the stream; null means the stream
                // ended, and the loop keeps polling every 10 ms until stop clears the flag.
                string output_message = proc.StandardOutput.ReadLine();
                if (output_message == null)
                {
                    Thread.Sleep(10);
                    continue;
                }
                decode_receive(output_message);
            } // while
        } // got_process_output

        private void decode_receive(string json_str)
        {
            try
            {
                // Parsed twice, first as the base class to read type, then as the concrete
                // message. Types other than task_run_finished, task_runner_finished and task_event
                // are parsed and dropped, and any parse error or null context is swallowed,
                // leaving the flags unchanged.
                AssistantMessageBase msg_base = JsonConvert.DeserializeObject<AssistantMessageBase>(json_str);

                switch (msg_base.type)
                {
                    case "pipe_io":
                        var msg_pipe_io = JsonConvert.DeserializeObject<PipeIo>(json_str);
                        break;

                    case "task_runner_start":
                        var msg_task_runner_start = JsonConvert.DeserializeObject<TaskEvent<TaskStatusBase>>(json_str);
                        break;

                    case "task_init":
                        var msg_task_init = JsonConvert.DeserializeObject<TaskEvent<TaskStatusBase>>(json_str);
                        break;

                    case "task_set_param":
                        var msg_task_set_param = JsonConvert.DeserializeObject<TaskEvent<TaskStatusBase>>(json_str);
                        break;

                    case "task_run_start":
                        var msg_task_run_start = JsonConvert.DeserializeObject<TaskEvent<TaskStatusBase>>(json_str);
                        break;

                    case "task_run_finished":
                        var msg_task_run_finished = JsonConvert.DeserializeObject<TaskEvent<TaskFinished>>(json_str);
                        // If this arrives before task_runner_finished, wait_task_finished returns
                        // it; otherwise the value from an earlier task is returned.
                        task_finished_result = msg_task_run_finished.context.ret;

                        break;

                    case "task_runner_finished":
                        var msg_task_runner_finished = JsonConvert.DeserializeObject<TaskEvent<TaskStatusBase>>(json_str);
                        // Releases the caller blocked in wait_task_finished.
                        is_task_running = false;
                        break;

                    case "task_event":
                        var msg_task_event = JsonConvert.DeserializeObject<TaskEvent<TaskEventContextBase>>(json_str);
                        if (msg_task_event.context.name != null)
                        {
                            decode_task_event(msg_task_event.context.name, json_str);
                        } // if

                        break;
                } // switch
            } // try 
            catch
            {
            }
        } // decode_receive

        private void decode_task_event(string event_name, string json_str)
        {
            switch (event_name)
            {
                case "report_current":
                    event_report_current(json_str);
                    break;
            } // switch
        } // decode_task_event

        DateTime time_start_measure_current = DateTime.Now;
        class CurrentInfo
        {
            public int timimg;
            public float current;

            public override string ToString()
            {
                return string.Format("timing: {0}, current {1}", timimg, current);
            }
        } // CurrentInfo

        /// <summary>
        /// Readings in arrival order, each timed in milliseconds since start_measure_current, so
        /// timings do not decrease between resets.
        /// </summary>
        List<CurrentInfo> current_reports = new List<CurrentInfo>();
        private void event_report_current(string json_str)
        {
            var te = JsonConvert.DeserializeObject<TaskEvent<CurrentReport>>(json_str);

            var delta_time = DateTime.Now - time_start_measure_current;
            // The reader thread adds while get_current reads, so both hold the list's lock.
            lock (current_reports) current_reports.Add(new CurrentInfo()
            {
                timimg = (int)Math.Round(delta_time.TotalMilliseconds),
                current = te.context.current,
            });
        } // event_report_current

        public void start_measure_current(string address, float range, float resolution)
        {
            // Clears old readings and restarts the clock before asking the helper to connect the
            // meter and start reporting; each send_task blocks until the helper finishes. Range
            // and resolution go out with four decimals, 0.1 as 0.1000.
            lock (current_reports) current_reports.Clear();
            time_start_measure_current = DateTime.Now;

            send_task("mp_tool_assistant.connect_ks34465a", new string[] { address });
            send_task("mp_tool_assistant.start_report_current", new string[] {
                    range.ToString("0.0000"), resolution.ToString("0.0000")
                });
        } // start_measure_current

        public float get_current(int avg_by_msec)
        {
            // Scans from the newest reading and stops at the first one older than the window: at
            // 5000 ms with 1000, readings timed 4000 or later are averaged, and with none the
            // result is 0.
            int timing = (int)Math.Round((DateTime.Now - time_start_measure_current).TotalMilliseconds);
            int timing_begin = timing - avg_by_msec;

            int count = 0;
            float sum = 0;
            lock (current_reports)
            for (int i = current_reports.Count - 1; i >= 0; i--)
            {
                if (current_reports[i].timimg < timing_begin)
                {
                    break;
                }
                count++;
                sum += current_reports[i].current;
            } // for

            return count != 0 ? sum / count : 0;
        } // get_current

        public void stop_measure_current()
        {
            send_task("mp_tool_assistant.stop_report_current");
        } // stop_measure_current

        private bool send_exit()
        {
            AssistantMessageBase msg_base = new AssistantMessageBase();
            msg_base.type = "exit";
            return send(msg_base);
        }

        int last_task_index = 0;
        bool is_task_running = false;
        bool task_finished_result = false;
        /// <summary>
        /// Blocks the caller with no timeout until the helper reports that the runner finished.
        /// </summary>
        private bool send_task(string task_name, params string[] args)
        {
            is_task_running = true;
            last_task_index++;
            TaskSend msg_task = new TaskSend();
            msg_task.type = "task";
            msg_task.name = task_name;
            msg_task.task_index = last_task_index;
            msg_task.args = args;
            if (!send(msg_task))
            {
                is_task_running = false;
                return false;
            }
            return wait_task_finished(msg_task.task_index);
        }

        private bool send(AssistantMessageBase msg)
        {
            var send_json_str = JsonConvert.SerializeObject(msg);
            // Writes one JSON object per line and returns true whenever WriteLine does not throw.
            proc.StandardInput.WriteLine(send_json_str);
            return true;
        }

        private bool wait_task_finished(int task_index)
        {
            // Polls every 30 ms for the reader thread to clear is_task_running.
            while (is_task_running)
            {
                Thread.Sleep(30);
            } // while

            return task_finished_result;
        } // wait_done

        public void stop()
        {
            if (proc == null)
            {
                return;
            } // if
            // Does nothing when no helper was started. Clearing the flag lets the reader thread
            // exit once ReadLine returns; the helper gets one second to exit after the exit
            // message before it is killed, and the join then waits for the reader.
            send_exit();

            // 警告：！！
            // python 的 asyncio 不能通过标准输入关闭
            is_running_thread_catch_output = false;

            if (!proc.WaitForExit(1000))
            {
                proc.Kill();
            }

            thread_catch_output.Join();
        } // stop
    } // MpToolAssistantProcess
} // Belrelin.MpToolAssistant
