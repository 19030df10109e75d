/*
 * Checks that the Bluetooth device address stored on the chip matches the one assigned to this
 * device. set_parameter copies the expected address, the chip type and the NVDS region's start and
 * size, taken from the ATM firmware file when one is configured or from the manual NVDS settings
 * otherwise. run dumps that region to an auto-deleted temp file, using a different dump call for
 * Sydney2_2 and Sydney2_3, then parses it and finds the BDADDR tag. It compares the tag bytes with
 * the expected address. The address read back is kept so the CSV report can show it even when the
 * comparison fails.
 */
using Belrelin.Lib;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
#pragma warning disable CS0168

using System.Diagnostics.CodeAnalysis;
using Belrelin.Common;
using Belrelin.DI;

namespace Belrelin.GUI
{
	[MpGuiTask(GuiTestItemName.CheckBbAddress, ItemTopic.CHECK_BDA, typeof(LogTopicProvider))]
	[GuiOptionHider(typeof(GuiOptionHider))]
	[TaskEnableChecker(typeof(TaskEnableChecker))]
	public class TaskCheckBdAddress : ForMPItemCollectionTask
	{
		public class GuiOptionHider: IGuiOptionHider
		{
			public void hide()
			{
				// Hides the option and clears IsTest, so is_enabled returns false afterwards.
				MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "check_bd_address");
				MPSetting.Inst.test.check_bd_address.IsTest = false;
			}
		}
		public class TaskEnableChecker : ITaskEnableChecker
		{
			public bool is_enabled()
			{
				return MPSetting.Inst.test.check_bd_address.IsTest;
			}
		}

		public class LogTopicProvider : ILogTopicProvider
        {
			public string[] get_log_topics()
            {
				return new string[]
				{
					ItemTopic.CHECK_BDA.GetDescription(),
					ItemTopic.CHECK_BDA.GetDescription() + "_bda"
				};
			}
        }

		[ErrorCodeForTestItem(GuiTestItemName.CheckBbAddress)]
		public enum ErrorCode
		{
			SUCCESS = 0,
			BD_ADDRESS_NOT_SPECIFIED = 1,
			INVALID_CHIP_TYPE = 2,
			NO_NVDS_SIZE = 3,
			NO_NVDS_START = 4,
			DUMP_NVDS_FAIL = 5,
			NO_BD_ADDRESS_IN_CHIP = 6,
			DIFF_BD_ADDRESS = 7,
		}
		protected SharedContext shared_context;

		private ushort device_id;
		private byte[] bd_addr;
		private UInt32 address;
		private UInt32 size;
		private ROM_VERSION chip_type;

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
			var setting_cast = setting as SettingObjectForParallelTask;

			device_id = setting_cast.runtime.device.device_id;
			DDebug(string.Format("device_id= {0}", device_id));
			if (setting_cast.runtime.device.current_BD_address == null)
			{
				return ERROR(ErrorCode.BD_ADDRESS_NOT_SPECIFIED);
			}
			// A copy is kept so later changes to the device's array do not alter the expected
			// value.
			this.bd_addr = setting_cast.runtime.device.current_BD_address.Clone() as byte[];
			// For display only: bytes 11 22 33 44 55 66 log as "112233445566".
			string addr_string = BitConverter.ToString(this.bd_addr).Replace("-", string.Empty);
			DDebug("bd_address= " + addr_string);
			chip_type = setting_cast.runtime.device.chip_type;
			// ROM_not_CHECK is rejected because run picks its dump call by chip type.
			if (chip_type == ROM_VERSION.ROM_not_CHECK)
			{
				return ERROR(ErrorCode.INVALID_CHIP_TYPE);
			}

			string flash_file_path = setting_cast.storage.programming.FlashFwPath;
			// The extension test is case-insensitive; an empty path or another extension falls
			// back to the manual NVDS settings.
			if (flash_file_path != "" && flash_file_path.ToUpper().EndsWith(".ATM"))
			{
				AtmFile atmFileInfor = DIMgr.get<CLib>().GetAtmFileInfor(flash_file_path);

				// On Sydney2_3 the start is taken relative to the NVDS root: root 0x10000 plus
				// start 0x2000 gives address 0x12000.
				if(chip_type == ROM_VERSION.Sydney2_3)
				{
					this.address = atmFileInfor.nvds_root_address + atmFileInfor.nvds_start;
				}
				else
				{
					this.address = atmFileInfor.nvds_start;
				}
				this.size = atmFileInfor.nvds_size;
			}
			else
			{
				// Both start and size must be nonzero; a zero start is checked first and reports
				// NO_NVDS_START.
				if (setting_cast.storage.programming.NvdsStart != 0)
				{
					if (setting_cast.storage.programming.NvdsSize == 0)
					{
						return ERROR(ErrorCode.NO_NVDS_SIZE);
					}
					this.address = setting_cast.storage.programming.NvdsStart;
					this.size = setting_cast.storage.programming.NvdsSize;
				}
				else
				{
					return ERROR(ErrorCode.NO_NVDS_START);
				}
			}
			return PASS();
		}
		/// <summary>
		/// Stays empty when run fails before the tag is read, so the report then shows a blank
		/// address.
		/// </summary>
		private string bda_from_device = "";
		public override ErrorContext run()
		{
			// The dumped region goes to a temp file that is removed automatically.
			AdvanceFilePath new_nvds_bin_path = EnhanceFile.GetAutoDeleteTempFileName(".bin");
			if (chip_type != ROM_VERSION.Sydney2_2 && chip_type != ROM_VERSION.Sydney2_3)
			{
				// This dump call signals success by returning 1; any other value fails the task.
				if (AtmMeasure.Atm_MpDumpRram(this.device_id, new_nvds_bin_path.Path, this.address, this.size) != 1)
				{
					return ERROR(ErrorCode.DUMP_NVDS_FAIL);
				}
			}
			else
			{
				if (!AtmMeasure.PrisaRenFlashNvdsPull(this.device_id, new_nvds_bin_path.Path, this.address, this.size))
				{
					return ERROR(ErrorCode.DUMP_NVDS_FAIL);
				}
			}

			var nvdsf = new NVDSFile();
			nvdsf.SetBinFile(new_nvds_bin_path.Path, false);
			// A region without a BDADDR tag fails the task instead of comparing against nothing.
			TLV bdaddr_tlv = nvdsf.FindTag(NvdsTags.BDADDR, false);
			if (bdaddr_tlv == null)
			{
				return ERROR(ErrorCode.NO_BD_ADDRESS_IN_CHIP);
			}
			// The copy is reversed for the log and report only; the comparison below uses the tag
			// bytes in stored order. Stored 11 22 33 44 55 66 is shown as "665544332211".
			var bytes = bdaddr_tlv.Value.Clone() as byte[];
			Array.Reverse(bytes);
			bda_from_device = BitConverter.ToString(bytes).Replace("-", string.Empty);
			DInfo("BD address from device: " + bda_from_device);
			// The comparison needs the same length and byte order as the expected address captured
			// in set_parameter.
			if (!bdaddr_tlv.Value.SequenceEqual(this.bd_addr))
			{
				return ERROR(ErrorCode.DIFF_BD_ADDRESS);
			}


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

			// Written whether or not the check passed, so a mismatch still shows what the chip
			// holds.
			context[needed_log_topics[1]] = bda_from_device;

			return PASS_WITH_REPORT(context);
		}
	}
}
