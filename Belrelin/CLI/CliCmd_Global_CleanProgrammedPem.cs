/*
 * Clears the saved programmed PEM file path in the global CLI settings and saves them. The secure
 * debug PEM path is left as it is.
 */
using Belrelin.Common;
using Belrelin.XML;

namespace Belrelin.CLI
{
    //<Command name="Global CLEAN_PROGRAMMED_PEM"/>

    [CliCmdDesc("CLEAN_PROGRAMMED_PEM", typeof(CliCmd_Global))]
    class CliCmd_Global_CleanProgrammedPem : CliCmd_Base
    {
        public static string CMD = "GLOBAL CLEAN_PROGRAMMED_PEM";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // Takes no arguments; only the keyword is consumed.
            var result = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            return result;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var result = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            // An empty string marks the path as unset, and save_values keeps the change.
            CliGlobalValue.Inst.secure_debug.programmed_pemfile = "";
            CliGlobalValue.Inst.save_values();

            return result;
        }
    }
}
