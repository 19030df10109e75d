/*
 * Burns a test firmware image onto the device under test as one MP task. set_parameter copies the
 * device id, firmware path, UART pins, baud rate and programming flags out of the settings. run
 * parses the ATM file into program entries and, when enabled, appends a customer-config tag
 * rebuilt from the shared secure journal. It then programs every entry, resets the board and marks
 * the HCI vendor code as loaded in the shared context. generate_csv_report records pass or fail
 * with the firmware path and its CRC32, so set_parameter must run first.
 */
using Belrelin.Lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
#pragma warning disable CS0168

using System.Diagnostics.CodeAnalysis;
using Belrelin.Common;
using Belrelin.XML;
using Belrelin.DI;

namespace Belrelin.GUI
{
    [MpGuiTask(GuiTestItemName.BurnTestCode, ItemTopic.BURN_TEST_FW, typeof(LogTopicProvider))]
    [GuiOptionHider(typeof(GuiOptionHider))]
    [TaskEnableChecker(typeof(TaskEnableChecker))]
    public class TaskBurnTestCode : ForMPItemCollectionTask
	{
		public class GuiOptionHider: IGuiOptionHider
		{
			public void hide()
			{
				// Hides the option in the settings grid and clears IsTest, so is_enabled, which
				// reads the same flag, returns false from then on.
				MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "burn_test_code");
				MPSetting.Inst.test.burn_test_code.IsTest = false;
			}
		}
		public class TaskEnableChecker : ITaskEnableChecker
		{
			public bool is_enabled()
			{
				return MPSetting.Inst.test.burn_test_code.IsTest;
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

		/// <summary>
		/// The same codes serve both the BurnTestCode and BurnTestCode_Atm2 items;
		/// TaskBurnTestCode_Atm2 reports its failures through this enum.
		/// </summary>
		[ErrorCodeForTestItem(GuiTestItemName.BurnTestCode)]
		[ErrorCodeForTestItem(GuiTestItemName.BurnTestCode_Atm2)]
		public enum ErrorCode
		{
			SUCCESS = 0,
			DOWNLOAD_HCI_VENDOR_FAIL = 1,
			SET_UART_BAUDRATE_FAIL = 2,
			CHANGE_PIN_SETTING_FAIL = 3,
			RX_ENABLE_FAIL = 4,
			PARSE_HCI_VENDOR_ATM_FAIL = 5,
			TEST_HCI_COMMAND_FAIL = 6,
			CANT_FIND_SECJRNL = 7,
		}

		/// <summary>
		/// Set by the framework through set_shared_context; run reads sec_jrnl from it and writes
		/// is_hci_vendor_loaded back.
		/// </summary>
		protected internal SharedContext shared_context;

		private ushort device_id;
		private string test_code;

		private byte tx;
		private byte rx;
		private byte cts;
		private byte rts;
		private UInt32 baudrate;

		private bool is_use_fast_load;
		private bool is_verify_after_programming;
		private bool is_save_lna_tia_dc_cal_result;

		public override void set_shared_context(SharedContext shared_context)
		{
			this.shared_context = shared_context;
		}

		public override void init_runtime_runners()
		{
		}

		public override bool limited_chip_version(ROM_VERSION rom_version)
		{
			return true;
		}

		public override ErrorContext set_parameter(object setting)
		{
			// A setting of any other type gives null here, and the next line then throws.
			var setting_cast = setting as SettingObjectForParallelTask;

			device_id = setting_cast.runtime.device.device_id;
			DDebug(string.Format("device_id= {0}", device_id));

			var burn_test_code = setting_cast.test.burn_test_code;

			test_code = burn_test_code.runtime_test_code_path;

			var uart_setting = burn_test_code.uart_setting;
			tx = uart_setting.Tx;
			rx = uart_setting.Rx;
			cts = uart_setting.Cts;
			rts = uart_setting.Rts;
			// With pin setting turned off, all four pins go to 0, and the flow-control check below
			// cannot bring them back.
			if(GuiXmlSetting.Inst.set_uart_pin == false)
			{
				tx = 0;
				rx = 0;
				cts = 0;
				rts = 0;
			}

			// CTS and RTS are zeroed when hardware flow control is off, even if pin setting is on.
			if(GuiXmlSetting.Inst.uart_hard_flowcontrol == false)
			{
				cts = 0;
				rts = 0;
			}

			// Only 460800 is sent as 0; any other value passes through as is, for example 921600
			// stays 921600.
			baudrate = (GuiXmlSetting.Inst.baudrate == (UInt32)(460800)) ? 0 : GuiXmlSetting.Inst.baudrate;

			is_use_fast_load = setting_cast.storage.programming.IsUseRamCode;
			is_verify_after_programming = burn_test_code.is_do_verify;

			// This flag comes from the separate read_lna_tia_cali_result item, not from
			// burn_test_code.
			is_save_lna_tia_dc_cal_result = setting_cast.test.read_lna_tia_cali_result.IsTest;

			return PASS();
		}

		public override ErrorContext run()
		{
			DTrace("Call GetBinsFromAtm");
			if (!DIMgr.get<CLib>().GetBinsFromAtm(out List <ProgramInfo> out_programInfo, test_code))
			{
				return ERROR(ErrorCode.PARSE_HCI_VENDOR_ATM_FAIL);
			}

			// Cast throws if any returned entry is not an OpenocdInfo; the journal tag added below
			// must fit the same list.
			List<OpenocdInfo> opt = out_programInfo.Cast<OpenocdInfo>().ToList();

			if(is_save_lna_tia_dc_cal_result)
			{
				// Saving the calibration result needs a journal already loaded into the shared
				// context, so a missing one fails the task before anything is programmed.
				if(shared_context.sec_jrnl == null)
				{
					return ERROR(ErrorCode.CANT_FIND_SECJRNL);
				}
				// A journal without the CUST_CFG tag skips the extra entry and programming goes on
				// with the ATM entries only.
				TLV tlv = shared_context.sec_jrnl.FindTag(NvdsTags.CUST_CFG, true);
				
				if(tlv != null)
                {
					PerthCustCfgHelper perthCustCfgHelper = PerthCustCfgHelper.load_cust_cfg_from_bytes(tlv.Value);
					// Fields not listed below keep the values loaded from the journal tag; each
					// listed field is overwritten with the value of a freshly constructed
					// perth_cust_cfg.
					var cc = new perth_cust_cfg();
					perthCustCfgHelper.cust_cfg.version = cc.version;
					perthCustCfgHelper.cust_cfg.external_pa_gain = cc.external_pa_gain;
					perthCustCfgHelper.cust_cfg.cust = cc.cust;
					perthCustCfgHelper.cust_cfg.lna_tia_lw_dccal_dc0 = cc.lna_tia_lw_dccal_dc0;
					perthCustCfgHelper.cust_cfg.lna_tia_lw_dccal_dc1 = cc.lna_tia_lw_dccal_dc1;
					perthCustCfgHelper.cust_cfg.lna_tia_lw_dccal_dc2 = cc.lna_tia_lw_dccal_dc2;
					perthCustCfgHelper.cust_cfg.lna_tia_lw_dccal_dc3 = cc.lna_tia_lw_dccal_dc3;
					perthCustCfgHelper.cust_cfg.lna_tia_md_dccal_dc0 = cc.lna_tia_md_dccal_dc0;
					perthCustCfgHelper.cust_cfg.lna_tia_md_dccal_dc1 = cc.lna_tia_md_dccal_dc1;
					perthCustCfgHelper.cust_cfg.lna_tia_md_dccal_dc2 = cc.lna_tia_md_dccal_dc2;
					perthCustCfgHelper.cust_cfg.lna_tia_md_dccal_dc3 = cc.lna_tia_md_dccal_dc3;
					perthCustCfgHelper.cust_cfg.lna_tia_hg_dccal_dc0 = cc.lna_tia_hg_dccal_dc0;
					perthCustCfgHelper.cust_cfg.lna_tia_hg_dccal_dc1 = cc.lna_tia_hg_dccal_dc1;
					perthCustCfgHelper.cust_cfg.lna_tia_hg_dccal_dc2 = cc.lna_tia_hg_dccal_dc2;
					perthCustCfgHelper.cust_cfg.lna_tia_hg_dccal_dc3 = cc.lna_tia_hg_dccal_dc3;

					// cust_cfg_bytes is read after the field copies above, so the tag data holds
					// the updated configuration.
					var pst = new ProgramSecureJournalTag 
					{
						tag = 189,
						status = 6,
						data = perthCustCfgHelper.cust_cfg_bytes
					};
					
					opt.Add(pst);
				}
			}

			DTrace("Call ProgramHciVendorBins");
			// All entries, including any appended journal tag, go to the device in one call, using
			// the pins and baud rate settled in set_parameter.
			if (!DIMgr.get<CLib>().ProgramHciVendorBins(device_id, opt, is_use_fast_load, is_verify_after_programming, baudrate, tx, rx, cts, rts))
			{
				return ERROR(ErrorCode.DOWNLOAD_HCI_VENDOR_FAIL);
			}

			DTrace("Call PrisaRenBoardReset");
			// The reset runs only after programming succeeds; its failure is reported as an HCI
			// command failure.
			if (!AtmMeasure.PrisaRenBoardReset(device_id, ATM_ROLE.DUT))
			{
				DWarn("HCI Reset is not work, download ram failed, or please check UART pin setting");
				return ERROR(ErrorCode.TEST_HCI_COMMAND_FAIL);
			}

			// Set only when both programming and reset succeed, so a failed run leaves the shared
			// flag unchanged.
			shared_context.is_hci_vendor_loaded = true;

			return PASS();
		}

		public override CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run)
		{
			CsvReportContext context = new CsvReportContext();

			// needed_log_topics must hold at least two entries: index 0 gets the result and index
			// 1 the file name.
			if (ret_set_param.is_fail || ret_run.is_fail)
			{
				context[needed_log_topics[0]] = "fail";
			}
			else
			{
				context[needed_log_topics[0]] = "pass";
			}

			CalcCRC32 crc32 = new CalcCRC32();
			// The CRC is taken from the file at test_code each time a report is made, not from
			// what was programmed.
			ulong file_crc = crc32.FileCRC(test_code);

			// "X2" pads to at least two hex digits: a CRC of 0x1A2B3C4D gives "path (0x1A2B3C4D)",
			// and 0x5 gives "path (0x05)".
			context[needed_log_topics[1]] = test_code + " (0x" + file_crc.ToString("X2") + ")";

			return PASS_WITH_REPORT(context); ;
		}

	}
}
