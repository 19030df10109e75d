/*
 * Runs manufacturing test items for each device and reports each item's progress and result.
 * MPThread races a job against a timer, and on timeout it logs and calls a callback; a one-slot
 * semaphore lets only one state-change job run at a time. ForMPItemCollectionTask sets the order
 * for every item: setters store device data, then run_for_MPItemCollection calls set_parameter,
 * then run, then result_for_csv, and reports through the TaskItemReport delegate in the item's
 * Param[0]. FindTaskObject turns a GUI item name into a concrete task, and ExternalProcess and
 * TaskBurnAtm33Otp are two such tasks. The setting classes carry the global, customer and tester
 * settings plus per-device values to each task.
 */
using Belrelin.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using static System.Windows.Application;

using RennoDor = global::MPApilibrary.MpApilibraryAtm;

namespace Belrelin.MPTool
{
    public abstract class MPThread
    {
       /// <summary>
       /// Races fun(parm) against a delay of tout_msec milliseconds. On timeout the job is not
       /// stopped and keeps running in the background. The timeout is logged under the delegate's
       /// method name, and tout_cb gets the same parm. The job task is never awaited, so an
       /// exception thrown by fun does not reach the caller.
       /// </summary>
       public static async Task ManagedTaskRunAsync(ParameterizedThreadStart fun, object parm, uint tout_msec, ParameterizedThreadStart tout_cb = null)
        {
            Task task = Task.Run(() => fun(parm));
            Task completedTask = await Task.WhenAny(task, Task.Delay(TimeSpan.FromMilliseconds(tout_msec)));

            if (completedTask == task)
            {
                Console.WriteLine("Task completed in time");
                // Task completed within the timeout
            }
            else
            {
                Console.WriteLine("Task timed out");
                MPLoggerService.LOG("main").Error("{0} timeout", fun.Method.Name);
                // Task did not complete within the timeout
                if (tout_cb != null)
                {
                    tout_cb(parm);
                }
            }
        }

        /// <summary>
        /// Works like ManagedTaskRunAsync, but the timeout is in seconds and the job takes no
        /// parameter. The static semaphore lets only one caller at a time get past WaitAsync, so
        /// state-change jobs wait behind each other instead of starting together.
        /// </summary>
        public static async Task StateChageTaskRunAsync(ThreadStart fun, uint tout_sec, ThreadStart tout_cb = null)
        {
          await _state_task_semaphore.WaitAsync();
          try
          {
          Task task = Task.Run(() => fun());

          Task completedTask = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(tout_sec)));

