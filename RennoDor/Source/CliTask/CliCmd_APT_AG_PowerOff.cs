/*
 * Handles the POWER_OFF keyword under the AG command node and removes power from one device.
 * SetParameter reads the device ID from the second token of the command line, and Run uses that
 * ID, so SetParameter has to succeed first. Run picks one of two hardware paths by board type. An
 * E02 board has its level shift and VBat pins set up as outputs and then driven low; any other
 * board goes through the FTDI power-off call. Each step is logged before it runs, and the first
 * failing step returns Fail with its own message.
 */
using Belrelin.Common;
using Belrelin.MPTool;
#pragma warning disable 618

namespace RennoDor.Source.CliTask
{
    [CliCmdDesc("POWER_OFF", typeof(CliCmd_APT_AG))]
    class CliCmd_APT_AG_PowerOff : CliCmd_Base
    {
        /// <summary>
        /// Usage text. The tokens are APT at index 0, the device ID at index 1, AG at index 2 and
        /// POWER_OFF at index 3.
        /// </summary>
        public static string CMD = "APT <DevID> AG POWER_OFF";
        public ushort devid = 0;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // Only this command's keyword is consumed, so parsing continues at the token after
            // POWER_OFF.
            SetParamRetVar ret = new SetParamRetVar
            {
                ret = CommandStatus.Success
               ,msg = "no error"
               ,next_task_start_index = arg_start_index + 1
            };

            // The index is a position in the whole command line, not relative to arg_start_index.
            // For example "APT 3 AG POWER_OFF" gives devid 3, while a non-numeric ID or one above
            // 65535 returns InvalidParameter.
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> {
                ret = CommandStatus.Success
               ,msg = "no error"
            };

            if (AtmMeasure.PrisaRenBoardCheckType(devid) == AtmMeasure.ATM_BOARD_TYPE.ATM_BOARD_E02)
            {
                // Both pins are set up as outputs with value 1 before any level is written to
                // them.
                byte one_byte_1 = 1;
                MPLoggerService.LOG((int)devid).Info("Setup level shift pin to output");
                if (!AtmMeasure.PrisaRenMiscIoCtrl(devid, AtmMeasure.ATM_ROLE.ATM_USER,
                    AtmMeasure.ATM_IO_CTL.ATM_IO_SETUP, MPConst.APT_LSIO, ref one_byte_1))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Setup level shift pin to output failed";
                    return ret;
                }
                MPLoggerService.LOG((int)devid).Info("Setup VBat pin to output");
                if (!AtmMeasure.PrisaRenMiscIoCtrl(devid, AtmMeasure.ATM_ROLE.ATM_USER,
                    AtmMeasure.ATM_IO_CTL.ATM_IO_SETUP, MPConst.APT_BATTIO, ref one_byte_1))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Setup VBat pin to output failed";
                    return ret;
                }

                // Level shift goes low before VBat. If the VBat step fails, the level shift pin
                // has already been driven low.
                byte byte_value = 0;
                MPLoggerService.LOG((int)devid).Info("Set level shift pin to low");
                if (!AtmMeasure.PrisaRenMiscIoCtrl(devid, AtmMeasure.ATM_ROLE.ATM_USER,
                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET, MPConst.APT_LSIO, ref byte_value))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Set level shift pin low failed";
                    return ret;
                }
                MPLoggerService.LOG((int)devid).Info("Set VBat pin to low");
                if (!AtmMeasure.PrisaRenMiscIoCtrl(devid, AtmMeasure.ATM_ROLE.ATM_USER,
                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET, MPConst.APT_BATTIO, ref byte_value))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Set VBat pin low failed";
                    return ret;
                }
            }
            else
            {
                MPLoggerService.LOG((int)devid).Info("Start FTDI power off process");
                // The FTDI call returns an int code, and anything other than FTDI_SUCC is reported
                // as Fail.
                if (AtmMeasure.Atm_FtdiPowerOff(devid) != (int)AtmMeasure.ATM_FTDI_RET.FTDI_SUCC)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "FTDI power off failed";
                    return ret;
                }
            }
            return ret;
        }
    }
}
