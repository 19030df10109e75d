/*
 * Clears the saved secure debug PEM file path in the global CLI settings and saves them. The
 * programmed PEM path is left as it is.
 */
using Belrelin.Common;
using Belrelin.XML;

namespace Belrelin.CLI
{
    //<Command name="Global CLEAN_SECURE_DEBUG_PEM"/>

    [CliCmdDesc("CLEAN_SECURE_DEBUG_PEM", typeof(CliCmd_Global))]
    class CliCmd_Global_CleanSecureDebugPem : CliCmd_Base
    {
        public static string CMD = "GLOBAL CLEAN_SECURE_DEBUG_PEM";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // No arguments follow the keyword, so only one token is consumed.
            var result = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            return result;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var result = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            // The path is cleared with an empty string, and save_values then stores the change.
            CliGlobalValue.Inst.secure_debug.pemfile = "";
            CliGlobalValue.Inst.save_values();

            return result;
        }
    }
}
