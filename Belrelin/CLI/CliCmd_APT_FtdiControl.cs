/*
 * Leaf command FTDI_CONTROL, which passes an optional NO_POWER flag and a space-joined control
 * sequence to the FTDI back end chosen by FtdiControlRouter. It is registered directly under APT
 * and also, marked deprecated, under APT AG. Its token positions shift by one depending on which
 * path reached it.
 */
using Belrelin.Lib;
using System;
using System.Linq;

namespace Belrelin.CLI
{
    [CliCmdDesc("FTDI_CONTROL", typeof(CliCmd_APT))]
    [CliCmdDesc("FTDI_CONTROL", typeof(CliCmd_APT_AG), CliCmdStatus.Deprecated)]
    class CliCmd_APT_FtdiControl : CliCmd_APT_SubCmdBase
    {
        public static string CMD = "APT <DevID> FTDI_CONTROL (NO_POWER) (<CONTROL_FLOW...>)";
        /// <summary>
        /// Not const because it changes to 4 when reached through AG, where the line is APT
        /// &lt;DevID&gt; AG FTDI_CONTROL.
        /// </summary>
        private int PREFIX_ARG_COUNTS = 3;
        public ushort devid = 0;
        bool has_power_before_control = true;
        string control_flow = "";


        public override bool is_need_init_dut { get => true; }
        public override bool is_need_init_ag { get => false; }

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index) {
            SetParamRetVar setParamRetVar = new SetParamRetVar {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };

            if (!ushort.TryParse(param[1], out this.devid)) {
                setParamRetVar.msg = "param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }
            // This works because the runner sets parent before calling SetParameter.
            if (this.parent is CliCmd_APT_AG) {
                PREFIX_ARG_COUNTS = 4;
            }
            if (param.Count() == PREFIX_ARG_COUNTS) {
                return setParamRetVar;
            }

            int index = PREFIX_ARG_COUNTS;
            // NO_POWER is recognised only as the first token after the prefix, and the match is
            // case-sensitive. It clears the default of powering the device before the control
            // sequence.
            if (param[PREFIX_ARG_COUNTS] == "NO_POWER") {
                has_power_before_control = false;
                index = PREFIX_ARG_COUNTS + 1;
                setParamRetVar.next_task_start_index++;
            }

            // All remaining tokens form the sequence. APT 1 FTDI_CONTROL NO_POWER A B gives "A B"
            // after trimming and a next index of 6, the line length, so nothing can follow.
            foreach (var control in param.Skip(index)) {
                this.control_flow += control + " ";
                setParamRetVar.next_task_start_index++;
            }
            // TrimEnd(null) removes the trailing space left by the join.
            control_flow = control_flow.TrimEnd(null);
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            if (!FtdiControlRouter.Resolve().ftdi_pin_control(this.devid, this.control_flow, has_power_before_control))
            {
                returnVar.ret = CommandStatus.Fail;
                returnVar.msg = "Power control failed";
            }
            return returnVar;
        }
    }
}
