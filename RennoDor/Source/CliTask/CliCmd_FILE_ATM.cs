/*
 * Holds the ATM file path for FILE ATM commands. Its subcommands read file_path through their
 * parent link, while its own Run only reports success.
 */
namespace RennoDor.Source.CliTask
{
    [CliCmdDesc("ATM", typeof(CliCmd_FILE))]
    class CliCmd_FILE_ATM : CliCmd_Base
    {
        public string file_path = "";

        public override Belrelin.MPTool.SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // The path is the argument right after this keyword, so two positions are consumed and
            // the next subcommand starts at arg_start_index + 2.
            this.file_path = param[arg_start_index + 1];

            return new Belrelin.MPTool.SetParamRetVar
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 2,
            };
        }

        public override Belrelin.MPTool.ReturnVar<CommandStatus> Run()
        {
            return new Belrelin.MPTool.ReturnVar<CommandStatus>()
            {
                msg = "success",
                ret = CommandStatus.Success
            };
        }
    }
}
