/*
 * Registers a SECJRNL node under DUT that consumes one token and reports success without touching
 * the device.
 */
using Belrelin.MPTool;

namespace RennoDor.Source.CliTask
{
    #region Command "APT <DevID> DUT SECJRNL"
    [CliCmdDesc("SECJRNL", typeof(CliCmd_APT_DUT))]
    class CliCmd_APT_DUT_SECJRNL : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }
        /// <summary>
        /// Runs as a no-op, so it only takes the dispatch one level deeper.
        /// </summary>
        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }
    #endregion
}
