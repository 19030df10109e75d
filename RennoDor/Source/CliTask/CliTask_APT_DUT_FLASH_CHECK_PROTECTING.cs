/*
 * CLI task that asks AtmMeasure whether the flash of device devid is protected. It needs no
 * parameters beyond the command words. Run reports true only when the native call returns 1 and
 * sets a message in every other case.
 */
using Belrelin.MPTool;
using System;

namespace RennoDor.Source.CliTask
{
    class CliTask_APT_DUT_FLASH_CHECK_PROTECTING : CliTask_APT
    {
        public static String CMD = "APT <DevID> DUT FLASH CHECK_PROTECTING";

        public override ReturnVar<CommandStatus> SetParameter(String[] param)
        {
            var ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            return ret;
        }

        public override ReturnVar<bool> Run()
        {
            ReturnVar<bool> ret = new ReturnVar<bool> { ret = true, msg = "" };

            ret.ret = AtmMeasure.Atm_CheckIsFlashProtecting(devid) == 1;
            if (!ret.ret)
            {
                ret.msg = "Flash is not protecting";
            }

            return ret;
        }
    }

}
