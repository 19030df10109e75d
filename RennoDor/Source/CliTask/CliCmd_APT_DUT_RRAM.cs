/*
 * Defines the RRAM node under DUT and an ERASE command beneath it. ERASE reads the device id from
 * param[1], the address from param[5] and the size from param[6]. Run passes them to
 * AtmMeasure.Atm_MpProgramRRamErase and reports Fail for any result other than 1.
 */
using Belrelin.Common;
using Belrelin.MPTool;


namespace RennoDor.Source.CliTask
{
    #region Command "APT <DevID> DUT RRAM ERASE <ADDR><SIZE>"
    [CliCmdDesc("ERASE", typeof(CliCmd_APT_DUT_RRAM))]
    class CliCmd_APT_DUT_RRAM_ERASE : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT RRAM ERASE <addr> <size>";
        uint addr = 0;
        uint size = 0;
        public ushort devid = 0;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // Address and size sit at param[5] and param[6], so at least seven tokens are
            // required.
            if (param.Length < 7)
            {
                ret.msg = CMD + "\nessential parameter <bin file> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            ret.next_task_start_index++;            
            // StrToUInt32 is not wrapped in try here, so any exception it throws leaves
            // SetParameter instead of becoming InvalidParameter.
            addr = DataConverter.StrToUInt32(param[5]);
            ret.next_task_start_index++;
            size = DataConverter.StrToUInt32(param[6]);
            return ret;
        }
        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };
            // addr and size go through unchanged; any result other than 1 becomes Fail.
            if (AtmMeasure.Atm_MpProgramRRamErase(devid, addr, size) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Erase RRAM failed.";
            }
            return ret;
        }
    }

    #endregion

    #region Command "APT <DevID> DUT RRAM"
    /// <summary>
    /// Parent node for the RRAM commands: it consumes one token and reports success without
    /// touching the device.
    /// </summary>
    [CliCmdDesc("RRAM", typeof(CliCmd_APT_DUT))]
    class CliCmd_APT_DUT_RRAM : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }
        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }

    #endregion
}
