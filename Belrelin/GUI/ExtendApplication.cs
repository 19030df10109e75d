using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace Belrelin.GUI
{
    public static class ExtendApplication
    {
        /// <summary>
        /// Starts this program again with the given arguments and closes the running one.
        /// </summary>
        public static void RestartWithArguments(string[] args)
        {
            var arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, arguments) { UseShellExecute = false });
            Application.Exit();
        }
    }
}
