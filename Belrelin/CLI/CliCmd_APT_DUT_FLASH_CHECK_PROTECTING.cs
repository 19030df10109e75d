/*
 * Leaf command APT <DevID> DUT FLASH CHECK_PROTECTING, which asks the DUT whether its flash is
 * protected and fails the command line if it is not.
 */
using Belrelin.Lib;

namespace Belrelin.CLI
{
    [CliCmdDesc("CHECK_PROTECTING", typeof(CliCmd_APT_DUT_FLASH))]
    class CliCmd_APT_DUT_FLASH_CHECK_PROTECTING : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT FLASH CHECK_PROTECTING";
        public ushort devid = 0;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };
            // The id comes from fixed position 1. On a bad id only the status changes; with no
            // early return the effect is the same, since the runner stops on the failed status.
            if (!ushort.TryParse(param[1], out this.devid))
            {
                setParamRetVar.msg = "param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
            }
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            // Only a return value of 1 counts as protected; any other value, including error
            // codes, makes the command fail.
            if (AtmMeasure.Atm_CheckIsFlashProtecting(this.devid) != 1)
            {
                returnVar.ret = CommandStatus.Fail;
                returnVar.msg = "Flash is not protecting";
            }
            return returnVar;
        }
    }
}
