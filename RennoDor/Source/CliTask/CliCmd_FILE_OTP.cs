/*
 * OTP file tokens: OTP, under FILE, stores the path token that follows it and skips both tokens,
 * while TAG, under OTP, takes one token. Both Run methods only report success and do no file work.
 */
using Belrelin.MPTool;

namespace RennoDor.Source.CliTask
{
    [CliCmdDescAttribute("TAG", typeof(CliCmd_FILE_OTP))]
    class CliCmd_FILE_OTP_TAG : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1
            };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>
            {
                msg = "success",
                ret = CommandStatus.Success
            };
        }
    }

    [CliCmdDescAttribute("OTP", typeof(CliCmd_FILE))]
    class CliCmd_FILE_OTP : CliCmd_Base
    {
        public string file_path = "";
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // With arg_start_index 1 the path is param[2] and parsing resumes at index 3.
            file_path = param[arg_start_index + 1];

            return new SetParamRetVar
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 2
            };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>
            {
                msg = "success",
                ret = CommandStatus.Success
            };
        }
    }
}
