/*
 * CLI task that dumps the flash of device devid into the given file through AtmMeasure.
 * SetParameter reads the file name plus an optional address and size from the tokens. Run passes
 * them to the native call and succeeds only when it returns 1.
 */
using Belrelin.MPTool;
using System;

namespace RennoDor.Source.CliTask
{
    class CliTask_APT_DUT_FLASH_DUMP : CliTask_APT
    {
        private String filename;
        private UInt32 addr = 0;
        private UInt32 size = 0;

        public static String CMD = "APT <DevID> DUT FLASH DUMP <bin file> (<addr>) (<size>)";

        public override ReturnVar<CommandStatus> SetParameter(String[] param)
        {
            var ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            // Tokens 0 to 4 are the command words, so token 5, the file name, is the first
            // required value.
            if (param.Length < 6)
            {
                ret.msg = CMD + " parameter missing";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            filename = param[5];
            try
            {
                // A missing address or size defaults to 0; a value DataConverter rejects makes the
                // task return InvalidParameter with that error message.
                if (param.Length >= 7)
                {
                    addr = DataConverter.StrToUInt32(param[6]);
                }
                else
                {
                    addr = 0;
                }
            }
            catch (Exception e)
            {
                ret.msg = "<mp_region_addr>: " + e.Message;
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            try
            {
                if (param.Length >= 8)
                {
                    size = DataConverter.StrToUInt32(param[7]);
                }
                else
                {
                    size = 0;
                }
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

            ret.ret = AtmMeasure.Atm_MpFlashDumpDUT(devid, filename, addr, size) == 1;
            if (!ret.ret)
            {
                ret.msg = "Pull mp region failed.";
            }

            return ret;
        }
    }

}
