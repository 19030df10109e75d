/*
 * CLI task that writes a region file into the flash of device devid through AtmMeasure, at a given
 * address with a maximum size and a lock size. SetParameter checks that the file exists and parses
 * the three numbers. Run succeeds only when the native call returns 1.
 */
using Belrelin.MPTool;
using System;
using System.IO;

namespace RennoDor.Source.CliTask
{
    class CliTask_APT_DUT_FLASH_MPREGION : CliTask_APT
    {
        private String filename;
        private UInt32 region_addr;
        private UInt32 region_max_size;
        private UInt32 region_lock_size;
        public static String CMD = "APT <DevID> DUT FLASH MPREGION <mp_region_file> <mp_region_addr> <mp_region_max_size> <mp_region_lock_size>";

        public override ReturnVar<CommandStatus> SetParameter(String[] param)
        {
            var ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            // All four values are required, at tokens 5 to 8 after the five command words.
            if (param.Length < 9)
            {
                ret.msg = CMD + " parameter missing";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            filename = param[5];
            // A missing file is reported as InvalidParameter with a fixed message.
            if (!File.Exists(filename))
            {
                ret.msg = "<mp_region_file>: file is not exist!";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // The numbers are parsed in order, and the first one DataConverter rejects stops
            // parsing, with its placeholder name prefixed to the error message.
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

            try
            {
                region_lock_size = DataConverter.StrToUInt32(param[8]);
            }
            catch (Exception e)
            {
                ret.msg = "<mp_region_lock_size>: " + e.Message;
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            return ret;
        }

        public override ReturnVar<bool> Run()
        {
            ReturnVar<bool> ret = new ReturnVar<bool> { ret = true, msg = "" };

            ret.ret = AtmMeasure.Atm_MpProgramMpRegion(devid, filename, region_addr, region_max_size, region_lock_size) == 1;
            if (!ret.ret)
            {
                ret.msg = "Write mp region failed.";
            }

            return ret;
        }
    }

}
