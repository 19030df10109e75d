/*
 * Abstract base for GUI test tasks: subclasses supply set_parameter, run and generate_csv_report,
 * while the base returns fixed answers for the pre-check, the next action and the chip-version
 * filter. set_logger must run before any logging helper, because both logger fields stay null
 * until then. The M helpers write to the main logger and the D helpers to the logger kept for one
 * device id. Each message is prefixed with the runtime class name, and Trace, Debug and Fatal also
 * add the calling method's name, found one stack frame up.
 */
using Belrelin.Common;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using static Belrelin.Common.DataConverter;

namespace Belrelin.GUI
{
    public abstract class GuiUnifiedTestTaskBase : IGuiUnifiedTestTask
    {
        protected NLog.Logger main_logger;
        protected Dictionary<ushort, NLog.Logger> device_loggers;

        /// <summary>
        /// Every read returns the same static ReturnVar instance rather than a new one.
        /// </summary>
        public static ReturnVar<bool> FunctionSuccess => _Success;
        static private ReturnVar<bool> _Success = new ReturnVar<bool> { ret = true, msg = "Success" };

        public abstract ReturnVar<bool> set_parameter(object setting);

        public abstract ReturnVar<bool> run();

        /// <summary>
        /// Ignores setting and always reports success; it is not virtual, so derived tasks cannot
        /// override it.
        /// </summary>
        public ReturnVar<bool> check_before_all_test_start(object setting)
        {
            return FunctionSuccess;
        }

        /// <summary>
        /// Copies the entries into a new dictionary, so later changes to the caller's dictionary do
        /// not reach this task; a null argument leaves an empty dictionary, and the D helpers then
        /// throw KeyNotFoundException for any device id.
        /// </summary>
        public void set_logger(NLog.Logger main_logger, Dictionary<ushort, NLog.Logger> device_loggers)
        {
            this.main_logger = main_logger;
            this.device_loggers = new Dictionary<ushort, NLog.Logger>();
            if (device_loggers != null)
            {
                foreach (var item in device_loggers)
                {
                    this.device_loggers.Add(item.Key, item.Value);
                }
            }
        }

        public abstract Dictionary<ushort, CsvReport> generate_csv_report(string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run);

        public NextActionOfTask next_action()
        {
            return NextActionOfTask.InOrder;
        }

        /// <summary>
        /// Does nothing by default; TaskPretestHook overrides it to build its command runner.
        /// </summary>
        public virtual void init_runtime_runners()
        {
        }

        /// <summary>
        /// Accepts every ROM version unless a subclass overrides it.
        /// </summary>
        public virtual bool limited_chip_version(ROM_VERSION rom_version)
        {
            return true;
        }

        #region Logging

        /// <summary>
        /// Prefixes the runtime subclass name, so MInfo("done") in TaskPretestHook logs
        /// "[TaskPretestHook] done".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void MLog(NLog.LogLevel level, string log)
        {
            main_logger.Log(level, "[" + GetType().Name + "] " + log);
        }

        private void MLog(string func_name, NLog.LogLevel level, string log)
        {
            MLog(level, "[" + func_name + "] " + log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void MTrace(string log)
        {
            // Frame 0 is MTrace itself, so frame 1 is its caller; NoInlining keeps MTrace a frame
            // of its own so that index holds. Called from run, MTrace("x") logs "[TaskPretestHook]
            // [run] x".
            var st = new StackTrace();
            var sf = st.GetFrame(1);
            MLog(sf.GetMethod().Name, NLog.LogLevel.Trace, log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void MDebug(string log)
        {
            var st = new StackTrace();
            var sf = st.GetFrame(1);
            MLog(sf.GetMethod().Name, NLog.LogLevel.Debug, log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void MInfo(string log)
        {
            // Info, Warn and Error skip the stack walk and carry only the class-name prefix.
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
            var st = new StackTrace();
            var sf = st.GetFrame(1);
            MLog(sf.GetMethod().Name, NLog.LogLevel.Fatal, log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DLog(ushort devid, NLog.LogLevel level, string log)
        {
            // Throws KeyNotFoundException when devid was not among the loggers given to
            // set_logger.
            device_loggers[devid].Log(level, "[" + GetType().Name + "] " + log);
        }

        private void DLog(ushort devid, string func_name, NLog.LogLevel level, string log)
        {
            DLog(devid, level, "[" + func_name + "] " + log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DTrace(ushort devid, string log)
        {
            var st = new StackTrace();
            var sf = st.GetFrame(1);
            DLog(devid, sf.GetMethod().Name, NLog.LogLevel.Trace, log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DDebug(ushort devid, string log)
        {
            var st = new StackTrace();
            var sf = st.GetFrame(1);
            DLog(devid, sf.GetMethod().Name, NLog.LogLevel.Debug, log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DInfo(ushort devid, string log)
        {
            DLog(devid, NLog.LogLevel.Info, log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DWarn(ushort devid, string log)
        {
            DLog(devid, NLog.LogLevel.Warn, log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DError(ushort devid, string log)
        {
            DLog(devid, NLog.LogLevel.Error, log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void DFatal(ushort devid, string log)
        {
            var st = new StackTrace();
            var sf = st.GetFrame(1);
            DLog(devid, sf.GetMethod().Name, NLog.LogLevel.Fatal, log);
        }

        #endregion Logging
    }
}
