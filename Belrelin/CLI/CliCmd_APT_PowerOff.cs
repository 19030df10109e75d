/*
 * Cuts DUT power for the device named at position 1, choosing the method by board type. On an
 * ATMFG board it works two IO lines through AtmMeasure: it sets up both the level-shift pin and
 * the VBat pin with value 1, then drives both to 0, level shift before VBat. Any other board type
 * goes through the FTDI control backend that FtdiControlRouter resolves. Each step logs before it
 * acts, and the first failing call returns Fail with its own message, leaving the later steps
 * undone.
 */
using System;
using Belrelin.Common;
using Belrelin.Lib;

namespace Belrelin.CLI
{
    /// <summary>
    /// Registered as active under APT and as deprecated under APT_AG, so both parent commands reach
    /// this same class.
    /// </summary>
    [CliCmdDesc("POWER_OFF", typeof(CliCmd_APT), CliCmdStatus.Active)]
    [CliCmdDesc("POWER_OFF", typeof(CliCmd_APT_AG), CliCmdStatus.Deprecated)]
    internal class CliCmd_APT_PowerOff : CliCmd_APT_SubCmdBase
    {
        // <Dev>
        public ushort devid = 0;

        public static string CMD = "APT <DevID> POWER_OFF";

        /// <summary>
        /// These override the base class flags, returning true for is_need_init_dut and false for
        /// is_need_init_ag.
        /// </summary>
        public override bool is_need_init_dut { get { return true; } }
        public override bool is_need_init_ag { get { return false; } }

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };
            if (!UInt16.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var r = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            // The board type is queried on every run and selects between direct pin control and
            // the FTDI path.
            var boardtype = AtmMeasure.PrisaRenBoardCheckType(devid);
            if (boardtype == ATM_BOARD_TYPE.ATM_BOARD_ATMFG)
            {
                // Taro
                byte value = 1;
                MPLoggerService.LOG(this.devid).Info("Setup level shift pin to output");
                // Each pin is set up before it is driven. value is passed by ref, and it is
                // assigned 0 explicitly before the SET calls.
                if (!AtmMeasure.PrisaRenMiscIoCtrl(devid, ATM_ROLE.DUT, ATM_IO_CTL.SETUP, MPConst.APT_LSIO, ref value))
                {
                    r.ret = CommandStatus.Fail;
                    r.msg = "Setup level shift pin to output failed";
                    return r;
                }

                MPLoggerService.LOG(this.devid).Info("Setup VBat pin to output");
                if (!AtmMeasure.PrisaRenMiscIoCtrl(devid, ATM_ROLE.DUT, ATM_IO_CTL.SETUP, MPConst.APT_BATTIO, ref value))
                {
                    r.ret = CommandStatus.Fail;
                    r.msg = "Setup VBat pin to output failed";
                    return r;
                }

                value = 0;
                MPLoggerService.LOG(this.devid).Info("Set level shift pin to low");
                if (!AtmMeasure.PrisaRenMiscIoCtrl(devid, ATM_ROLE.DUT, ATM_IO_CTL.SET, MPConst.APT_LSIO, ref value))
                {
                    r.ret = CommandStatus.Fail;
                    r.msg = "Set level shift pin low failed";
                    return r;
                }

                MPLoggerService.LOG(this.devid).Info("Set VBat pin to low");
                if (!AtmMeasure.PrisaRenMiscIoCtrl(devid, ATM_ROLE.DUT, ATM_IO_CTL.SET, MPConst.APT_BATTIO, ref value))
                {
                    r.ret = CommandStatus.Fail;
                    r.msg = "Set VBat pin low failed";
                    return r;
                }
            }
            else
            {
                MPLoggerService.LOG(this.devid).Info("Start FTDI power off process");
                if (!FtdiControlRouter.Resolve().power_off(this.devid))
                {
                    r.ret = CommandStatus.Fail;
                    r.msg = "FTDI power off failed";
                    return r;
                }
            }
            return r;
        }

    }
}
