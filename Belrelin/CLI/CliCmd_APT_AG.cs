/*
 * Grouping level for APT AG: it consumes only its own token and does nothing in Run, leaving
 * further tokens to its children. It reports that the AG side needs initialising and the DUT side
 * does not.
 */
using Belrelin.Lib;

namespace Belrelin.CLI
{
    [CliCmdDesc("AG", typeof(CliCmd_APT))]
    class CliCmd_APT_AG : CliCmd_APT_SubCmdBase
    {
        public override bool is_need_init_dut { get => false; }
        public override bool is_need_init_ag { get => true; }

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
