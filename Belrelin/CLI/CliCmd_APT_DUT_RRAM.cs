/*
 * Grouping level for APT <DevID> DUT RRAM: it consumes only its own token and does nothing in Run.
 * The runner then matches the next token, such as ERASE, among its children.
 */
using Belrelin.Lib;

namespace Belrelin.CLI
{
    [CliCmdDesc("RRAM", typeof(CliCmd_APT_DUT))]
    class CliCmd_APT_DUT_RRAM : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };

            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus> { msg = $"success", ret = CommandStatus.Success };
        }
    }
}
