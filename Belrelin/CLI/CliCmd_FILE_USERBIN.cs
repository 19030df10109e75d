/*
 * Holds the path for FILE USERBIN subcommands, which read file_path from this parent. Its own Run
 * only reports success.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.XML;

namespace Belrelin.CLI
{
    //<Command name="FILE USERBIN &lt;filepath&gt;" description="Manipulat userbin file."/>

    [CliCmdDesc("USERBIN", typeof(CliCmd_FILE))]
    class CliCmd_FILE_USERBIN : CliCmd_Base
    {
        public string file_path = "";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            file_path = param[arg_start_index + 1];
            // arg_start_index + 2 moves past both the USERBIN keyword and the path token.
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 2 };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }
}
