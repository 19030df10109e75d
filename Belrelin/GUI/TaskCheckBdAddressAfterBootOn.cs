/*
 * Boots the device under test normally, waits a configured time, then checks that the Bluetooth
 * device address in its NVDS region matches the expected one. set_parameter captures the device
 * id, the expected address, the boot wait, the chip type and the NVDS start and size, either from
 * the ATM firmware file or from the manual settings. run resets the device, sleeps, dumps the
 * region to an auto-deleted temp file with a chip-specific call, finds the BDADDR tag and compares
 * it byte for byte. The address read back is kept for the CSV report whatever the result.
 */
using Belrelin.Lib;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
#pragma warning disable CS0168

using System.Diagnostics.CodeAnalysis;
using Belrelin.Common;
using Belrelin.DI;

namespace Belrelin.GUI
{
	[MpGuiTask(GuiTestItemName.CheckBbAddressAfterBootOn, ItemTopic.CHECK_BDA_ON, typeof(LogTopicProvider))]
	[GuiOptionHider(typeof(GuiOptionHider))]
	[TaskEnableChecker(typeof(TaskEnableChecker))]
	public class TaskCheckBdAddressAfterBootOn : ForMPItemCollectionTask
	{
		public class GuiOptionHider: IGuiOptionHider
		{
			public void hide()
			{
				// Hides the option and clears IsTest, so is_enabled returns false afterwards.
				MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "check_bd_address_after_boot_on");
				MPSetting.Inst.test.check_bd_address_after_boot_on.IsTest = false;
			}
		}
		public class TaskEnableChecker : ITaskEnableChecker
		{
			public bool is_enabled()
			{
				return MPSetting.Inst.test.check_bd_address_after_boot_on.IsTest;
			}
		}

		public class LogTopicProvider : ILogTopicProvider
        {
			public string[] get_log_topics()
            {
				return new string[]
				{
					ItemTopic.CHECK_BDA_ON.GetDescription(),
					ItemTopic.CHECK_BDA_ON.GetDescription() + "_bda"
				};
			}
        }

		/// <summary>
		/// Same codes as TaskCheckBdAddress with BOOT_ON_FAIL inserted, so every code after it is
		/// one higher than in that enum.
		/// </summary>
		[ErrorCodeForTestItem(GuiTestItemName.CheckBbAddressAfterBootOn)]
		public enum ErrorCode
		{
			SUCCESS = 0,
			BD_ADDRESS_NOT_SPECIFIED = 1,
			INVALID_CHIP_TYPE = 2,
			NO_NVDS_SIZE = 3,
			NO_NVDS_START = 4,
			BOOT_ON_FAIL = 5,
			DUMP_NVDS_FAIL = 6,
			NO_BD_ADDRESS_IN_CHIP = 7,
			DIFF_BD_ADDRESS = 8,
		}
		protected SharedContext shared_context;

		private ushort device_id;
		private byte[] bd_addr;
		/// <summary>
		/// Passed to Thread.Sleep, so it is in milliseconds; 0 means no wait.
		/// </summary>
		private int time_for_boot;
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
			// A copy is kept so the expected value cannot change between set_parameter and run.
			this.bd_addr = setting_cast.runtime.device.current_BD_address.Clone() as byte[];
			string addr_string = BitConverter.ToString(this.bd_addr).Replace("-", string.Empty);
			DDebug("bd_address= " + addr_string);
			this.time_for_boot = setting_cast.test.check_bd_address_after_boot_on.time_for_boot;
			chip_type = setting_cast.runtime.device.chip_type;
			// ROM_not_CHECK is rejected because run picks its dump call by chip type.
			if (chip_type == ROM_VERSION.ROM_not_CHECK)
			{
				return ERROR(ErrorCode.INVALID_CHIP_TYPE);
			}

			string flash_file_path = setting_cast.storage.programming.FlashFwPath;
			// An ATM file, matched case-insensitively, supplies start and size; otherwise both
			// manual values must be nonzero.
			if (flash_file_path != "" && flash_file_path.ToUpper().EndsWith(".ATM"))
			{
				AtmFile atmFileInfor = DIMgr.get<CLib>().GetAtmFileInfor(flash_file_path);

				// Sydney2_3 adds the NVDS root to the start: root 0x10000 and start 0x2000 give
				// 0x12000.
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
		/// Stays empty if run stops before the tag is read, leaving the report column blank.
		/// </summary>
		private string bda_from_device = "";
		public override ErrorContext run()
		{
			// The normal reset signals success by returning 1; the dump is attempted only after
			// the reset and the wait.
			if (AtmMeasure.Atm_NormalReset(this.device_id) != 1)
			{
				return ERROR(ErrorCode.BOOT_ON_FAIL);
			}
			// Blocks the calling thread for the whole wait, so a long setting slows each run by
			// that much.
			Thread.Sleep(this.time_for_boot);

			AdvanceFilePath new_nvds_bin_path = EnhanceFile.GetAutoDeleteTempFileName(".bin");
			if (chip_type != ROM_VERSION.Sydney2_2 && chip_type != ROM_VERSION.Sydney2_3)
			{
				// Same dump branches as TaskCheckBdAddress: one call for most chips, another for
				// Sydney2_2 and Sydney2_3.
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
			TLV bdaddr_tlv = nvdsf.FindTag(NvdsTags.BDADDR, false);
			if (bdaddr_tlv == null)
			{
				return ERROR(ErrorCode.NO_BD_ADDRESS_IN_CHIP);
			}
			// Reversed for display only: stored 11 22 33 44 55 66 is shown as "665544332211",
			// while the comparison below uses stored order.
			var bytes = bdaddr_tlv.Value.Clone() as byte[];
			Array.Reverse(bytes);
			bda_from_device = BitConverter.ToString(bytes).Replace("-", string.Empty);
			DInfo("BD address from device: " + bda_from_device);
			// Length and byte order must both match the expected address.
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

			// Filled even on a mismatch, so the report shows what the chip actually held.
			context[needed_log_topics[1]] = bda_from_device;

			return PASS_WITH_REPORT(context);
		}
	}
}
