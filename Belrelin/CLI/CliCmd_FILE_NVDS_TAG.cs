/*
 * Groups the TAG subcommands under FILE NVDS. It consumes only its keyword and its Run just
 * reports success, so the real work is done by the child command.
 */
using Belrelin.DI;
using Belrelin.XML;
using Belrelin.Common;
using Belrelin.Lib;

namespace Belrelin.CLI
{
    //<Command Syntax="Atm CLI" Name="NVDS &lt;filepath&gt; TAG  &lt;TAG_Type&gt; &lt;tag_value&gt;" Description="Set or Add a Tag">
    //</Command>
    [CliCmdDesc("TAG", typeof(CliCmd_FILE_NVDS))]
    class CliCmd_FILE_NVDS_TAG : CliCmd_Base
    {
        public string file_path = "";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // Only the TAG keyword is consumed; the file path stays on the FILE NVDS parent.
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }
}
