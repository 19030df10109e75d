/*
 * Leaf command APT <DevID> DUT RRAM ERASE <addr> <size>, which reads a start address and a size.
 * It asks the programming back end chosen by ProgrammingRouter to erase that RRAM range on the
 * given device.
 */
using Belrelin.Common;
using Belrelin.Lib;

namespace Belrelin.CLI
{
    [CliCmdDesc("ERASE", typeof(CliCmd_APT_DUT_RRAM))]
    class CliCmd_APT_DUT_RRAM_ERASE : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT RRAM ERASE <addr> <size>";
        uint addr = 0;
        uint size = 0;
        public ushort devid = 0;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };
            if (!ushort.TryParse(param[1], out this.devid))
            {
                setParamRetVar.msg = "param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            // Seven tokens are needed: APT, id, DUT, RRAM, ERASE, addr and size.
            if (param.Length < (5 + 2))
            {
                setParamRetVar.msg = CMD + $"\nessential parameter <addr> <size> missing.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }
            // Address and size are read from fixed positions 5 and 6, not relative to
            // arg_start_index. Each increment consumes one of them, so with ERASE at 4 the next
            // index ends at 7 and nothing may follow.
            setParamRetVar.next_task_start_index++;
            // The text-to-number conversion is left to DataConverter.StrToUInt32.
            this.addr = DataConverter.StrToUInt32(param[1 + 4]);//parse addr
            setParamRetVar.next_task_start_index++;
            this.size = DataConverter.StrToUInt32(param[1 + 5]);//parse size
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            // A false return from the back end becomes Fail with a fixed message.
            if (!ProgrammingRouter.Resolve().program_rram_erase(this.devid, this.addr, this.size))
            {
                returnVar.ret = CommandStatus.Fail;
                returnVar.msg = "Erase RRAM failed.";
            }
            return returnVar;
        }
    }
}
