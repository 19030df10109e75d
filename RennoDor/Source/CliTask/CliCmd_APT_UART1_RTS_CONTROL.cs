/*
 * Registers UART1_RTS_CONTROL directly under APT. SetParameter reads the device id from param[1]
 * and joins every token after the first three into control_flow, each followed by a space. Run
 * sends that string to AtmMeasure.Atm_SetRTSWaveform and maps any result other than 1 to Fail.
 * Unlike FTDI_CONTROL, no NO_POWER flag is recognised.
 */
using Belrelin.MPTool;
using Belrelin.Common;

using System;
using System.Linq;

namespace RennoDor.Source.CliTask
{
    #region Command "APT <DevID> UART1_RTS_CONTROL (<CONTROL_ENABLE> <CONTROL_DISABLE> <CONTROL_DUMMY>...)"
    [CliCmdDesc("UART1_RTS_CONTROL", typeof(CliCmd_APT))]
    class CliCmd_APT_UART1_RTS_CONTROL : CliCmd_Base
    {
        /// <summary>
        /// Three usage tokens: APT, DevID and UART1_RTS_CONTROL.
        /// </summary>
        const int PREFIX_ARG_COUNTS = 3;
        public ushort devid = 0;
        private string control_flow = "";

        public static string CMD = "APT <DevID> UART1_RTS_CONTROL (<CONTROL_FLOW...>)";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // With only the prefix, control_flow stays empty, and Run still sends that empty flow.
            if (param.Count() == PREFIX_ARG_COUNTS)
            {
                return ret;
            }

            int start_index = PREFIX_ARG_COUNTS;
            // Every remaining token is consumed. For example, "APT 2 UART1_RTS_CONTROL X Y"
            // appends both tokens and advances next_task_start_index by two.
            foreach (string str in param.Skip(start_index))
            {
                control_flow += str + " ";
                ret.next_task_start_index ++;
            }

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            if (AtmMeasure.Atm_SetRTSWaveform(devid, control_flow) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Set RTS control failed";
            }

            return ret;
        }
    }
    #endregion
}
