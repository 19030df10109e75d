/*
 * Unit tests for TaskProgramDevice that run set_parameter and then run against a faked CLib, and
 * check what reaches MpProgramBins, the returned error codes and the CSV report fields. The
 * constructor registers the fakes with DIMgr and makes MpProgramBins succeed by default.
 * Individual tests replace that rule through capture helpers that record the OpenocdInfo list or
 * specific boolean and string arguments. make_setting and make_shared_context build the two inputs
 * every task needs. make_setting may create a temporary firmware file, which it records in
 * _temp_fw_file so that Dispose can remove it after the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.GUI;
using Belrelin.Lib;
using FakeItEasy;
using FakeItEasy.Core;
using Xunit;

namespace Belrelin.UnitTest {
	public partial class TaskProgramDevice_UT : IDisposable {
		/// <summary>
		/// Fake library shared by the constructor, the capture helpers and the tests. xUnit builds
		/// a new class instance for each test, so every test starts with a freshly configured fake.
		/// </summary>
		private CLib _clib;
		/// <summary>
		/// Path of the most recent temporary firmware file created by a test, or null when none
		/// exists. Dispose deletes it.
		/// </summary>
		private string _temp_fw_file = null;

		/// <summary>
		/// Registers the fake CLib and a fake MpTaskRegistry by instance, so they can be resolved
		/// through DIMgr. The registry answers InvalidItem for any class name.
		/// </summary>
		public TaskProgramDevice_UT () {
			_clib = A.Fake<CLib> ();
			DIMgr.register_service_by_instance<CLib> (_clib);

			var task_registry = A.Fake<MpTaskRegistry> ();
			A.CallTo (() => task_registry.found_test_item_for_class (A<string>._))
				.Returns (GuiTestItemName.InvalidItem);
			DIMgr.register_service_by_instance<MpTaskRegistry> (task_registry);

			// Default rule: MpProgramBins reports success for any arguments. FakeItEasy applies
			// the most recently configured matching rule, so a test or helper that configures the
			// call again overrides this one.
			A.CallTo (() => _clib.MpProgramBins (
				A<ushort>._, A<List<OpenocdInfo>>._, A<bool>._, A<bool>._,
				A<bool>._, A<string>._, A<bool>._, A<bool>._))
				.Returns (true);
		}

		/// <summary>
		/// Runs after each test. Removing the file and clearing the field keeps repeated Dispose
		/// calls harmless.
		/// </summary>
		public void Dispose () {
			if (_temp_fw_file != null && File.Exists (_temp_fw_file)) {
				File.Delete (_temp_fw_file);
				_temp_fw_file = null;
			}
		}

		/// <summary>
		/// Reference holder that lets the Invokes callback publish the argument after the helper
		/// has returned. It starts as an empty list, so assertions see no entries if MpProgramBins
		/// is never called.
		/// </summary>
		private class InfosCapture {
			public List<OpenocdInfo> infos = new List<OpenocdInfo> ();
		}

		/// <summary>
		/// Reconfigures MpProgramBins to store its second argument, the OpenocdInfo list, and
		/// return returns_value. The list reference is kept rather than copied, so it reflects the
		/// list as the task left it.
		/// </summary>
		private InfosCapture capture_mp_program_bins_infos (bool returns_value) {
			var wrapper = new InfosCapture ();
			A.CallTo (() => _clib.MpProgramBins (
				A<ushort>._, A<List<OpenocdInfo>>._, A<bool>._, A<bool>._,
				A<bool>._, A<string>._, A<bool>._, A<bool>._))
				.Invokes ((IFakeObjectCall call) => {
					wrapper.infos = (List<OpenocdInfo>) call.Arguments [1];
				})
				.Returns (returns_value);
			return wrapper;
		}

		/// <summary>
		/// Holds the fourth, fifth and sixth MpProgramBins arguments, filled by
		/// capture_mp_program_bins_args_detail.
		/// </summary>
		private class MpProgramBinsArgs {
			public bool is_fast_load;
			public bool use_chip_erase;
			public string secure_debug_pem;
		}

		[Fact]
		public void set_parameter_and_run_atm_bare_metal_calls_mp_program_bins_with_fw_and_nvds () {
			var bins = new List<ProgramInfo> {
				new ProgramInfo {
					bin_name = "APP",
					write_type = "Rram",
					bin_file = "app.bin",
					bin_addr = (uint) (0x15000)
				},
				new ProgramInfo {
					bin_name = "NVDS",
					write_type = "Rram",
					bin_file = "nvds.bin",
					bin_addr = (uint) (0x8E800),
					region_start = (uint) (0x8E800),
					region_size = (uint) 0x1000
				}
			};
			A.CallTo (() => _clib.GetAtmFileInfor (A<string>._))
				.Returns (new AtmFile { is_zephyr = false, has_rram = true });
			List<ProgramInfo> dummy_bins = null;
			// dummy_bins only satisfies the out argument in the expression.
			// AssignsOutAndRefParameters places the bins list into that out parameter when the
			// task calls the method.
			A.CallTo (() => _clib.GetBinsFromAtm (out dummy_bins, A<string> ._))
				.Returns (true)
				.AssignsOutAndRefParameters (bins);

			var capture = capture_mp_program_bins_infos (true);
			var nvds = new NVDSFile ();
			nvds.OverwriteTag (new TLV (NvdsTags.XTAL_CAL,
				6, new byte[] { 0x54 }));
			var setting = make_setting ("test.atm", nvds_pending_burn: nvds);

			var task = new TaskProgramDevice ();
			task.shared_context = make_shared_context (nvds_pending_burn: nvds);

			var set_param_result = task.set_parameter (setting);
			var run_result = task.run ();

			Assert.True (set_param_result.is_pass);
			Assert.True (run_result.is_pass);

			Assert.True (has_program_info (capture.infos, "APP"));
			Assert.True (has_program_info (capture.infos, "NVDS"));

			A.CallTo (() => _clib.MpProgramBins (
				A<ushort>._, A<List<OpenocdInfo>>._, A<bool>._, A<bool>._,
				A<bool>._, A<string>._, A<bool>._, A<bool>._))
				.MustHaveHappenedOnceExactly ();
		}

		[Fact]
		public void set_parameter_and_run_hw_otp_calls_mp_program_bins_with_otp_bits () {
			var capture = capture_mp_program_bins_infos (true);
			var setting = make_setting ("",
				hw_otp_enabled: true,
				hw_otp_indexes: new List<int> { 24, 25 });

			var task = new TaskProgramDevice ();
			task.shared_context = make_shared_context ();

			var set_param_result = task.set_parameter (setting);
			var run_result = task.run ();

			Assert.True (set_param_result.is_pass);
			Assert.True (run_result.is_pass);
			Assert.True (has_otp_bits (capture.infos, 24));
			Assert.True (has_otp_bits (capture.infos, 25));

			A.CallTo (() => _clib.MpProgramBins (
				A<ushort>._, A<List<OpenocdInfo>>._, A<bool>._, A<bool>._,
				A<bool>._, A<string>._, A<bool>._, A<bool>._))
				.MustHaveHappenedOnceExactly ();
		}

		[Fact]
		public void set_parameter_and_run_bd_addr_calls_mp_program_bins_with_bdaddr_tag () {
			var bd_address = new byte[] {
				1, 2, 3, 4, 5, 6
			};
			var capture = capture_mp_program_bins_infos (true);
			var setting = make_setting ("",
				is_write_bdaddress_to_cali_area: true);
			var ctx = make_shared_context (bd_address: bd_address);

			var task = new TaskProgramDevice ();
			task.shared_context = ctx;
			task.set_parameter (setting);
			task.run ();

			Assert.True (has_sec_jrnl_tag (capture.infos, 1));

			A.CallTo (() => _clib.MpProgramBins (
				A<ushort>._, A<List<OpenocdInfo>>._, A<bool>._, A<bool>._,
				A<bool>._, A<string>._, A<bool>._, A<bool>._))
				.MustHaveHappenedOnceExactly ();
		}

		[Fact]
		public void run_returns_error_when_mp_program_bins_fails () {
			A.CallTo (() => _clib.MpProgramBins (
				A<ushort>._, A<List<OpenocdInfo>>._, A<bool>._, A<bool>._,
				A<bool>._, A<string>._, A<bool>._, A<bool>._))
				.Returns (false);

			var setting = make_setting ("");
			var task = new TaskProgramDevice ();
			task.shared_context = make_shared_context ();
			task.set_parameter (setting);

			var run_result = task.run ();

			Assert.True (run_result.is_fail);
		}

		[Fact]
		public void set_parameter_populates_rom_version_from_runtime_device () {
			A.CallTo (() => _clib.GetAtmFileInfor (A<string>._))
				.Returns (new AtmFile { is_zephyr = false, has_rram = true });
			List<ProgramInfo> dummy_bins = null;
			A.CallTo (() => _clib.GetBinsFromAtm (out dummy_bins, A<string> ._))
				.Returns (true)
				.AssignsOutAndRefParameters (new List<ProgramInfo> ());

			var capture = capture_mp_program_bins_infos (true);
			var nvds = new NVDSFile ();
			nvds.OverwriteTag (new TLV (NvdsTags.XTAL_CAL,
				6, new byte[] { 0x54 }));
			var setting = make_setting ("test.atm",
				nvds_pending_burn: nvds,
				rom_version: ROM_VERSION.Paris_B0);

			var task = new TaskProgramDevice ();
			task.shared_context = make_shared_context (nvds_pending_burn: nvds);

			var set_param_result = task.set_parameter (setting);
			Assert.True (set_param_result.is_pass);

			var run_result = task.run ();
			Assert.True (run_result.is_pass);
		}

		/// <summary>
		/// Builds a setting around an MPStStorage and MPStTest. A null or empty fw_file_path skips
		/// file creation. Otherwise, for "test.atm", GetTempFileName creates a zero-byte .tmp file,
		/// that file is deleted, ".atm" is appended to its name, and an empty file is written at
		/// the new path so the firmware path exists.
		/// </summary>
		private SettingObjectForParallelTask make_setting (
			string fw_file_path,
			NVDSFile nvds_pending_burn = null,
			ROM_VERSION rom_version = ROM_VERSION.Perth,
			bool hw_otp_enabled = false,
			List<int> hw_otp_indexes = null,
			bool is_write_bdaddress_to_cali_area = false) {
			var storage = new MPStStorage ();
			if (!string.IsNullOrEmpty (fw_file_path)) {
				var ext = Path.GetExtension (fw_file_path);
				_temp_fw_file = Path.GetTempFileName ();
				File.Delete (_temp_fw_file);
				_temp_fw_file += ext;
				File.WriteAllBytes (_temp_fw_file, new byte[]{});
				storage.programming.FlashFwPath = _temp_fw_file;
			}

			var test = new MPStTest ();
			// burn_hw_otp.IsTest turns HW OTP burning on, and each given index is appended to
			// HwOtp in the given order.
			test.burn_hw_otp.IsTest = hw_otp_enabled;
			if (hw_otp_indexes != null) {
				foreach (int idx in hw_otp_indexes) {
					test.burn_hw_otp.HwOtp.Add (idx);
				}
			}
			// The boolean chooses the BD address destination: the calibration data area when true,
			// NVDS otherwise.
			storage.FlashNvdsTags.IsWriteBdaddress = is_write_bdaddress_to_cali_area
				? NVDSTags.WriteBdaTarget.CaliDataArea
				: NVDSTags.WriteBdaTarget.Nvds;

			// Device id 1 with the requested chip type. Tests that pass no rom_version get Perth.
			var setting = new SettingObjectForParallelTask {
				storage = storage,
				test = test,
				runtime = new RuntimeSettings {
					device = new DeviceInfoForTask {
						device_id = 1, chip_type = rom_version
					}
				}
			};
			return setting;
		}

		[Fact]
		public void run_deletes_nvs_temp_file_after_mp_program_bins () {
			// We capture the path passed to helper.to_nvs_file and verify
			// the file is deleted after MpProgramBins completes.
			var bin_from_nvs_file = new ProgramInfo {
				bin_name = "FACTORY_DATA",
				write_type = "Rram",
				bin_addr = (uint) 0x80000,
				region_start = (uint) 0x80000,
				region_size = (uint) 0x4000
			};
			// Values are hex strings matching bin_from_nvs_file: the region starts at 0x80000 and
			// is 0x4000 bytes, which is four erase blocks of 0x1000.
			var partition_map = new Dictionary<string, string> {
				{"FACTORY_DATA_START", "0x80000"},
				{"FACTORY_DATA_SIZE", "0x4000"},
				{"ERASE_BLOCK_SIZE", "0x1000"}
			};

			// The helper reports one prepared item, and append_by_nvs_file succeeds.
			var helper = A.Fake<VolatileDeviceDataHelper> ();
			A.CallTo (() => helper.count_of_prepare_program_data ())
				.Returns (1);
			A.CallTo (() => helper.append_by_nvs_file (A<string>._, A<uint>._, A<uint>._))
				.Returns (true);
			string written_path = null;
			A.CallTo (() => helper.to_nvs_file (A<string>._, A<uint>._, A<uint>._))
				.Invokes ((IFakeObjectCall call) => {
					written_path = (string) call.Arguments [0];
				})
				.Returns (true);

			var bins = new List<ProgramInfo> {
				new ProgramInfo {
					bin_name = "APP",
					write_type = "Rram",
					bin_file = "app.bin",
					bin_addr = (uint) (0x15000)
				},
				bin_from_nvs_file
			};
			A.CallTo (() => _clib.GetAtmFileInfor (A<string>._))
				.Returns (new AtmFile {
					is_zephyr = true,
					has_rram = true,
					partition_map = partition_map
				});
			List<ProgramInfo> dummy = null;
			A.CallTo (() => _clib.GetBinsFromAtm (out dummy, A<string> ._))
				.Returns (true)
				.AssignsOutAndRefParameters (bins);

			var ctx = make_shared_context ();
			ctx.volatile_dev_data_helper = helper;
			var setting = make_setting ("test.atm");

			var task = new TaskProgramDevice ();
			task.shared_context = ctx;
			task.set_parameter (setting);
			task.run ();

			Assert.NotNull (written_path);
			Assert.False (File.Exists (written_path),
				"NVS temp file should be deleted after MpProgramBins completes.");
		}

		[Fact]
		public void generate_csv_report_bd_addr_topic_is_empty_when_not_written () {
			var capture = capture_mp_program_bins_infos (true);
			var setting = make_setting ("");

			var task = new TaskProgramDevice ();
			task.shared_context = make_shared_context ();
			var err = task.set_parameter (setting);
			var run_ctx = task.run ();

			var topics = new string[] { "POTP_Result", "POTP_BD_Addr_Result" };
			var report = task.generate_csv_report (topics, err, run_ctx);

			Assert.Equal ("pass", report.csv_report ["POTP_Result"]);
			Assert.Equal ("", report.csv_report ["POTP_BD_Addr_Result"]);
		}

		[Fact]
		public void generate_csv_report_hw_otp_topic_is_empty_when_not_written () {
			var capture = capture_mp_program_bins_infos (true);
			var setting = make_setting ("");

			var task = new TaskProgramDevice ();
			task.shared_context = make_shared_context ();
			var err = task.set_parameter (setting);
			var run_ctx = task.run ();

			var topics = new string[] { "Burn_HW_OTP" };
			var report = task.generate_csv_report (topics, err, run_ctx);

			Assert.Equal ("", report.csv_report ["Burn_HW_OTP"]);
		}

		/// <summary>
		/// Builds a SharedContext with a null first argument and a fake notifier. Absent NVDS data
		/// is replaced by an empty NVDSFile, and both lists start empty. bd_address is assigned
		/// only when given, otherwise it keeps whatever SharedContext sets.
		/// </summary>
		private SharedContext make_shared_context (
			NVDSFile nvds_pending_burn = null,
			byte[] bd_address = null) {
			var ctx = new SharedContext (null, A.Fake<ISharedContextNotifier>() );
			ctx.nvds_pending_burn = nvds_pending_burn ?? new NVDSFile ();
			ctx.addition_permanent_nvds = new List<TLV> ();
			ctx.bins_pending_burn = new List<ProgramInfo> ();
			if (bd_address != null) {
				ctx.bd_address = bd_address;
			}
			return ctx;
		}

		/// <summary>
		/// Runs set_parameter and then reads the private _ctx field by reflection. If that field is
		/// renamed, GetField returns null and GetValue throws a NullReferenceException.
		/// </summary>
		private ProgramDeviceContext capture_context_after_set_parameter (
			SettingObjectForParallelTask setting) {
			var task = new TaskProgramDevice ();
			task.shared_context = make_shared_context ();
			task.set_parameter (setting);
			var field = typeof (TaskProgramDevice).GetField (
				"_ctx", BindingFlags.Instance | BindingFlags.NonPublic);
			return (ProgramDeviceContext) field.GetValue (task);
		}

		/// <summary>
		/// Arguments are read by position: index 3 is is_fast_load, 4 is use_chip_erase and 5 is
		/// secure_debug_pem. Reordering MpProgramBins parameters would mislabel them or throw an
		/// InvalidCastException.
		/// </summary>
		private MpProgramBinsArgs capture_mp_program_bins_args_detail (
			bool returns_value) {
			var args = new MpProgramBinsArgs ();
			A.CallTo (() => _clib.MpProgramBins (
				A<ushort>._, A<List<OpenocdInfo>>._, A<bool>._, A<bool>._,
				A<bool>._, A<string>._, A<bool>._, A<bool>._))
				.Invokes ((IFakeObjectCall call) => {
					args.is_fast_load = (bool) call.Arguments [3];
					args.use_chip_erase = (bool) call.Arguments [4];
					args.secure_debug_pem = (string) call.Arguments [5];
				})
				.Returns (returns_value);
			return args;
		}

		/// <summary>
		/// Configures a non-Zephyr ATM whose GetBinsFromAtm call fails, then runs set_parameter and
		/// run with the given inputs and discards both results.
		/// </summary>
		private void run_task_program_device (
			SettingObjectForParallelTask setting,
			SharedContext shared_ctx) {
			A.CallTo (() => _clib.GetAtmFileInfor (A<string>._))
				.Returns (new AtmFile { is_zephyr = false, has_rram = true });
			List<ProgramInfo> dummy = null;
			A.CallTo (() => _clib.GetBinsFromAtm (out dummy, A<string> ._))
				.Returns (false);

			var task = new TaskProgramDevice ();
			task.shared_context = shared_ctx;
			task.set_parameter (setting);
			task.run ();
		}

		[Fact]
		public void run_passes_ram_code_and_erase_full_to_mp_program_bins () {
			var args = capture_mp_program_bins_args_detail (true);
			var setting = make_setting ("");
			setting.storage.programming.IsUseRamCode = true;
			setting.storage.programming.EraseFullyFlash = false;

			var task = new TaskProgramDevice ();
			task.shared_context = make_shared_context ();
			task.set_parameter (setting);
			task.run ();

			Assert.True (args.is_fast_load);
			Assert.False (args.use_chip_erase);
			Assert.Equal (GlobalValue.NO_SECURE_DEBUG_FILE,
				args.secure_debug_pem);
		}

		[Fact]
		public void set_parameter_computes_is_write_cap_from_setting_xtal_cal () {
			var setting = make_setting ("");
			setting.test.XtalCal.IsTest = true;
			setting.test.XtalCal.WriteToCaliData = true;
			setting.storage.calibration.calibration_target =
				MPStStorage_Calibration.DataTarget.OTP_SecJrnl;
			MPSetting.Inst.test.XtalCal.IsTest = false;

			var ctx = capture_context_after_set_parameter (setting);
			Assert.True (ctx.is_write_cap);
		}

		[Fact]
		public void set_parameter_atm_file_not_exist_returns_atm_not_exist_error () {
			var storage = new MPStStorage ();
			var field = typeof (MPStStorage_Programming)
				.GetField ("_FlashFwPath", BindingFlags.Instance | BindingFlags.NonPublic);
			field.SetValue (storage.programming, @"C:\nonexistent_test_file_12345.atm");
			var setting = new SettingObjectForParallelTask {
				storage = storage,
				test = new MPStTest (),
				runtime = new RuntimeSettings {
					device = new DeviceInfoForTask {
						device_id = 1, chip_type = ROM_VERSION.Perth
					}
				}
			};

			var task = new TaskProgramDevice ();
			task.shared_context = make_shared_context ();
			var result = task.set_parameter (setting);

			Assert.True (result.is_fail);
			Assert.Equal ((int) TaskProgramDeviceErrorCode.ATM_NOT_EXIST,
				result.error_code);
		}

		[Fact]
		public void set_parameter_get_bins_from_atm_fail_returns_error () {
			_temp_fw_file = Path.GetTempFileName () + ".atm";
			File.WriteAllBytes (_temp_fw_file, new byte[]{});

			A.CallTo (() => _clib.GetAtmFileInfor (A<string>._))
				.Returns (new AtmFile { is_zephyr = false, has_rram = true });
			List<ProgramInfo> dummy = null;
			A.CallTo (() => _clib.GetBinsFromAtm (out dummy, A<string> ._))
				.Returns (false);

			var storage = new MPStStorage ();
			var field = typeof (MPStStorage_Programming)
				.GetField ("_FlashFwPath", BindingFlags.Instance | BindingFlags.NonPublic);
			field.SetValue (storage.programming, _temp_fw_file);
			var setting = new SettingObjectForParallelTask {
				storage = storage,
				test = new MPStTest (),
				runtime = new RuntimeSettings {
					device = new DeviceInfoForTask {
						device_id = 1, chip_type = ROM_VERSION.Perth
					}
				}
			};

			var task = new TaskProgramDevice ();
			task.shared_context = make_shared_context ();
			var result = task.set_parameter (setting);

			Assert.True (result.is_fail);
			Assert.Equal ((int) TaskProgramDeviceErrorCode.GET_BIN_FROM_ATM_FAIL,
				result.error_code);
		}

		[Fact]
		public void run_mp_program_bins_fail_returns_program_bins_fail_error () {
			A.CallTo (() => _clib.MpProgramBins (
				A<ushort>._, A<List<OpenocdInfo>>._, A<bool>._, A<bool>._,
				A<bool>._, A<string>._, A<bool>._, A<bool>._))
				.Returns (false);

			var setting = make_setting (null);
			var task = new TaskProgramDevice ();
			task.shared_context = make_shared_context ();
			task.set_parameter (setting);

			var result = task.run ();

			Assert.True (result.is_fail);
			Assert.Equal ((int) TaskProgramDeviceErrorCode.PROGRAM_BINS_FAIL,
				result.error_code);
		}
	}
}
