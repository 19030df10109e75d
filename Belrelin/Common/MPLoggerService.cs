/*
 * Builds and edits the shared NLog configuration for a "main" logger and per-device loggers named
 * like "(0007)". Each change reads LogManager.Configuration, edits it and reassigns it, all under
 * one lock. Rules pair a name pattern with a file target writing XML-style lines under logs/xml,
 * or with a rich-text UI target. CLI log files take their names from timestamps kept in
 * "_Cli_Time.txt" files, which are created on first lookup. FinishCliLog renames stamped files
 * that hold errors and deletes the time file, so the next lookup starts a new stamp.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Belrelin.Common
{
    public class MPLoggerService
    {
        /// <summary>
        /// Created lazily on first read of Inst; every other member is static, so the instance
        /// holds no state of its own.
        /// </summary>
        private static MPLoggerService _instance = null;

        public static MPLoggerService Inst
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MPLoggerService();
                }
                return _instance;
            }

        }

        private MPLoggerService() { }

        #region Fields

        /// <summary>
        /// UI rules take Info through Fatal and file rules take Trace through Fatal. These values
        /// are read when a rule is added, so changing them affects only rules added later,
        /// including those rebuilt by RefreshRichTextBoxLogger.
        /// </summary>
        public static LogLevel MaxLogLevelForUI = LogLevel.Fatal;
        public static LogLevel MinLogLevelForUI = LogLevel.Info;

        public static LogLevel MaxLogLevelForFile = LogLevel.Fatal;
        public static LogLevel MinLogLevelForFile = LogLevel.Trace;

        public const string MAIN_LOGGER_KEY = "main";

        /// <summary>
        /// Attempts allowed in FinishCliLog, both for reading a log file and for renaming it.
        /// </summary>
        private const int FINISHED_CLI_LOG_RETRY_TIMES = 3;

        /// <summary>
        /// Callback stored by reg_clean_richtextbox_func and run at the start of
        /// RefreshRichTextBoxLogger, outside the lock.
        /// </summary>
        private static System.Action func_clean_richtextbox = null;

        /// <summary>
        /// Serializes every read, modify and reassign of LogManager.Configuration, so two threads
        /// changing rules do not overwrite each other's edits.
        /// </summary>
        private static readonly object _configLock = new object();

        #endregion

        #region Logger Name Definitions and interfaces
        public enum LogState
        {
            ToolStarted,
            Testing
        }

        #endregion

        #region Logger Public Features

        /// <summary>
        /// Pads to at least four digits, e.g. 7 gives "(0007)" and 12345 gives "(12345)". The outer
        /// Format has no arguments and returns the string unchanged, so the name matches the rules
        /// added by the device methods.
        /// </summary>
        public static Logger LOG(int DevId) // Device ID suppose be xxxx form.
        {
            string loggerName = string.Format(string.Format("({0:d4})", DevId));
            return LogManager.GetLogger(loggerName);
        }

        public static Logger Main
        {
            get
            {
                return LogManager.GetLogger(MAIN_LOGGER_KEY);
            }
        }

        public static Logger LOG(string Name)
        {
            return LogManager.GetLogger(Name);
        }

        /// <summary>
        /// 兼容旧方法
        /// </summary>
        /// <param name="minLevel">最小日志等级</param>
        /// <param name="maxLevel">最大日志等级</param>
        /// <param name="target">目标地点</param>
        /// <param name="loggerNamePattern">loggername模式</param>
        private static void AddRule(LogLevel minLevel, LogLevel maxLevel, Target target, string loggerNamePattern = "*")
        {
            // 取出别的线程setup的logger配置（通过LogManager静态成员获取）
            lock (_configLock) {
            // Read inside the lock, so no other thread can replace this configuration before it is
            // reassigned below.
            NLog.Config.LoggingConfiguration currentConfiguration = LogManager.Configuration;

            // 如果还没有被任何线程setup过，就新建一个
            if (currentConfiguration == null) { currentConfiguration = new NLog.Config.LoggingConfiguration(); }

            // 在logger配置上Add
            currentConfiguration.AddRule(minLevel, maxLevel, target, loggerNamePattern);

            // 把logger配置交给LogManager静态成员
            LogManager.Configuration = currentConfiguration;
            }
        }

        /// <summary>
        /// The rule matches only the exact name "main", and each call adds another rule with a new
        /// target.
        /// </summary>
        public static void AddMainFileLogger() { AddRule(MinLogLevelForFile, MaxLogLevelForFile, MainFileTarget(), MAIN_LOGGER_KEY); }

        public static void AddMainUiLogger(NLog.Windows.Forms.RichTextBoxTarget messageRichTextBox)
        {
            AddRule(MinLogLevelForUI, MaxLogLevelForUI, messageRichTextBox, MAIN_LOGGER_KEY);
        }

        /// <summary>
        /// A ushort id renders as "(0000)" to "(65535)", the same text LOG(int) gives for that
        /// number, and the name also prefixes the file name.
        /// </summary>
        public static void AddDeviceFileLogger(ushort deviceId)
        {
            string loggerName = string.Format(string.Format("({0:d4})", deviceId));
            AddRule(MinLogLevelForFile, MaxLogLevelForFile, DeviceFileTarget(loggerName), loggerName);
        }

        public static void AddDeviceUiLogger(ushort deviceId, NLog.Windows.Forms.RichTextBoxTarget messageRichTextBox)
        {
            string loggerName = string.Format(string.Format("({0:d4})", deviceId));
            AddRule(MinLogLevelForUI, MaxLogLevelForUI, messageRichTextBox, loggerName);
        }

        /// <summary>
        /// Binds any caller-supplied target to the device logger name using the file level range,
        /// not the UI range.
        /// </summary>
        public static void AddNLogLogger(ushort deviceId, Target target)
        {
            string loggerName = string.Format(string.Format("({0:d4})", deviceId));
            AddRule(MinLogLevelForFile, MaxLogLevelForFile, target, loggerName);
        }

        /// <summary>
        /// The pattern goes to NLog unchanged, so it may be an exact name or use NLog wildcards.
        /// </summary>
        public static void AddCliLogger(string logname_pattern, Target target)
        {
            AddRule(MinLogLevelForFile, MaxLogLevelForFile, target, logname_pattern);
        }

        public static void reg_clean_richtextbox_func(System.Action func)
        {
            func_clean_richtextbox = func;
        }

        /// <summary>
        /// Replaces each rule holding a RichTextBoxTarget or FileTarget with a new rule on the same
        /// pattern that holds a fresh copy of the target. The new rules get the current static
        /// level ranges, so levels set earlier through SetLoggingLevels are replaced, and other
        /// target kinds on a removed rule are not carried over.
        /// </summary>
        public static void RefreshRichTextBoxLogger()
        {
            if (func_clean_richtextbox != null)
            {
                func_clean_richtextbox();
            }

            lock (_configLock) {
            if (LogManager.Configuration == null) { return; }
            NLog.Config.LoggingConfiguration conf = LogManager.Configuration;

            List<KeyValuePair<string, Target>> newRichTextBoxLogger = new List<KeyValuePair<string, Target>>();
            List<KeyValuePair<string, Target>> newFileLogger = new List<KeyValuePair<string, Target>>();
            // Changes are collected here and applied after the loops, because the rule list cannot
            // be altered while it is being enumerated.
            List<LoggingRule> removeDuplicateRuleList = new List<LoggingRule>();
            // 看所有已经注册过的logner
            foreach (var rule in conf.LoggingRules)
            {
                // 每个lognger可以对应多个target
                foreach (var target in rule.Targets)
                {
                    string pattern = rule.LoggerNamePattern;
                    if (target is NLog.Windows.Forms.RichTextBoxTarget) // 如果之前已经被设置为屏幕上的富文本显示框了,
                    {
                        NLog.Windows.Forms.RichTextBoxTarget oldTarget = target as NLog.Windows.Forms.RichTextBoxTarget;
                        // Make a copy to not modify it in the befor being used for GenericMsgWindow
                        NLog.Windows.Forms.RichTextBoxTarget demoTarget = new NLog.Windows.Forms.RichTextBoxTarget
                        {
                            Name = oldTarget.Name,
                            FormName = oldTarget.FormName,
                            ControlName = oldTarget.ControlName,
                            MaxLines = oldTarget.MaxLines,
                            MessageRetention = oldTarget.MessageRetention,
                            AutoScroll = oldTarget.AutoScroll,
                            UseDefaultRowColoringRules = oldTarget.UseDefaultRowColoringRules,
                            Layout = oldTarget.Layout
                        };

                        // 没有addTarget函数和removeTarget函数可以直接修改Targets集合, 因此只能重新SetTarget, 

                        // 收集待删除规则。不能直接修改conf.LoggingRules
                        removeDuplicateRuleList.Add(rule);
                        // 收集待添加的规则
                        newRichTextBoxLogger.Add(new KeyValuePair<string, Target>(pattern, demoTarget));
                    }
                    else if (target is FileTarget)
                    {
                        FileTarget oldTarget = target as FileTarget;
                        // Only these six properties carry over; the copy's other settings,
                        // including its name, start at their defaults.
                        FileTarget demoTarget = new FileTarget
                        {
                            ArchiveEvery = oldTarget.ArchiveEvery,
                            KeepFileOpen = oldTarget.KeepFileOpen,
                            OpenFileCacheTimeout = oldTarget.OpenFileCacheTimeout,
                            AutoFlush = oldTarget.AutoFlush,
                            FileName = oldTarget.FileName,
                            Layout = oldTarget.Layout
                        };

                        // 没有addTarget函数和removeTarget函数可以直接修改Targets集合, 因此只能重新SetTarget, 

                        // 收集待删除规则。不能直接修改conf.LoggingRules
                        removeDuplicateRuleList.Add(rule);
                        // 收集待添加的规则
                        newFileLogger.Add(new KeyValuePair<string, Target>(pattern, demoTarget));
                    }
                }
            }

            // 删除掉
            foreach (var r in removeDuplicateRuleList)
            {
                conf.LoggingRules.Remove(r);
            }

            // 再添加上。
            foreach (var kp in newRichTextBoxLogger)
            {
                // UI copies are added before file copies, so after a refresh the rules are grouped
                // in that order whatever their earlier order was.
                conf.AddRule(MinLogLevelForUI, MaxLogLevelForUI, kp.Value, kp.Key);
            }

            foreach (var kp in newFileLogger)
            {
                conf.AddRule(MinLogLevelForFile, MaxLogLevelForFile, kp.Value, kp.Key);
            }

            // Reassigning hands the edited configuration back to NLog so that it uses the new
            // targets.
            LogManager.Configuration = conf;
            }
        }

        /// <summary>
        /// 用于线程安全的移除一个Logger, 常用来去除不再使用的Device Logger(线程结束时候调用)在Device关闭时不起作用的路径，如果还有别的地方在引用这个logger，会出现意料之外的结果。
        /// </summary>
        /// <param name="name"></param>
        public static void RemoveLog(string name)
        {
            // The target is removed by its name and the rules by exact pattern, so both must use
            // the same string. Looping from the end keeps RemoveAt from shifting rules that have
            // not yet been checked.
            lock (_configLock) {
            if (LogManager.Configuration == null) { return; }
            NLog.Config.LoggingConfiguration conf = LogManager.Configuration;
            conf.RemoveTarget(name);
            for (int i = conf.LoggingRules.Count - 1; i >= 0; i--)
                if (conf.LoggingRules[i].LoggerNamePattern == name)
                    conf.LoggingRules.RemoveAt(i);
            LogManager.Configuration = conf;
            }
        }

        /// <summary>
        /// 线程安全的设定某一个Logger的日志等级范围, 常用于关闭或开启某一个Dut的Uart监控信息
        /// </summary>
        /// <param name="name"></param>
        /// <param name="minLevel"></param>
        /// <param name="maxLevel"></param>
        public static void SetLoggingLevels(string name, LogLevel minLevel, LogLevel maxLevel)
        {
            // Only rules whose pattern equals name exactly are changed; wildcard rules that also
            // match that logger keep their levels.
            lock (_configLock) {
            if (LogManager.Configuration == null) { return; }
            NLog.Config.LoggingConfiguration conf = LogManager.Configuration;
            foreach (var t in conf.LoggingRules)
                if (t.LoggerNamePattern == name)
                    t.SetLoggingLevels(minLevel, maxLevel);
            LogManager.Configuration = conf;
            }
        }

        /// <summary>
        /// The time in the file name is taken to the second when this is called and stays fixed for
        /// the target's life.
        /// </summary>
        public static FileTarget MainFileTarget()
        {
            var FileLogger = new FileTarget("f")
            {
                ArchiveEvery = FileArchivePeriod.None,
                KeepFileOpen = true, // improve performance
                OpenFileCacheTimeout = 30,
                AutoFlush = true,
                FileName = "${basedir}/logs/xml/main_" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml",
                Layout = "<log T=\"${date:format=HH\\:mm\\:ss.ffff}\" L=\"${level:uppercase=true:padding=5}\" TID=\"[${threadid:padding=3}]\">${message}</log>",

            };
            return FileLogger;
        }

        /// <summary>
        /// The time part here is the ${var:test_start_time} configuration variable, which
        /// UpdateLogStartTime sets; e.g. "(0007)" gives "(0007)_&lt;stamp&gt;.xml".
        /// </summary>
        public static FileTarget DeviceFileTarget(string name)
        {
            var FileLogger = new FileTarget("f")
            {
                ArchiveEvery = FileArchivePeriod.None,
                KeepFileOpen = true, // improve performance
                OpenFileCacheTimeout = 30,
                AutoFlush = true,
                FileName = "${basedir}/logs/xml/" + name + "_${var:test_start_time}.xml",
                Layout = "<log T=\"${date:format=HH\\:mm\\:ss.ffff}\" L=\"${level:uppercase=true:padding=5}\" TID=\"[${threadid:padding=3}]\">${message}</log>",
            };
            return FileLogger;
        }



        /// <summary>
        /// Device 7 maps to "0007_Cli_Time.txt" in the base directory.
        /// </summary>
        private static string GetDeviceCliTimeFilePath(ushort devid)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, devid.ToString("D4") + "_Cli_Time.txt");
        }


        /// <summary>
        /// 65535 selects the global time file in the CLI time methods, so those methods never build
        /// a per-device file for that id.
        /// </summary>
        public static ushort ALL_DEVICE = ushort.MaxValue;
        /// <summary>
        /// Adding a type to a string uses its full name, giving
        /// "Belrelin.Common.MPLoggerService_Cli_Time.txt". Because that name also ends in
        /// "_Cli_Time.txt", the directory scan in RefreshCliLoggerTime matches it too.
        /// </summary>
        private static string CliNLogLoggerTimeFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, typeof(MPLoggerService) + "_Cli_Time.txt");
        public static void RefreshCliLoggerTime(ushort devid)
        {
            // One stamp is written to every file, so after a global refresh all scopes share the
            // same time.
            string timestamp = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            // 如果是面向全局的
            if (devid == ALL_DEVICE)
            {
                // 顺便更新全局文件
                System.IO.File.WriteAllText(CliNLogLoggerTimeFilePath, timestamp);

                // 更新目录下所有已经存在的文件。
                foreach (string file in System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory,  "*_Cli_Time.txt", System.IO.SearchOption.TopDirectoryOnly))
                {
                    System.IO.File.WriteAllText(file, timestamp);
                }
            }
            else // 如果是面向特定的
            {
                // 更新特定的文件内容
                System.IO.File.WriteAllText(GetDeviceCliTimeFilePath(devid), timestamp);
            }
        }

        /// <summary>
        /// The default 0 selects device 0's file, not the global one. A missing file is first
        /// created holding the current time, which the call then returns.
        /// </summary>
        public static string GetCliLoggerTime(ushort devid = 0)
        {
            // 如果是面向全局的
            if (devid == ALL_DEVICE)
            {
                // 如果不存在全局文件
                if (!System.IO.File.Exists(CliNLogLoggerTimeFilePath))
                {
                    // 创建
                    System.IO.File.WriteAllText(CliNLogLoggerTimeFilePath, System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                }
                // 返回全局内容
                return System.IO.File.ReadAllText(CliNLogLoggerTimeFilePath);
            }
            else // 如果是面向特定的
            {
                string devCliLoggerTimeFilePath = GetDeviceCliTimeFilePath(devid);
                // 如果文件不存在
                if (!System.IO.File.Exists(devCliLoggerTimeFilePath))
                {
                    // 创建
                    RefreshCliLoggerTime(devid);
                }
                // 返回特定内容
                return System.IO.File.ReadAllText(devCliLoggerTimeFilePath);
            }
        }

        /// <summary>
        /// "main" and names without digits use the global scope; otherwise the first run of digits
        /// is parsed, e.g. "(0007)" gives device 7. A run above 65535 fails TryParse, which sets
        /// devid to 0. The result is &lt;basedir&gt;logs/xml/&lt;name&gt;_CLI_&lt;stamp&gt;.xml.
        /// </summary>
        public static string GetCliLoggerFilePath(string name)
        {
            ushort devid = ALL_DEVICE;
            if (name != MAIN_LOGGER_KEY)
            {
                Match pattern = Regex.Match(name, @"\d+");
                if (pattern.Success)
                {
                    ushort.TryParse(pattern.Value, out devid);
                }
            }
            string timestamp = GetCliLoggerTime(devid);
            return AppDomain.CurrentDomain.BaseDirectory + "logs/xml/" + name + "_CLI_" + timestamp + ".xml";
        }


        /// <summary>
        /// 根据layout中的变量name和devid, 显示文件名
        /// </summary>
        /// <param name="name">目标名</param>
        /// <returns></returns>
        public static FileTarget GetCliNLogLogger(string name)
        {


            // Level and thread id have no padding here, so an error line carries exactly
            // L="ERROR", the text FinishCliLog searches for.
            var FileLogger = new FileTarget("f")
            {
                ArchiveEvery = FileArchivePeriod.None,
                KeepFileOpen = true,
                OpenFileCacheTimeout = 30,
                AutoFlush = true,

                FileName = GetCliLoggerFilePath(name),
                Layout = "<log T=\"${date:format=HH\\:mm\\:ss.ffff}\" L=\"${level:upperCase=true}\" TID=\"[${threadid}]\">${message}</log>"
            };

            return FileLogger;
        }


        /// <summary>
        /// 将所有临时log补充完成，剔除包含ERROR的文件.
        /// </summary>
        public static void FinishCliLog(ushort devid)
        {
            // 全局文件要结束时，devid总是为65535
            // 机台文件要结束时，devid总是为机台号
            string[] files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "logs/xml/", "*" + GetCliLoggerTime(devid) + ".xml", SearchOption.TopDirectoryOnly);
            // The search takes every file in logs/xml ending in the scope's stamp plus ".xml",
            // whichever logger wrote it.
            foreach (string name in files)
            {
                // OpenWrite - 成功打开一个文件不能被别人打开改写，会导致打开失败
                string[] lines = null;
                // Up to three reads, 100 ms apart. If the third read fails, the counter reaches 0
                // and the file is skipped with a console message; a read that succeeds on the
                // third try leaves the counter at 1, so the file is still processed.
                int retry_count = FINISHED_CLI_LOG_RETRY_TIMES;
                do
                {
                    try
                    {
                        lines = System.IO.File.ReadAllLines(name);
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(100);
                        retry_count--;
                    }
                } while (lines == null && retry_count > 0);
                if (retry_count == 0)
                {
                    Console.WriteLine(string.Format("Read log {0} failed.", name));
                    continue;
                }
                // A single line containing L="ERROR" marks the whole file as failed.
                bool contains_error = false;
                // 先判断需不需要改名，
                foreach (var rowstr in lines)
                {
                    if (rowstr.Contains("L=\"ERROR\""))
                    {
                        contains_error = true;
                        break;
                    }
                }
                retry_count = FINISHED_CLI_LOG_RETRY_TIMES;
                // Renaming gets its own three attempts, 10 ms apart: "x_CLI_<stamp>.xml" becomes
                // "x_CLI_<stamp>_failed.xml". If all three fail, the file keeps its name and no
                // message is written.
                while (contains_error && retry_count > 0)
                {
                    try
                    {
                        string failed_filename = name.Substring(0, name.Length - 4) + "_failed.xml";
                        System.IO.File.Move(name, failed_filename);
                        break;
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(10);
                        retry_count--;
                    }
                }
            }
            // The finished id's own time file is removed (the global one for ALL_DEVICE). File.Delete
            // does not throw when it is missing, and the next lookup writes a fresh timestamp.
            File.Delete(devid == ALL_DEVICE ? CliNLogLoggerTimeFilePath : GetDeviceCliTimeFilePath(devid));
        }

        #endregion
        /// <summary>
        /// Device Updates it's LogStartTime at the beginning of the test. to clean obsolete values, which
        /// may wrongly select some logs, and cause the false decision as device error.
        /// </summary>
        public static void UpdateLogStartTime()
        {
            // Edits the shared configuration under the lock, replacing a missing configuration
            // with an empty one so the variable can be stored. The variable is changed in place,
            // and the configuration is not reassigned afterwards.
            lock (_configLock) {
            if (LogManager.Configuration == null) { LogManager.Configuration = new LoggingConfiguration(); }
            // Step 1.For all file logger
            foreach (var rule in LogManager.Configuration.LoggingRules)
            {
                // CleanupInitializedFiles runs on every FileTarget in every rule before the stamp
                // changes; other target kinds are skipped.
                foreach (var target in rule.Targets)
                {
                    if (!(target is FileTarget)) // if not file logger
                    {
                        continue;
                    }
                    (target as FileTarget).CleanupInitializedFiles();
                }
            }

            // Step 2. update ${var:test_start_time}
            LogManager.Configuration.Variables["test_start_time"] = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            }
        }
    }
}