          if (completedTask == task)
          {
              Console.WriteLine("Task completed in time");
          }
          else
          {
              Console.WriteLine("Task timed out");
              MPLoggerService.LOG("main").Error("{0} timeout", fun.Method.Name);
              if (tout_cb != null)
              {
                  tout_cb();
              }
          }
          }
          finally
          {
            // Release is in a finally block, so an exception from tout_cb still frees the
            // semaphore. On timeout the slot is released while the
            // timed-out job may still be running, so the next job can overlap it.
            _state_task_semaphore.Release();
          }
        }
        /// <summary>
        /// Gives fun a token that is cancelled both by CancelAfter and by the explicit Cancel on
        /// the timeout branch, so the job stops early only if it watches the token. On timeout this
        /// method waits for the job to end before calling tout_cb, so a job that ignores the token
        /// delays the callback. A job exception other than OperationCanceledException raised after
        /// timeout leaves this method and skips tout_cb.
        /// </summary>
        public static async Task ManagedTaskRunCancelableAsync(Func<object, CancellationToken, Task> fun, object parm, int tout_sec, ParameterizedThreadStart tout_cb = null)
        {
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            // The token timer matches the delay below; for example, tout_sec = 3 cancels the token
            // after 3000 ms, the same moment the 3-second delay ends.
            cancellationTokenSource.CancelAfter(tout_sec * 1000);

            Task task = Task.Run(() => fun(parm, cancellationTokenSource.Token));
            Task completedTask = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(tout_sec)));

            if (completedTask == task)
            {
                Console.WriteLine("Task completed in time");
            }
            else
            {
                Console.WriteLine("Task timed out");
                MPLoggerService.LOG("main").Error("{0} timeout", fun.Method.Name);
                cancellationTokenSource.Cancel();
                // A job that ends by throwing OperationCanceledException is treated as cancelled,
                // and tout_cb still runs.
                try
                {
                    await task;
                }
                catch (OperationCanceledException)
                {
                }

                if (tout_cb != null)
                {
                    tout_cb(parm);
                }
            }
        }
        /// <summary>
        /// Allows one slot, shared by all callers in the process, so StateChageTaskRunAsync runs
        /// one job at a time.
        /// </summary>
        private static SemaphoreSlim _state_task_semaphore = new SemaphoreSlim(1,1);

    }
    /// <summary>
    /// Pairs a pass/fail flag and message with the per-topic strings a task reports. Keys are log
    /// topic names and values are the text placed under them. ret and msg are taken from bool_var
    /// at construction.
    /// </summary>
    public class CsvResultReturnVar : ReturnVar<bool>
    {
        public Dictionary<string, string> CsvResult = new Dictionary<string, string>();

        public CsvResultReturnVar(ReturnVar<bool> bool_var)
        {
            ret = bool_var.ret;
            msg = bool_var.msg;
        }
    }
    //
    // 摘要:
    //     Base class of all test task function.
    public abstract class ForMPItemCollectionTask : IGuiParallelTestTask
    {
        /// <summary>
        /// Set true once run_for_MPItemCollection gets past get_result. An exception before that
        /// point leaves it false, and reset_task clears it for the next pass.
        /// </summary>
        private bool _is_already_executed = false;
        private MPItem mp_item = null;
        protected NLog.Logger main_logger = null;
        protected NLog.Logger device_logger = null;
        private byte[] current_BD_address = null;
        private GetInforMethod BD_address_from = GetInforMethod.DISABLE;
        private string sn = "";
        private string barcode_text = "";
        private int com_port = 0;

        private DateTime test_flow_start_time;
        private ROM_VERSION chip_type;
        /// <summary>
        /// ExternalProcess.set_parameter subtracts the configured kill time from this value to get
        /// its process timeout.
        /// </summary>
        public uint mp_thread_timeout = 0;
        /// <summary>
        /// Both static instances are handed out to every task. Callers must not change their ret or
        /// msg, or every later success check would see the change.
        /// </summary>
        private static ReturnVar<bool> _Success = new ReturnVar<bool>() { ret = true, msg = "Success" };
        private static ReturnVar<bool> _InitalRet = new ReturnVar<bool>() { ret = false, msg = "Initial" };
        public static ReturnVar<bool> FunctionSuccess { get => _Success; }
        public static ReturnVar<bool> InitalRet { get => _InitalRet; }
        
        public bool is_already_executed { get => _is_already_executed;}
        //
        // 摘要:
        //     Must be implemented for initializing the callable object.
        public abstract void init_runtime_runners();
        //
        // 摘要:
        //     Must be implemented for checking if the task need to appear or not. e.g.: return
        //     TestSetting.Inst.IsExternal;  /// only include external process item.
        public virtual bool is_test_item_need_to_add()
        {
            return true;
        }
        //
        // 摘要:
        //     Must be implemented for checking if the task can be using in which IC or NOT.
        public virtual bool limited_chip_version(ROM_VERSION rom_version)
        {
            return true;
        }
        //
        // 摘要:
        //     To check the setting before hand, e.g. if the file exist, if the IP/Port is reachable,
        //     if the value in range. The main thread will invoke child thread to run this function,
        //     child thread will waiting until this function return false if not to start to
        //     run.
        public virtual ReturnVar<bool> check_before_all_test_start(object setting)
        {
            return FunctionSuccess;
        }
        /// <summary>
        /// Read only after set_param, run and get_result have all succeeded. Any value other than
        /// InOrder reports terminate instead of pass.
        /// </summary>
        public virtual NextActionOfTask next_action()
        {
            return NextActionOfTask.InOrder;
        }

        /// <summary>
        /// Builds a fresh settings object from the global MPSetting singleton and the device values
        /// stored by the setters, logs each one, and passes it to the subclass's set_parameter. The
        /// setters must therefore run before run_for_MPItemCollection for these values to be
        /// current.
        /// </summary>
        ReturnVar<bool> set_param(DateTime start)
        {
            SettingObjectForParallelTask sofp = new SettingObjectForParallelTask
            {
                global = MPSetting.Inst.GlobalSetting,
                cust = MPSetting.Inst.NvdsSetting,
                tester = MPSetting.Inst.TestingSetting
            };
            sofp.device.device_id = mp_item.DevId;
            DDebug($"devid= {sofp.device.device_id}");
            sofp.BD_address_from = this.BD_address_from;
            DDebug("BD_address_from= " + sofp.BD_address_from.ToString());
            sofp.device.current_BD_address = this.current_BD_address;
            // Logs "null" when set_current_BD_address has not supplied an address.
            DDebug("current_BD_address= " + ((sofp.device.current_BD_address == null) ? "null" : sofp.device.current_BD_address.ToString()));
            sofp.start_click_time = test_flow_start_time;
            DDebug("start_click_time= " + sofp.start_click_time.ToString("yyyy/MM/dd hh:mm:ss"));
            sofp.test_item_start_time = start;
            DDebug("test_item_start_time= " + sofp.test_item_start_time.ToString("yyyy/MM/dd hh:mm:ss"));
            sofp.device.barcode_text = barcode_text;
            DDebug("barcode_text= " + sofp.device.barcode_text);
            sofp.device.sn = sn;
            DDebug("sn= " + sofp.device.sn);
            sofp.device.com_port = com_port;
            DDebug($"com_port= {sofp.device.com_port}");
            sofp.device.chip_type = chip_type;
            DDebug("chip_type= " + sofp.device.chip_type.GetDescription());
            ReturnVar<bool> retset = set_parameter(sofp);
            return retset;
        }
        //
        // 摘要:
        //     Must be implemented for setting the runtime conditions. e.g.: file path, IP, Port.
        //     If it's something wrong it should return false to give a information to user
        //     on cli or gui.
        public abstract ReturnVar<bool> set_parameter(object setting);
        //
        // 摘要:
        //     Must be implemented for main implementation of this test item.
        public abstract ReturnVar<bool> run();
        //
        // 摘要:
        //     Must be implemented to show the final result on CSV/Marketplace PC GUI.
        public abstract CsvResultReturnVar result_for_csv(string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run);

        //
        // 摘要:
        //     Reset the properties to first initial status.
        public void reset_task()
        {
            _is_already_executed = false;
        }
        public void set_mp_item(MPItem mp_item)
        {
            this.mp_item = mp_item;
        }

        public void set_logger(NLog.Logger main_logger, NLog.Logger device_logger)
        {
            this.main_logger = main_logger;
            this.device_logger = device_logger;
        }

        public void set_current_BD_address(byte[] bda, GetInforMethod bda_from)
        {
            this.current_BD_address = bda;
            this.BD_address_from = bda_from;
        }
        public void set_sn(string sn)
        {
            this.sn = sn;
        }

        public void set_comport(int comport)
        {
            this.com_port = comport;
        }
        public void set_barcode_text(string barcode)
        {
            this.barcode_text = barcode;
        }
        public void set_test_flow_start_time(DateTime t)
        {
            test_flow_start_time = t;
        }

        public void set_chip_type(ROM_VERSION rv)
        {
            chip_type = rv;
        }

        /// <summary>
        /// Asks the subclass for per-topic strings and copies them into mp_item.LogResult in
        /// LogTopic order. It fails when result_for_csv returns false, returns a null dictionary,
        /// or lacks a needed topic, and extra keys are ignored. For example, LogTopic
        /// {"result","code"} with only "result" returned fills LogResult[0] and then fails with a
        /// message naming "code".
        /// </summary>
        private ReturnVar<bool> get_result(ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run)
        {
            // Used only for failure messages; success returns the shared FunctionSuccess.
            ReturnVar<bool> ret = new ReturnVar<bool>() { ret = false, msg = "" };
            CsvResultReturnVar result;

            foreach (var needed_log_topic in mp_item.LogTopic)
            {
                DDebug("Need topic: " + needed_log_topic);
            }

            result = result_for_csv(mp_item.LogTopic, ret_set_param, ret_run);

            if (!result.ret)
            {
                ret.msg = "get csv log failed.";
                DError(ret.msg);
                return ret;
            }
            else if (result.CsvResult == null)
            {
                ret.msg = "csv log is null.";
                DError(ret.msg);
                return ret;
            }
            for (int i = 0; i < mp_item.LogTopic.Length; i++)
            {
                if (!result.CsvResult.ContainsKey(mp_item.LogTopic[i]))
                {
                    ret.msg = "need the result for \"" + mp_item.LogTopic[i] + "\"";
                    // Unlike the two checks above, this failure is not logged. LogResult keeps the
                    // entries filled so far, and later entries stay null.
                    return ret;
                }
                else
                {
                    mp_item.LogResult[i] = result.CsvResult[mp_item.LogTopic[i]];
                    DDebug("Got topic [" + mp_item.LogTopic[i] + "]: " + mp_item.LogResult[i]);
                }
            }

            return FunctionSuccess;
        }

        /// <summary>
        /// Runs one item on one device. It reports running at 0%, then runs set_param, then run,
        /// then get_result, and run is skipped when set_param fails. get_result still runs after a
        /// failure, so the CSV gets a fail entry. The final status at 100% names the first phase
        /// that failed, in that order.
        /// </summary>
        public void run_for_MPItemCollection(Object param)
        {
            DateTime start = DateTime.Now;
            DTrace("Start");

            // The progress callback comes from the item's first parameter. Every status update
            // goes through it, and mp_item is passed by ref.
            TaskItemReport invoke = mp_item.Param[0] as TaskItemReport;

            try
            {
                invoke(ref mp_item, 0, ItemStatus.running, "started");

                // Sized to LogTopic so get_result can fill it index by index.
                mp_item.LogResult = new string[mp_item.LogTopic.Length];

                DDebug("Before set_param");
                var ret_set_param = set_param(start);
                DDebug("Finished " + this.GetType().Name + " set_param, " + (ret_set_param.ret ? "success" : "fail"));

                // Starts as the shared fail value with msg "Initial", which result_for_csv
                // receives when run is skipped. The status message then names set_param, because
                // that check comes first.
                var ret_run = InitalRet;
                if (ret_set_param.ret) {
                    DDebug("Before " + this.GetType().Name + " run");
                    ret_run = run();
                    DDebug("Finished " + this.GetType().Name + " run, " + (ret_run.ret ? "success" : "fail"));
                }
                DDebug("Before " + this.GetType().Name + " get_result");
                var ret_get_result = get_result(ret_set_param, ret_run);
                DDebug("Finished " + this.GetType().Name + " get_result, " + (ret_get_result.ret ? "success" : "fail"));


                // Set before the final report, so the item counts as executed even when it failed.
                _is_already_executed = true;
                if (!ret_set_param.ret)
                {
                    invoke(ref mp_item, 100, ItemStatus.fail, mp_item.TopicOnTestPage + " [" + ret_set_param.msg + "] in set_param");
                }
                else if (!ret_run.ret)
                {
                    invoke(ref mp_item, 100, ItemStatus.fail, mp_item.TopicOnTestPage + " [" + ret_run.msg + "] in run");
                }
                else if (!ret_get_result.ret)
                {
                    invoke(ref mp_item, 100, ItemStatus.fail, mp_item.TopicOnTestPage + " [" + ret_get_result.msg + "] in get_result");
                }
                else
                {
                    // Terminate is reported in place of pass and the method returns at once, so
                    // pass is reported only for InOrder.
                    NextActionOfTask nex = next_action();
                    if (nex == NextActionOfTask.InOrder)
                    {

                    }
                    else
                    {
                        string terminate_str = mp_item.TopicOnTestPage + " success, and terminate following test.";
                        invoke(ref mp_item, 100, ItemStatus.terminate, terminate_str);
                        return;
                    }

                    invoke(ref mp_item, 100, ItemStatus.pass, mp_item.TopicOnTestPage + " success");
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from any phase or from the earlier progress calls and reports
                // them as a failure with the message and stack trace; nothing is rethrown from
                // here.
                invoke(ref mp_item, 100, ItemStatus.fail, mp_item.TopicOnTestPage + " got exception: " + ex.Message + "\nStack Trace:\n" + ex.StackTrace);
                return;
            }
        }

        //
        // 摘要:
        //     Get the task object by GUI setting.
        public static ForMPItemCollectionTask FindTaskObject(RennoDor.GuiTestItemSetting st)
        {
            switch (st.name)
            {
                case RennoDor.GuiTestItemName.ExternalProcess:
                    return new ExternalProcess();
                case RennoDor.GuiTestItemName.BurnAtm33Otp:
                    return new TaskBurnAtm33Otp();
                case RennoDor.GuiTestItemName.CheckBbAddress:
                    return new TaskCheckBdAddress();
                case RennoDor.GuiTestItemName.CheckBbAddressAfterBootOn:
                    return new TaskCheckBdAddressAfterBootOn();
                case RennoDor.GuiTestItemName.WritePrivateKey:
                    return new TaskWritePrivateKey();
                case RennoDor.GuiTestItemName.BurnSecJrnlFile:
                    return new TaskBurnSecJrnlFile();
                case RennoDor.GuiTestItemName.BurnTestCode:
                    return new TaskBurnTestCode();
                case RennoDor.GuiTestItemName.BurnTestCode_Atm2:
                    return new TaskBurnTestCode_Atm2();
                default:
                    return null;
            }
        }
    #region Logger
    /// <summary>
    /// Prefixes each main-log line with the item's topic. set_mp_item and set_logger must have been
    /// called before any M-logging method is used.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MLog(NLog.LogLevel level, string log)
    {
            main_logger.Log(level, @"[" + mp_item.TopicOnTestPage + "] " + log);
    }
    private void MLog(string func_name, NLog.LogLevel level, string log)
    {
        MLog(level, @"[" + func_name + "] " + log);
    }

    /// <summary>
    /// Frame 1 is the method that called MTrace, so its name becomes a second prefix, for example
    /// "[topic] [run] text". NoInlining keeps that frame intact.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MTrace(string log)
    {
        StackTrace st = new StackTrace();
        StackFrame sf = st.GetFrame(1);
        MLog(sf.GetMethod().Name, NLog.LogLevel.Trace, log);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MDebug(string log)
    {
        StackTrace st = new StackTrace();
        StackFrame sf = st.GetFrame(1);
        MLog(sf.GetMethod().Name, NLog.LogLevel.Debug, log);
    }

    /// <summary>
    /// Info, Warn and Error add no caller-name prefix; only the Trace, Debug and Fatal variants do.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MInfo(string log)
    {
            MLog(NLog.LogLevel.Info, log);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MWarn(string log)
    {
            MLog(NLog.LogLevel.Warn, log);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MError(string log)
    {
            MLog(NLog.LogLevel.Error, log);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MFatal(string log)
    {
        StackTrace st = new StackTrace();
        StackFrame sf = st.GetFrame(1);
        MLog(sf.GetMethod().Name, NLog.LogLevel.Fatal, log);
    }

    #endregion //Logger


    #region DeviceLogger
    /// <summary>
    /// Same line layout as the main logger, but written to device_logger, which the tasks below use
    /// for their own output.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DLog(NLog.LogLevel level, string log)
    {
            device_logger.Log(level, @"[" + mp_item.TopicOnTestPage + "] " + log);
    }
    private void DLog(string func_name, NLog.LogLevel level, string log)
    {
        DLog(level, @"[" + func_name + "] " + log);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DTrace(string log)
    {
        StackTrace st = new StackTrace();
        StackFrame sf = st.GetFrame(1);
        DLog(sf.GetMethod().Name, NLog.LogLevel.Trace, log);
    }

    /// <summary>
    /// The logged caller is the method that called DDebug, such as set_param or set_parameter, not
    /// DDebug itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DDebug(string log)
    {
        StackTrace st = new StackTrace();
        StackFrame sf = st.GetFrame(1);
        DLog(sf.GetMethod().Name, NLog.LogLevel.Debug, log);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DInfo(string log)
    {
        DLog(NLog.LogLevel.Info, log);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DWarn(string log)
    {
        DLog(NLog.LogLevel.Warn, log);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DError(string log)
    {
        DLog(NLog.LogLevel.Error, log);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DFatal(string log)
    {
        StackTrace st = new StackTrace();
        StackFrame sf = st.GetFrame(1);
        DLog(sf.GetMethod().Name, NLog.LogLevel.Fatal, log);
    }

    #endregion //DeviceLogger
}

    /// <summary>
    /// Runs a configured external command for the device. The command gets a temporary JSON input
    /// file and a path for a JSON reply, and its exit code decides the outcome: 0 is pass, 1 is
    /// skip and terminate, and anything else is fail.
    /// </summary>
    public class ExternalProcess : ForMPItemCollectionTask
    {
        /// <summary>
        /// Created in init_runtime_runners, which reads device_logger at that moment, so set_logger
        /// must be called first for the runner to log.
        /// </summary>
        private IWinCommandRunner cmd_runner;
        /// index of list in string ExternalProcessList<string> ExternalProcessSetting resulting
        /// index_of_external = 1 : [BelrelinMpGui.exe][ExternalProcess1.exe, setting_for_1]
        ///                          |__________|_________|______________|__________________|
        ///                              0          index 1         1             2
        public int index_of_external = 0;
        /// <summary>
        /// set_parameter rejects only indexes greater than this value, so indexes 0 through 5 are
        /// accepted.
        /// </summary>
        static public int MAX_EXTERNAL_PROC_TASK = 5;
        private string command_ext_proc = "";
        private bool ext_proc_need_UART = false;
        //pre-test hook need to has setting for require sequential even you call by single thread.
        private bool need_call_by_sequential = false;
        /// <summary>
        /// Exit code 0 counts as pass and 1 as skip, and skip also makes next_action stop the
        /// following tests. Any other code makes run fail.
        /// </summary>
        private List<int> pass_exit_code = new List<int>() { 0 };
        private List<int> skip_exit_code = new List<int>() { 1 };
        private int ext_proc_timeout = 0;
        /// <summary>
        /// Stays -1 until run_ext_proc returns. result_for_csv writes it even when the tool never
        /// ran.
        /// </summary>
        private int ext_proc_exit_code = -1;
        //use to limit same pre test hook 
        static private Dictionary<int, object> ext_proc_lock = new Dictionary<int, object>();
        private ExtProcAttr ext_proc_attr_xml;
        private ushort device_id;
        public override void init_runtime_runners()
        {
            cmd_runner = new WinCommandRunner();
            (cmd_runner as WinCommandRunner).logger = device_logger;
        }

        /// <summary>
        /// Registers the lock for this index. run_ext_proc looks the lock up by index, so this must
        /// be called before a sequential run.
        /// </summary>
        public void set_index_of_external(int index)
        {
            this.index_of_external = index;
            if (!ext_proc_lock.ContainsKey(index))
            {
                ext_proc_lock.Add(index, new object());
            }
        }
        public override ReturnVar<bool> set_parameter(object setting)
        {
            if (index_of_external > MAX_EXTERNAL_PROC_TASK)
            {
                return new ReturnVar<bool>() { ret = false, msg = @"External process just support 5 task, if you need more tasks, please notify the developer." };

            }

            SettingObjectForParallelTask sofp = setting as SettingObjectForParallelTask ;

            // Leaves room for the kill time inside the thread timeout. For example, 60000 minus a
            // kill time of 5000 gives 55000, which the run log reports in ms.
            ext_proc_timeout = (int)(mp_thread_timeout - RennoDor.GuiXmlSetting.Inst.external_test_kill_process_time);

            // The index picks which configured external-process entry this instance runs.
            ExternalProcessSetting eps = sofp.tester.ExtProc[index_of_external];
            command_ext_proc = eps.ProcessCommand;
            DDebug("command_ext_proc= " + command_ext_proc);

            device_id = sofp.device.device_id;
            DDebug($"device_id= {device_id}");
            ext_proc_need_UART = eps.ExtProcNeedUart;
            DDebug($"ext_proc_need_UART= {ext_proc_need_UART}");
            need_call_by_sequential = eps.IsNeedSequential;
            DDebug("need_call_by_sequential= " + need_call_by_sequential.ToString());

            ext_proc_attr_xml = new ExtProcAttr();
            ext_proc_attr_xml.mp_test_start_time = sofp.start_click_time.ToString("yyyy_MM_dd_hh_mm_ss");
            DDebug("mp_test_start_time= " + ext_proc_attr_xml.mp_test_start_time);
            ext_proc_attr_xml.current_task_start_time = sofp.test_item_start_time.ToString("yyyy_MM_dd_hh_mm_ss");
            DDebug("current_task_start_time= " + ext_proc_attr_xml.current_task_start_time);
            ext_proc_attr_xml.comport = sofp.device.com_port;
            DDebug($"comport= {ext_proc_attr_xml.comport}");
            ext_proc_attr_xml.sn = sofp.device.sn;
            DDebug("sn= " + ext_proc_attr_xml.sn);
            ext_proc_attr_xml.barcode_text = sofp.device.barcode_text != "" ? sofp.device.barcode_text : "";
            DDebug("barcode_text= " + ext_proc_attr_xml.barcode_text);
            if (sofp.device.current_BD_address != null)
            {
                // The address is reversed on a copy so the device's array stays as it was. For
                // example, bytes 01 02 03 04 05 06 become the string "060504030201".
                byte[] addr_reverse = sofp.device.current_BD_address.Clone() as byte[];
                Array.Reverse(addr_reverse);
                ext_proc_attr_xml.bd_address = BitConverter.ToString(addr_reverse).Replace("-", string.Empty);
            }
            DDebug("bd_address= " + ext_proc_attr_xml.bd_address);
            ext_proc_attr_xml.atm_file_path = sofp.global.programming.FlashFwPath;
            DDebug("atm_file_path= " + ext_proc_attr_xml.atm_file_path);
            ext_proc_attr_xml.board_id = device_id;

            return FunctionSuccess;
        }
        /// <summary>
        /// Builds the command line from the configured command and the two quoted paths, for
        /// example tool.exe "in.json" "out.json". In sequential mode the lock for this index is
        /// held for the whole run.
        /// </summary>
        private int run_ext_proc(string temp_input_path, string request_output_path)
        {
            int ext_exit = -1;
            string ext_cmd = command_ext_proc + " \"" + temp_input_path + "\" \"" + request_output_path + "\"";

            DTrace("Start external process: [" + ext_cmd + "], timeout: " + $"{ext_proc_timeout} ms");

            if (need_call_by_sequential)
            {
                lock (ext_proc_lock[index_of_external])
                {
                    ext_exit = cmd_runner.run(ext_cmd, ext_proc_timeout);
                }
            }
            else
            {
                ext_exit = cmd_runner.run(ext_cmd, ext_proc_timeout);
            }
            DTrace($"Finished external process, exit code: {ext_exit}");
            return ext_exit;
        }
        /// <summary>
        /// Writes the attributes as indented JSON to a temp file and reserves an output path. When
        /// the tool needs the UART, it closes the device's port before the tool runs and reopens it
        /// afterwards. The reply file is optional; if present, its reply_message is logged at Info
        /// for pass or skip codes and at Error otherwise.
        /// </summary>
        public override ReturnVar<bool> run()
        {
            string input_to_json = Newtonsoft.Json.JsonConvert.SerializeObject(ext_proc_attr_xml, Newtonsoft.Json.Formatting.Indented);
            DTrace("Temp input: \n" + input_to_json + "\n");

            
            var temp_input_path = EnhanceFile.WriteAllTextToTempFile(input_to_json, ".json");
            DTrace($"Temp input path: " + temp_input_path?.Path);
            if (temp_input_path == null)
            {
                return new ReturnVar<bool>() { ret = false, msg = "Can't create input temp file" };
            }

            var request_output_path = EnhanceFile.GetAutoDeleteTempFileName(".json");
            DTrace($"Request output path: " + request_output_path.Path );

            if (ext_proc_need_UART)
            {
                DTrace("Close UART comport");
                int close_uart_ret;
                // If closing fails, the tool never runs and the exit code keeps its earlier value.
                if ((close_uart_ret = AtmMeasure.Atm_CloseUartComport(device_id)) != (int)BOOL_ATM.eTRUE_ATM)
                {
                    return new ReturnVar<bool>() { ret = false, msg = "Close UART comport failed" };
                }
                DTrace("Close UART comport finished");
            }
            DTrace("Start external process");
            ext_proc_exit_code = run_ext_proc(temp_input_path.Path, request_output_path.Path);
            DTrace("Finished external process");

            if (ext_proc_need_UART)
            {
                DTrace("Reopen UART comport");
                int ret_of_func;
                if ((ret_of_func = AtmMeasure.Atm_ReOpenUartComport(device_id)) != (int)BOOL_ATM.eTRUE_ATM)
                {
                    // A reopen failure fails the item even when the tool itself passed.
                    return new ReturnVar<bool>() { ret = false, msg = "Reopen UART comport failed" };
                }
                DTrace("Reopen UART comport finished");
            }

            // True only for exit codes that are neither pass nor skip, for example 2 or -1. It
            // decides both the reply's log level and the final failure below.
            bool show_error_on_gui = !skip_exit_code.Contains(ext_proc_exit_code) && !pass_exit_code.Contains(ext_proc_exit_code);
            DTrace("Check request output file exist.");
            if (File.Exists(request_output_path.Path))
            {
                DTrace("Request output file exist.");
                string json_from_file = File.ReadAllText(request_output_path.Path);
                DTrace("Request output: \n" + json_from_file + "\n");
                try
                {
                    ExtProcOutput output = Newtonsoft.Json.JsonConvert.DeserializeObject<ExtProcOutput>(json_from_file);
                    if (!show_error_on_gui)
                    {
                        DInfo("Process reply = " + output.reply_message);
                    }
                    else
                    {
                        DError("Process reply = " + output.reply_message);
                    }
                }
                catch
                {
                    // A reply that cannot be parsed fails the item even for a passing exit code.
                    string ret_msg = "Decode request output file failed.";
                    DError(ret_msg);
                    return new ReturnVar<bool>() { ret = false, msg = ret_msg };
                }
            }

            if (show_error_on_gui)
            {
                return new ReturnVar<bool>() { ret = false, msg = "Run external process failed" };
            }

            return FunctionSuccess;
        }


        /// <summary>
        /// needed_log_topics must have at least two entries. Index 0 gets pass or fail from the
        /// first two phases, and index 1 gets the exit code, which is -1 when the tool never ran.
        /// </summary>
        public override CsvResultReturnVar result_for_csv(string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run)
        {
            CsvResultReturnVar ret = new CsvResultReturnVar(FunctionSuccess);

            if (!ret_set_param.ret || !ret_run.ret)
            {
                ret.CsvResult [needed_log_topics[0]] = "fail";
            }
            else
            {
                ret.CsvResult[needed_log_topics[0]] = "pass";
            }

            ret.CsvResult[needed_log_topics[1]] = ext_proc_exit_code.ToString();

            return ret;
        }

        /// <summary>
        /// Exit code 1 only reaches this check after all three phases succeed, because run treats
        /// skip codes as success.
        /// </summary>
        public override NextActionOfTask next_action()
        {
            if (skip_exit_code.Contains(ext_proc_exit_code))
            {
                return NextActionOfTask.Terminate;
            }
            else
            {
                return NextActionOfTask.InOrder;
            }
        }
    }

    /// <summary>
    /// Burns the configured OTP indexes on ATM33 chips in one library call. Optional logs can be
    /// written before the burn, after the burn and after a reset.
    /// </summary>
    public class TaskBurnAtm33Otp : ForMPItemCollectionTask
    {
        private byte[] otp_indexes;
        private ushort device_id;
        private bool is_log_before_burn = false;
        private bool is_log_after_burn = false;
        private bool is_log_after_reset = false;

        public override void init_runtime_runners()
        {
        }

        public override bool is_test_item_need_to_add()
        {
            // The item is added only when it is enabled and at least one OTP entry is configured.
            return MPSetting.Inst.TestingSetting.burn_atm33_otp.IsTest && MPSetting.Inst.TestingSetting.burn_atm33_otp.Atm33Otp.Count != 0;
        }

        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            if (rom_version != ROM_VERSION.ATM33)
            {
                return false;
            }
            return true;
        }

        public override ReturnVar<bool> set_parameter(object setting)
        {
            SettingObjectForParallelTask sofp = setting as SettingObjectForParallelTask;

            // Each entry goes through Convert.ToByte, which throws for values outside 0 to 255.
            // run_for_MPItemCollection catches that and reports a failure.
            otp_indexes = sofp.tester.burn_atm33_otp.Atm33Otp.Select(otp => Convert.ToByte(otp)).ToArray();
            is_log_before_burn = sofp.tester.burn_atm33_otp.is_log_before_burn;
            is_log_after_burn = sofp.tester.burn_atm33_otp.is_log_after_burn;
            is_log_after_reset = sofp.tester.burn_atm33_otp.is_log_after_reset;
            device_id = sofp.device.device_id;
            DDebug($"device_id= {device_id}");

            return FunctionSuccess;
        }

        public override ReturnVar<bool> run()
        {
            if (otp_indexes.Length == 0)
            {
                DInfo("No otp need to update.");
                return FunctionSuccess;
            }

            // The count is passed as a byte next to the array, so the array length must stay at or
            // below 255 for the two to match.
            if (AtmMeasure.Atm_MpSetOtpAtm33(device_id, is_log_before_burn, is_log_after_burn, is_log_after_reset, otp_indexes, (byte)otp_indexes.Length) != (int)BOOL_ATM.eTRUE_ATM)
            {
                return new ReturnVar<bool>() { ret = false, msg = "Burn OTP failed." };
            }

            return FunctionSuccess;
        }

        /// <summary>
        /// Needs one topic, which gets pass unless set_param or run failed.
        /// </summary>
        public override CsvResultReturnVar result_for_csv(string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run)
        {
            CsvResultReturnVar ret = new CsvResultReturnVar(FunctionSuccess);

            if (!ret_set_param.ret || !ret_run.ret)
            {
                ret.CsvResult[needed_log_topics[0]] = "fail";
            }
            else
            {
                ret.CsvResult[needed_log_topics[0]] = "pass";
            }

            return ret;
        }
    }

    /// <summary>
    /// Reply shape with a single reply_message field.
    /// </summary>
    public class PreTestHookOutput
    {
        public string reply_message;
    }

    /// <summary>
    /// Input shape that lists several devices under one set of start times and one firmware path,
    /// unlike the single-device fields that ExternalProcess fills.
    /// </summary>
    public class PreTestHookAttr
    {
        public class DeviceInfo
        {
            public int board_id = 0;
            public int comport = 0;
            public string sn = "";
            public string barcode_text = "";
        }
        public string mp_test_start_time = "";
        public string current_task_start_time = "";
        public string atm_file_path = "";
        public List<DeviceInfo> devices = new List<DeviceInfo>();
    }


    /// <summary>
    /// Per-device values that set_param copies from the task's setters.
    /// </summary>
    public class DeviceInfoForTask
    {
        public ushort device_id;
        public byte[] current_BD_address;
        public ROM_VERSION chip_type;
        public string barcode_text = "";
        public string sn = "";
        public int com_port = 0;
    }
    /// <summary>
    /// Holds the values common to both settings forms: the three MPSetting parts, the address
    /// source and the two timestamps.
    /// </summary>
    public class SettingObjectForTaskBase
    {
        public MPSettingGlobal global;
        public MPSettingCustomize cust;
        public MPSettingTester tester;
        public GetInforMethod BD_address_from;
        public DateTime start_click_time;
        public DateTime test_item_start_time;
    }

    //to set parameter using in MT(Multi Thread) environment.
    public class SettingObjectForParallelTask : SettingObjectForTaskBase
    {
        /// <summary>
        /// Created with the object, so set_param can assign its fields directly.
        /// </summary>
        public DeviceInfoForTask device = new DeviceInfoForTask();
    }

    //to set parameter using in ST(Single Thread) environment.
    public class SettingObjectForUnifiedTask : SettingObjectForTaskBase
    {
        /// <summary>
        /// Keyed by device id, for a task that covers several devices at once.
        /// </summary>
        public Dictionary<ushort, DeviceInfoForTask> devices = new Dictionary<ushort, DeviceInfoForTask>();
    }
}
