/*
 * Registers the DUMP keyword under the FLASH node as a grouping step. It reads no arguments and
 * consumes one token, so the parser moves on to a child keyword such as NVDS. Its Run reports
 * success without touching any device.
 */
using Belrelin.Common;
using Belrelin.MPTool;
#pragma warning disable 618

namespace RennoDor.Source.CliTask
{
    [CliCmdDesc("DUMP", typeof(CliCmd_APT_DUT_FLASH))]
    internal class CliCmd_APT_DUT_FLASH_DUMP : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar {
                 ret = CommandStatus.Success
                ,msg = "success"
                ,next_task_start_index = arg_start_index + 1
            };

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> {
                 ret = CommandStatus.Success
                ,msg = "success"
            };
            return ret;
        }

    }
}
