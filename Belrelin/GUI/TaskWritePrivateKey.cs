/*
 * Writes up to eight private-key slots to the device under test, for every ROM except Sydney2_2
 * and Sydney2_3. set_parameter rebuilds an eight-entry list from Slot0 to Slot7 in the settings,
 * and run writes each non-empty entry using its list position as the slot number. The first failed
 * write stops the run and reports that slot index and the device's message. The CSV report holds
 * only pass or fail.
 */
using Belrelin.Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
#pragma warning disable CS0168

using System.Diagnostics.CodeAnalysis;
using Belrelin.Common;

namespace Belrelin.GUI
{
	[MpGuiTask(GuiTestItemName.WritePrivateKey, ItemTopic.WRITE_KEY, typeof(LogTopicProvider))]
	[GuiOptionHider(typeof(GuiOptionHider))]
	[TaskEnableChecker(typeof(TaskEnableChecker))]
	public class TaskWritePrivateKey : ForMPItemCollectionTask
	{
		public class GuiOptionHider: IGuiOptionHider
		{
			public void hide()
			{
				// Hides the option and clears IsTest, so is_enabled returns false afterwards.
				MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "write_private_key");
				MPSetting.Inst.test.write_private_key.IsTest = false;
			}
		}
		public class TaskEnableChecker : ITaskEnableChecker
		{
			public bool is_enabled()
			{
				return MPSetting.Inst.test.write_private_key.IsTest;
			}
		}

		public class LogTopicProvider : ILogTopicProvider
        {
			public string[] get_log_topics()
            {
				return new string[]
				{
					ItemTopic.WRITE_KEY.GetDescription(),
				};
			}
        }

		[ErrorCodeForTestItem(GuiTestItemName.WritePrivateKey)]
		public enum ErrorCode
		{
			SUCCESS = 0,
			WRITE_PRIVATE_KEY_FAIL = 1,
		}

		protected SharedContext shared_context;

		private ushort device_id;

		public override void set_shared_context(SharedContext shared_context)
		{
			this.shared_context = shared_context;
		}

		public override void init_runtime_runners()
		{
		}

		public override bool limited_chip_version(ROM_VERSION rom_version)
		{
			// The reverse of TaskBurnTestCode_Atm2: the two ROMs that task accepts are the only
			// ones excluded here.
			if (rom_version == ROM_VERSION.Sydney2_2 || rom_version == ROM_VERSION.Sydney2_3)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// The index in this list is the slot number sent to the device, so the order of the adds
		/// in set_parameter matters.
		/// </summary>
		private List<byte[]> slots = new List<byte[]>();

		/// <summary>
		/// Rebuilds the slot list on each call, so a reused instance writes each slot once.
		/// </summary>
		public override ErrorContext set_parameter(object setting)
		{
			slots = new List<byte[]>();
			var setting_cast = setting as SettingObjectForParallelTask;

			device_id = setting_cast.runtime.device.device_id;
			DDebug(string.Format("device_id= {0}", device_id));

			// Null or empty entries are still added so that later slots keep their positions.
			slots.Add(setting_cast.test.write_private_key.Slot0);
			slots.Add(setting_cast.test.write_private_key.Slot1);
			slots.Add(setting_cast.test.write_private_key.Slot2);
			slots.Add(setting_cast.test.write_private_key.Slot3);
			slots.Add(setting_cast.test.write_private_key.Slot4);
			slots.Add(setting_cast.test.write_private_key.Slot5);
			slots.Add(setting_cast.test.write_private_key.Slot6);
			slots.Add(setting_cast.test.write_private_key.Slot7);

			return PASS();
		}


		public override ErrorContext run()
		{
			// fix slot number in FW
			for(int slotIdx = 0; slotIdx < slots.Count(); slotIdx++)
			{
				var slot = slots[slotIdx];
				// A null or zero-length entry skips that slot and leaves it unwritten.
				if(slot != null && slot.Length > 0)
				{
					// The index fits in a byte, since it only runs from 0 to 7.
					ReturnVar<bool> ret = AtmMeasure.PrisaRenWritePrivateKey(device_id, (byte)slotIdx, slot);
					// Stops at the first failure; slots already written stay written, and later
					// ones are not attempted.
					if (ret.ret == false)
					{
						// Carries the failing slot index and the device message into the error;
						// slot 3 failing gives i = "3".
						var err_dict = new ErrorContextVariable
						{
							{"i", slotIdx.ToString()},
							{"msg", ret.msg},
						};
						return ERROR(ErrorCode.WRITE_PRIVATE_KEY_FAIL, err_dict);
					}
				}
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

			// Only the result is reported; no key data goes into the CSV.
			return PASS_WITH_REPORT(context); ;
		}

	}
}
