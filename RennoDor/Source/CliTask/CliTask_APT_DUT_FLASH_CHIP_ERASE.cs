/*
 * CLI task that chip-erases the flash of device devid through AtmMeasure. SetParameter accepts any
 * tokens and always succeeds. Run succeeds only when the native call returns 1; otherwise it sets
 * a failure message.
 */
using Belrelin.MPTool;
using System;

namespace RennoDor.Source.CliTask
{
    class CliTask_APT_DUT_FLASH_CHIP_ERASE : CliTask_APT
    {
        public static String CMD = "APT <DevID> DUT FLASH CHIP_ERASE";

        public override ReturnVar<CommandStatus> SetParameter(String[] param)
        {
            var ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            return ret;
        }

        public override ReturnVar<bool> Run()
        {
            ReturnVar<bool> ret = new ReturnVar<bool> { ret = true, msg = "" };

            ret.ret = AtmMeasure.Atm_MpFlashChipEraseDUT(devid) == 1;
            if (!ret.ret)
            {
                ret.msg = "Chip erase failed.";
            }

            return ret;
        }
    }

}
