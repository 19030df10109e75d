/*
 * Sets up file logging for unit tests and sends log messages raised through AtmMeasure to
 * per-device NLog loggers. init adds a main file logger and one file logger per device id, resets
 * the log start time, then registers log_cb as both the plain and the W log callback.
 */
using Belrelin.MPTool;
using NLog;

namespace MPToolUnitTest
{
    public class LogManagerHelper
    {
        public static void init(params ushort[] devids)
        {
            MPLoggerService.AddMainFileLogger();
            foreach (ushort dev_id in devids)
                MPLoggerService.AddDeviceFileLogger(dev_id);

            MPLoggerService.UpdateLogStartTime();

            AtmMeasure.PrisaRenMiscLogCbReg(new AtmMeasure.LogDelegate(log_cb), new AtmMeasure.WLogDelegate(log_cb));
        }

        public static bool log_cb(AtmMeasure.Level level, int dev_id, string msg)
        {
            // The tag is the device id padded to four digits, e.g. 7 gives "(0007)".
            string dev_tag = string.Format($"({dev_id:d4})");
            Logger logger = MPLoggerService.LOG(dev_tag);

            if (level == AtmMeasure.Level.PRISAREN_LOG_DBG)
            {
                logger.Debug(msg);
            }
            else if (level == AtmMeasure.Level.PRISAREN_LOG_INFO)
            {
                logger.Info(msg);
            }
            else if (level == AtmMeasure.Level.PRISAREN_LOG_WARN)
            {
                logger.Warn(msg);
            }
            else if (level == AtmMeasure.Level.PRISAREN_LOG_ERR)
            {
                logger.Error(msg);
            }
            else
            {
                // Any level other than the four checked above is logged as Fatal.
                logger.Fatal(msg);
            }

            return true;
        }
    }
}
