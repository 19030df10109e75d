using Belrelin.Common;
using Belrelin.Lib;
using NLog;

namespace Belrelin.Test
{
    /// <summary>
    /// Adds the main and per-device file loggers and routes the native library's log lines to
    /// the per-device logger, as the tool does at start.
    /// </summary>
    public static class LogManagerHelper
    {
        public static void init(params ushort[] devids)
        {
            // test classes run in parallel, and the logging configuration is changed and walked here
            lock (typeof(LogManagerHelper))
            {
                MPLoggerService.AddMainFileLogger();
                foreach (ushort dev_id in devids)
                {
                    MPLoggerService.AddDeviceFileLogger(dev_id);
                }
                MPLoggerService.UpdateLogStartTime();
                AtmMeasure.PrisaRenMiscLogCbReg(new LogDelegate(log_cb), new WLogDelegate(log_cb));
            }
        }

        public static bool log_cb(Level level, int dev_id, string msg, LogContextType log_context_type)
        {
            Logger logger = MPLoggerService.LOG(string.Format("({0:d4})", dev_id));
            switch (level)
            {
                case Level.ATM_LOG_LV_DEBUG: logger.Debug(msg); break;
                case Level.ATM_LOG_LV_INFO: logger.Info(msg); break;
                case Level.ATM_LOG_LV_WARN: logger.Warn(msg); break;
                case Level.ATM_LOG_LV_ERROR: logger.Error(msg); break;
                default: logger.Fatal(msg); break;
            }
            return true;
        }
    }
}
