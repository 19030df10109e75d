/*
 * Parses the NVDS level of the RRAM dump path. It takes the device id from position 1, the address
 * from position 6 and the size from position 7 into public fields, and Run then returns success
 * without any device work. A missing or unparsable token returns InvalidParameter at once, with a
 * message naming that token.
 */
using System;
using Belrelin.Lib;

namespace Belrelin.CLI
{
    using static Belrelin.Common.DataConverter;

    [CliCmdDesc("NVDS", typeof(CliCmd_APT_DUT_RRAM_DUMP), CliCmdStatus.Active)]
    internal class CliCmd_APT_DUT_RRAM_DUMP_NVDS : CliCmd_Base
    {
        // <DevID>
        public ushort devid = 0;
        // <addr>
        public UInt32 addr;
        // <size>
        public UInt32 size;

        public static string CMD = "APT <DevID> DUT RRAM DUMP NVDS <addr> <size>";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var ret = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };

            // <DevID>
            if (!UInt16.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // Seven tokens are needed to reach index 6, the <addr> slot in APT <DevID> DUT RRAM
            // DUMP NVDS <addr> <size>.
            if (param.Length < 7)
            {
                ret.msg = CMD + "\nessential parameter <addr> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // The out-parameter overload reports a bad value by returning false rather than by
            // throwing.
            if (!StrToUInt32(param[6], out addr))
            {
                ret.msg = "param 6 is not addr";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            ret.next_task_start_index += 1;


            // The size needs eight tokens.
            if (param.Length < 8)
            {
                ret.msg = CMD + "\nessential parameter <size> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            if (!StrToUInt32(param[7], out size))
            {
                ret.msg = "param 7 is not size";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // The index ends at arg_start_index + 3. With NVDS at position 5 it becomes 8, which
            // is where the TAG token sits in the longer TAG command.
            ret.next_task_start_index += 1;
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus> { msg = "success", ret = CommandStatus.Success };
        }
    }
}
