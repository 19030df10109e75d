using CommandLine;

namespace Belrelin.GUI
{
    /// <summary>
    /// Command-line options of GUI mode, parsed by GuiOptionsMgr.parsing_args and turned back
    /// into arguments by GuiOptionsMgr.restart_gui.
    /// </summary>
    public class GuiOptions
    {
        [Option("gui", Required = false, HelpText = "Start the GUI.")]
        public bool gui { get; set; }

        [Option("password", Required = false, HelpText = "Unlock the settings page.")]
        public string password { get; set; }

        [Option("auto_test", Required = false, HelpText = "Start testing by itself when DUTs are ready.")]
        public bool auto_test { get; set; }

        [Option("change_chip_type", Required = false, HelpText = "Show the chip type dialog.")]
        public bool change_chip_type { get; set; }

        public GuiOptions DeepCopy()
        {
            return (GuiOptions)MemberwiseClone();
        }
    }
}
