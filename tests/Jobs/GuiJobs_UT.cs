using Belrelin.GUI;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Belrelin.Test.Jobs
{
    [CollectionDefinition("GuiJobs", DisableParallelization = true)]
    public class GuiJobsCollection
    {
    }

    /// <summary>
    /// GUI mode has no start without an operator (--auto_test only repeats once a run has
    /// ended), so MPTool.exe runs here as `MPTool.exe --gui --auto_test` in an application
    /// domain of its own (its folder, its config), under xvfb-run, and the test presses Start in
    /// the main window as the operator does.
    /// </summary>
    [Collection("GuiJobs")]
    public class GuiJobs_UT
    {
        [Fact]
        public void Start_runs_the_mp_flow_and_the_next_auto_run_logs_a_failed_dut()
        {
            using (var mp = new JobRunner())
            {
                // the Atm34 layout under a name of its own (the recent config files are kept per
                // layout name in the user's registry), saved as default so no dialog opens
                string startup = Path.Combine(mp.app_dir, "xml_setting", "StartupSettings.xml");
                File.WriteAllText(startup, File.ReadAllText(startup).Replace("<GuiOptions>",
                    "<GuiOptions default=\"JobsTest\"><option name=\"JobsTest\" path=\"xml_setting\\GuiXmlSetting_atm34.xml\" />"));
                string board_dir = Environment.GetEnvironmentVariable("MPTOOL_BOARD_DIR"), cwd = Environment.CurrentDirectory;
                Environment.SetEnvironmentVariable("MPTOOL_BOARD_DIR", mp.board_dir);
                Environment.CurrentDirectory = mp.app_dir;
                var domain = AppDomain.CreateDomain("MPTool", null, new AppDomainSetup
                {
                    ApplicationBase = mp.app_dir + Path.DirectorySeparatorChar,
                    ConfigurationFile = Path.Combine(mp.app_dir, "MPTool.exe.config"),
                });
                Exception error = null;
                var gui = new Thread(() =>
                {
                    try
                    {
                        domain.ExecuteAssembly(Path.Combine(mp.app_dir, "MPTool.exe"), new[] { "--gui", "--auto_test" });
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                });
                gui.SetApartmentState(ApartmentState.STA);
                gui.Start();
                try
                {
                    // the production log (its header) is made once the boards are found and the
                    // window waits for Start; only then is this assembly loaded into the program's
                    // domain, whose task registry is built from the assemblies loaded at start
                    string dir = Path.Combine(mp.app_dir, "logs", "production");
                    Func<string[]> logs = () => Directory.Exists(dir) ? Directory.GetFiles(dir, "*.csv") : new string[0];
                    Func<string[]> rows = () => logs().SelectMany(f => File.ReadAllLines(f).Skip(1)).ToArray();
                    wait_for(() => error != null || logs().Length > 0);
                    Assert.Null(error);
                    domain.DoCallBack(press_start);
                    Assert.Null(domain.GetData("error"));
                    wait_for(() => rows().Length >= 1);
                    Assert.StartsWith("1, ", rows()[0]);
                    Assert.Contains(", pass, ", rows()[0]);

                    // a DUT of another chip family fails the IC check of the next (auto) run
                    mp.set_dut(1, "chip", "ATM33XX-5");
                    wait_for(() => rows().Any(r => r.Contains(", Fail(GetIcInfor), ")));
                }
                finally
                {
                    domain.DoCallBack(close);
                    gui.Join(30000);
                    Environment.CurrentDirectory = cwd;
                    Environment.SetEnvironmentVariable("MPTOOL_BOARD_DIR", board_dir);
                }
            }
        }

        /// <summary>Runs inside the program's domain: waits for the main window, then presses Start.</summary>
        private static void press_start()
        {
            var sw = Stopwatch.StartNew();
            while (!(Application.OpenForms.Count > 0 && MPFactory.Inst.state == MPFactory.ToolState.Wait4Start))
            {
                if (sw.ElapsedMilliseconds > 60000)
                {
                    AppDomain.CurrentDomain.SetData("error", "the main window did not reach Wait4Start: " + Application.OpenForms.Count + " " + (Application.OpenForms.Count > 0 ? MPFactory.Inst.state.ToString() : ""));
                    return;
                }
                Thread.Sleep(200);
            }
            var form = Application.OpenForms[0];
            form.Invoke((Action)(() => find_button(form, "Start").PerformClick()));
        }

        private static void close()
        {
            DevelopAngel.Inst.is_auto_test = false;
            if (Application.OpenForms.Count > 0)
            {
                var form = Application.OpenForms[0];
                form.Invoke((Action)form.Close);
            }
        }

        private static Button find_button(Control parent, string text)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is Button b && b.Text == text) return b;
                var found = find_button(c, text);
                if (found != null) return found;
            }
            return null;
        }

        private static void wait_for(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.ElapsedMilliseconds < 60000, "timed out");
                Thread.Sleep(200);
            }
        }
    }
}
