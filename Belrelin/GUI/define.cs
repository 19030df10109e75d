/*
 * Enums, delegates and interfaces shared by the GUI test flow. Each error-code enum carries
 * ErrorCodeForTestItem, which links it to a GuiTestItemName value, and each starts with SUCCESS.
 * Test tasks come in two shapes. Parallel tasks return an ErrorContext from each step. Unified
 * tasks return ReturnVar<bool> and build a dictionary of CSV reports keyed by ushort. In both,
 * generate_csv_report takes the results of set_parameter and run, so those calls must already have
 * happened.
 */
using Belrelin.Common;
using Belrelin.MPTool.Source.GUI;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Belrelin.GUI
{
	/// <summary>
	/// The Description attributes supply readable text for each value, separate from the
	/// identifier.
	/// </summary>
	public enum BDAGENTYPE
	{
		[Description("Auto generate address")]
		BDATYPE_RANDOM,
		[Description("Sequence assignment")]
		BDATYPE_SEQUENCE
	}

	public enum BarcodeCompleteMethod
	{
		ByLength,
		ByEnter,
		ByLengthAndEnter
	}

	/// <summary>
	/// NOT_SELECT is declared first and so equals 0, which makes it the value of an unset
	/// BatterySetting field. The Description strings split the choices by a 1.8 V threshold and by
	/// which pin and battery kind is used.
	/// </summary>
	public enum BatterySetting
	{
		[Description("Need to select a battery setting")]
		NOT_SELECT,
		[Description("<= 1.8v, and using a battery or storage device on VBATLI")]
		LE1_8V_VBATLI,
		[Description("<= 1.8v, and using a rechargeable battery or rechargeable storage device on VBAT")]
		LE1_8V_RECHARGE_VBAT,
		[Description("<= 1.8v, using a non-rechargeable battery on VBAT")]
		LE1_8V_NONRECHARGE_VBAT,
		[Description("> 1.8v, and using a battery or storage device on VBATLI")]
		G1_8V_VBATLI,
		[Description("> 1.8v, and using a rechargeable battery or rechargeable storage device on VBAT")]
		G1_8V_RECHARGE_VBAT,
		[Description("> 1.8v, using a non-rechargeable battery on VBAT")]
		G1_8V_NONRECHARGE_VBAT,
		/// <summary>
		/// EXPERIMENT stands apart from the six voltage and pin combinations because its
		/// description says no battery settings are burned.
		/// </summary>
		[Description("For experimental use only; do not burn any battery settings. ")]
		EXPERIMENT
	}

	/// <summary>
	/// The handler receives a single pass or fail flag.
	/// </summary>
	public delegate void BatterySettingExperimentalCloseEvent(bool ispass);

	public delegate bool DeleCheckEnable();

	public delegate void DeleGuiOptionHider();

	/// <summary>
	/// Members have implicit values counted from 0, so SUCCESS is always 0. Inserting a member
	/// shifts the numeric code of every member after it.
	/// </summary>
	[ErrorCodeForTestItem(GuiTestItemName.BurnCalData)]
	public enum ErrorCodeBurnCalData
	{
		SUCCESS,
		PULL_OTP_NVDS_FAIL,
		INVALID_DEVICE_OTP_NVDS,
		GENERATE_NEW_OTP_NVDS_FILE_FAIL,
		PROGRAM_OTP_NVDS_FILE_FAIL,
		REPULL_OTP_NVDS_FAIL,
		NO_PMU_WKUP_TAG,
		NO_CUST_CFG_TAG
	}

	/// <summary>
	/// This is the longest error list here, at 19 members, and SUCCESS is 0. For example,
	/// BURN_BINS_FAIL is 8 and NO_FACTORY_DATA_BLOCK is 18. Because these values are implicit, they
	/// change if members are reordered.
	/// </summary>
	[ErrorCodeForTestItem(GuiTestItemName.BurnFwNvds)]
	public enum ErrorCodeBurnFwNvds
	{
		SUCCESS,
		ATM_NOT_EXIST,
		USER_BIN_NOT_EXIST,
		GET_BIN_FROM_ATM_FAIL,
		NO_FACTORY_DATA_START,
		NO_FACTORY_DATA_SIZE,
		READ_INNER_NVS_FILE_FAIL,
		GEN_NEW_NVS_FILE_FAIL,
		BURN_BINS_FAIL,
		BURN_MPBIN_FAIL,
		BURN_ENC_FAIL,
		BURN_ELF_FW_FAIL,
		BURN_FLASH_NVDS_BIN_FAIL,
		BURN_MPREGION_FAIL,
		DECRYPT_ENC_FAIL,
		BURN_RRAM_NVDS_BIN_FAIL,
		FACTORY_DATA_START_NOT_INCONSISTENT,
		FACTORY_DATA_SIZE_NOT_INCONSISTENT,
		FACTORY_DATA_INFO_INCOMPLETE,
		NO_FACTORY_DATA_BLOCK
	}

	[ErrorCodeForTestItem(GuiTestItemName.BurnNvmFile)]
	public enum ErrorCodeBurnNvmFile
	{
		SUCCESS,
		PULL_OTP_NVDS_FAIL,
		INVALID_DEVICE_OTP_NVDS,
		GENERATE_NEW_OTP_NVDS_FILE_FAIL,
		PROGRAM_OTP_NVDS_FILE_FAIL
	}

	[ErrorCodeForTestItem(GuiTestItemName.Check32kCrystal)]
	public enum ErrorCodeCheck32kCrystal
	{
		SUCCESS,
		CRYSTAL_32K_NOT_WORK
	}

	[ErrorCodeForTestItem(GuiTestItemName.CrystalTrim)]
	public enum ErrorCodeCrystalTrim
	{
		SUCCESS,
		WAIT_APTP_AG_TIMEOUT,
		RESET_GOLDEN_FAIL,
		RESET_DUT_FAIL,
		READ_CURRENT_CAP_FAIL,
		TRIM_FAIL,
		CAP_OUT_OF_TOLERANCE,
		SET_FIXED_CAP_FAIL
	}

	[ErrorCodeForTestItem(GuiTestItemName.CurrentTest)]
	public enum ErrorCodeCurrentTest
	{
		SUCCESS,
		PREVIOUS_TASK_FAIL,
		TOTAL_CURRENT_TOO_HIGH,
		TOTAL_CURRENT_TOO_LOW,
		EACH_CURRENT_TOO_HIGH,
		EACH_CURRENT_TOO_LOW,
		WAIT_MEASURE_ENV_TIMEOUT
	}

	[ErrorCodeForTestItem(GuiTestItemName.FixedSydneyBattery)]
	public enum ErrorCodeFixedSydneyBattery
	{
		SUCCESS,
		CHIP_NOT_CHECKED,
		HCI_VENDOR_FILE_NOT_EXIST,
		DOWNLOAD_HCI_VENDOR_FAIL,
		UNSUPPORTED_HCI_VENDOR_FILE,
		TEST_HCI_COMMAND_FAIL,
		SENSE_FAIL,
		GET_DATA_FAIL,
		CAL_SETTING_FAIL,
		CAL_FAIL,
		GET_CAL_DATA_FAIL,
		PULL_OTP_FAIL,
		PUSH_OTP_FAIL,
		VBAT_TEST_FAIL
	}

	[ErrorCodeForTestItem(GuiTestItemName.FlowControl)]
	public enum ErrorCodeFlowCtrl
	{
		SUCCESS,
		NO_CSV_REPORT,
		CSV_REPORT_LOST_TOPIC,
		GOT_UNHANDLE_EXCEPTION
	}

	[ErrorCodeForTestItem(GuiTestItemName.FrequencyOffset)]
	public enum ErrorCodeFrequencyOffset
	{
		SUCCESS,
		WAIT_APTP_AG_TIMEOUT,
		RESET_GOLDEN_FAIL,
		RESET_DUT_FAIL,
		SET_TX_GAIN_FAIL,
		FOS_TEST_CMD_FAIL,
		FOS_OUT_OF_TOLERANCE
	}

	[ErrorCodeForTestItem(GuiTestItemName.Gyro)]
	public enum ErrorCodeGyro
	{
		SUCCESS,
		GYRO_TEST_FAIL
	}

	[ErrorCodeForTestItem(GuiTestItemName.PV)]
	public enum ErrorCodePV
	{
		SUCCESS,
		REVERSED_LIMIT,
		PV_TEST_CMD_FAIL,
		CAN_HARV_TOO_LOW,
		CAN_HARV_TOO_HIGH
	}

	[ErrorCodeForTestItem(GuiTestItemName.ReadIcInfor)]
	public enum ErrorCodeReadIcInfo
	{
		SUCCESS,
		READ_DEVICE_CHIP_TYPE_FAIL,
		FULL_ERASE_BUT_PROTECT,
		INVALID_CHIP_TYPE_STR,
		MENU_CHIP_TYPE_NOT_MAPPING,
		UNABLE_IDENTIFY_ATM_CHIP_TYPE,
		ATM_CHIP_TYPE_NOT_MAPPING,
		NOT_SUPPORT_ELF,
		NOT_SUPPORT_OTHER_FILE,
		FLASH_NOT_SUPPORT_MP_REGION,
		NO_MPREGION_CAN_KEEP,
		TASK_NOT_SUPPORT_CHIP,
		CANT_DUMP_SEC_JRNL
	}

	/// <summary>
	/// Carrying two attributes means this enum is the error-code set for both the Tx and Rx test
	/// items.
	/// </summary>
	[ErrorCodeForTestItem(GuiTestItemName.Tx)]
	[ErrorCodeForTestItem(GuiTestItemName.Rx)]
	public enum ErrorCodeRfTest
	{
		SUCCESS,
		WAIT_APTP_AG_TIMEOUT,
		RESET_GOLDEN_FAIL,
		RESET_DUT_FAIL,
		SET_TX_GAIN_FAIL,
		RF_TEST_CMD_FAIL,
		REQUEST_RSSI_FAIL,
		PER_TOO_HIGH,
		RSSI_IS_TOO_HIGH,
		RSSI_IS_TOO_LOW
	}

	[ErrorCodeForTestItem(GuiTestItemName.SetupInit)]
	public enum ErrorCodeSetupInit
	{
		SUCCESS,
		INIT_BOARD_FAIL,
		POWER_ON_FAIL
	}

	[ErrorCodeForTestItem(GuiTestItemName.SydneyHwOtpConfig)]
	public enum ErrorCodeSydneyHwOtpConfig
	{
		SUCCESS,
		PROG_NO_32KHZ_XTAL_ON_BOARD_FAIL,
		PROG_IGNORE_32KHZ_XTAL_CHECK_FAIL,
		PROG_SWD_DISABLE_FAIL
	}

	[ErrorCodeForTestItem(GuiTestItemName.TemperatureCalibration)]
	public enum ErrorCodeTemperatureCalibration
	{
		SUCCESS,
		GET_TEMPERATURE_FAIL,
		TEMPERATURE_TOO_HIGH,
		TEMPERATURE_TOO_LOW
	}

	[ErrorCodeForTestItem(GuiTestItemName.TestFinishedSetup)]
	public enum ErrorCodeTestFinishedSetup
	{
		SUCCESS,
		POWER_OFF_FAIL,
		STOP_BOARD_FAIL
	}

	[ErrorCodeForTestItem(GuiTestItemName.TestFwFunctionWork)]
	public enum ErrorCodeTestFwFunctionWork
	{
		SUCCESS,
		ADV_TEST_FAIL,
		CONN_TEXT_FAIL
	}

	[ErrorCodeForTestItem(GuiTestItemName.WakeUpRx)]
	public enum ErrorCodeWakeUpRx
	{
		SUCCESS,
		WURX_FAIL
	}

	/// <summary>
	/// Tells whether an action runs regardless of outcome, or only after a pass or a fail.
	/// </summary>
	public enum ExecuteSituation
	{
		Always,
		OnlyPass,
		OnlyFail
	}

	/// <summary>
	/// DISABLE, BY_UI and BY_EXTERNAL_PROCESS are the values
	/// ISharedContextNotifier.update_bd_address_from accepts.
	/// </summary>
	public enum GetInforMethod
	{
		DISABLE,
		BY_UI,
		BY_EXTERNAL_PROCESS
	}

	/// <summary>
	/// InvalidItem is pinned to -1, so the real items count up from 0. For example, FlowControl is
	/// 0, Tx is 9, Rx is 10 and ProgramDevice is 32. Adding or moving an item renumbers every item
	/// after it.
	/// </summary>
	public enum GuiTestItemName
	{
		InvalidItem = -1,
		FlowControl,
		SetupInit,
		TestFinishedSetup,
		ReadIcInfor,
		BurnTestCode_Atm2,
		BurnTestCode,
		ReadLnaTiaCaliResult,
		CrystalTrim,
		FrequencyOffset,
		Tx,
		Rx,
		Gyro,
		TemperatureCalibration,
		PV,
		Check32kCrystal,
		WakeUpRx,
		GetExternalNvds,
		BurnNvmFile,
		BurnFwNvds,
		TestFwFunctionWork,
		CurrentTest,
		BurnCalData,
		ExternalNvdsFinished,
		FixedSydneyBattery,
		SydneyHwOtpConfig,
		ExternalProcess,
		BurnHwOtp,
		CheckBbAddress,
		CheckBbAddressAfterBootOn,
		WritePrivateKey,
		BurnSecJrnlFile,
		BurnSecJrnlData,
		ProgramDevice
	}

	public enum HWResetCtrl
	{
		[Description("Reset Pin")]
		Reset_Pin,
		[Description("VM")]
		VM
	}

	public interface IGuiOptionHider
	{
		void hide();
	}

	/// <summary>
	/// set_shared_context receives an untyped object, so an implementation must cast it to whatever
	/// it expects. Each step returns an ErrorContext rather than a bool. generate_csv_report builds
	/// one CsvReport from the log topics asked for and the two earlier results.
	/// </summary>
	public interface IGuiParallelTestTask
	{
		void set_shared_context(object shared_context);
		void init_runtime_runners();
		/// <summary>
		/// Given the chip's ROM version, the task reports through a bool whether it restricts which
		/// versions it runs on.
		/// </summary>
		bool limited_chip_version(ROM_VERSION rom_version);
		ErrorContext check_before_all_test_start(object setting);
		ErrorContext set_parameter(object setting);
		ErrorContext run();
		CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run);
		NextActionOfTask next_action();
	}

	/// <summary>
	/// This mirrors IGuiParallelTestTask but has no shared-context setter. Results are
	/// ReturnVar&lt;bool&gt;, and generate_csv_report returns several reports, one per ushort key,
	/// instead of a single CsvReport.
	/// </summary>
	public interface IGuiUnifiedTestTask
	{
		void init_runtime_runners();
		bool limited_chip_version(ROM_VERSION rom_version);
		ReturnVar<bool> check_before_all_test_start(object setting);
		ReturnVar<bool> set_parameter(object setting);
		ReturnVar<bool> run();
		Dictionary<ushort, CsvReport> generate_csv_report(string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run);
		NextActionOfTask next_action();
	}

	public interface ILogTopicProvider
	{
		string[] get_log_topics();
	}

	/// <summary>
	/// A Bluetooth device address can be pushed either directly as raw bytes or as a GetInforMethod
	/// that says where the address is to come from.
	/// </summary>
	public interface ISharedContextNotifier
	{
		void update_bd_address(byte[] bda);
		void update_bd_address_from(GetInforMethod method);
	}

	public interface ITaskEnableChecker
	{
		bool is_enabled();
	}

	/// <summary>
	/// These setters take the context, service provider and current value, the same arguments a
	/// WinForms UITypeEditor receives when editing. They let a window stand in as the editor's UI.
	/// </summary>
	public interface IUITypeEditorWindow
	{
		void SetContext(ITypeDescriptorContext context);
		void SetServiceProvider(IServiceProvider provider);
		void SetValue(object value);
	}

	/// <summary>
	/// GetFinalValue hands back the value after editing, so the editor can return it to the
	/// property grid.
	/// </summary>
	public interface IUITypeEditorWindowGetter
	{
		object GetFinalValue();
	}

	/// <summary>
	/// Aggregate state for a collection of items: not started, in progress, or finished with at
	/// least one failure or with all passing.
	/// </summary>
	public enum ItemCollectionStatus
	{
		NonStarted,
		Started,
		SomeFailed,
		AllSuccess
	}

	/// <summary>
	/// These lowercase states are per-item. The retry and terminate values sit alongside the plain
	/// pass and fail outcomes.
	/// </summary>
	public enum ItemStatus
	{
		ready,
		running,
		pass,
		fail,
		retry,
		terminate
	}

	public interface MPUartSetting
	{
		byte Tx { get; set; }
		byte Rx { get; set; }
		byte Cts { get; set; }
		byte Rts { get; set; }
	}

	/// <summary>
	/// next_action returns this to choose between going on to the following task and stopping.
	/// </summary>
	public enum NextActionOfTask
	{
		InOrder,
		Terminate
	}

	public enum SequenceType
	{
		APTP_AG
	}

	/// <summary>
	/// The item is passed by ref, so a handler may replace the caller's MPItem. sts defaults to
	/// running and desc to null, so callers can report progress with only the item and a number.
	/// </summary>
	public delegate void TaskItemReport(ref MPItem item, int progress, ItemStatus sts = ItemStatus.running, string desc = null);

	public delegate ForMPItemCollectionTask TaskObjectBuilder();

	[ErrorCodeForTestItem(GuiTestItemName.ProgramDevice)]
	public enum TaskProgramDeviceErrorCode
	{
		SUCCESS,
		ATM_NOT_EXIST,
		USER_BIN_NOT_EXIST,
		GET_BIN_FROM_ATM_FAIL,
		READ_INNER_NVS_FILE_FAIL,
		GEN_NVS_FILE_FAIL,
		FACTORY_DATA_INFO_INCOMPLETE,
		FACTORY_DATA_SLOT_MISMATCH,
		SEC_JRNL_FILE_NOT_EXIST,
		BDA_NOT_SET,
		PROGRAM_BINS_FAIL
	}

	/// <summary>
	/// Runs one task against an MPItem and reports the result as an InnerErrorContext.
	/// </summary>
	public delegate InnerErrorContext TaskRunningFunction(MPItem it);

	public enum TestCodeOption
	{
		Default,
		External
	}

	/// <summary>
	/// Names the two kinds of volatile device data, a bare-metal NVDS and a Zephyr NVS.
	/// </summary>
	public enum VolatileDeviceDataType
	{
		BareMetal_NVDS,
		Zephyr_NVS
	}

}
