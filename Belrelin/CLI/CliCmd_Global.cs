using Belrelin.Common;
using Belrelin.XML;

namespace Belrelin.CLI
{
    //<Command Syntax="Atm CLI" Name="Global" Description="Some global settings that will be not saved in 'settings.xml'."/>

    [CliCmdDesc("GLOBAL", null)]
    class CliCmd_Global : CliCmd_Base
    {
        /// <summary>
        /// Grouping node for GLOBAL subcommands. It consumes one word and its Run has no effect.
        /// </summary>
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }
}
