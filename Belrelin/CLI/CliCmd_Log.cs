using Belrelin.DI;
using Belrelin.XML;
using Belrelin.Common;
using Belrelin.Lib;

namespace Belrelin.CLI
{
    //<Command Syntax="Atm CLI" Name="Log" Description="Command about app log.">
    //    <Option name="LEVEL [ debug | info | warn | error | fatal ]" description="Change log level to the new one."/>
    //    <Option name="CONSOLE [ ENABLE | DISABLE ]" description="Enable or disable show log in calling console such as Shell."/>
    //</Command>

    [CliCmdDesc("LOG", null)]
    class CliCmd_Log : CliCmd_Base
    {
        /// <summary>
        /// This command only groups subcommands. It consumes its own word and does nothing when it
        /// runs.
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
