/*
 * Builds and edits the process-wide NLog configuration for a GUI tool and for a command-line mode.
 * In GUI use, each logger name ("main" or a device tag such as "(0007)") gets two rules: one sends
 * Info to Fatal to a RichTextBox target, and one sends Trace to Fatal to an XML file target. The
 * file target's path uses the variables log_state and start_timing, which UpdateLogStartTime sets.
 * Each edit reads LogManager.Configuration, changes its rules and assigns it back. CLI mode
 * instead shares a timestamp kept in a text file, and FinishCliLog renames the log files that hold
 * ERROR entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Windows.Forms;

namespace Belrelin.MPTool
{
    public class MPLoggerService
    {
        private MPLoggerService() { }
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// These level ranges are read only when a rule is added, so changing them later affects
        /// just the rules added afterwards, including those RefreshRichTextBoxLogger re-adds.
        /// </summary>
        public NLog.LogLevel MaxLogLevelForUI = LogLevel.Fatal;
        public NLog.LogLevel MinLogLevelForUI = LogLevel.Info;
        public NLog.LogLevel MaxLogLevelForFile = LogLevel.Fatal;
        public NLog.LogLevel MinLogLevelForFile = LogLevel.Trace;

        /// <summary>
        /// Creates the single instance on first access; with the constructor private, this property
        /// is the only way to obtain one.
        /// </summary>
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

        /// <summary>
        /// Returns the NLog logger with exactly this name; its messages reach the targets added
        /// here only if the name equals a rule pattern such as "main" or "(0007)".
        /// </summary>
        public Logger LOG(string Name)
        {
            return LogManager.GetLogger(Name);
        }
        /// <summary>
        /// The ToString value of the chosen member becomes the log_state variable and so part of
        /// every GUI log file name.
        /// </summary>
        public enum LogState
        {
            ToolStarted,
            Testing
        }

        /// <summary>
        /// Adds the UI rule and the file rule for the logger named "main", creating a configuration
        /// if none is loaded; calling it again adds a second pair of rules for the same name.
        /// </summary>
        public void AddMainLogger(RichTextBoxTarget messageRichTextBox)
        {
            LoggingConfiguration config = LogManager.Configuration;
            if (config == null)
                config = new LoggingConfiguration();
            string name = string.Format("main");
            config.AddRule(MinLogLevelForUI, MaxLogLevelForUI, messageRichTextBox, name);
            config.AddRule(MinLogLevelForFile, MaxLogLevelForFile, CreateDefaultFileTarget(name), name);

            // Assigning the configuration back makes NLog apply the new rules to loggers that
            // already exist.
            LogManager.Configuration = config;
        }
        public void AddDeviceLogger(ushort deviceId, RichTextBoxTarget messageRichTextBox)
        {
            if (LogManager.Configuration == null)
            {
                LogManager.Configuration = new LoggingConfiguration();
            }
            LoggingConfiguration config = LogManager.Configuration;
            // d4 pads the id to at least four digits, so 7 gives "(0007)" and 12345 gives
            // "(12345)"; this string is the exact logger name the rules match.
            string name = string.Format(string.Format("({0:d4})", deviceId));

            config.AddRule(MinLogLevelForUI, MaxLogLevelForUI, messageRichTextBox, name);
            config.AddRule(MinLogLevelForFile, MaxLogLevelForFile, CreateDefaultFileTarget(name), name);
            LogManager.Configuration = config;
        }
        /// <summary>
        /// Uses the same device naming as AddDeviceLogger, but attaches a caller-supplied target
        /// under the file level range only.
        /// </summary>
        public void AddNLogLogger(ushort deviceId, Target target)
        {
            if (LogManager.Configuration == null)
            {
                LogManager.Configuration = new LoggingConfiguration();
            }
            LoggingConfiguration config = LogManager.Configuration;
            string name = string.Format(string.Format("({0:d4})", deviceId));

            config.AddRule(MinLogLevelForFile, MaxLogLevelForFile, target, name);
            LogManager.Configuration = config;
        }

        /// <summary>
        /// Replaces every RichTextBox and file target with a new instance that copies its settings,
        /// then re-adds each one under its old name pattern using the current level fields. Levels
        /// set earlier through SetLoggingLevels are replaced this way, and any other targets of a
        /// removed rule are not re-added. Rules holding neither target kind stay as they are.
        /// </summary>
        public void RefreshRichTextBoxLogger()
        {
            if (LogManager.Configuration == null)
            {
                return;
            }
            
            LoggingConfiguration config = LogManager.Configuration;

            List<KeyValuePair<string, Target>> newRTB = new List<KeyValuePair<string, Target>>();
            List<KeyValuePair<string, Target>> newFile = new List<KeyValuePair<string, Target>>();
            List<LoggingRule> oldRules = new List<LoggingRule>();
            foreach (LoggingRule rule in config.LoggingRules.ToList<LoggingRule>())
            {

                foreach (var target in rule.Targets)
                {
                    string ruleRegexName = rule.LoggerNamePattern;
                    if (target is RichTextBoxTarget)
                    {
                        RichTextBoxTarget rbt = target as RichTextBoxTarget;
                        RichTextBoxTarget newTarget = new RichTextBoxTarget()
                        {
                            Name = rbt.Name,
                            FormName = rbt.FormName,
                            ControlName = rbt.ControlName,
                            MaxLines = rbt.MaxLines,
                            MessageRetention = rbt.MessageRetention,
                            AutoScroll = rbt.AutoScroll,
                            UseDefaultRowColoringRules = rbt.UseDefaultRowColoringRules,
                            Layout = rbt.Layout
                        };
                        // A rule that holds both target kinds is listed twice; the second Remove
                        // finds nothing and changes nothing.
                        oldRules.Add(rule);
                        newRTB.Add(new KeyValuePair<string, Target>(ruleRegexName, newTarget));
                    }
                    else if (target is FileTarget)
                    {
                        FileTarget rbt = target as FileTarget;
                        FileTarget newTarget = new FileTarget()
                        {
                            ArchiveEvery = rbt.ArchiveEvery,
                            KeepFileOpen = rbt.KeepFileOpen,
                            OpenFileCacheTimeout = rbt.OpenFileCacheTimeout,
                            AutoFlush = rbt.AutoFlush,
                            FileName = rbt.FileName,
                            Layout = rbt.Layout,
                        };
                        oldRules.Add(rule);
                        newFile.Add(new KeyValuePair<string, Target>(ruleRegexName, newTarget));
                    }
                }
            }

            // Rules are removed only after the scan, so the rule list stays unchanged while it is
            // being read.
            foreach(LoggingRule rule in oldRules)
            {
                config.LoggingRules.Remove(rule);
            }
            foreach (var n in newRTB)
            {
                config.AddRule(MinLogLevelForUI, MaxLogLevelForUI, n.Value, n.Key);
            }
            foreach (var n in newFile)
            {
                config.AddRule(MinLogLevelForFile, MaxLogLevelForFile, n.Value, n.Key);
            }

            LogManager.Configuration = config;
        }
        /// <summary>
        /// Removes the target registered under this name and every rule whose pattern is exactly
        /// this name; the loop runs backwards so that RemoveAt does not shift rules not yet
        /// checked.
        /// </summary>
        public void RemoveLog(string name)
        {
            if (LogManager.Configuration == null)
            {
                return;
            }

            LoggingConfiguration config = LogManager.Configuration;
            config.RemoveTarget(name);
            for (var i = config.LoggingRules.Count - 1; i >= 0; i--)
                if (config.LoggingRules[i].LoggerNamePattern == name)
                    config.LoggingRules.RemoveAt(i);
            LogManager.Configuration = config;
        }
        /// <summary>
        /// Applies one level range to every rule with exactly this pattern, so the UI rule and the
        /// file rule of that logger change together.
        /// </summary>
        public void SetLoggingLevels(string name, LogLevel minLevel, LogLevel maxLevel)
        {
            if (LogManager.Configuration == null)
            {
                return;
            }
            LoggingConfiguration config = LogManager.Configuration;
            foreach (LoggingRule rule in config.LoggingRules.ToList<LoggingRule>())
                if (rule.LoggerNamePattern == name)
                    rule.SetLoggingLevels(minLevel, maxLevel);
            LogManager.Configuration = config;
        }
        /// <summary>
        /// Builds the XML file target used by AddMainLogger and AddDeviceLogger. For device 7 in
        /// state Testing the path is logs/xml/(0007)_Testing_&lt;start_timing&gt;.xml under the
        /// base directory, where start_timing is the yyyyMMddHHmmss stamp set by
        /// UpdateLogStartTime.
        /// </summary>
        public  FileTarget CreateDefaultFileTarget(string name)
        {
            FileTarget rc = new FileTarget("f");
            rc.ArchiveEvery = FileArchivePeriod.None;
            // The file stays open between writes, yet each write is flushed; an open file left
            // idle is closed after 30 seconds.
            rc.KeepFileOpen = true;
            rc.OpenFileCacheTimeout = 30;
            rc.AutoFlush = true;
            rc.FileName = "${basedir}/logs/xml/" + name + "_${var:log_state}_${var:start_timing}.xml";
            // Writes one <log> element per message, carrying the time, the upper-case level and
            // the thread id; FinishCliLog searches for the L="ERROR" form this layout produces.
            rc.Layout = "<log T=\"${date:format=HH\\:mm\\:ss.ffff}\" L=\"${level:upperCase=true}\" TID=\"[${threadid}]\">${message}</log>";
            return rc;
        }
        // CLI mode will not use above methodss, becuase it have no RichTextBox and No Need share the Datetime
        #region For CLI mode
        private static String CliNLogLoggerTimeFilePath = AppDomain.CurrentDomain.BaseDirectory + "\\" + typeof(MPLoggerService).ToString() + "_Cli_Time.txt";
        /// <summary>
        /// Overwrites the timestamp file beside the executable, which is named after the full type
        /// name plus _Cli_Time.txt, with the current local time; this starts a new CLI file suffix.
        /// </summary>
        public void RefreshCliLoggerTime()
        {
            File.WriteAllText(CliNLogLoggerTimeFilePath, DateTime.Now.ToString("yyyyMMddhhmmss"));
        }
        /// <summary>
        /// The first call in a CLI run creates the stamp. Later calls, even from another process,
        /// reuse it until FinishCliLog deletes the file, so all CLI log files of one run share the
        /// same suffix.
        /// </summary>
        public String GetCliLoggerTime()
        {
            if (!File.Exists(CliNLogLoggerTimeFilePath))
            {
                RefreshCliLoggerTime();
            }
            return File.ReadAllText(CliNLogLoggerTimeFilePath);
        }
        /// <summary>
        /// For name "(0007)" and stamp T, this gives &lt;base dir&gt;logs/xml/(0007)_CLI_T.xml.
        /// </summary>
        public String GetCliLoggerFilePath(String name)
        {
            String time = GetCliLoggerTime();
            return AppDomain.CurrentDomain.BaseDirectory + "logs/xml/" + name + "_CLI_" + time + ".xml";
        }
        /// <summary>
        /// Uses the same settings and layout as CreateDefaultFileTarget, but the path carries the
        /// shared CLI stamp instead of NLog variables.
        /// </summary>
        public  FileTarget GetCliNLogLogger(string name)
        {
            FileTarget rc = new FileTarget("f");
            rc.ArchiveEvery = FileArchivePeriod.None;
            rc.KeepFileOpen = true;
            rc.OpenFileCacheTimeout = 30;
            rc.AutoFlush = true;
            rc.FileName = GetCliLoggerFilePath(name);
            rc.Layout = "<log T=\"${date:format=HH\\:mm\\:ss.ffff}\" L=\"${level:upperCase=true}\" TID=\"[${threadid}]\">${message}</log>";
            return rc;
        }
        private const int FINISHED_CLI_LOG_RETRY_TIMES = 3;
        /// <summary>
        /// Ends a CLI run by reading every .xml file in logs/xml whose name ends with the current
        /// stamp. Files with a line containing an ERROR entry are renamed with _failed, and the
        /// timestamp file is then deleted so the next run gets a new stamp. If no stamp exists yet,
        /// GetCliLoggerTime creates one first.
        /// </summary>
        public void FinishCliLog()
        {
            // EnumerateFiles throws if the logs/xml directory does not exist.
            var cliLogFiles = Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory + "logs/xml/", "*" + GetCliLoggerTime() + ".xml", SearchOption.TopDirectoryOnly);
            foreach (var cliLogFile in cliLogFiles)
            {
                string[] lines = null;
                int tryTimes = FINISHED_CLI_LOG_RETRY_TIMES;

                // Try N*100 miliseconds to Read logs
                do
                {
                    try
                    {
                        lines = File.ReadAllLines(cliLogFile);
                    }
                    catch
                    {
                        Thread.Sleep(100);
                        tryTimes--;
                    }
                } while (lines == null && tryTimes > 0);
                // Three failed reads leave tryTimes at 0 and lines null, so the file is skipped;
                // any successful read keeps tryTimes above 0.
                if (tryTimes == 0)
                {
                    Console.WriteLine("Read log " + cliLogFile + " failed.");
                    continue;
                }

                bool containError = false;
                foreach (var line in lines)
                {
                    // Matches the level attribute written by the layout of CreateDefaultFileTarget
                    // and GetCliNLogLogger.
                    if (line.Contains("L=\"ERROR\""))
                    {
                        containError = true;
                        break;
                    }
                }

                // Try N*10 miliseconds to move File if it is failed file
                tryTimes = FINISHED_CLI_LOG_RETRY_TIMES;
                while (containError && tryTimes > 0)
                {
                    try
                    {
                        string oldName = cliLogFile;
                        // Drops the 4-character ".xml", so a_CLI_T.xml becomes a_CLI_T_failed.xml,
                        // which no longer matches the "*T.xml" search pattern.
                        string newName = oldName.Substring(0, oldName.Length - 4) + "_failed.xml";
                        File.Move(oldName, newName);
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(10);
                        tryTimes--;
                    }
                }
            }

            File.Delete(CliNLogLoggerTimeFilePath);
        }
        #endregion

        /// <summary>
        /// Closes the files that the file targets have opened, then sets log_state and start_timing
        /// so the next message goes to a file named after the new state and the current
        /// yyyyMMddHHmmss time.
        /// </summary>
        public void UpdateLogStartTime(LogState state)
        {
            if (LogManager.Configuration == null)
            {
                LogManager.Configuration = new LoggingConfiguration();
            }

            foreach (var rule in LogManager.Configuration.LoggingRules.ToList<LoggingRule>())
            {
                foreach (var target in rule.Targets)
                {
                    if (target is FileTarget)
                    {
                        (target as FileTarget).CleanupInitializedFiles();
                    }
                }
            }
            LogManager.Configuration.Variables["log_state"] = state.ToString();
            DateTime now = DateTime.Now;
            LogManager.Configuration.Variables["start_timing"] = now.ToString("yyyyMMddHHmmss");
        }

        private static MPLoggerService _instance = null;
    }
}
