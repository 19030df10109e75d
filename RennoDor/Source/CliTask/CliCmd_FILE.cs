/*
 * Top-level FILE token: it takes no arguments of its own, advances one token and always succeeds,
 * leaving the work to the commands registered under it.
 */
using Belrelin.MPTool;

namespace RennoDor.Source.CliTask
{
    [CliCmdDescAttribute("FILE", null)]
    class CliCmd_FILE : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1
            };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>
            {
                msg = "success",
                ret = CommandStatus.Success
            };
        }
    }
}
