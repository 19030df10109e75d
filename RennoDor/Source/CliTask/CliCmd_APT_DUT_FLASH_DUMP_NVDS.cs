/*
 * Parses the NVDS keyword under FLASH DUMP, reading the device ID, a flash address and a size from
 * fixed token positions. Run does no device work and only reports success. The values are kept on
 * this instance only, and the TAG child command parses the same address and size itself.
 */
using Belrelin.Common;
using Belrelin.MPTool;
#pragma warning disable 618

namespace RennoDor.Source.CliTask
{
    [CliCmdDesc("NVDS", typeof(CliCmd_APT_DUT_FLASH_DUMP))]
    internal class CliCmd_APT_DUT_FLASH_DUMP_NVDS : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT FLASH DUMP NVDS <addr> <size>";

        public ushort devid = 0;
        public uint addr;
        public uint size;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar {
                 ret = CommandStatus.Success
                ,msg = "no error"
                ,next_task_start_index = arg_start_index + 1
            };

            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // Tokens 0 to 5 are APT, DevID, DUT, FLASH, DUMP and NVDS, so <addr> at index 6 needs
            // at least 7 tokens.
            if (param.Length < 7)
            {
                ret.msg = CMD + "\nessential parameter <addr> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            if (!DataConverter.StrToUInt32(param[6], ref addr, false))
            {
                ret.msg = "param 6 is not addr";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // Each parsed value moves the next-task index one token further. After <addr> and
            // <size>, it is three tokens past arg_start_index and points at a following keyword
            // such as TAG.
            ret.next_task_start_index++;

            if (param.Length < 8)
            {
                ret.msg = CMD + "\nessential parameter <size> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            if (!DataConverter.StrToUInt32(param[7], ref size, false))
            {
                ret.msg = "param 7 is not size";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            ret.next_task_start_index++;

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> {
                 ret = CommandStatus.Success
                ,msg = "success"
            };
            return ret;
        }
    }
}
