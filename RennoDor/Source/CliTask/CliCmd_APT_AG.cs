/*
 * Registers an AG node under the APT command and an FTDI_CONTROL command beneath it. The AG node
 * consumes one token and runs as a no-op success. FTDI_CONTROL reads the device id from param[1],
 * an optional NO_POWER flag, and every remaining token as a control flow. Run hands these to
 * AtmMeasure.Atm_FtdiPinControl. SetParameter must run first, because Run only reads the fields it
 * fills.
 */
using Belrelin.MPTool;
using System.Linq;

namespace RennoDor.Source.CliTask
{
    #region Command "APT <DevID> AG"
    [CliCmdDesc("AG", typeof(CliCmd_APT))]
    class CliCmd_APT_AG : CliCmd_Base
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

    #region Command "APT <DevID> AG FTDI_CONTROL (<CONTROL_ENABLE> <CONTROL_DISABLE> <CONTROL_DUMMY>...)"
    [CliCmdDesc("FTDI_CONTROL", typeof(CliCmd_APT_AG))]
    class CliCmd_APT_AG_PIN_CONTROL : CliCmd_Base
    {
        /// <summary>
        /// Count of the usage tokens before the optional arguments: APT, DevID, AG and
        /// FTDI_CONTROL.
        /// </summary>
        const int PREFIX_ARG_COUNTS = 4;
        public ushort devid = 0;
        private bool has_power_before_control = true;
        private string control_flow = "";

        public static string CMD = "APT <DevID> AG FTDI_CONTROL (NO_POWER) (<CONTROL_FLOW...>)";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // With only the prefix tokens, control_flow stays empty and has_power_before_control
            // stays true; Run still calls the pin control with these values.
            if (param.Count() == PREFIX_ARG_COUNTS)
            {
                return ret;
            }

            int start_index = PREFIX_ARG_COUNTS;
            // NO_POWER is recognised only as the first token after the prefix; it clears the power
            // flag and consumes one extra token.
            if(param[PREFIX_ARG_COUNTS] == "NO_POWER")
            {
                has_power_before_control = false;
                start_index = PREFIX_ARG_COUNTS + 1;
                ret.next_task_start_index ++;
            }

            // Each remaining token is appended with a following space and advances
            // next_task_start_index, so all tokens to the end are taken as the flow. For example,
            // "APT 1 AG FTDI_CONTROL A B" advances the index by two.
            foreach (string str in param.Skip(start_index))
            {
                control_flow += str + " ";
                ret.next_task_start_index ++;
            }
            control_flow.TrimEnd();

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            // Only a return value of 1 counts as success; any other value becomes Fail.
            if (AtmMeasure.Atm_FtdiPinControl(devid, control_flow, has_power_before_control) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Power control failed";
            }

            return ret;
        }
    }
    #endregion
}
