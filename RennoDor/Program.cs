/*
 * Entry point of the tool, choosing among a Windows Forms interface, a self test and a
 * command-line mode from the first argument. Main first sets up logging, the dependency setup, the
 * CLI settings file and the openocd timeouts, then upper-cases args[0] and dispatches. The GUI
 * path may relaunch elevated, picks a layout file, enforces a single running copy, starts the
 * helper process, installs exception handlers and runs MainForm, then stops the CLI and the helper
 * after the form closes. The command-line path runs one command, an interactive CLI or a repeated
 * command, and returns its result as the exit code.
 */
using Belrelin.GUI;
using Belrelin.MPTool;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Security.Principal;

namespace RennoDor
{
    static class Program
    {
        /// <summary>
        /// Handles exceptions on non-UI threads: it logs the message and stack trace, shows a box,
        /// and writes an entry to the Application event log, creating the ThreadException source if
        /// it is missing. If any of this throws, for example when creating the source without the
        /// needed rights, a second box names the sender type and the application exits.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex = (Exception)e.ExceptionObject;

                MPLoggerService.Main.Error("Error message:" + ex.Message);
                MPLoggerService.Main.Error("Error stack trace:\n" + ex.StackTrace + "\n");

                MessageBox.Show(String.Format("{0}\nError: " + ex.Message, ex.TargetSite),
                    "Fatal Non-UI Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                // Since we can't prevent the app from terminating, log this to the event log.
                const string Caption = "An application error occurred. Please contact the adminstrator with the " +
                    "following information:\n\n";
                if (!EventLog.SourceExists("ThreadException"))
                    EventLog.CreateEventSource("ThreadException", "Application");

                EventLog SimpleLog = new EventLog();
                SimpleLog.Source = "ThreadException";
                SimpleLog.WriteEntry(Caption + ex.Message + "\n\nStack Trace:\n" + ex.StackTrace);
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox.Show(String.Format("{0} Error:" + ex.Message, sender.GetType().FullName),
                        "Fatal Non-UI Error", MessageBoxButtons.OK,
                        MessageBoxIcon.Stop);
                }
                finally
                { Application.Exit(); }
            }
        }
        /// <summary>
        /// Handles exceptions on the UI thread. Only Abort exits; Retry and Ignore let the message
        /// loop go on. If showing the dialog itself throws, a plain box is shown and the
        /// application exits anyway.
        /// </summary>
        private static void Form1_UIThreadException(object sender, System.Threading.ThreadExceptionEventArgs t)
        {
            DialogResult result = DialogResult.Cancel;
            try
            {
                result = ShowThreadExceptionDialog("Windows Forms Error",t.Exception);
            }
            catch
            {
                try
                {
                    MessageBox.Show("Fatal Windows Forms Error", "Fatal Windows Forms Error",
                        MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Stop);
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

        /// <summary>
        /// Settings load before dispatch because every mode uses them. Upper-casing args[0] makes
        /// the mode words case-insensitive, while later arguments keep their case.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            MPLoggerService.AddMainFileLogger();
            MPLoggerService.Main.Debug("MP Tool launched: V" + GuiSetting.Inst.exe_version + ", " + GuiSetting.Inst.git_hash);
            SetupDependencyInjection.setup();

            CliXmlSetting.LoadSettings(StartupSettings.Inst.cli_xml_file.absolute_path);

            TestTimeoutSetting.LoadSettings();
            LorradexMeasure.lorradex_set_default_tcl_timeout(TestTimeoutSetting.Inst.openocd.default_timeout_ms);

            foreach (var exclude_proc in TestTimeoutSetting.Inst.openocd.exclude_procs)
            {
                LorradexMeasure.lorradex_add_exclude_proc(exclude_proc.proc_name, exclude_proc.timeout_ms);
            }

            if (args.Length >= 1)
            {
                args[0] = args[0].ToUpper();
            }

            // With no arguments or one of these keywords the GUI opens. For example, "apt disc"
            // becomes "APT disc" and goes to cmd_main.
            string[] gui_cli_keywords = { "AUTOTEST", "PASSWORD", "CHOICE_DEV_TYPE" };
            if (args.Length == 0 || gui_cli_keywords.Contains(args[0]))
            {
                LorradexMeasure.startup_type = StartupType.Gui;
                return gui_main(args);
            }
            else if(args[0] == "SELFTEST")
            {
                return MpToolSelfTest.Inst.run(args);
            }
            else
            {
                LorradexMeasure.startup_type = StartupType.Cli;
                return cmd_main(args);
            }
        }

        /// <summary>
        /// Returns (true, path) for the chosen layout file, or (false, "") when there is none, the
        /// user cancels, or the name is unknown. With exactly one file and no forced dialog, that
        /// file is used directly. Otherwise a saved default_choose is used, and the user picks only
        /// when there is no default or the dialog is forced.
        /// </summary>
        static (bool,string) get_gui_layout_xml_setting(bool is_force_show_dialog=false)
        {

            int xml_count = StartupSettings.Inst.gui_xml_files.gui_xml_file.Count;
            if (xml_count == 0)
            {
                MessageBox.Show("No GUI setting in " + StartupSettings.SETTING_FILE_NAME);
                return (false, "");
            }

            XmlFileSelector selected_file;
            if (xml_count == 1 && !is_force_show_dialog)
            {
                selected_file = StartupSettings.Inst.gui_xml_files.gui_xml_file[0];
            }
            else
            {
                string choose_name;

                if (StartupSettings.Inst.gui_xml_files.default_choose != "" && !is_force_show_dialog)
                {
                    choose_name = StartupSettings.Inst.gui_xml_files.default_choose;
                }
                else
                {
                    var startup_dialog = new Source.UiComponent.StartupDialog();
                    startup_dialog.is_default = StartupSettings.Inst.gui_xml_files.default_choose != "";
                    startup_dialog.Width = 500;
                    choose_name = startup_dialog.ShowDialog();
                    // An empty name ends startup without a layout.
                    if (choose_name == "")
                        return (false, "");

                    // Ticking the default box saves the chosen name and unticking it clears the
                    // saved default; the file is written only when the value changes.
                    string set_default_name = "";
                    if (startup_dialog.is_default)
                    {
                        set_default_name = choose_name;
                    }

                    if (StartupSettings.Inst.gui_xml_files.default_choose != set_default_name)
                    {
                        StartupSettings.Inst.gui_xml_files.default_choose = set_default_name;
                        StartupSettings.Inst.save_file();
                    }
                }

                var name_mapping = StartupSettings.Inst.gui_xml_files.gui_xml_name_mapping();

                // The name must match an entry, so a saved default that no longer matches shows a
                // message and stops startup.
                if (!name_mapping.ContainsKey(choose_name))
                {
                    MessageBox.Show("No GUI setting named " + choose_name);
                    return (false, "");
                }

                selected_file = name_mapping[choose_name];
            }
            return (true, selected_file.absolute_path);
        }

        /// <summary>
        /// Returns the exit code: 1 when another copy is running, and 0 otherwise, including after
        /// an elevated relaunch or a cancelled layout choice.
        /// </summary>
        static int gui_main(string[] args)
        {
            
            if (!IsAdministrator())
            {
                // Do you want to restart the application with administrator rights? Using administrator privileges can automatically fix some of the failures related to the use of the FTDI driver.
                // 您想用管理员权限重启应用程序吗？使用管理员权限可以自动修复一些有关 FTDI 驱动程序使用的故障
                DialogResult dialogResult = MessageBox.Show("Do you want to restart the application with administrator rights? Using administrator privileges can automatically fix some of the failures related to the use of the FTDI driver.\n\n" +
                    "您想用管理员权限重启应用程序吗？使用管理员权限可以自动修复一些有关 FTDI 驱动程序使用的故障", "Administrator Privileges", MessageBoxButtons.YesNo);
                if (dialogResult == DialogResult.Yes)
                {
                    String exe = Process.GetCurrentProcess().MainModule.FileName;
                    // The runas verb asks Windows for elevation; if the user refuses,
                    // Process.Start throws Win32Exception and this copy quits without opening the
                    // GUI.
                    ProcessStartInfo StartInfo = new ProcessStartInfo(exe) { Verb = "runas" };
                    try
                    {
                        Process.Start(StartInfo);
                    }
                    catch (Win32Exception)
                    {
                        return 0;
                    }
                    Application.Exit();
                    return 0;
                }
            }
            bool is_autotest = false;
            bool is_choice = false;
            // PASSWORD unlocks the settings page only when args[1] equals the default password.
            // CHOICE_DEV_TYPE forces the layout dialog even when there is one file or a saved
            // default.
            if (args.Length > 0)
            {
                switch (args[0])
                {
                    case "AUTOTEST":
                        DevelopAngel.Inst.is_auto_test = true;
                        break;
                    case "PASSWORD":
                        if (args.Length > 1 && (args[1] == MPConst.DEFAULT_PASSWORD))
                            is_autotest = true;
                        break;
                    case "CHOICE_DEV_TYPE":
                        is_choice = true;
                        break;
                    default:
                        break;
                }
            }

            // The CLI starts hidden, and each return from here on stops it again.
            MPToolCli.StartCli();
            MPToolCli.ShowCli(false);

            //run GUI
            var (xml_setting_success, select_gui_xml_file) = get_gui_layout_xml_setting(is_choice);
            if (!xml_setting_success)
            {
                MPToolCli.StopCli();
                return 0;
            }

            GuiXmlSetting.LoadSettings(select_gui_xml_file);

            // Single instance
            bool runone;
            // The mutex is taken before the helper is started, so a second copy stops before it
            // touches the running copy's helper.
            Mutex mutex = new Mutex(true, "BelrelinMPTool", out runone);
            if (!runone)
            {
                MessageBox.Show("Another MP Tool is already running.");
                MPToolCli.StopCli();
                return 1;
            }            

            if (GuiXmlSetting.Inst.has_mp_tool_assistant)
            {
                // Any running process with the helper's image name is killed first, so the only
                // helper left is the one started here.
                var exe_name = Path.GetFileName(GuiXmlSetting.Inst.mp_tool_assistant_path);
                MpToolAssistantProcess.Inst.kill_all_process(exe_name);
                MpToolAssistantProcess.Inst.open_assistant_process(GuiXmlSetting.Inst.mp_tool_assistant_path);
            }

            // SetUnhandledExceptionMode must be called before any window is created, which is why
            // the handlers are installed before MainForm.
            Application.ThreadException += new ThreadExceptionEventHandler(Form1_UIThreadException);

            // Set the unhandled exception mode to force all Windows Forms errors to go through
            // our handler.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Catch non-UI thread exceptions
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // Windows Forms requires both calls before the first window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var mtf = new MainForm();

            if (is_autotest)
            {
                mtf.unlock_setting_page();
            }

            Application.Run(mtf);
            MPToolCli.StopCli();
            // Keeps the named mutex referenced until the form closes, so it cannot be collected
            // and released while the GUI runs.
            GC.KeepAlive(mutex);

            if (GuiXmlSetting.Inst.has_mp_tool_assistant)
            {
                MpToolAssistantProcess.Inst.stop();
            }

            return 0;
        }

        /// <summary>
        /// CLI opens the interactive console and returns 1. REPEAT_CLI needs a count and then falls
        /// through to the repeat loop below. Any other word runs one command and returns its
        /// result.
        /// </summary>
        static int cmd_main(string[] args)
        {
            int ret;

            //run command line
            switch (args[0])
            {
                case "CLI":
                    MPToolCli.StartCli();
                    MPToolCli.ShowCli(true);
                    return 1;
                case "REPEAT_CLI":
                    if(args.Length < 2)
                    {
                        Console.WriteLine("Please give repeat counts");
                        return 0;
                    }
                    break;
                default:
                    MPToolCli.InitCli();
                    ret = MPToolCli.ExecuteCommand(args);

                    // hook by disc
                    bool is_disc_command = false;
                    // For APT DISC, the exit code is MPToolCli.last_disc_cmd_first_device instead
                    // of ret; args[1] is compared upper-cased, so "disc" matches too.
                    if (args.Length >= 2)
                    {
                        if (args[0] == "APT")
                            is_disc_command = args[1].ToUpper() == "DISC";
                    }

                    if (is_disc_command)
                        return MPToolCli.last_disc_cmd_first_device;

                    return ret;
            }

            //for testing
            int repeat_times = 0;
            // For example, REPEAT_CLI 3 APT DISC runs APT DISC up to three times, one second
            // apart. A count of 0 or less skips the loop and returns 1, and a count that is not a
            // number returns 0.
            if (!Int32.TryParse(args[1], out repeat_times))
            {
                Console.WriteLine("\"" + args[1] + "\" is not valid repeat counts");
                return 0;
            }

            string repeat_cmd = string.Join(" ", args.Skip(2).ToArray());

            MPToolCli.InitCli();
            for (var i = 0; i < repeat_times; i++)
            {
                Console.WriteLine(string.Format("RUN {0} {1} times:", repeat_cmd, i + 1));
                ret = MPToolCli.ExecuteCommand(args.Skip(2).ToArray());
                // Any result other than 1 ends the run: it waits for a key so the console can be
                // read, then returns that result.
                if (ret != 1)
                {
                    Console.WriteLine("Command result is not 1, testing finished");
                    Console.WriteLine("Please press any key to close the process.");
                    Console.ReadKey();
                    return ret;
                }

                Console.WriteLine();
                // delay a second between runs
                Thread.Sleep(1000);
            }
            return 1;

        }
        private static DialogResult ShowThreadExceptionDialog(string title, Exception e)
        {

            // The text and stack trace of the exception go into the box, and the button the user
            // pressed is returned to Form1_UIThreadException.
            string errorMsg = "An application error occurred. Please contact the administrator " +
                "with the following information:\n\n";
            errorMsg = errorMsg + e.Message + "\n\nStack Trace:\n" + e.StackTrace;
            return MessageBox.Show(errorMsg, title, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Stop);
        }

        //判断当前系统用户是否为管理员
        private static bool IsAdministrator()
        {
            // IsInRole checks the token of the running process; under User Account Control a
            // non-elevated administrator is not reported in the role, so the relaunch prompt
            // appears.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
