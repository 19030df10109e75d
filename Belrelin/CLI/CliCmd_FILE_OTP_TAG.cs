/*
 * TAG node under FILE OTP: it consumes only its own keyword, so the next token goes to a further
 * sub-command, and its Run reports success without touching any file or device.
 */
using Belrelin.Lib;

namespace Belrelin.CLI
{
    [CliCmdDescAttribute(
        "TAG", typeof(CliCmd_FILE_OTP), CliCmdStatus.Active
        )]
    class CliCmd_FILE_OTP_TAG : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var ret = new SetParamRetVar()
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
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
