/*
 * Registers DUMP under RRAM as a pass-through level: SetParameter consumes only its own token, and
 * Run succeeds without touching the device, so the NVDS subcommand beneath it does the parsing.
 */
using Belrelin.Common;

namespace Belrelin.CLI
{
    [CliCmdDesc("DUMP", typeof(CliCmd_APT_DUT_RRAM), CliCmdStatus.Active)]
    internal class CliCmd_APT_DUT_RRAM_DUMP : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus> { msg = "success", ret = CommandStatus.Success };
        }
    }
}
