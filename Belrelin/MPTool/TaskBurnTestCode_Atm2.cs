/*
 * ATM2-only variant of the test code task. It sends the image with its program address, baud rate
 * and UART pins in a single native call, then confirms with a peripheral board reset.
 * set_parameter fills the fields that run passes on, and result_for_csv reports pass or fail plus
 * the image path with its CRC32.
 */
using Belrelin.Common;
using System;

namespace Belrelin.MPTool
{
    public class TaskBurnTestCode_Atm2 : ForMPItemCollectionTask
    {
        private ushort device_id;
        private String test_code;
        private uint program_address;
        private byte tx;
        private byte rx;
        private byte cts;
        private byte rts;
        private uint baudrate;
        public override void init_runtime_runners()
        {
            return;
        }
        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            // Only ATM2 chips run this task.
            return rom_version == ROM_VERSION.ROM_VERSION_ATM2;
        }
        public override ReturnVar<bool> set_parameter(object setting)
        {
            SettingObjectForParallelTask temp_setting = setting as SettingObjectForParallelTask;
            device_id = temp_setting.device.device_id;

            DDebug(String.Format("device_id= {0}", device_id));

            SettingBurnTestCode_Atm2 test_code_setting = temp_setting.tester.burn_test_code_atm2;
            test_code = test_code_setting.runtime_test_code_path;
            // The program address travels with the path in HciCodeInfo.
            program_address = test_code_setting.runtime_program_address;

            MPUartSetting_Atmx2 uart_setting = test_code_setting.uart_setting;
            tx = uart_setting.Tx;
            rx = uart_setting.Rx;
            cts = uart_setting.Cts;
            rts = uart_setting.Rts;
            // Pin zeroing matches the other test code task: all four pins are off without pin
            // setting, and CTS and RTS are off without flow control.
            if (!RennoDor.GuiXmlSetting.Inst.set_uart_pin)
            {
                tx = 0;
                rx = 0;
                cts = 0;
                rts = 0;
            }
            if (!RennoDor.GuiXmlSetting.Inst.uart_hard_flowcontrol)
            {
                cts = 0;
                rts = 0;
            }
            // 460800 becomes 0 and is passed on unchanged; there is no separate baud rate step
            // here.
            baudrate = (RennoDor.GuiXmlSetting.Inst.baudrate != 460800) ? (uint)RennoDor.GuiXmlSetting.Inst.baudrate : 0;
            return FunctionSuccess;
        }

        public override ReturnVar<bool> run()
        {
            AtmMeasure.HciCodeInfo code_info = new AtmMeasure.HciCodeInfo();
            code_info.path = test_code;
            code_info.program_address = program_address;
            // Programming, baud rate and pins are all handled in this one call, so unlike the
            // other test code task there is no RX enable step or fixed delay before the reset.
            bool ret = AtmMeasure.PrisaRenProgramHciVendorRamToDUT(device_id, code_info, baudrate, tx, rx, cts, rts);
            if (ret == false)
            {
                return new ReturnVar<bool>(){ ret = false, msg = "download HCI vendor file failed" };
            }

            DTrace("Call PrisaRenBoardReset"); 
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

            // The CRC is computed whether or not the task passed; the second topic gets the path
            // and CRC, for example path (0xABCD).
            CalcCRC32 cc = new CalcCRC32();
            ulong crc32 = cc.FileCRC(test_code);
            retval.CsvResult[needed_log_topics[1]] = test_code + " (0x" + crc32.ToString("X2") + ")";

            return retval;
        }
    }
}
