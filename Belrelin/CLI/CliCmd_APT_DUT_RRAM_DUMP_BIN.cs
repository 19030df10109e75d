/*
 * Handles the RRAM dump subcommand: SetParameter reads the device ID, output filename, start
 * address and size from fixed token positions, and Run passes them to the programming backend
 * returned by ProgrammingRouter, turning its boolean result into a command status. Any missing or
 * invalid argument ends parsing with InvalidParameter.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;

namespace Belrelin.CLI
{
    [CliCmdDescAttribute("BIN", typeof(CliCmd_APT_DUT_RRAM_DUMP), CliCmdStatus.Active)]
    class CliCmd_APT_DUT_RRAM_DUMP_BIN : CliCmd_Base
    {
        public ushort devid = 0;
        public string filename = "";
        public uint addr = 0;
        public uint size = 0;

        public static string CMD = "APT <DevID> DUT RRAM DUMP BIN <filename> <addr> <size>";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
          
            SetParamRetVar ret = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (ushort.TryParse(param[1], out devid) == false)
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // Arguments are checked in order, so the error names the first one that is missing;
            // for 'APT 2 DUT RRAM DUMP BIN out.bin 4096 256' param has 9 tokens, with filename,
            // addr and size at indexes 6, 7 and 8.
            if (param.Length < 7)
            {
                ret.msg = CMD + "\n" + "essential parameter <filename> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            filename = param[6];
            ret.next_task_start_index++;

            if (param.Length < 8)
            {
                ret.msg = CMD + "\n" + "essential parameter <addr> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // StrToUInt32 reports an unconvertible value by returning false, which is turned into
            // an invalid-parameter result instead of an exception.
            if (DataConverter.StrToUInt32(param[7], out addr, false) == false)
            {
                ret.msg = CMD + "\n" + "parameter <addr> is invalid value.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            ret.next_task_start_index++;

            if (param.Length < 9)
            {
                ret.msg = CMD + "\n" + "essential parameter <size> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            if (DataConverter.StrToUInt32(param[8], out size, false) == false)
            {
                ret.msg = CMD + "\n" + "parameter <size> is invalid value.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // After three increments the returned index is arg_start_index + 4, just past the
            // filename, addr and size.
            ret.next_task_start_index++;
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            // The dump itself, including writing the file, is done by the resolved backend; a
            // false result becomes a Fail status.
            if (!ProgrammingRouter.Resolve().dump_rram(devid, filename, addr, size))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Dump RRAM failed.";
            }
            return ret;

        }
    }
}
