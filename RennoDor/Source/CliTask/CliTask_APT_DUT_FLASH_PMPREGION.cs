/*
 * CLI task that pulls a flash region of device devid into a file through
 * AtmMeasure.PrisaRenFlashNvdsPull, given the region address and size. The file name is not
 * checked for existence; SetParameter only parses the two numbers.
 */
using Belrelin.MPTool;
using System;

namespace RennoDor.Source.CliTask
{
    class CliTask_APT_DUT_FLASH_PMPREGION : CliTask_APT
    {
        private String filename;
        private UInt32 region_addr;
        private UInt32 region_max_size;
        public static String CMD = "APT <DevID> DUT FLASH PMPREGION <mp_region_file> <mp_region_addr> <mp_region_size>";

        public override ReturnVar<CommandStatus> SetParameter(String[] param)
        {
            var ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            // Needs tokens 5 to 7: the file, the address and the size.
            if (param.Length < 8)
            {
                ret.msg = CMD + " parameter missing";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            filename = param[5];
            try
            {
                region_addr = DataConverter.StrToUInt32(param[6]);
            }
            catch (Exception e)
            {
                ret.msg = "<mp_region_addr>: " + e.Message;
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            try
            {
                region_max_size = DataConverter.StrToUInt32(param[7]);
            }
            catch (Exception e)
            {
                ret.msg = "<mp_region_max_size>: " + e.Message;
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            return ret;
        }

        public override ReturnVar<bool> Run()
        {
            ReturnVar<bool> ret = new ReturnVar<bool> { ret = true, msg = "" };

            // This call returns a bool directly, so its result is used as is rather than compared
            // with 1.
            ret.ret = AtmMeasure.PrisaRenFlashNvdsPull(devid, filename, region_addr, region_max_size) ;
            if (!ret.ret)
            {
                ret.msg = "Pull mp region failed.";
            }

            return ret;
        }
    }

}
