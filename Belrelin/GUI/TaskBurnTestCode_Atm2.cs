/*
 * Loads a test RAM image onto the device under test at a configured address, limited to the
 * Sydney2_2 and Sydney2_3 ROMs. set_parameter captures the device id, image path, program address,
 * UART pins and baud rate, and run hands the path and address to a single RAM-programming call,
 * then resets the board. The ATM parsing, fast-load, verify and customer-config steps of
 * TaskBurnTestCode are absent here. On success it marks the HCI vendor code as loaded in the
 * shared context, and the report gives the result with the image path and its CRC32.
 */
using Belrelin.Lib;
using System;
using System.IO;
using System.Windows.Forms;
#pragma warning disable CS0168

using System.Diagnostics.CodeAnalysis;
using Belrelin.Common;
using Belrelin.XML;

namespace Belrelin.GUI
{
	[MpGuiTask(GuiTestItemName.BurnTestCode_Atm2, ItemTopic.BURN_TEST_FW, typeof(LogTopicProvider))]
	[GuiOptionHider(typeof(GuiOptionHider))]
	[TaskEnableChecker(typeof(TaskEnableChecker))]
	public class TaskBurnTestCode_Atm2 : ForMPItemCollectionTask
	{

		public class GuiOptionHider: IGuiOptionHider
		{
			public void hide()
			{
				MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "burn_test_code_atm2");
				MPSetting.Inst.test.burn_test_code_atm2.IsTest = false;
			}
		}
		public class TaskEnableChecker : ITaskEnableChecker
		{
			public bool is_enabled()
			{
				return MPSetting.Inst.test.burn_test_code_atm2.IsTest;
			}
		}

		public class LogTopicProvider : ILogTopicProvider
        {
			public string[] get_log_topics()
            {
				return new string[]
				{
					ItemTopic.BURN_TEST_FW.GetDescription(),
					"Test FW File name"
				};
			}
        }

		protected SharedContext shared_context;

		private ushort device_id;
		private string test_code;
		private UInt32 program_address;

		private byte tx;
		private byte rx;
		private byte cts;
		private byte rts;
		private UInt32 baudrate;

		public override void set_shared_context(SharedContext shared_context)
		{
			this.shared_context = shared_context;
		}

		public override void init_runtime_runners()
		{
		}

		public override bool limited_chip_version(ROM_VERSION rom_version)
		{
			// The task applies only to these two ROM versions; every other version is excluded.
			return rom_version == ROM_VERSION.Sydney2_2 || rom_version == ROM_VERSION.Sydney2_3;
		}

		public override ErrorContext set_parameter(object setting)
		{
			var setting_cast = setting as SettingObjectForParallelTask;

			device_id = setting_cast.runtime.device.device_id;
			DDebug(string.Format("device_id= {0}", device_id));

			var burn_test_code_atm2 = setting_cast.test.burn_test_code_atm2;

			test_code = burn_test_code_atm2.runtime_test_code_path;
			// Unlike TaskBurnTestCode, the load address comes from the settings and is passed
			// through to run.
			program_address = burn_test_code_atm2.runtime_program_address;

			var uart_setting = burn_test_code_atm2.uart_setting;
			tx = uart_setting.Tx;
			rx = uart_setting.Rx;
			cts = uart_setting.Cts;
			rts = uart_setting.Rts;
			// Pins and baud rate follow the same rules as TaskBurnTestCode: pin setting off zeroes
			// all four pins, flow control off zeroes CTS and RTS, and 460800 is sent as 0.
			if(GuiXmlSetting.Inst.set_uart_pin == false)
			{
				tx = 0;
				rx = 0;
				cts = 0;
				rts = 0;
			}

			if(GuiXmlSetting.Inst.uart_hard_flowcontrol == false)
			{
				cts = 0;
				rts = 0;
			}

			baudrate = (GuiXmlSetting.Inst.baudrate == (UInt32)(460800)) ? 0 : GuiXmlSetting.Inst.baudrate;

			return PASS();
		}


		public override ErrorContext run()
		{
			// Path and address travel together in one RamCodeInfo, so both must be set before the
			// call.
			AtmMeasure.RamCodeInfo ram_code_info = new AtmMeasure.RamCodeInfo();
			ram_code_info.path = test_code;
			ram_code_info.program_address = program_address;
			if (!AtmMeasure.PrisaRenProgramHciVendorRamToDUT(device_id, ram_code_info, baudrate, tx, rx, cts, rts))
			{
				// No enum of its own: failures reuse TaskBurnTestCode.ErrorCode, which is
				// registered for this item as well.
				return ERROR(TaskBurnTestCode.ErrorCode.DOWNLOAD_HCI_VENDOR_FAIL);
			}

			DTrace("Call PrisaRenBoardReset");
			if (!AtmMeasure.PrisaRenBoardReset(device_id, ATM_ROLE.DUT))
			{
				DWarn("HCI Reset is not work, download ram failed, or please check UART pin setting");
				return ERROR(TaskBurnTestCode.ErrorCode.TEST_HCI_COMMAND_FAIL);
			}

			// Set only after both the RAM load and the reset succeed.
			shared_context.is_hci_vendor_loaded = true;

			return PASS();
		}

		public override CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run)
		{
			CsvReportContext context = new CsvReportContext();

			if (ret_set_param.is_fail || ret_run.is_fail)
			{
				context[needed_log_topics[0]] = "fail";
			}
			else
			{
				context[needed_log_topics[0]] = "pass";
			}

			CalcCRC32 crc32 = new CalcCRC32();
			// The CRC is computed from the image file at report time; "X2" pads to at least two
			// hex digits.
			ulong file_crc = crc32.FileCRC(test_code);

			context[needed_log_topics[1]] = test_code + " (0x" + file_crc.ToString("X2") + ")";

			return PASS_WITH_REPORT(context); ;
		}

	}
}
