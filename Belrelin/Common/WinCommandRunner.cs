/*
 * Runs one command line through the platform shell, cmd.exe on Windows and /bin/sh elsewhere, in
 * WorkingDirectory. run streams each stdout line to the logger as Info and each stderr line as
 * Error while the child runs, then waits up to timeout_ms. On timeout it calls KillProcessById,
 * which starts a separate shell command to kill the process and its children, and run returns
 * int.MinValue; otherwise it returns the child's exit code. Both methods are virtual.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;

namespace Belrelin.Common
{
    public class WinCommandRunner : IWinCommandRunner
    {
        ILogger logger;
        public const int MAX_CMD_OUTPUT_SIZE = 40 * 1024;

        public WinCommandRunner(ILogger logger)
        {
            // Captured once here, so later changes to the current directory do not move it, but
            // the property can be reassigned before each run.
            WorkingDirectory = Directory.GetCurrentDirectory();
            this.logger = logger;
        }

        public string WorkingDirectory { get; set; }

        /// <summary>
        /// A backslash directory separator is taken as the sign of Windows.
        /// </summary>
        private static readonly bool IS_WINDOWS = Path.DirectorySeparatorChar == '\\';
        private static readonly string SHELL = IS_WINDOWS ? "cmd.exe" : "/bin/sh";
        /// <summary>
        /// A timeout_ms of -1 makes WaitForExit wait with no limit.
        /// </summary>
        public virtual int run(string cmd, int timeout_ms = -1)
        {
            char[] cmd_output_buffer = new char[MAX_CMD_OUTPUT_SIZE];
            using (Process myProcess = new())
            {
                myProcess.StartInfo.FileName = SHELL;
                // The command is wrapped in quotes, so cmd /c receives it as one string and strips
                // the outer quotes; sh -c gets it as one argument, its own quotes escaped.
                myProcess.StartInfo.Arguments = IS_WINDOWS ? "/c " + '"' + cmd + '"' : "-c \"" + cmd.Replace("\"", "\\\"") + "\"";
                // Redirecting stdout and stderr requires UseShellExecute to be false.
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.WorkingDirectory = WorkingDirectory;
                myProcess.StartInfo.RedirectStandardOutput = true;
                myProcess.StartInfo.RedirectStandardError = true;
                // Python children then flush each line at once, so their output reaches the log as
                // it happens, not at exit.
                myProcess.StartInfo.EnvironmentVariables["PYTHONUNBUFFERED"] = "1"; // Environment values will be passed to child process.

                logger.Info("Prepare call [" + SHELL + " " + myProcess.StartInfo.Arguments + "]");
                logger.Info("Working directory: " + WorkingDirectory);

                //https://stackoverflow.com/questions/8605165/starting-a-process-with-output-redirection-with-modelsim-based-file
                myProcess.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e)
                {
                    // A null Data marks end of stream, and blank lines are dropped as well.
                    if (!String.IsNullOrEmpty(e.Data))
                    {
                        logger.Info(e.Data);
                    }
                };

                myProcess.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e)
                {
                    if (!String.IsNullOrEmpty(e.Data))
                    {
                        logger.Error(e.Data);
                    }

                };

                myProcess.Start();
                logger.Info(String.Format("Process ID: {0}", myProcess.Id));
                logger.Info("===== External command print start =======");
                // Reading starts only after Start, and the handlers were attached before it, so no
                // line is missed.
                myProcess.BeginOutputReadLine();
                myProcess.BeginErrorReadLine();

                // Wait for exit, with timeout
                bool success = myProcess.WaitForExit(timeout_ms);
                logger.Info("===== External command print end =======");
                if (!success)
                {
                    // Kill process
                    this.KillProcessById(myProcess.Id);
                    logger.Error("Call [" + SHELL + " " + myProcess.StartInfo.Arguments + "] timeout");
                }
                else
                {
                    logger.Info(String.Format("Command exit code: {0}", myProcess.ExitCode));
                }
                // int.MinValue tells callers that the command timed out.
                return success ? myProcess.ExitCode : int.MinValue;
            }
        }

        /// <summary>
        /// Kill a process, and all of its children, grandchildren, etc.
        /// https://stackoverflow.com/a/47399714/636849
        /// </summary>
        /// <param name="processId">Process ID.</param>
        public virtual void KillProcessById(int processId)
        {
            try
            {
                // On Windows taskkill /T /F ends the whole tree; elsewhere pkill -P kills the
                // direct children, then kill ends the process itself.
                var start_info = new ProcessStartInfo
                {
                    FileName = SHELL,
                    Arguments = IS_WINDOWS ? $"/c taskkill /PID {processId} /T /F" : $"-c \"pkill -KILL -P {processId}; kill -KILL {processId}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                // Not awaited, and any exception from starting the kill command is swallowed.
                System.Diagnostics.Process.Start(start_info);
            }
            catch (Exception)
            {
            }
        }
    }
}
