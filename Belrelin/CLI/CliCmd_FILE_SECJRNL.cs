namespace Belrelin.CLI
{
    [CliCmdDescAttribute(
    "LK_SECJRNL", typeof(CliCmd_FILE), CliCmdStatus.Active
    )]
    [CliCmdDescAttribute(
    "SECJRNL", typeof(CliCmd_FILE), CliCmdStatus.Active
    )]
    //FILE SECJRNL <file> <sub cmd>
    public class CliCmd_FILE_SECJRNL : CliCmd_Base
    {
        public string file_path = "";
        public bool is_locked_secjrnl_file = false;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // Exact, case-sensitive match, so the plain SECJRNL keyword gives false.
            is_locked_secjrnl_file = param[arg_start_index] == "LK_SECJRNL";
            file_path = param[arg_start_index + 1];

            var ret = new SetParamRetVar()
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 2,
            };

            return ret;
        }
        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                msg = "success",
                ret = CommandStatus.Success,
            };

            return ret;
        }
    }
}
