using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Belrelin.Test.Jobs
{
    /// <summary>
    /// Runs MPTool.exe as a user does: `mono MPTool.exe ...` from a private copy of the program
    /// folder (the program writes its settings and logs beside itself), with the board stand-in's
    /// state in a fresh folder ($MPTOOL_BOARD_DIR).
    /// </summary>
    public class JobRunner : IDisposable
    {
        public readonly string root = Path.Combine(Path.GetTempPath(), "mptool_job_" + Guid.NewGuid().ToString("N"));
        public string app_dir => Path.Combine(root, "app");
        public string board_dir => Path.Combine(root, "board");
        public string output { get; private set; } = "";

        public JobRunner()
        {
            string from = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(app_dir, "xml_setting"));
            Directory.CreateDirectory(board_dir);
            foreach (var f in Directory.GetFiles(from))
            {
                File.Copy(f, Path.Combine(app_dir, Path.GetFileName(f)));
            }
            foreach (var f in Directory.GetFiles(Path.Combine(from, "xml_setting")))
            {
                File.Copy(f, Path.Combine(app_dir, "xml_setting", Path.GetFileName(f)));
            }
        }

        public string file(string name) => Path.Combine(root, name);

        public string dut_ini(int dev) => File.ReadAllText(Path.Combine(board_dir, "dev" + dev, "dut.ini"));

        /// <summary>Sets one key of a DUT's dut.ini (the value its measurements report).</summary>
        public void set_dut(int dev, string key, string value)
        {
            string path = Path.Combine(board_dir, "dev" + dev, "dut.ini");
            var sb = new StringBuilder();
            foreach (var line in File.ReadAllLines(path))
            {
                sb.Append(line.StartsWith(key + "=") ? key + "=" + value : line).Append('\n');
            }
            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>Runs one command line; returns the exit code, the output stays in output.</summary>
        public int run(string args, string stdin = null)
        {
            var psi = new ProcessStartInfo("mono", "MPTool.exe " + args)
            {
                WorkingDirectory = app_dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            psi.EnvironmentVariables["MPTOOL_BOARD_DIR"] = board_dir;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var out_text = p.StandardOutput.ReadToEndAsync();
                if (stdin != null) p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    throw new TimeoutException("MPTool.exe " + args);
                }
                output = out_text.Result + err.Result;
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
