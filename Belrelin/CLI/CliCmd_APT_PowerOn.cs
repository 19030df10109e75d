/*
 * Powers the DUT on for the device named at position 1, choosing the method by board type. On an
 * ATMFG board it sets up the level-shift and VBat pins, drives both low and then drives both high,
 * so the supply always passes through off before it turns on. Any other board type goes through
 * the power_on call of the FTDI control backend. Each step is logged, and the first failing call
 * returns Fail with its own message, leaving the later steps undone.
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
    [CliCmdDesc("POWER_ON", typeof(CliCmd_APT), CliCmdStatus.Active)]
    [CliCmdDesc("POWER_ON", typeof(CliCmd_APT_AG), CliCmdStatus.Deprecated)]
    internal class CliCmd_APT_PowerOn : CliCmd_APT_SubCmdBase
    {
        // <Dev>
        public ushort devid = 0;
        public static string CMD = "APT <DevID> POWER_ON";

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
                byte value = 1;

                // Power reset
                // Setup IO As Output

                MPLoggerService.LOG(this.devid).Info("Setup level shift pin to output");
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

                // Both pins are driven low first, in the same order POWER_OFF uses, so the high
                // step that follows starts from off.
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

                // value must be set back to 1 here. The pins are raised level shift first, then
                // VBat, the same order used to lower them.
                value = 1;
                MPLoggerService.LOG(this.devid).Info("Set level shift pin to high");
                if (!AtmMeasure.PrisaRenMiscIoCtrl(devid, ATM_ROLE.DUT, ATM_IO_CTL.SET, MPConst.APT_LSIO, ref value))
                {
                    r.ret = CommandStatus.Fail;
                    r.msg = "Set level shift pin high failed";
                    return r;
                }

                MPLoggerService.LOG(this.devid).Info("Set VBat pin to high");
                if (!AtmMeasure.PrisaRenMiscIoCtrl(devid, ATM_ROLE.DUT, ATM_IO_CTL.SET, MPConst.APT_BATTIO, ref value))
                {
                    r.ret = CommandStatus.Fail;
                    r.msg = "Set VBat pin high failed";
                    return r;
                }
            }
            else
            {
                MPLoggerService.LOG(this.devid).Info("Start DLB power on process");
                // On boards other than ATMFG the whole sequence is left to the FTDI backend, and
                // its false return is the only failure reported on this path.
                if (!FtdiControlRouter.Resolve().power_on(this.devid))
                {
                    r.ret = CommandStatus.Fail;
                    r.msg = "FTDI power on failed";
                    return r;
                }
            }
            return r;
        }
    }
}
