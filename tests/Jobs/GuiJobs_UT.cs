using Belrelin.GUI;
using Belrelin.XML;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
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
    /// ended), so the program's own Main runs here in-process with "--gui --auto_test", under
    /// xvfb-run, and the test presses Start in the main window as the operator does.
    /// </summary>
    [Collection("GuiJobs")]
    public class GuiJobs_UT
    {
        [Fact]
        public void Start_runs_the_mp_flow_and_a_failed_dut_is_logged_as_fail_in_the_next_auto_run()
        {
            using (var mp = new JobRunner())
            {
                string cwd = Environment.CurrentDirectory;
                Environment.SetEnvironmentVariable("MPTOOL_BOARD_DIR", mp.board_dir);
                Environment.CurrentDirectory = mp.root;
                // the layout the operator saved as default, so no layout dialog opens
                Belrelin.DI.SetupDependencyInjection.setup();
                StartupSettings.Inst.gui_xml_files.default_choose = "Atm34";
                var main = typeof(MainForm).Assembly.GetType("Belrelin.MPTool.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                var gui = new Thread(() => main.Invoke(null, new object[] { new[] { "--gui", "--auto_test" } }));
                gui.SetApartmentState(ApartmentState.STA);
                gui.Start();
                Form form = null;
                try
                {
                    wait_for(() => Application.OpenForms.Count > 0 && MPFactory.Inst.state == MPFactory.ToolState.Wait4Start);
                    form = Application.OpenForms[0];
                    DevelopAngel.Inst.auto_test_interval = 300;
                    form.Invoke((Action)(() => find_button(form, "Start").PerformClick()));

                    string dir = Path.Combine(mp.root, "logs", "production");
                    Func<string[]> rows = () => Directory.GetFiles(dir, "*.csv").SelectMany(File.ReadAllLines).Skip(1).ToArray();
                    wait_for(() => rows().Length >= 1);
                    Assert.StartsWith("1, ", rows()[0]);
                    Assert.Contains(", pass, ", rows()[0]);

                    // a DUT of another chip family fails the IC check of the next (auto) run
                    mp.set_dut(1, "chip", "ATM33XX-5");
                    wait_for(() => rows().Any(r => r.Contains(", Fail(GetIcInfor), ")));
                }
                finally
                {
                    DevelopAngel.Inst.is_auto_test = false;
                    if (form != null) form.Invoke((Action)form.Close);
                    gui.Join(30000);
                    Environment.CurrentDirectory = cwd;
                }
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
                Assert.True(sw.ElapsedMilliseconds < 60000, "timed out; forms " + Application.OpenForms.Count + (Application.OpenForms.Count > 0 ? ", state " + MPFactory.Inst.state : ""));
                Thread.Sleep(200);
            }
        }
    }
}
