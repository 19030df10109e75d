/*
 * Holds the file path for FILE NVDS subcommands, which read file_path through their parent chain.
 * Its own Run does nothing but report success.
 */
using Belrelin.DI;
using Belrelin.XML;
using Belrelin.Common;
using Belrelin.Lib;

namespace Belrelin.CLI
{
    //<Command Syntax="Atm CLI" Name="FILE NVDS &lt;filepath&gt;" Description="Parse an NVDS file." />
    [CliCmdDesc("NVDS", typeof(CliCmd_FILE))]
    class CliCmd_FILE_NVDS : CliCmd_Base
    {
        public string file_path = "";
        public bool is_locked_secjrnl_file = false;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            file_path = param[arg_start_index + 1];
            // Returning arg_start_index + 2 skips both the NVDS keyword and the path token.
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 2 };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }
}
