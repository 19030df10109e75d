/*
 * Leaf command APT <DevID> UART1_RTS_CONTROL, which joins all tokens after its own into one
 * control string and sends it to Atm_SetRTSWaveform for the given device.
 */
using Belrelin.Lib;
using System;
using System.Linq;

namespace Belrelin.CLI
{
    [CliCmdDesc("UART1_RTS_CONTROL", typeof(CliCmd_APT))]
    class CliCmd_APT_UART1_RTS_CONTROL : CliCmd_APT_SubCmdBase
    {
        public static string CMD = "APT <DevID> UART1_RTS_CONTROL (<CONTROL_FLOW...>)";
        public ushort devid = 0;
        string control_flow = "";
        const int PREFIX_ARG_COUNTS = 3;

        public override bool is_need_init_dut { get => true; }
        public override bool is_need_init_ag { get => false; }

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
            // /UART1_RTS_CONTROL
            if (param.Count() == PREFIX_ARG_COUNTS)
            {
                // With no control tokens the string stays empty, and Run sends it as it is.
                return setParamRetVar;
            }
            int index = PREFIX_ARG_COUNTS;
            // Every later token is appended with a trailing space, so APT 1 UART1_RTS_CONTROL H L
            // gives "H L " and leaves the next index at 5, the line length. Unlike FTDI_CONTROL,
            // the trailing space is not trimmed.
            foreach (var control in param.Skip(index))
            {
                this.control_flow += control + " ";
                setParamRetVar.next_task_start_index++;
            }
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            // Only a return value of 1 counts as success; any other value fails the command.
            if (AtmMeasure.Atm_SetRTSWaveform(this.devid, control_flow) != 1)
            {
                returnVar.ret = CommandStatus.Fail;
                returnVar.msg = "Set RTS control failed";
            }
            return returnVar;
        }
    }

}
