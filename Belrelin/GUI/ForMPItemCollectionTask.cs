/*
 * Base class for test-item tasks: run_for_MPItemCollection drives each one through set_param,
 * which calls set_parameter, then run only if that passed, then handle_csv_report_result, which
 * calls generate_csv_report and copies each requested topic into mp_item.LogResult. The first
 * failure among those three is returned, and any exception becomes an UNEXPECTED_EXCEPTION error
 * under FlowControl. set_mp_item and set_logger must be called first, because the flow and every
 * log helper dereference mp_item and the loggers. ERROR, PASS and their report variants build
 * results under the task's registered item name, and the M and D log helpers prefix the page topic
 * and, for some levels, the calling method's name.
 */
using Belrelin.Common;
using Belrelin.DI;
using NLog;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Belrelin.GUI
{
    /// <summary>
    /// 给测试项用的基础类
    /// (1) SetParameter和TestRun一定不能用耗时过长的事件，也不能用异步运行的代码，会影响进度条
    /// (2) 需要spec值的，一律写在AtmTask。不能通过MPDirector找到的，写在TestRun里面
    /// (3) 不允许throw exception，出现错误使用return error code
    /// </summary>
    public abstract class ForMPItemCollectionTask : IGuiParallelTestTask
    {
        /// <summary>
        /// Error codes raised by the flow itself; they are reported under
        /// GuiTestItemName.FlowControl rather than under the task's own item.
        /// </summary>
        private const int CSV_REPORT_IS_EMPTY = 1;
        private const int REPORT_TOPIC_NO_FOUND = 2;
        private const int UNEXPECTED_EXCEPTION = 3;

        /// <summary>
        /// is_already_executed是针对多线程模式下面，找到当前任务，并且不去执行
        /// </summary>
        private bool _is_already_executed = false;
        /// <summary>
        /// Read by subclasses to size their own timeouts; ExternalProcess subtracts a kill time
        /// from it.
        /// </summary>
        public uint mp_thread_timeout = 0;
        /// <summary>
        /// Holds the topics to report and the result slots; null until set_mp_item, and task_topic
        /// returns an empty string while it is null.
        /// </summary>
        internal MPItem mp_item = null;
        /// <summary>
        /// Starts invalid and is resolved through the registry on the first ERROR or PASS call,
        /// then cached.
        /// </summary>
        protected GuiTestItemName test_item_name = GuiTestItemName.InvalidItem;
        protected Logger main_logger = null;
        protected Logger device_logger = null;
        public abstract void set_shared_context(SharedContext context);
        /// <summary>
        /// Forwards only a SharedContext; any other object, including null, is ignored without an
        /// error.
        /// </summary>
        public void set_shared_context(object context)
        {
            if (context is SharedContext)
            {
                set_shared_context(context as SharedContext);
            }
        }

        public abstract void init_runtime_runners();

        /// <summary>
        /// 设置测试规格和参数，不要阻塞
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public abstract ErrorContext set_parameter(Object setting);

        /// <summary>
        /// 测试，不要阻塞
        /// </summary>
        /// <returns></returns>
        public abstract ErrorContext run();

        /// <summary>
        /// 生成CSV报告
        /// </summary>
        /// <returns></returns>
        public abstract CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run);

        /// <summary>
        /// 测试项被测试下来，软件是否应该测试 (根据不同的条件确定)
        /// </summary>
        /// <returns></returns>
        public virtual bool is_test_item_need_to_add()
        {
            return true;
        }

        /// <summary>
        /// 限制测试项的芯片版本 (消除加载不同芯片的车毛)
        /// </summary>
        /// <param name="rom_version"></param>
        /// <returns></returns>
        public virtual bool limited_chip_version(ROM_VERSION rom_version)
        {
            return true;
        }

        /// <summary>
        /// 测试开始前的先决条件检查 (多线程和顺序方式都适用)
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public virtual ErrorContext check_before_all_test_start(Object setting)
        {
            return PASS();
        }


        /// <summary>
        /// 该任务的后续任务执行要求(human readable)
        /// </summary>
        public virtual NextActionOfTask next_action()
        {
            return NextActionOfTask.InOrder;
        }

        /// <summary>
        /// 重复执行这个任务
        /// </summary>
        public void reset_task()
        {
            // Clears the flag that run_for_MPItemCollection sets, so the same instance can be run
            // again.
            _is_already_executed = false;
        }

        /// <summary>
        /// is_already_executed是针对多线程模式下面，找到当前任务，并且不去执行
        /// </summary>
        public bool is_already_executed
        {
            get { return _is_already_executed; }
        }

        public void set_mp_item(MPItem mp_item)
        {
            this.mp_item = mp_item;
        }

        public string task_topic
        {
            get { return mp_item == null ? "" : mp_item.TopicOnTestPage; }
        }

        public void set_logger(Logger main_logger, Logger device_logger)
        {
            this.main_logger = main_logger;
            this.device_logger = device_logger;
        }

        /// <summary>
        /// 对返回的result进行处理，作用有包括 (实际调试下来还是得要一个CSV报告的形式方便debug)
        /// (1) 把报告根据topic填写到MP软件列中
        /// (2) 输出CSV报告
        /// </summary>
        /// <returns></returns>
        private ErrorContext handle_csv_report_result(ErrorContext ret_set_param, ErrorContext ret_run)
        {
            // Checks in order the report's own error, a null map, then each requested topic, and
            // returns the first problem. Topics are copied by position into LogResult, so
            // LogResult must be at least as long as LogTopic, and topics before a missing one are
            // already written when it fails. Extra keys in the map are ignored.
            foreach (var topic in mp_item.LogTopic)
            {
                DDebug("Need topic: " + topic);
            }
            CsvReport report = generate_csv_report(mp_item.LogTopic, ret_set_param, ret_run);

            if (report.error.is_fail)
            {
                return report.error;
            }

            if (report.csv_report == null)
            {
                return ErrorContext.create_error_context(GuiTestItemName.FlowControl, CSV_REPORT_IS_EMPTY);
            }

            for (int i = 0; i < mp_item.LogTopic.Length; i++)
            {
                if (!report.csv_report.ContainsKey(mp_item.LogTopic[i]))
                {
                    return ErrorContext.create_error_context(
                        GuiTestItemName.FlowControl,
                        REPORT_TOPIC_NO_FOUND,
                        new ErrorContextVariable { { "result_topic", mp_item.LogTopic[i] } }
                        );
                }

                mp_item.LogResult[i] = report.csv_report[mp_item.LogTopic[i]];

                DDebug("Got topic [" + mp_item.LogTopic[i] + "]: " + mp_item.LogResult[i]);
            }
            return PASS();
        }

        private ErrorContext set_param(DateTime start, RuntimeSettings runtime_settings)
        {
            // Fills the settings from the MPSetting.Inst sections and the device's runtime
            // settings; start_click_time comes from the flow start and test_item_start_time from
            // this task's start, which ExternalProcess stamps into its input.
            SettingObjectForParallelTask setting = new SettingObjectForParallelTask();
            setting.others = MPSetting.Inst.others;
            setting.storage = MPSetting.Inst.storage;
            setting.test = MPSetting.Inst.test;
            setting.runtime = runtime_settings;
            setting.start_click_time = runtime_settings.test_flow_start_time;
            setting.test_item_start_time = start;
            return set_parameter(setting);
        }

        /// <summary>
        /// 使用这个方法来自动化运行一个项目
        /// </summary>
        /// <param name="runtime_settings"></param>
        /// <returns></returns>
        public ErrorContext run_for_MPItemCollection(RuntimeSettings runtime_settings)
        {
            // Taken before set_param and passed on as test_item_start_time.
            var start = DateTime.Now;
            DTrace("Start");
            var task_report = mp_item.Param[0] as TaskItemReport;
            try
            {
                //测试规格设置
                DDebug("Before set_param");
                ErrorContext ret_set_param = set_param(start, runtime_settings);
                DDebug("Finished " + this.GetType().Name + " set_param, " + (ret_set_param.is_pass ? "success" : "fail"));

                // Stays null when set_param fails; generate_csv_report implementations test
                // ret_set_param first, so they don't read it then.
                ErrorContext ret_run = null;
                //测试
                if (ret_set_param.is_pass)
                {
                    DDebug("Before " + this.GetType().Name + " run");
                    ret_run = run();
                    DDebug("Finished " + this.GetType().Name + " run, " + (ret_run.is_pass ? "success" : "fail"));
                }

                //csv 以及result列跟踪处理
                DDebug("Before " + this.GetType().Name + " get_result");
                // Runs even when set_param or run failed, so the report still gets a fail row; its
                // result is returned only when the first two passed.
                ErrorContext ret_get_result = handle_csv_report_result(ret_set_param, ret_run);
                DDebug("Finished " + this.GetType().Name + " get_result, " + (ret_get_result.is_pass ? "success" : "fail"));

                // Reached only when no exception was thrown; a task that throws keeps the flag
                // false.
                _is_already_executed = true;

                // Order sets priority: a set_param failure wins over a run failure, and a report
                // failure is returned only when both passed; ret_run is not read after a set_param
                // failure because this line returns first.
                if (ret_set_param.is_fail) return ret_set_param;
                if (ret_run.is_fail) return ret_run;
                if (ret_get_result.is_fail) return ret_get_result;
            }
            catch (Exception ex)
            {
                // The exception message and stack trace travel as the error variables
                // exception_msg and stack_trace.
                return ErrorContext.create_error_context(GuiTestItemName.FlowControl, UNEXPECTED_EXCEPTION,
                    new ErrorContextVariable() { { "exception_msg", ex.Message }, { "stack_trace", ex.StackTrace } }
                        );
            }
            // Terminate is logged here and returns PASS; running_class_base_task reports it.
            if (next_action() == NextActionOfTask.Terminate)
            {
                DInfo("Next action is " + NextActionOfTask.Terminate.ToString() + ", terminate the following tests");
            }
            return PASS();
        }

        /// <summary>
        /// 错误处理
        /// </summary>
        /// <param name="error_code"></param>
        /// <param name="variables"></param>
        /// <returns></returns>
        public ErrorContext ERROR(
            int error_code,
            ErrorContextVariable variables = null,
            [CallerMemberName] string msg = "",
            [CallerLineNumber] int error_occur_line = 0
            )
        {
            // Looks up the item name from the registry by class name on first use and caches it;
            // CallerMemberName and CallerLineNumber fill msg and error_occur_line with the calling
            // method and its line unless passed, e.g. ERROR(2) inside run records run.
            if (test_item_name == GuiTestItemName.InvalidItem)
            {
                test_item_name = DIMgr.get<MpTaskRegistry>().found_test_item_for_class(GetType().Name);
            }
            return ErrorContext.create_error_context(test_item_name, error_code, variables, msg, error_occur_line);
        }

        public ErrorContext ERROR(Enum error_code, ErrorContextVariable variables = null, [CallerMemberName] string msg = "", [CallerLineNumber] int error_occur_line = 0)
        {
            // Convert.ToInt32 gives the enum's numeric value, so ERROR(ErrorCode.BURN_OTP_FAIL) in
            // TaskBurnHwOtp equals ERROR(1).
            return ERROR(Convert.ToInt32(error_code), variables, msg, error_occur_line);
        }

        public ErrorContext ERROR(InnerErrorContext inner_error)
        {
            // Resolves the item name in the same lazy, cached way as ERROR before wrapping the
            // inner error.
            if (test_item_name == GuiTestItemName.InvalidItem)
            {
                test_item_name = DIMgr.get<MpTaskRegistry>().found_test_item_for_class(GetType().Name);
            }
            return ErrorContext.create_from_inner(test_item_name, inner_error);
        }


        public ErrorContext PASS(ErrorContextVariable variables = null)
        {
            // Passes an empty name and a zero error_occur_line explicitly, so a success records no
            // call site.
            return ERROR(ErrorContext.ERROR_CODE_SUCCESS, variables, "", 0);
        }

        /// <summary>
        /// 错误处理(包含csv报告)
        /// </summary>
        /// <param name="csv_report"></param>
        /// <param name="error_code"></param>
        /// <param name="variables"></param>
        /// <returns></returns>
        public CsvReport ERROR_WITH_REPORT(CsvReportContext csv_report,
            int error_code,
            ErrorContextVariable variables = null,
            [CallerMemberName] string error_occur_function = "",
            [CallerLineNumber] int error_occur_line = 0
            )
        {
            // Pairs the error with the map as given; a null map is accepted here and later
            // rejected by handle_csv_report_result.
            return new CsvReport() { error = ERROR(error_code, variables, error_occur_function, error_occur_line), csv_report = csv_report };
        }

        public CsvReport PASS_WITH_REPORT(CsvReportContext csv_report, ErrorContextVariable variables = null)
        {
            return ERROR_WITH_REPORT(csv_report, ErrorContext.ERROR_CODE_SUCCESS, variables, "", 0);
        }

        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void MLog(LogLevel level, string log)
        {
            // Writes to the main logger with the page topic in brackets; mp_item must be set or
            // this throws.
            main_logger.Log(level, "[" + mp_item.TopicOnTestPage + "] " + log);
        }

        private void MLog(string func_name, LogLevel level, string log)
        {
            MLog(level, "[" + func_name + "] " + log);
        }
        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void MTrace(string log)
        {
            // NoInlining keeps this method in its own stack frame, so frame 1 is the caller, whose
            // name goes in the second bracket, e.g. MTrace("x") from run logs [topic] [run] x.
            var stack = new System.Diagnostics.StackTrace();
            var frame = stack.GetFrame(1);
            MLog(frame.GetMethod().Name, LogLevel.Trace, log);
        }
        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void MDebug(string log)
        {
            var stack = new System.Diagnostics.StackTrace();
            var frame = stack.GetFrame(1);
            MLog(frame.GetMethod().Name, LogLevel.Debug, log);
        }
        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void MInfo(string log)
        {
            // Info, Warn and Error skip the stack walk and log without the caller's name.
            MLog(LogLevel.Info, log);
        }
        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void MWarn(string log)
        {
            MLog(LogLevel.Warn, log);
        }
        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void MError(string log)
        {
            MLog(LogLevel.Error, log);
        }

        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void MFatal(string log)
        {
            var stack = new System.Diagnostics.StackTrace();
            var frame = stack.GetFrame(1);
            MLog(frame.GetMethod().Name, LogLevel.Fatal, log);
        }




        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DLog(LogLevel level, string log)
        {
            // Same format as MLog but written to the device logger set by set_logger.
            device_logger.Log(level, "[" + mp_item.TopicOnTestPage + "] " + log);
        }

        private void DLog(string func_name, LogLevel level, string log)
        {
            DLog(level, "[" + func_name + "] " + log);
        }
        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DTrace(string log)
        {
            // Same caller lookup as MTrace; e.g. DDebug("device_id= 3") from set_parameter on
            // topic T writes [T] [set_parameter] device_id= 3 at Debug level.
            var stack = new System.Diagnostics.StackTrace();
            var frame = stack.GetFrame(1);
            DLog(frame.GetMethod().Name, LogLevel.Trace, log);
        }
        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DDebug(string log)
        {
            var stack = new System.Diagnostics.StackTrace();
            var frame = stack.GetFrame(1);
            DLog(frame.GetMethod().Name, LogLevel.Debug, log);
        }
        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DInfo(string log)
        {
            // Like MInfo, this logs without the caller's name.
            DLog(LogLevel.Info, log);
        }
        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DWarn(string log)
        {
            DLog(LogLevel.Warn, log);
        }
        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DError(string log)
        {
            DLog(LogLevel.Error, log);
        }

        /// <summary>
        /// 打印单测日志
        /// </summary>
        /// <param name="log"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DFatal(string log)
        {
            var stack = new System.Diagnostics.StackTrace();
            var frame = stack.GetFrame(1);
            DLog(frame.GetMethod().Name, LogLevel.Fatal, log);
        }
    }

    /// <summary>
    /// The settings handed to a registry task's set_parameter.
    /// </summary>
    public class SettingObjectForParallelTask
    {
        public MPStOthers others;
        public MPStStorage storage;
        public MPStTest test;
        public RuntimeSettings runtime;
        /// <summary>
        /// start_click_time comes from the runtime's flow start time, while test_item_start_time is
        /// set anew for each task run.
        /// </summary>
        public DateTime start_click_time;
        public DateTime test_item_start_time;
    }
}
