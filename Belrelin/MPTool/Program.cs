/*
 * Starts the tool in one of three modes picked from the command line: a Windows Forms GUI, a self
 * test, or a command-line run. Before the mode is chosen, Main sets the language and file logging,
 * sets up dependency injection, loads the CLI XML and test timeout settings, and passes the
 * OpenOCD timeouts to AtmMeasure. The GUI path may relaunch the process elevated, picks a layout
 * XML from the startup settings, holds a named mutex, and installs exception handlers before
 * running MainForm. The command-line path runs a command once, repeats it, or opens the
 * interactive CLI, and returns the result as the exit code.
 */
using Belrelin.CLI;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.GUI;
using Belrelin.Lib;
using Belrelin.MpToolAssistant;
using Belrelin.SelfTest;
using Belrelin.XML;
using CommandLine;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace Belrelin.MPTool
{
    static class Program
    {
        /// <summary>
        /// Handles exceptions raised off the UI thread. Any failure while logging, showing the box
        /// or writing the event log falls to the catch, which shows the sender's type name and
        /// exits the application.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // If the thrown object is not an Exception, this cast throws and the catch path
                // runs instead.
                Exception err = (Exception)e.ExceptionObject;

                // log error message
                MPLoggerService.Main.Error("Error message:" + err.Message);
                MPLoggerService.Main.Error("Error stack trace:\n" + err.StackTrace + "\n");

                // show error message box
                MessageBox.Show(string.Format("{0}\nError: " + err.Message, err.TargetSite), "Fatal Non-UI Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);

                // log to event log
                string errorMsg = "An application error occurred. Please contact the adminstrator with the following information:\n\n";
                // The "ThreadException" source is created under the Application log only when it
                // is missing, so that WriteEntry below has a registered source.
                if (!EventLog.SourceExists("ThreadException"))
                {
                    EventLog.CreateEventSource("ThreadException", "Application");
                }

                // Create an EventLog instance and assign its source.
                EventLog myLog = new EventLog();
                myLog.Source = "ThreadException";
                myLog.WriteEntry(errorMsg + err.Message +
                    "\n\nStack Trace:\n" + err.StackTrace);
            }
            catch (Exception exc)
            {
                try
                {
                    MessageBox.Show(string.Format("{0} Error:" + exc.Message,
                        sender.GetType().FullName), "Fatal Non-UI Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                finally
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Handles exceptions on the UI thread. Retry and Ignore leave the application running, and
        /// Abort exits it.
        /// </summary>
        private static void Form1_UIThreadException(object sender, ThreadExceptionEventArgs t)
        {
            // Starts as Cancel so that, if the dialog itself fails, only the Exit in the finally
            // block ends the application.
            DialogResult result = DialogResult.Cancel;

            try
            {
                result = ShowThreadExceptionDialog("Windows Forms Error", t.Exception);
            }
            catch
            {
                try
                {
                    MessageBox.Show("Fatal Windows Forms Error", "Fatal Windows Forms Error", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Stop);
                }
                finally
                {
                    Application.Exit();
                }
            }

            // Exits the program when the user clicks Abort.
            if (result == DialogResult.Abort)
                Application.Exit();
        }
        [STAThread]
        static int Main(string[] args)
        {
            // Language and the main file logger come first so that later steps can already log.
            AppRuntimeCache.tool_lang = MPFactory.GetCurrentLanguage();
            MPLoggerService.AddMainFileLogger();

            GuiSetting gui_setting = GuiSetting.Inst;
            MPLoggerService.Main.Debug("MP Tool launched: V" + gui_setting.exe_version + ", " + gui_setting.git_hash);

            // Dependency injection is set up before init_when_tool_launched and before the
            // mode-specific init calls in gui_main and cmd_main.
            SetupDependencyInjection.setup();
            SetupDependencyInjection.init_when_tool_launched();
            // Load xml in any startup mode
            CliXmlSetting.LoadSettings(StartupSettings.Inst.cli_xml_file.absolute_path);
            TestTimeoutSetting.LoadSettings();

            // The OpenOCD default Tcl timeout is set first, and each excluded proc then gets its
            // own timeout.
            var openocd_setting = TestTimeoutSetting.Inst.openocd;
            AtmMeasure.atm_set_default_tcl_timeout(openocd_setting.default_timeout_ms);
            foreach (var item in openocd_setting.exclude_procs)
            {
                AtmMeasure.atm_add_exclude_proc(item.proc_name, item.timeout_ms);
            }

            // "--gui" anywhere in the arguments wins over the other modes. For example, "SELFTEST
            // --gui" opens the GUI. The self test path sets no startup type.
            if (args.Length == 0 || args.Contains("--gui"))
            {
                AtmMeasure.set_startup_type(StartupType.Gui);
                return gui_main(args);
            }
            else if (args[0] == "SELFTEST")
            {
                return MpToolSelfTest.Inst.run(args);
            }
            else
            {
                AtmMeasure.set_startup_type(StartupType.Cli);
                return cmd_main(args);
            }
        }
        /// <summary>
        /// Returns whether a layout was chosen and the absolute path of its XML file. As a side
        /// effect, the choice is stored in GuiSetting.Inst.selected_tool_setting.
        /// </summary>
        private static (bool, string) get_gui_layout_xml_setting(bool is_force_show_dialog)
        {
            int count = StartupSettings.Inst.gui_xml_files.gui_xml_file.Count;
            if (count == 0)
            {
                System.Windows.Forms.MessageBox.Show("No GUI setting in " + StartupSettings.SETTING_FILE_NAME);
                return (false, "");
            }
            XmlFileSelector select_gui_xml_file;
            // The chooser path runs when there is more than one layout file or the dialog is
            // forced. For example, with three files, no forcing and default_choose "A", "A" is
            // used without a dialog. With one file and no forcing, that file is taken directly.
            if ((count == 1 && !is_force_show_dialog) == false)
            {
                string choose;
                if (StartupSettings.Inst.gui_xml_files.default_choose != "" && !is_force_show_dialog)
                {
                    choose = StartupSettings.Inst.gui_xml_files.default_choose;
                }
                else
                {
                    StartupDialog startup_setting_form = new StartupDialog();
                    startup_setting_form.is_default = StartupSettings.Inst.gui_xml_files.default_choose != "";
                    startup_setting_form.Width = 500;
                    // An empty string from the dialog means nothing was chosen, and startup stops.
                    choose = startup_setting_form.ShowDialog();
                    if (choose == "")
                    {
                        return (false, "");
                    }
                    string new_default = "";
                    if (startup_setting_form.is_default)
                    {
                        new_default = choose;
                    }
                    // The settings file is rewritten only when the default changes. Unchecking the
                    // default box clears it to "".
                    if (StartupSettings.Inst.gui_xml_files.default_choose != new_default)
                    {
                        StartupSettings.Inst.gui_xml_files.default_choose = new_default;
                        StartupSettings.Inst.save_file();
                    }
                }

                // A saved default that no longer names a layout gets the same "No GUI setting"
                // message as a bad choice.
                var name_mapping = StartupSettings.Inst.gui_xml_files.gui_xml_name_mapping();
                if (!name_mapping.ContainsKey(choose))
                {
                    System.Windows.Forms.MessageBox.Show("No GUI setting named " + choose);
                    return (false, "");
                }
                select_gui_xml_file = name_mapping[choose];
            }
            else
            {
                select_gui_xml_file = StartupSettings.Inst.gui_xml_files.gui_xml_file[0];
            }
            GuiSetting.Inst.selected_tool_setting = select_gui_xml_file;
            return (true, select_gui_xml_file.absolute_path);
        }

        /// <summary>
        /// Runs the GUI and returns the process exit code: 1 when another GUI instance holds the
        /// mutex, otherwise 0.
        /// </summary>
        private static int gui_main(string[] args)
        {
            if (!IsAdministrator())
            {
                DialogResult result =
                    System.Windows.Forms.MessageBox.Show(
                    "Do you want to restart the application with administrator rights? Using administrator privileges can automatically fix some of the failures related to the use of the FTDI driver.\n\n" +
                    "您想用管理员权限重启应用程序吗？使用管理员权限可以自动修复一些有关 FTDI 驱动程序使用的故障", "Administrator Privileges",
                    System.Windows.Forms.MessageBoxButtons.YesNo);

                if (result == System.Windows.Forms.DialogResult.Yes)
                {
                    string exeName = Process.GetCurrentProcess().MainModule.FileName;
                    ProcessStartInfo startInfo = new ProcessStartInfo(exeName);
                    // The "runas" verb asks Windows to start the same executable with
                    // administrator rights.
                    startInfo.Verb = "runas";
                    try
                    {
                        Process.Start(startInfo);
                    }
                    catch (Win32Exception)
                    {
                        //The user refused the elevation.
                        return 0;
                    }
                    // After an elevated copy has started, this instance returns without opening
                    // its own GUI.
                    System.Windows.Forms.Application.Exit();
                    return 0;
                }
            }

            bool is_unlock_setting_page = false;
            bool is_force_show_dialog = false;
            if (args.Length != 0)
            {
                // A null result means the arguments could not be parsed, and the GUI does not
                // start.
                GuiOptions options = GuiOptionsMgr.Inst.parsing_args(args);
                if (options == null)
                {
                    System.Windows.Forms.MessageBox.Show("Invalid arguments.");
                    return 0;
                }
                DevelopAngel.Inst.is_auto_test = options.auto_test;

                if (options.password == StartupSettings.Inst.gui_password)
                {
                    is_unlock_setting_page = true;
                }
                is_force_show_dialog = options.change_chip_type;
            }

            // The CLI is started hidden before the layout is chosen. Every later return path stops
            // it again.
            MPToolCli.StartCli();
            MPToolCli.ShowCli(false);

            var (ok, config_path) = get_gui_layout_xml_setting(is_force_show_dialog);
            if (!ok)
            {
                MPToolCli.StopCli();
                return 0;
            }

            SetupDependencyInjection.init_when_gui_launched();
            GuiXmlSetting.LoadSettings(config_path);
            // The named mutex allows one GUI per machine session. The mutex is taken only after
            // the layout has been chosen and its XML loaded.
            Mutex mutex = new Mutex(true, "BelrelinMPTool", out bool createNew);
            if (!createNew)
            {
                System.Windows.Forms.MessageBox.Show("Another MP Tool is already running.");
                MPToolCli.StopCli();
                return 1;
            }

            if (GuiXmlSetting.Inst.has_mp_tool_assistant)
            {
                var file_name = Path.GetFileName(GuiXmlSetting.Inst.mp_tool_assistant_path);
                // Existing assistant processes with the same file name are killed before a new one
                // opens, so only the one started here remains.
                MpToolAssistantProcess.Inst.kill_all_process(file_name);
                MpToolAssistantProcess.Inst.open_assistant_process(GuiXmlSetting.Inst.mp_tool_assistant_path);
            }

            // Add the event handler for handling UI thread exceptions to the event.
            System.Windows.Forms.Application.ThreadException +=
                new ThreadExceptionEventHandler(Form1_UIThreadException);

            // Set the unhandled exception mode to force all Windows Forms errors to go through
            // our handler.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Add the event handler for handling non-UI thread exceptions to the event. 
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // Visual styles and text rendering are set before MainForm is created, because
            // SetCompatibleTextRenderingDefault throws once any window exists.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            if (is_unlock_setting_page)
            {
                form.unlock_setting_page();
            }
            Application.Run(form);
            MPToolCli.StopCli();
            // Keeps the mutex reachable until Run returns, so that the garbage collector cannot
            // release it while the form is open.
            GC.KeepAlive(mutex);

            if (GuiXmlSetting.Inst.has_mp_tool_assistant)
            {
                MpToolAssistantProcess.Inst.stop();
            }
            return 0;
        }
        /// <summary>
        /// Runs the command-line modes after the CLI-specific dependency setup. Interface logging
        /// of OpenOCD and UART is raised to info level when the CLI settings ask for it.
        /// </summary>
        private static int cmd_main(string[] args)
        {
            SetupDependencyInjection.init_when_cmd_launched();
            CLib.Resolve().set_openocd_log_to_info(CliGlobalValue.Resolve().is_print_interface_log);
            CLib.Resolve().set_uart_log_to_info(CliGlobalValue.Resolve().is_print_interface_log);

            // "CLI" opens the interactive CLI in a visible window and returns 1.
            if (args[0] == "CLI")
            {
                MPToolCli.StartCli();
                MPToolCli.ShowCli(true);
                return 1;
            }
            // For example, "REPEAT_CLI 3 APT DISC" runs "APT DISC" up to three times with a
            // one-second pause between runs. The loop stops at the first result other than 1 and
            // waits for a key. A count of zero or less runs nothing and returns 1.
            if (args[0] == "REPEAT_CLI")
            {
                if (args.Count() < 2)
                {
                    System.Console.WriteLine("Please give repeat counts");
                    return 0;
                }
                int count = 0;
                if (!int.TryParse(args[1], out count))
                {
                    System.Console.WriteLine("\"" + args[1] + "\" is not valid repeat counts");
                    return 0;
                }
                string cmd = string.Join(" ", args.Skip(2).ToArray());
                MPToolCli.InitCli();
                for (int i = 0; i < count; i++)
                {
                    System.Console.WriteLine(string.Format("RUN {0} {1} times:", cmd, i + 1));
                    int result = MPToolCli.ExecuteCommand(args.Skip(2).ToArray());
                    if (result != 1)
                    {
                        System.Console.WriteLine("Command result is not 1, testing finished");
                        System.Console.WriteLine("Please press any key to close the process.");
                        System.Console.ReadKey();
                        return result;
                    }
                    System.Console.WriteLine();
                    Thread.Sleep(1000);
                }
                return 1;
            }
            else
            {
                MPToolCli.InitCli();
                MPToolCli.ShowCli(true);
                int result = MPToolCli.ExecuteCommand(args);
                // For "APT DISC", where only the second word is matched case-insensitively, the
                // exit code is the first device found by the last discovery command instead of the
                // command result.
                if (args.Length >= 2 && args[0] == "APT")
                {
                    bool is_get_disc_cmd_result = args[1].ToUpper() == "DISC";
                    if (is_get_disc_cmd_result)
                    {
                        return MPToolCli.last_disc_cmd_first_device;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Builds the message from the exception's message and stack trace, and returns the button
        /// the user pressed.
        /// </summary>
        private static DialogResult ShowThreadExceptionDialog(string title, Exception e)
        {
            string errorMsg = "An application error occurred. Please contact the administrator with the following information:\n\n";
            errorMsg = errorMsg + e.Message + "\n\nStack Trace:\n" + e.StackTrace;
            return MessageBox.Show(errorMsg, title, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Stop);
        }

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role.
        /// </summary>
        private static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
