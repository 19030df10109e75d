namespace Belrelin.CLI
{
    /// <summary>
    /// Stores the OTP file path for child commands; this node does not check that the file exists.
    /// </summary>
    [CliCmdDescAttribute(
    "OTP", typeof(CliCmd_FILE), CliCmdStatus.Active
    )]
    class CliCmd_FILE_OTP : CliCmd_Base
    {
        public string file_path = "";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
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
