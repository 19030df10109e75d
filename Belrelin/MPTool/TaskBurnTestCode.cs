/*
 * Loads a test code image onto the device, then sets up its UART and checks the link with a board
 * reset. set_parameter reads the image path, UART pins, baud rate and fast-load flag into fields.
 * run uses them in a fixed order: program the image, set the baud rate, set the pins, enable RX,
 * and reset. result_for_csv reports pass or fail and the image path with its CRC32.
 */
using Belrelin.Common;
using System;

namespace Belrelin.MPTool
{
    public class TaskBurnTestCode : ForMPItemCollectionTask
    {
        private ushort device_id;
        private String test_code;
        private byte tx;
        private byte rx;
        private byte cts;
        private byte rts;
        private uint baudrate;
        private bool is_use_fast_load = false;

        public override void init_runtime_runners()
        {
            return;
        }
        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            return true;
        }
        public override ReturnVar<bool> set_parameter(object setting)
        {
            SettingObjectForParallelTask temp_setting = setting as SettingObjectForParallelTask;
            device_id = temp_setting.device.device_id;

            DDebug(String.Format("device_id= {0}", device_id));
            SettingBurnTestCode test_code_setting = temp_setting.tester.burn_test_code;
            test_code = test_code_setting.runtime_test_code_path;

            MPUartSetting_Atm33 uart_setting = test_code_setting.uart_setting;
            tx = uart_setting.Tx;
            rx = uart_setting.Rx;
            cts = uart_setting.Cts;
            rts = uart_setting.Rts;
            // With pin setting off, all four pins are zeroed; run also skips the pin call in that
            // case.
            if (!RennoDor.GuiXmlSetting.Inst.set_uart_pin)
            {
                tx = 0;
                rx = 0;
                cts = 0;
                rts = 0;
            }
            // Without hardware flow control, only CTS and RTS are zeroed, keeping TX and RX.
            if (!RennoDor.GuiXmlSetting.Inst.uart_hard_flowcontrol)
            {
                cts = 0;
                rts = 0;
            }
            // 460800 maps to 0, which makes run skip the baud rate call; any other value, such as
            // 115200, is sent as is.
            baudrate = (RennoDor.GuiXmlSetting.Inst.baudrate != 460800) ? (uint)RennoDor.GuiXmlSetting.Inst.baudrate : 0;

            is_use_fast_load = temp_setting.global.programming.IsUseRamCode;
            return FunctionSuccess;
        }

        public override ReturnVar<bool> run()
        {
            DTrace("Call MpProgramAtm");
            // A false return ends the task before any UART setting is sent.
            if (!AtmMeasure.MpProgramAtm(device_id, test_code, "", AtmMeasure.UserBinFileFrom.From_File, true, false, "",
                true, is_use_fast_load, AtmMeasure.NO_SECURE_DEBUG_FILE)) {
                return new ReturnVar<bool>(){ ret = false, msg = "download HCI vendor file failed" }; ;
            }

            DTrace("Call Atm_MpSetUart0Baudrate");
            if (baudrate != 0)
            {
                // The native call returns 1 on success; any other value fails the task.
                if (!(AtmMeasure.Atm_MpSetUart0Baudrate(device_id, baudrate) == 1))
                {
                    return new ReturnVar<bool>() { ret = false, msg = "DUT set UART baudrate failed!" }; ;
                }
            }

            DTrace("Call PrisaRenMiscDutUartSetPin");
            if (RennoDor.GuiXmlSetting.Inst.set_uart_pin)
            {
                if (!AtmMeasure.PrisaRenMiscDutUartSetPin(device_id, tx, rx, cts, rts))
                {
                    return new ReturnVar<bool>() { ret = false, msg = "Change pin setting failed" }; ;
                }
            }
            if (RennoDor.GuiXmlSetting.Inst.set_rx_enable) {
                DTrace("Call Atm_MpSetUartRxEnable");
                if (!(AtmMeasure.Atm_MpSetUartRxEnable(device_id) == 1))
                {
                    return new ReturnVar<bool>() { ret = false, msg = "Uart RX enable failed" }; ;
                }
            }

            // sleep 500ms after gs/hci driver is running.
            if (!RennoDor.GuiXmlSetting.Inst.set_rx_enable && !RennoDor.GuiXmlSetting.Inst.set_uart_pin)
            {
                // Reached only when neither the pin step nor the RX-enable step ran; those paths
                // go straight to the reset.
                System.Threading.Thread.Sleep(500);
            }

            DTrace("Call PrisaRenBoardReset");
            // Failure here logs a hint about the RAM download or UART pins and fails the task.
            if (!AtmMeasure.PrisaRenBoardReset(device_id, AtmMeasure.ATM_ROLE.ATM_PERIPHERAL))
            {
                DWarn("HCI Reset is not work, download ram failed, or please check UART pin setting");
                return new ReturnVar<bool>() { ret = false, msg = "Test HCI command failed" }; ;
            }

            return FunctionSuccess;
        }

        public override CsvResultReturnVar result_for_csv(
            string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run)
        {
            CsvResultReturnVar retval = new CsvResultReturnVar(FunctionSuccess);
            if (!ret_set_param.ret || !ret_run.ret)
            {
                retval.CsvResult[needed_log_topics[0]] = "fail";
            }
            else
            {
                retval.CsvResult[needed_log_topics[0]] = "pass";
            }

            // The CRC is computed from the file even when the task failed. X2 gives at least two
            // uppercase hex digits, so a CRC of 0xABCD prints as (0xABCD).
            CalcCRC32 cc = new CalcCRC32();
            ulong crc32 = cc.FileCRC(test_code);
            // Needs at least two topics; the second holds the path and CRC.
            retval.CsvResult[needed_log_topics[1]] = test_code + " (0x" + crc32.ToString("X2") + ")";

            return retval;
        }
    }
}
