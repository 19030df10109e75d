/*
 * Root of the FILE command tree: it consumes only its own token and does nothing when run, so the
 * next token selects a child registered under it, such as ATM, OTP, SECJRNL or LK_SECJRNL.
 */
namespace Belrelin.CLI
{
    [CliCmdDescAttribute(
    "FILE", null, CliCmdStatus.Active
    )]
    class CliCmd_FILE : CliCmd_Base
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
