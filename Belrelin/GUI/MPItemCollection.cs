/*
 * Builds and drives the ordered steps that test and program one device, and collects each step's
 * result columns for the CSV log. RearrangeTestItem fills the list with an init step, the steps
 * made for each entry of the configured test flow, and a final step. Prepare resets shared state
 * and builds the NVDS data from barcodes and UI settings, and Start then launches step 0. Each
 * step reports through CbByItem, which records its columns and picks the next step, retrying or
 * skipping by failcount, retry_counts and each step's ExecuteSituation. After the last step,
 * run_final_process consumes or returns the device's address and custom tag and raises
 * cb_test_finish.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Globalization;
using NLog;
using Belrelin;
using Belrelin.Common;
using Belrelin.Lib;
using Belrelin.XML;
using Belrelin.DI;

namespace Belrelin.GUI
{
    /// <summary>
    /// Each element is one step in run order, and RearrangeTestItem sets every element's Rowidx to
    /// its list index, which run_task and jump_to_task use to address steps. Steps are not started
    /// in a loop: each next step is scheduled from the report callback of the step that just
    /// finished.
    /// </summary>
    public class MPItemCollection:List<MPItem>
    {
        private static int RETRY_COUNT = 2;
        /// <summary>
        /// Byte length of the CUST_CFG value get_atm2_atm3_cust_cfg_array builds when RomVersion is
        /// not Sydney2_3: 8 bytes. Bytes 0..3 take the packed cap word, and bytes 4..7 keep their
        /// old content or the word fix_x0x_pmu2_reg_addr writes.
        /// </summary>
        public const int CUST_CFG_NEED_WRITE_LEN_2_2 = 2 * 4; // 2 pseq and 4 byte for pseq
        /// <summary>
        /// CUST_CFG length used for Sydney2_3: only the 4-byte cap word. fix_x0x_pmu2_reg_addr
        /// returns early for anything but Sydney2_2, so it never reaches past these four bytes.
        /// </summary>
        public const int CUST_CFG_NEED_WRITE_LEN_2_3 = 1 * 4; // 1 pseq and 4 byte for pseq
        /// <summary>
        /// Number of channel slots the RF Rx and Tx steps loop over. Each such step gets 4 log
        /// columns per slot, so 3 slots give 12 columns, and a slot's first column index is slot ×
        /// 4.
        /// </summary>
        private const int MAX_COUNT_OF_RF_CHANNELS = 3;
        /// <summary>
        /// Modulus for the channel RearrangeXtalCalibration derives from the device Index as (Index
        /// × 5) % 41, so Index 0, 1, 8 and 9 get channels 0, 5, 40 and 4.
        /// </summary>
        private const uint BLE_CHANNEL_COUNTS = 41u;
        /// <summary>
        /// Four zero bytes, compared against 4-byte slices of a CUST_CFG value to spot a cap word
        /// or register word that holds nothing.
        /// </summary>
        private byte[] zero4 = Enumerable.Repeat((byte)0, 4).ToArray();
        private uint RF_TEST_TIMEOUT_S = 300u;

        /// <summary>
        /// Logger name for the M* helpers; the D* helpers log instead to the per-device logger
        /// named by devidname.
        /// </summary>
        private static string main_log_name = "main";

        /// <summary>
        /// Prepare raises PropertyChanged with this member's name after resetting every step to
        /// ready, as the signal that all rows changed at once.
        /// </summary>
        public readonly int StatusChangedAll = 0;

        #region Event
        /// <summary>
        /// Handler that run_final_process calls once the last step has finished. It must be
        /// attached before Start, because a run that ends with no handler shows a message box and
        /// throws.
        /// </summary>
        public delegate void EventTestFinish();
        public event EventTestFinish cb_test_finish = null;

        /// <summary>
        /// Raised with the names StatusChangeItemOnly (one step changed), CollectionStatus
        /// (device-level state changed) and StatusChangedAll (every row reset).
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Property
        /// <summary>
        /// Prepare and Start set this to false when a retry-of-failed run meets a device whose last
        /// run passed, so that device is left out of the report; a normal Prepare sets it back to
        /// true.
        /// </summary>
        public bool is_need_report = true;
        /// <summary>
        /// Device-level state. ReportStatus changes it and raises PropertyChanged only when the new
        /// value differs, so repeated reports of the same state are silent.
        /// </summary>
        public ItemCollectionStatus CollectionStatus=ItemCollectionStatus.NonStarted;
        /// <summary>
        /// Set when a step reports terminate, which ends the run early as a pass; Prepare clears
        /// it.
        /// </summary>
        public bool is_pass_by_terminate = false;
        /// <summary>
        /// Result of the previous run: run_final_process clears it and run_final_fail_process sets
        /// it. Prepare and Start read it in retry-of-failed mode to decide whether this device runs
        /// again.
        /// </summary>
        public bool is_last_testing_fail = false;

        /// <summary>
        /// Name of the per-device logger, rebuilt by the DevId setter; it stays null until DevId is
        /// assigned.
        /// </summary>
        public string devidname = null;
        public int Index;
        /// <summary>
        /// Fixture board id of this device. Every AtmMeasure and CLib call addresses the board by
        /// it, and setting it also renames the per-device logger.
        /// </summary>
        public ushort DevId
        {
            get 
            {
                return _devid; 
            }
            set 
            {
                _devid = value;
                // Pads to four digits inside parentheses: 7 becomes "(0007)", while 12345 keeps
                // all five digits as "(12345)".
                devidname = String.Format(String.Format("({0:d4})", this.DevId));
            }
        }
        /// <summary>
        /// Fixture type. ATM_BOARD_ATMAPT routes DUT power through the fixture's IO lines and makes
        /// the RF steps use the APTP_AG role; KIRIN is the only type for which current-test steps
        /// are built.
        /// </summary>
        public ATM_BOARD_TYPE boardtype = ATM_BOARD_TYPE.ATM_BOARD_INVALID;
        public MPStOthers st_others = null;
        public MPStStorage st_storage = null;
        public MPStTest st_test = null;
        public object othervalue;
        /// <summary>
        /// Sum of every step's stopwatch in milliseconds, computed by run_final_process and printed
        /// in the final pass or fail line.
        /// </summary>
        public long totaltime;
        /// <summary>
        /// the field indicates if the board supports IO control command
        /// the command will be used to adjust the RF power of DUT
        /// </summary>
        public bool IOCmdSupport = false;
        /// <summary>
        /// Copied into runtime_settings.device.com_port by update_runtime_setting for class-based
        /// tasks.
        /// </summary>
        public int com_port = 0;
        /// <summary>
        /// Power on the DUT
        /// </summary>
        /// <returns>Succeeded or Failed </returns>
        public bool power_on_dut()
        {
            // On an ATMAPT fixture, both power lines are first configured with SETUP and value 1,
            // then driven with SET and value 1. Other fixtures use the FTDI power-on call, which
            // reports success as 1. The first failing call returns false at once, so the lines
            // after it are left as they were.
            if (boardtype == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT)
            {
                byte data = 1;
                byte val = 1;
                if (false == AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SETUP, MPConst.APT_LSIO, ref data)) return false;
                if (false == AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SETUP, MPConst.APT_BATTIO, ref data)) return false;

                if (false == AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SET, MPConst.APT_LSIO, ref val)) return false;
                if (false == AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SET, MPConst.APT_BATTIO, ref val)) return false;
            }
            else
            {
                if (AtmMeasure.Atm_FtdiPowerOn(DevId) != 1) return false;
            }

            return true;
        }

        /// <summary>
        /// Power off the DUT
        /// </summary>
        /// <returns>Succeeded or Failed </returns>
        public bool power_off_dut()
        {
            // Mirror of power_on_dut. On ATMAPT the two lines are configured with SETUP and value
            // 1, then driven to 0; other fixtures use the FTDI power-off call, which must return
            // 1.
            if (boardtype == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT)
            {
                byte out_ = 0x01; // 0x01 for set out
                byte zero = 0x00;

                if (false == AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SETUP, MPConst.APT_LSIO, ref out_)) return false;
                if (false == AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SETUP, MPConst.APT_BATTIO, ref out_)) return false;

                if (false == AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SET, MPConst.APT_LSIO, ref zero)) return false;
                if (false == AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SET, MPConst.APT_BATTIO, ref zero)) return false;
            }
            else
            {
                if (AtmMeasure.Atm_FtdiPowerOff(DevId) != 1) return false;
            }

            return true;
        }

        /// <summary>
        /// Power cycle the DUT
        /// </summary>
        private void DutPowerReset()
        {
            // Power cycle used after a failed chip query: off, a 300 ms pause, then on. Failures
            // are only written to the main log and nothing is returned, so the caller continues
            // either way.
            if (false == power_off_dut()) MPLoggerService.LOG("main").Error("Close power failed");
            Thread.Sleep(300);
            if (false == power_on_dut()) MPLoggerService.LOG("main").Error("Open power failed");
        }
        #endregion

        #region Data
        /// <summary>
        /// Last step whose status CbByItem changed. Listeners of the StatusChangeItemOnly
        /// notification read the step from here, so the next change overwrites it.
        /// </summary>
        public MPItem StatusChangeItemOnly = null;
        /// <summary>
        /// ASCII bytes of the timestamp NvmOtaOk last wrote into the OTP NVDS.
        /// </summary>
        public byte[] CurTimeStamp = null;
        /// <summary>
        /// Index of the custom tag GetCurTag handed out for this device, uint.MaxValue until the
        /// first Prepare. ConsumeCurCustomization passes it back to consume the tag on a pass or
        /// return it on a fail.
        /// </summary>
        public uint CurTagIdx = uint.MaxValue;
        /// <summary>
        /// UI label for the current device, made from the device name and custom tag by
        /// GenearteUiDesc. It is printed in the final pass or fail line and cleared after a pass
        /// that had an address.
        /// </summary>
        public string CurDesc = null;
        /// <summary>
        /// Address and label of the last device that passed, saved by ConsumeCurCustomization
        /// before the current ones are cleared.
        /// </summary>
        public byte[] PrevBdAddr = null;
        public string PrevName = null;
        /// <summary>
        /// Failed attempts of the current step. when_task_failure counts up, and jump_to_task and
        /// Prepare reset it to 0. The RF Rx and Tx steps read 0 as the first attempt and clear
        /// their per-channel pass flags only then, so a retry tests only channels that have not
        /// passed.
        /// </summary>
        int failcount = 0;
        /// <summary>
        /// Index of the step in progress. jump_to_task moves it, and when_task_failure reruns the
        /// step at this index.
        /// </summary>
        int current_task_index = 0;
        #endregion
        /// <summary>
        /// Backing field of fail_task; writes go through the property so that
        /// shared_context.is_fail_occurred follows it.
        /// </summary>
        private MPItem _fail_task = null;
        /// <summary>
        /// Result columns of the current run, keyed by log topic. process_csv_log fills it as steps
        /// finish, and Prepare clears it.
        /// </summary>
        public Dictionary<string, string> csv_log
        {
            get
            {
                return _csv_log;
            }
        }

        #region Arguments
        /// <summary>
        /// Per-run data the steps hand to each other, such as the device address, the trimmed cap,
        /// the NVDS waiting to be burnt and the failure flag. Prepare calls its reset at the start
        /// of each run.
        /// </summary>
        public SharedContext shared_context; // for running function,  shared runtime data
        /// <summary>
        /// Settings handed to class-based tasks. update_runtime_setting copies the device id, port,
        /// serial text, barcode and address into it before each run.
        /// </summary>
        public RuntimeSettings runtime_settings;
        #endregion

        /// <summary>
        /// First scanned input. When the start option is a tag type it becomes an NVDS tag, and
        /// when it is the serial-number option it is copied as the SN.
        /// </summary>
        public string BarText = "";
        public string Bar2Text = "";
        /// <summary>
        /// Set to "Fail(" plus the recorded step's topic plus ")" by run_final_fail_process.
        /// </summary>
        public string FailItemName = null;

        private ushort _devid = 0;
        private Dictionary<string, string> _csv_log = new Dictionary<string, string>();
        /// <summary>
        /// Chip type found by the ReadIcInfor step, ROM_not_CHECK until then. It selects the
        /// CUST_CFG length, the NVDS size argument, the programming calls and the RAM code paths in
        /// later steps.
        /// </summary>
        public ROM_VERSION RomVersion = ROM_VERSION.ROM_not_CHECK;
        /// <summary>
        /// Random address drawn for this device but not yet used by a passing run.
        /// get_bd_address_from_ui hands the same address out again on later Prepare calls instead
        /// of drawing a new one. A pass with an address, or a switch to another address source,
        /// clears it.
        /// </summary>
        private byte[] unused_random_bd_address;

        #region Tools for GUI test tasks
        /// <summary>
        /// Task instances created by RearrangeGuiTestTask. Start resets each of them, and
        /// running_check_ic_infor asks each whether it supports the chip found.
        /// </summary>
        private List<ForMPItemCollectionTask> added_gui_test_tasks = new List<ForMPItemCollectionTask>();
        #endregion

        public MPItemCollection()
        {
        }

        /// <summary>
        /// Brings one fixture to a known idle state. It opens the DUT link at the configured baud
        /// rate and flow control and sets a 2000 timeout for DUT commands; on ATMAPT it also sets
        /// the AG timeout, resets AG and powers the DUT off through the IO lines. Then every FTDI
        /// pin is driven low and the board is stopped. Only the board init and stop calls can make
        /// it return false.
        /// </summary>
        public bool Init()
        {
            if (false == AtmMeasure.PrisaRenBoardInit(DevId, ATM_ROLE.DUT, GuiXmlSetting.Inst.baudrate, GuiXmlSetting.Inst.uart_hard_flowcontrol))
            {
                MError(String.Format("Initial board {0} fail.", DevId));
                return false;
            }
            AtmMeasure.PrisaRenMiscDutToutSet(DevId, 2000);
            if (boardtype == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT)
            {
                byte out_ = 0x01;
                byte zero = 0x00;
                AtmMeasure.PrisaRenMiscAgToutSet(DevId, 2000);
                AtmMeasure.PrisaRenBoardReset(DevId, ATM_ROLE.APTP_AG);
                // The first IO setup call doubles as a probe: its result decides IOCmdSupport.
                // When it fails, the remaining IO calls are skipped and only an error is logged,
                // without failing Init.
                if (false == AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SETUP, MPConst.APT_LSIO, ref out_))
                {
                    IOCmdSupport = false;
                    MError("Power control failed, please reconnect APT "+ String.Format("{0}", DevId));
                }
                else
                {
                    IOCmdSupport = true;
                }

                if (IOCmdSupport)
                {
                    // Configures the battery line too, then drives both lines to 0, which leaves
                    // the DUT unpowered until a step powers it on.
                    AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SETUP, MPConst.APT_BATTIO, ref out_);

                    AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SET, MPConst.APT_LSIO, ref zero);
                    AtmMeasure.PrisaRenMiscIoCtrl(DevId, ATM_ROLE.APTP_AG, ATM_IO_CTL.SET, MPConst.APT_BATTIO, ref zero);
                }
            }
            AtmMeasure.Atm_FtdiAllPinLow(DevId);
            if (false == AtmMeasure.PrisaRenBoardStop(DevId))
            {
                MError(String.Format("Stop board {0} fail.", DevId));
                return false;
            }
            return true;
        }

        #region Log
        /// <summary>
        /// NoInlining keeps each logging helper as its own stack frame, so GetFrame(1) in the
        /// prefixed variants names the method that called the helper. A null message is logged as
        /// an empty string in the variants that use ??.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MLog(NLog.LogLevel level, string log)
        {
            MPLoggerService.LOG(main_log_name).Log(level, log ?? "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MTrace(string log)
        {
            // Prefixes the caller's method name in brackets, for example "[running_rxtest] Start".
            StackFrame frame = new StackTrace().GetFrame(1);
            MPLoggerService.LOG(main_log_name).Trace("[" + frame.GetMethod().Name + "] " + log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MDebug(string log)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            MPLoggerService.LOG(main_log_name).Debug("[" + frame.GetMethod().Name + "] " + log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MDetail(string log)
        {
            // Logged at Debug level with a fixed "[Detail]" prefix and no caller name.
            MPLoggerService.LOG(main_log_name).Debug("[Detail] " + log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MInfo(string log)
        {
            MPLoggerService.LOG(main_log_name).Info(log ?? "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MWarn(string log)
        {
            MPLoggerService.LOG(main_log_name).Warn(log ?? "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MError(string log)
        {
            MPLoggerService.LOG(main_log_name).Error(log ?? "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MFatal(string log)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            MPLoggerService.LOG(main_log_name).Fatal("[" + frame.GetMethod().Name + "] " + log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DLog(NLog.LogLevel level, string log)
        {
            // Same helpers as the M* group, but written to the logger named devidname, so each
            // device gets its own log.
            MPLoggerService.LOG(devidname).Log(level, log ?? "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DTrace(string log)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            MPLoggerService.LOG(devidname).Trace("[" + frame.GetMethod().Name + "] " + log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DDebug(string log)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            MPLoggerService.LOG(devidname).Debug("[" + frame.GetMethod().Name + "] " + log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DDetail(string log)
        {
            MPLoggerService.LOG(devidname).Debug("[Detail] " + log);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DInfo(string log)
        {
            MPLoggerService.LOG(devidname).Info(log ?? "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DWarn(string log)
        {
            MPLoggerService.LOG(devidname).Warn(log ?? "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DError(string log)
        {
            MPLoggerService.LOG(devidname).Error(log ?? "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DFatal(string log)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            MPLoggerService.LOG(devidname).Fatal("[" + frame.GetMethod().Name + "] " + log);
        }
        #endregion

        public bool is_main_storage_rram(ROM_VERSION rom)
        {
            // Treats every ROM except Sydney2_2 and Sydney2_3, ROM_not_CHECK included, as RRAM
            // main storage. running_programming_fw_nvds uses the answer to pass 4096 instead of 0
            // as ToTmpFile's size argument.
            if (rom != ROM_VERSION.Sydney2_2 && rom != ROM_VERSION.Sydney2_3)
            {
                return true;
            }
            return false;
        }

        public bool is_support_current_test()
        {
            // Only KIRIN fixtures get the current-test steps.
            return boardtype == ATM_BOARD_TYPE.KIRIN;
        }

        /// <summary>
        /// Builds the single ReadIcInfor step. A VM hardware-reset setting turns the full-erase
        /// query off, and the SWD wakeup setting is passed along; the two become Param[1] and
        /// Param[2] for running_check_ic_infor.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.ReadIcInfor)]
        private MPItem[] RearrangeReadIcInfor()
        {
            bool is_full_erase = true;
            if (st_others._hw_reset_setting == HWResetCtrl.VM) // for some hw, that can't control the vm power and not support full erase flash
            {
                is_full_erase = false;
            }
            return new MPItem[]
            {
                new MPItem(this.DevId, Index, ExecuteSituation.OnlyPass)
                        {
                            Topic = ItemTopic.GetIcInfor,
                            LogTopic = new string[]{AttributeUtils.GetDescription(ItemTopic.GetIcInfor), "Rom Version"},
                            func = new TaskRunningFunction(running_check_ic_infor),
                            Param = new object[]{new TaskItemReport(CbByItem), is_full_erase, st_others._swd_wakeup_setting }
                        }
            };
        }

        /// <summary>
        /// Identifies the chip and checks that the whole configured flow fits it. Families other
        /// than ATM2_ATM3 read a chip context into a temp file, which also yields the secure
        /// journal; ATM2_ATM3 queries the chip directly and power-cycles it on failure. The type
        /// then goes into RomVersion, shared_context and runtime_settings, and is checked against
        /// the registered tasks, the selected family, the firmware file and the MP region settings.
        /// Column 1 gets the chip's Description text, and column 0 becomes pass only when every
        /// check passed.
        /// </summary>
        [MpGuiTaskRunning(GuiTestItemName.ReadIcInfor)]
        public InnerErrorContext running_check_ic_infor(MPItem ti)
        {
            DTrace ("Start");
            // Columns are preset to fail so that any early return logs a failed row with an
            // unknown ROM.
            ti.LogResult = new string[] { "fail", "XX" };
            bool is_full_erase = (bool)ti.Param[1];
            bool is_swd_wakeup_needed = (bool)ti.Param[2];
            string ic_type;
            DTrace("Call AtmChipRomVersion");
            if (GuiXmlSetting.Inst.chip_family != ROM_GROUP.ATM2_ATM3)
            {
                // Auto-deleting temp file; the chip context written there is read again below for
                // the secure journal.
                UniqueTempFilePath tmp = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                int otpsize = 0;
                if (false == AtmMeasure.AtmLoadChipContext(DevId, tmp.Path, out otpsize, out ic_type))
                {
                    return InnerErrorContext.create_inner_error_context(1);
                }
                RomVersion = AtmMeasure.convert_to_chip_type(ic_type);
                this.shared_context.chip_type = RomVersion;
                DTrace ("Check revison");
                if (RomVersion == ROM_VERSION.ROM_not_CHECK)
                {
                    // An unrecognised type string is reported with the raw string in the error
                    // variables.
                    return InnerErrorContext.create_inner_error_context(3, new ErrorContextVariable() { { "chip_type_str", ic_type } });
                }
                if (false == File.Exists(tmp.Path))
                {
                    return InnerErrorContext.create_inner_error_context(12);
                }
                // The secure journal parsed here is what add_secure_journal_atm34 later starts
                // from when building CUST_CFG for Perth chips.
                shared_context.sec_jrnl = NVDSFile.load_serjrnl_file(tmp.Path, otpsize);
            }
            else
            {
                bool is_rflock;
                // is_rflock reports a protected flash; it matters only when a full erase is
                // configured.
                if (false == AtmMeasure.AtmChipTypeStr(DevId, out ic_type, out is_rflock, is_full_erase, is_swd_wakeup_needed)) // get via smart query method
                {
                    RomVersion = ROM_VERSION.ROM_not_CHECK;
                    // The failed query leaves RomVersion unknown and power-cycles the DUT, so a
                    // retry of this step starts from a fresh power-up.
                    DutPowerReset();
                    return InnerErrorContext.create_inner_error_context(1);
                }
                if (st_storage.programming.EraseFullyFlash)
                {
                    // A full erase is refused on a protected flash with code 2 before anything is
                    // erased.
                    if (is_rflock)
                    {
                        return InnerErrorContext.create_inner_error_context(2);
                    }
                    DInfo("This flash isn't protecting, can do fully erase");
                }
                RomVersion = AtmMeasure.convert_to_chip_type(ic_type);
                this.shared_context.chip_type = RomVersion;
                DTrace("Check revison");
                if (RomVersion == ROM_VERSION.ROM_not_CHECK)
                {
                    return InnerErrorContext.create_inner_error_context(3, new ErrorContextVariable() { { "chip_type_str", ic_type } });
                }
            }
            {
                // Any registered task that rejects this chip fails the step, with that task's
                // topic in the message.
                var x = check_version_support_for_gui_task(RomVersion);
                if (x.is_fail) return x;
            }

            runtime_settings.device.chip_type = RomVersion;
            String nametmp = "Cannot get ROM";
            // Looks up the enum member's Description attribute by reflection; a member without one
            // leaves "Cannot get ROM" in the log column.
            FieldInfo field = RomVersion.GetType().GetField(RomVersion.ToString());
            if (null != field)
            {
                object[] objs = field.GetCustomAttributes(typeof(DescriptionAttribute), true);
                if (null != objs && 0 != objs.Length)
                {
                    nametmp = ((DescriptionAttribute)objs[0]).Description;
                }
            }
            ti.LogResult[1] = nametmp;
            
            DInfo("Chip rom version: " + nametmp);
            // Each chip must belong to the family chosen in the GUI: Sydney2_2 and Sydney2_3 to
            // ATM2_ATM3, Paris_B0 to ATM33, Perth to ATM34. Any other chip type throws
            // NotImplementedException instead of returning an error code.
            if (RomVersion == ROM_VERSION.Sydney2_2 || RomVersion == ROM_VERSION.Sydney2_3)
            {
                if (GuiXmlSetting.Inst.chip_family != ROM_GROUP.ATM2_ATM3)
                {
                    return InnerErrorContext.create_inner_error_context(4, new ErrorContextVariable() { { "device_type", nametmp }, { "name_in_menu", GuiSetting.Inst.selected_tool_setting.name } });
                }
            }
            else if (RomVersion == ROM_VERSION.Paris_B0)
            {
                if (GuiXmlSetting.Inst.chip_family != ROM_GROUP.ATM33)
                {
                    return InnerErrorContext.create_inner_error_context(4, new ErrorContextVariable() { { "device_type", nametmp }, { "name_in_menu", GuiSetting.Inst.selected_tool_setting.name } });
                }
            }
            else if (RomVersion == ROM_VERSION.Perth)
            {
                if (GuiXmlSetting.Inst.chip_family != ROM_GROUP.ATM34)
                {
                    return InnerErrorContext.create_inner_error_context(4, new ErrorContextVariable() { { "device_type", nametmp }, { "name_in_menu", GuiSetting.Inst.selected_tool_setting.name } });
                }
            }
            else throw new NotImplementedException();

            DTrace("Check fw file exist");
            // Firmware checks run only when the file exists. Extensions are compared upper-cased,
            // so ".atm" counts as ".ATM". An ATM file must name this chip, MPBIN is not checked,
            // ELF is accepted only on Sydney2_2, and any other extension fails with code 8.
            if (File.Exists(st_storage.programming.FlashFwPath))
            {
                string firmwareExt = Path.GetExtension(st_storage.programming.FlashFwPath).ToUpper();
                if (firmwareExt == ".ATM")
                {
                    DTrace("Call GetAtmFileInfor");
                    AtmFile af = DIMgr.get<CLib>().GetAtmFileInfor(st_storage.programming.FlashFwPath);
                    DTrace("Check chip name");
                    if (af.chip_type == ROM_VERSION.ROM_not_CHECK)
                    {
                        return InnerErrorContext.create_inner_error_context(5, new ErrorContextVariable() { { "family", af.family.ToString() }, { "name", af.name.ToString() } });
                    }
                    else if (af.chip_type != RomVersion)
                    {
                        return InnerErrorContext.create_inner_error_context(6, new ErrorContextVariable() { { "device_type", af.family.ToString() }, { "atm_type", af.name.ToString() } });
                    }
                }
                else if (firmwareExt == ".MPBIN")
                {
                    DInfo("It's mpbin file, skip check.");
                }
                else if (firmwareExt == ".ELF")
                {
                    if (RomVersion != ROM_VERSION.Sydney2_2)
                    {
                        return InnerErrorContext.create_inner_error_context(7, new ErrorContextVariable() { { "chip_type", nametmp } });
                    }
                }
                else
                {
                    return InnerErrorContext.create_inner_error_context(8, new ErrorContextVariable() { { "ext", firmwareExt } });
                }
            }
            // A lock size other than 0, with calibration data going to the MP region, needs a
            // flash that can be protected; the chip is asked before any programming.
            if (st_storage.programming.MpRegionLockSize != 0 && st_storage.calibration.calibration_target == MPStStorage_Calibration.DataTarget.MP_region)
            {
                if (AtmMeasure.Atm_CheckFlashCanProtect(DevId) != 1)
                {
                    return InnerErrorContext.create_inner_error_context(9);
                }
                DInfo($"This flash can do MP region lock.");
            }
            if (st_storage.programming.IsKeepMpRegion)
            {
                // Keeping the existing MP region requires one at MpRegionStart; the address goes
                // into the message as 8 hex digits.
                if (AtmMeasure.Atm_CheckMpRegionExists(DevId, st_storage.programming.MpRegionStart) != 1)
                {
                    return InnerErrorContext.create_inner_error_context(10, new ErrorContextVariable() { { "address", st_storage.programming.MpRegionStart.ToString("X8") } });
                }

                DInfo($"This IC has MP region at 0x{st_storage.programming.MpRegionStart:x}.");
            }
            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        public InnerErrorContext check_version_support_for_gui_task(ROM_VERSION rom_version)
        {
            // Stops at the first registered task whose limited_chip_version rejects the chip and
            // returns code 11 naming it. Otherwise it returns the code-0 context, which the caller
            // tests with is_fail.
            foreach (var task in this.added_gui_test_tasks)
            {
                if (false == task.limited_chip_version(rom_version))
                {
                    return InnerErrorContext.create_inner_error_context(11, new ErrorContextVariable() { { "task_topic", task.task_topic }, { "chip_type", AttributeUtils.GetDescription(rom_version) } });
                }
            }
            return InnerErrorContext.create_inner_error_context(0);
        }

        /// <summary>
        /// Each Rearrange method like this returns null when its test is off, and RearrangeTestItem
        /// skips null and empty results. The attribute also names a hider class for the item.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.Check32kCrystal, typeof(Check32kCrystalGuiOptionHider))]
        MPItem[] RearrangeCheck32kCrystalTest(MPStTest mst)
        {
            if (false == mst.Check32kCrystalTest) return null;
            return new MPItem[]
            {
                new MPItem(DevId, Index, ExecuteSituation.OnlyPass){
                    Topic = ItemTopic.Check32kCrystal,
                    LogTopic = new string[]{"Check 32kHz crystal"},
                    func = new TaskRunningFunction(running_check_32k_crystal),
                    Param = new object[]{new TaskItemReport(CbByItem)}
                }
            };
        }
        /// <summary>
        /// Hider for this item: it marks the settings property as not browsable through
        /// SetRrowsable and switches the test off in MPSetting.Inst.test. The other hider classes
        /// below follow the same pattern for their own property.
        /// </summary>
        public class Check32kCrystalGuiOptionHider: IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "Check32kCrystalTest");
                MPSetting.Inst.test.Check32kCrystalTest = false;
            }
        }

        [MpGuiTaskRearrange(GuiTestItemName.WakeUpRx, typeof(WukeUpRxGuiOptionHider))]
        MPItem[] RearrangeWuRxTest(MPStTest mst)
        {
            if (false == mst.WuRxTest) return null;
            return new MPItem[]
            {
                new MPItem(DevId, Index, ExecuteSituation.OnlyPass){
                    Topic = ItemTopic.WuRxTest,
                    LogTopic = new string[]{"WuRx test"},
                    func = new TaskRunningFunction(running_wurx_test),
                    Param = new object[]{new TaskItemReport(CbByItem)}
                }
            };
        }
        public class WukeUpRxGuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "WuRxTest");
                MPSetting.Inst.test.WuRxTest = false;
            }
        }

        /// <summary>
        /// Builds one frequency-offset step for LE 1M only; when 1M is not selected no step is
        /// built, even if other PHYs are.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.FrequencyOffset, typeof(FrequencyOffsetGuiOptionHider))]
        MPItem[] RearrangeTestFosByAG(MPStTest test)
        {
            TestFosByAG ag = test.AGFosTest;
            if (ag == null || ag.IsTest == false) return null;
            if (ag.isValid() == false) return null;
            if (ag.Phy.Inst(TESTPHYS.E.PHY_1M) == false) return null;

            return new MPItem[]
                    {
                        AddNewTestFosByAG(ItemTopic.FosLE, ATM_PHY.LE_1M, ag)
                    };

            MPItem AddNewTestFosByAG(ItemTopic tp, ATM_PHY phy, TestFosByAG fos_setting)
            {
                MPItem item = new MPItem(DevId, Index, ExecuteSituation.OnlyPass)
                {
                    Topic = tp,
                    func = new TaskRunningFunction(running_fostest),
                    Param = new object[] { new TaskItemReport(CbByItem), phy, fos_setting },
                    DescCommon = AttributeUtils.GetDescription(test.AGFosTest.Gain) + ", " + String.Format("{0}, + {1} PPM", String.Join(",", fos_setting.Channels), fos_setting.FreThr)
                };
                // Three columns matching the three values running_fostest writes: result, offset
                // in Hz and offset in ppm.
                item.LogTopic = new string[3];
                item.LogTopic[0] = AttributeUtils.GetDescription(item.Topic);
                item.LogTopic[1] = AttributeUtils.GetDescription(item.Topic) + "_Hz";
                item.LogTopic[2] = AttributeUtils.GetDescription(item.Topic) + "_ppm";
                return item;
            }
        }
        public class FrequencyOffsetGuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "AGFosTest");
                MPSetting.Inst.test.AGFosTest.IsTest = false;
            }
        }

        /// <summary>
        /// Builds the advertising and connection checks. Each needs an address in shared_context,
        /// which PrepareUiInfoAndNvds sets before the flow is built, so with no address neither
        /// step appears and null is returned. The address in Param[2] is taken at build time; the
        /// running methods read shared_context.bd_address when they run.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.TestFwFunctionWork, typeof(TestFwFunctionWorkGuiOptionHider))]
        MPItem[] RearrangeTestFuncByAG(MPStTest test)
        {
            List<MPItem> testitems = new List<MPItem>();
            if (test.AGFuncTest.isAdvTest && shared_context.bd_address != null)
            {
                testitems.Add(
                    new MPItem(DevId, Index, ExecuteSituation.OnlyPass)
                    {
                        Topic = ItemTopic.AdvFunOK,
                        LogTopic = new string[]{AttributeUtils.GetDescription(ItemTopic.AdvFunOK)},
                        func = new TaskRunningFunction(running_test_adv),
                        Param = new object[]{new TaskItemReport(CbByItem), test.AGFuncTest.Timeout, shared_context.bd_address},
                        DescCommon = ""
                    });
            }

            if (test.AGFuncTest.isConnTest && shared_context.bd_address != null)
            {
                testitems.Add(
                    new MPItem(DevId, Index, ExecuteSituation.OnlyPass)
                    {
                        Topic = ItemTopic.ConnFunOK,
                        LogTopic = new string[]{AttributeUtils.GetDescription(ItemTopic.ConnFunOK)},
                        func = new TaskRunningFunction(running_test_conn),
                        Param = new object[]{new TaskItemReport(CbByItem), test.AGFuncTest.Timeout, shared_context.bd_address},
                        DescCommon = ""
                    });
            }

            return testitems.Count > 0 ? testitems.ToArray() : null;
        }
        public class TestFwFunctionWorkGuiOptionHider: IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "AGFuncTest");
                MPSetting.Inst.test.AGFuncTest.IsTest = false;
            }
        }

        /// <summary>
        /// One Rx step per selected PHY, 1M and 2M. Settings come from st_test, which
        /// RearrangeTestItem assigned just before.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.Rx, typeof(RxGuiOptionHider))]
        MPItem[] RearrangeTestRxByAG(MPStTest test)
        {
            TestRxByAG ag = st_test.AGRxTest;
            if (ag == null || ag.IsTest == false) return null;
            if (!ag.isValid()) return null;

            List<MPItem> tasks = new List<MPItem>();
            if (ag.Phy.Inst(TESTPHYS.E.PHY_1M))
                tasks.Add(
                    AddNewTestRxByAG(ItemTopic.RxLE1M, ATM_PHY.LE_1M)
                    );
            if (ag.Phy.Inst(TESTPHYS.E.PHY_2M))
                tasks.Add(
                    AddNewTestRxByAG(ItemTopic.RxLE2M, ATM_PHY.LE_2M)
                    );

            return tasks.Count > 0 ? tasks.ToArray(): null;
        }

        /// <summary>
        /// Reads the per-slot RSSI limits for this device and builds one Rx step. The passed array
        /// is shared between the step's attempts through Param[4], so channels that passed stay
        /// passed on a retry. Columns per slot are PER result, PER, RSSI result and RSSI, named
        /// from the topic's Description and the ordinal GetOrdinal gives for the slot number.
        /// </summary>
        private MPItem AddNewTestRxByAG(ItemTopic tp, ATM_PHY phy)
        {
            int log_idx = 0;
            int[] rssi_min;
            int[] rssi_max;
            st_test.AGRxTest.GetCriteria(DevId, out rssi_min, out rssi_max);
            // One pass flag per limit entry. running_test_rx indexes this array, rssi_min and
            // rssi_max by slot 0..2 for every tested slot, so GetCriteria must return enough
            // entries for those slots.
            bool[] passed = new bool[rssi_min.Length];
            MPItem item = new MPItem(DevId, Index, ExecuteSituation.OnlyPass)
            {
                Topic = tp,
                func = new TaskRunningFunction(running_rxtest),
                Param = new object[] { new TaskItemReport(CbByItem), phy, rssi_min, rssi_max, passed },
                DescCommon = st_test.AGRxTest.TestDescString(st_others, rssi_min, rssi_max)
            };
            item.LogTopic = new string[MAX_COUNT_OF_RF_CHANNELS * 4];
            for (int i = 0; i < MAX_COUNT_OF_RF_CHANNELS; i++)
            {
                item.LogTopic[log_idx++] = AttributeUtils.GetDescription(item.Topic) + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER_Result";
                item.LogTopic[log_idx++] = AttributeUtils.GetDescription(item.Topic) + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER";
                item.LogTopic[log_idx++] = AttributeUtils.GetDescription(item.Topic) + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI_Result";
                item.LogTopic[log_idx++] = AttributeUtils.GetDescription(item.Topic) + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI";
            }
            return item;
        }
        public class RxGuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "AGRxTest");
                MPSetting.Inst.test.AGRxTest.IsTest = false;
            }
        }

        [MpGuiTaskRearrange(GuiTestItemName.Tx, typeof(TxGuiOptionHider))]
        MPItem[] RearrangeTestTxByAG(MPStTest test)
        {
            TestTxByAG ag = test.AGTxTest;
            if (ag == null || ag.IsTest == false) return null;
            if (ag.isValid() == false) return null;

            List<MPItem> tasks = new List<MPItem>();
            if (ag.Phy.Inst(TESTPHYS.E.PHY_1M))
                tasks.Add(
                    AddNewTestTxByAG(ItemTopic.TxLE1M, ATM_PHY.LE_1M)
                    );
            if (ag.Phy.Inst(TESTPHYS.E.PHY_2M))
                tasks.Add(
                    AddNewTestTxByAG(ItemTopic.TxLE2M, ATM_PHY.LE_2M)
                    );

            return tasks.Count > 0 ? tasks.ToArray() : null;
        }

        /// <summary>
        /// Tx counterpart of AddNewTestRxByAG. The limits also depend on st_others, and Param has
        /// null at index 2, so running_txtest reads the limits at 3 and 4 and the pass flags at 5.
        /// </summary>
        private MPItem AddNewTestTxByAG(ItemTopic tp, ATM_PHY phy)
        {
            int log_idx = 0;
            int[] rssi_min;
            int[] rssi_max;
            st_test.AGTxTest.GetCriteria(DevId, st_others, out rssi_min, out rssi_max);
            bool[] passed = new bool[rssi_min.Length];
            MPItem item = new MPItem(DevId, Index, ExecuteSituation.OnlyPass)
            {
                Topic = tp,
                func = new TaskRunningFunction(running_txtest),
                Param = new object[] { new TaskItemReport(CbByItem), phy, null, rssi_min, rssi_max, passed },
                DescCommon = st_test.AGTxTest.TestDescString(st_others, rssi_min, rssi_max)
            };
            item.LogTopic = new string[MAX_COUNT_OF_RF_CHANNELS * 4];
            for (int i = 0; i < MAX_COUNT_OF_RF_CHANNELS; i++)
            {
                item.LogTopic[log_idx++] = AttributeUtils.GetDescription(item.Topic) + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER_Result";
                item.LogTopic[log_idx++] = AttributeUtils.GetDescription(item.Topic) + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER";
                item.LogTopic[log_idx++] = AttributeUtils.GetDescription(item.Topic) + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI_Result";
                item.LogTopic[log_idx++] = AttributeUtils.GetDescription(item.Topic) + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI";
            }
            return item;
        }
        public class TxGuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "AGTxTest");
                MPSetting.Inst.test.AGTxTest.IsTest = false;
            }
        }

        /// <summary>
        /// Builds the crystal-trim step. The description names where the cap goes afterwards, with
        /// OTP taking precedence over the MP region. Param[1] is the channel computed from
        /// BLE_CHANNEL_COUNTS, cast to uint because running_xtalcal unboxes it as uint.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.CrystalTrim, typeof(CrystalTrimGuiOptionHider))]
        MPItem[] RearrangeXtalCalibration()
        {
            if (st_test.XtalCal.IsTest == false) return null;

            String finalActionDescription = "Not restore";
            if (st_storage.calibration.IsWriteCapToOtp)
                finalActionDescription = ", Restore to Otp";
            else
            if (st_storage.calibration.IsWriteCapToMpregion)
                finalActionDescription = ", Restore to MP region";

            return new MPItem[1]
                   {
                       new MPItem(this.DevId, Index, ExecuteSituation.OnlyPass)
                        {
                            Topic = ItemTopic.XtalCalibration,
                            LogTopic = new string[]{ AttributeUtils.GetDescription(ItemTopic.XtalCalibration), AttributeUtils.GetDescription(ItemTopic.XtalCalibration) + "_Value"},
                            func = new TaskRunningFunction(running_xtalcal),
                            Param = new object[] { new TaskItemReport(CbByItem), (uint)((Index * 5) % BLE_CHANNEL_COUNTS) },
                            DescCommon = AttributeUtils.GetDescription(st_test.XtalCal.Gain) + String.Format(", {0} PPM,", st_test.XtalCal.FreThr) + finalActionDescription
                        }
                   };
        }
        public class CrystalTrimGuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "XtalCal");
                MPSetting.Inst.test.XtalCal.IsTest = false;
            }
        }

        /// <summary>
        /// Reads the count limits and the expected count from the PV settings. running_pvtest
        /// unboxes the first two as ushort, so they are stored here as ushort.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.PV, typeof(PVGuiOptionHider))]
        MPItem[] RearrangeTestPV(MPStTest test)
        {
            TestPV pv = test.PVTest;
            if (pv == null || pv.IsTest == false) return null;
            if (pv.isValid() == false) return null;

            ushort countLowerLimitValue = 0;
            ushort countUpperLimitValue = 0;
            ushort expectedCounts = 0;

            st_test.PVTest.GetCriteria(out countLowerLimitValue, out countUpperLimitValue, out expectedCounts);

            return new MPItem[1]
                    {
                        new MPItem(this.DevId, Index, ExecuteSituation.OnlyPass)
                        {
                            Topic = ItemTopic.ParallelStorageWork,
                            LogTopic = new string[] { AttributeUtils.GetDescription(ItemTopic.ParallelStorageWork), AttributeUtils.GetDescription(ItemTopic.ParallelStorageWork) + "_Value" },
                            func = new TaskRunningFunction(running_pvtest),
                            Param = new object[] { new TaskItemReport(CbByItem), countLowerLimitValue, countUpperLimitValue, expectedCounts },
                            DescCommon = st_test.PVTest.TestDescString(countLowerLimitValue, countUpperLimitValue, expectedCounts)
                        }
                    };
        }
        public class PVGuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "PVTest");
                MPSetting.Inst.test.PVTest.IsTest = false;
            }
        }

        /// <summary>
        /// Builds one gyro step with nine columns: overall result at 0, three self-test result/data
        /// pairs at 1..6 and the offset pair at 7..8, matching the indexes running_gyrotest writes.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.Gyro, typeof(GyroGuiOptionHider))]
        MPItem[] RearrangeTestGyro(MPStTest test)
        {
            TestGyro tg = test.GyroTest;
            if (tg == null || tg.IsTest == false) return null;
            if (tg.isValid() == false) return null;

            bool selfTest = false;
            bool calibrationTest = false;

            st_test.GyroTest.GetCriteria(out selfTest, out calibrationTest);

            return new MPItem[]
                    {
                        new MPItem(DevId, Index, ExecuteSituation.OnlyPass)
                        {
                            Topic = ItemTopic.GyroTest,
                            func = new TaskRunningFunction(running_gyrotest),
                            Param = new object[] { new TaskItemReport(CbByItem), selfTest, calibrationTest },
                            DescCommon = st_test.GyroTest.TestDescString(selfTest, calibrationTest),
                            LogTopic = new string[9] 
                            {
                                AttributeUtils.GetDescription(ItemTopic.GyroTest) + "_Overall_Result",
                                AttributeUtils.GetDescription(ItemTopic.GyroTest) + "_Self_Test_ACC_Result",
                                AttributeUtils.GetDescription(ItemTopic.GyroTest) + "_Self_Test_ACC",
                                AttributeUtils.GetDescription(ItemTopic.GyroTest) + "_Self_Test_FIFO_Result",
                                AttributeUtils.GetDescription(ItemTopic.GyroTest) + "_Self_Test_FIFO",
                                AttributeUtils.GetDescription(ItemTopic.GyroTest) + "_Self_Test_GYRO_Result",
                                AttributeUtils.GetDescription(ItemTopic.GyroTest) + "_Self_Test_GYRO",
                                AttributeUtils.GetDescription(ItemTopic.GyroTest) + "_Gyro_Offset_Result",
                                AttributeUtils.GetDescription(ItemTopic.GyroTest) + "_Gyro_Offset"
                            }
                        }
                    };
        }
        public class GyroGuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "GyroTest");
                MPSetting.Inst.test.GyroTest.IsTest = false;
            }
        }

        /// <summary>
        /// Builds one temperature calibration step with a result column and a value column.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.TemperatureCalibration, typeof(TempCaliGuiOptionHider))]
        MPItem[] RearrangeTemperatureCali(MPStTest test)
        {
            if (test.TemperatureCali.IsTest == false) return null;

            return new MPItem[1] 
                    {
                        new MPItem(DevId, Index, ExecuteSituation.OnlyPass)
                        {
                            Topic = ItemTopic.TemperatureCali,
                            LogTopic = new string[] {AttributeUtils.GetDescription(ItemTopic.TemperatureCali), AttributeUtils.GetDescription(ItemTopic.TemperatureCali) + "_Value"},
                            func = new TaskRunningFunction(running_temperature_cali),
                            Param = new object[] { new TaskItemReport(CbByItem) },
                            DescCommon = st_test.TemperatureCali.TestDescString()
                        }
                    }; 

        }
        public class TempCaliGuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "TemperatureCali");
                MPSetting.Inst.test.TemperatureCali.IsTest = false;
            }
        }

        /// <summary>
        /// Builds two steps. The wait step has ExecuteSituation.Always, so a device that already
        /// failed still registers with the group wait together with its failure flag; the measuring
        /// step is OnlyPass. VBAT_ON is true only when the hardware-reset setting has its default
        /// value. running_currenttest_wait reads Param[1..4] by position.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.CurrentTest, typeof(CurrentTestGuiOptionHider))]
        MPItem[] RearrangeTestCurrent(MPStTest test, MPStOthers others)
        {

            if (false == is_support_current_test()) return null;
            TestCurrent tc = test.CurrentTest;
            if (tc == null || tc.IsTest == false)  return null;

            if (tc.isValid() == false) return null;

            bool VBAT_ON = true;
            if (others._hw_reset_setting != default(HWResetCtrl))
                VBAT_ON = false;

            bool RstBefTest = others._swd_wakeup_setting;

            float ItCriteria = 0;
            float IuCriteria = 0;
            int MeasurementRangeType = 0;
            int AutoMeasureInterval = 0; 
            int Timeout = 0;
            string MeterIO = "";
            float MeasureRange = 0;
            float Resolution = 0;
            Boolean isSettingStability = true;
            st_test.CurrentTest.GetCriteria(out ItCriteria, out IuCriteria, out MeasurementRangeType, out AutoMeasureInterval, out MeterIO, out MeasureRange, out Resolution, out isSettingStability, out Timeout);

            MPItem wait_task = new MPItem(DevId, Index, ExecuteSituation.Always)
            {
                Topic = ItemTopic.TestCurrentWait,
                LogTopic = null,
                func = new TaskRunningFunction(running_currenttest_wait),
                Param = new object[] { new TaskItemReport(CbByItem), isSettingStability, VBAT_ON, RstBefTest, Timeout },
                DescCommon = "Wait all device execute complete"
            };

            MPItem[] result =
            {
                wait_task,
                new MPItem(DevId, Index, ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.TestCurrent,
                    LogTopic = new string[] { AttributeUtils.GetDescription(ItemTopic.TestCurrent), AttributeUtils.GetDescription(ItemTopic.TestCurrent) + "_Value" },
                    func = new TaskRunningFunction(running_currenttest),
                    Param = new object[] { new TaskItemReport(CbByItem), ItCriteria, IuCriteria, MeasurementRangeType, AutoMeasureInterval, MeterIO, MeasureRange, Resolution, Timeout },
                    DescCommon = st_test.CurrentTest.TestDescString(ItCriteria, IuCriteria, MeasurementRangeType, AutoMeasureInterval, MeterIO, MeasureRange, Resolution, isSettingStability, Timeout)
                }
            };
            return result;
        }
        public class CurrentTestGuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "CurrentTest");
                MPSetting.Inst.test.CurrentTest.IsTest = false;
            }
        }

        [MpGuiTaskRunning(GuiTestItemName.Check32kCrystal)]
        public InnerErrorContext running_check_32k_crystal(MPItem ti)
        {
            // Runs the 32 kHz crystal check on the DUT; the single column is pass or fail.
            DTrace("call PrisaRen32kCrystalTest");
            bool ret;
            ret = AtmMeasure.PrisaRen32kCrystalTest(DevId);
            ti.LogResult = new string[] { ret ? "pass" : "fail" };
            if (false == ret)
            {
                return InnerErrorContext.create_inner_error_context(1);
            }
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRunning(GuiTestItemName.WakeUpRx)]
        public InnerErrorContext running_wurx_test(MPItem ti)
        {
            // Up to three attempts of reset, send and count. Each failed attempt overwrites column
            // 0 with its reason, so after three failures the column and the error message carry
            // the last attempt's reason. A pass writes "OK" instead.
            ti.LogResult = new string[] { "" };
            String fail_msg = "";
            for (int retry_time = 0; retry_time < 3; retry_time++)
            {
                if (retry_time != 0)
                {
                    DDebug($"Retry WuRx: {retry_time}");
                }
                bool result = wurx_test_once(ref ti, ref fail_msg);
                if (result == true)
                {
                    ti.LogResult[0] = "OK";
                    return InnerErrorContext.PASS(null);
                }
            }
            return InnerErrorContext.create_inner_error_context(1, new ErrorContextVariable() { { "fail_msg", fail_msg } });
        }

        bool wurx_test_once(ref MPItem ti, ref string report_string)
        {
            // One wake-up receive check: clear the DUT's receive count, send a wake-up packet from
            // the tester side, then check the count. The sender is APTP_AG when the board reports
            // itself as ATMAPT, found by querying the board rather than from boardtype. The first
            // failing call sets the reason and returns false.
            DTrace("call AtmWuRxResetRx");
            bool result = AtmMeasure.AtmWuRxResetRx(DevId, ATM_ROLE.DUT);
            if (!result)
            {
                report_string = "Reset Rx count failed!";
                ti.LogResult[0] = report_string;
                return false;
            }

            DTrace("call AtmWuRxSendTxPacket");
            ATM_ROLE send_role = ATM_ROLE.AG;
            if (AtmMeasure.PrisaRenBoardCheckType(DevId) == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT)
            {
                send_role = ATM_ROLE.APTP_AG;
            }
            result = AtmMeasure.AtmWuRxSendTxPacket(DevId, send_role);
            if (!result)
            {
                report_string = "Send wake up packet failed!";
                ti.LogResult[0] = report_string;
                return false;
            }

            DTrace("call AtmWuRxCheckRxCount");
            result = AtmMeasure.AtmWuRxCheckRxCount(DevId, ATM_ROLE.DUT, 0, 0);
            if (!result)
            {
                report_string = "Check packet failed!";
                ti.LogResult[0] = report_string;
                return false;
            }
            return true;
        }

        [MpGuiTaskRunning(GuiTestItemName.Rx)]
        public InnerErrorContext running_rxtest(MPItem ti)
        {
            // Unpacks the Rx step's parameters and logs both limit arrays. On the first attempt
            // (failcount 0) the pass flags are cleared and fresh columns allocated; on a retry
            // both are kept, so channels that passed are skipped and their columns keep the
            // earlier values.
            ATM_PHY phy = (ATM_PHY)ti.Param[1];
            int[] rssi_min = (int[])ti.Param[2];
            String rssistr = "";
            foreach (int tmpval in rssi_min)
                rssistr += " " + tmpval.ToString();
            DTrace("Rssi min:" + rssistr);

            int[] rssi_max = (int[])ti.Param[3];
            String rssi_maxstr = "";
            foreach (int tmpval in rssi_max)
                rssi_maxstr += " " + tmpval.ToString();
            DTrace("Rssi min:" + rssi_maxstr);

            bool[] passed = (bool[])ti.Param[4];

            if (failcount == 0)
            {
                Array.Clear(passed, 0, passed.Length);
                ti.LogResult = new String[ti.LogTopic.Length];
            }
            DTrace("Call running_test_rx");
            return running_test_rx(ti, phy, rssi_min, rssi_max, passed);
        }

        [MpGuiTaskRunning(GuiTestItemName.TestFwFunctionWork)]
        public InnerErrorContext running_test_adv(MPItem ti)
        {
            // Advertising check. It sets the AG timeout from Param[1], which must be boxed as
            // ushort or the unboxing throws, then asks the fixture to see the DUT advertise with
            // the address in reversed byte order.
            ti.LogResult = new String[] { "fail" };
            ushort targetValue = (ushort)ti.Param[1];
            DTrace("Call PrisaRenMiscAgToutSet");
            AtmMeasure.PrisaRenMiscAgToutSet(DevId, (uint)targetValue);
            DTrace("Call PrisaRenAptAdvTest");
            bool result = AtmMeasure.PrisaRenAptAdvTest(DevId, ReverseBdaddr(shared_context.bd_address));
            if (result == false)
            {
                return InnerErrorContext.create_inner_error_context(1);
            }
            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRunning(GuiTestItemName.TestFwFunctionWork)]
        public InnerErrorContext running_test_conn(MPItem ti)
        {
            // Connection check with the same setup as running_test_adv, failing with code 2.
            ti.LogResult = new String[] { "fail" };
            ushort targetValue = (ushort)ti.Param[1];
            var start_time = DateTime.Now;
            DTrace("Call PrisaRenMiscAgToutSet");
            AtmMeasure.PrisaRenMiscAgToutSet(DevId, (uint)targetValue);
            DTrace("Call PrisaRenAptConnTest");
            bool result = AtmMeasure.PrisaRenAptConnTest(DevId, ReverseBdaddr(shared_context.bd_address));
            var end_time = DateTime.Now;
            // Ticks are 100 ns, so ticks / 10 logs microseconds: 2.5 s is 25,000,000 ticks and
            // logs 2500000.
            DDebug($"{(end_time.Ticks - start_time.Ticks)/10} used.");
            if (false == result)
            {
                return InnerErrorContext.create_inner_error_context(2);
            }
            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRunning(GuiTestItemName.Tx)]
        public InnerErrorContext running_txtest(MPItem ti)
        {
            // Tx counterpart of running_rxtest, with the limits at Param[3] and Param[4] and the
            // pass flags at Param[5].
            ATM_PHY phy = (ATM_PHY)ti.Param[1];

            int[] rssi_min = (int[])ti.Param[3];
            String rssistr = "";
            foreach (int tmpval in rssi_min)
                rssistr += " " + tmpval.ToString();
            DTrace("Rssi min:" + rssistr);

            int[] rssi_max = (int[])ti.Param[4];
            String rssi_maxstr = "";
            foreach (int tmpval in rssi_max)
                rssi_maxstr += " " + tmpval.ToString();
            DTrace("Rssi min:" + rssi_maxstr);

            bool[] passed = (bool[])ti.Param[5];

            if (failcount == 0)
            {
                Array.Clear(passed, 0, passed.Length);
                ti.LogResult = new String[ti.LogTopic.Length];
            }
            DTrace("Call running_test_tx");
            return running_test_tx(ref ti, phy, rssi_min, rssi_max, passed);
        }

        private InnerErrorContext running_test_rx(MPItem ti, ATM_PHY phy, int[] rssi_min, int[] rssi_max, bool[] passed)
        {
            // Works per channel slot. It skips slots that are not enabled or already passed,
            // presets the four columns to fail/XX, takes the fixture permission on ATMAPT (waiting
            // up to 40000), runs a PER test with AG sending and DUT receiving, then judges PER and
            // median RSSI. The first failing slot returns at once, leaving later slots for a
            // retry.
            DTrace("Start");
            TestRxByAG ag = st_test.AGRxTest;
            uint tx_count = 0;
            ushort rx_count = 0;
            // Buffer of 32 RSSI samples per test; its length goes to the fixture call as the
            // sample count.
            sbyte[] rssi = new sbyte[32];
            for (int i = 0; i < MAX_COUNT_OF_RF_CHANNELS; i++)
            {
                if (!ag.MultiChannels.is_ch_test[i])
                {
                    DTrace($"Ignore {ag.MultiChannels.channel[ti.Colidx][i]}");
                    continue;
                }
                uint ch = (uint)ag.MultiChannels.channel[ti.Colidx][i];
                string ch_desc = String.Format("{0}, CH{1:D2}", phy, ch);
                // A slot that passed on an earlier attempt keeps its columns and is not tested
                // again.
                if (passed[i])
                {
                    DTrace(ch_desc + " has passed");
                    continue;
                }
                int log_idx = i * 4;
                ti.LogResult[log_idx] = "fail";
                ti.LogResult[log_idx + 1] = "XX";
                ti.LogResult[log_idx + 2] = "fail";
                ti.LogResult[log_idx + 3] = "XX";
                DDebug("RX Setting: " + ch_desc + " Power:" + AttributeUtils.GetDescription(ag.Gain) + ", " + AttributeUtils.GetDescription(ag.Gain));
                string msg = "DUT:RX, " + ch_desc;
                DInfo("RX Setting: " + ch_desc + " Power:" + AttributeUtils.GetDescription(ag.Gain));

                // On ATMAPT fixtures the tester role is APTP_AG, guarded by SequenceCtrlMgr's
                // permission. The permission is held only around the PER call and released before
                // the result is judged.
                ATM_ROLE ag_role = boardtype == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT ? ATM_ROLE.APTP_AG : ATM_ROLE.AG;
                if (ag_role == ATM_ROLE.APTP_AG)
                {
                    if (false == SequenceCtrlMgr.Inst[SequenceType.APTP_AG].wait_permission(DevId, 40000))
                    {
                        return InnerErrorContext.create_inner_error_context(1);
                    }
                }
                var subrun = subrunning_per_test(ag_role, ATM_ROLE.DUT, ch, phy, (byte)ag.Gain, ag.PacketType, ag.PacketLength, (uint)ag.TestTime, ref tx_count, ref rx_count, ref rssi);
                if (ag_role == ATM_ROLE.APTP_AG)
                {
                    SequenceCtrlMgr.Inst[SequenceType.APTP_AG].release_permission();
                }
                if (subrun.is_fail)
                {
                    DError(msg);
                    return subrun;
                }

                // PER as a fraction: 1000 sent and 990 received give 0.01, shown as a percentage
                // by {0:P}. With nothing sent, PER counts as 1, so the check fails instead of
                // dividing by zero.
                double per = tx_count != 0 ? 1 - (double)rx_count / tx_count : 1;

                List<sbyte> valid_rssi = new List<sbyte>();
                // Zero entries are dropped as empty samples before the median is taken; with no
                // non-zero sample the step fails with code 6.
                for (int k = 0; k < rssi.Length; k++)
                {
                    if (rssi[k] != 0) valid_rssi.Add(rssi[k]);
                }
                if (valid_rssi.Count == 0)
                {
                    return InnerErrorContext.create_inner_error_context(6);
                }
                DTrace("Sort rssi");
                valid_rssi.Sort();
                string rssi_str = "";
                foreach (sbyte r in rssi)
                {
                    rssi_str += r.ToString() + " ";
                }
                DTrace("RSSI: " + rssi_str);
                // Median of the sorted samples at index Count / 2: the five values -60, -58, -57,
                // -55, -50 give -57, and with four values the upper of the two middle ones is
                // taken.
                int median_rssi = valid_rssi[valid_rssi.Count / 2];
                msg += ", PER=" + String.Format("{0}/{1}({2:P}), ", tx_count - rx_count, tx_count, per) + String.Format("DUT RSSI({0})", median_rssi);
                ti.LogResult[log_idx + 1] = String.Format("{0:P}", per);
                ti.LogResult[log_idx + 3] = String.Format("{0}", median_rssi);

                ErrorCodeRfTest err = ErrorCodeRfTest.SUCCESS;
                // PER is compared in percent, so 0.01 becomes 1 and fails only when above
                // PerTolerance. The PER and RSSI columns are judged separately, and when both fail
                // the RSSI error code replaces the PER one.
                if (per * 100 > ag.PerTolerance)
                {
                    msg += ", PER too high.";
                    err = ErrorCodeRfTest.PER_TOO_HIGH;
                }
                else
                {
                    ti.LogResult[log_idx] = "pass";
                }
                if (median_rssi < rssi_min[i])
                {
                    msg += ", RSSI too low.";
                    err = ErrorCodeRfTest.RSSI_IS_TOO_LOW;
                }
                else if (median_rssi > rssi_max[i])
                {
                    msg += ", RSSI too high.";
                    err = ErrorCodeRfTest.RSSI_IS_TOO_HIGH;
                }
                else
                {
                    ti.LogResult[log_idx + 2] = "pass";
                }
                if (err != ErrorCodeRfTest.SUCCESS)
                {
                    DError(msg);
                    return InnerErrorContext.create_inner_error_context((int)err);
                }
                DInfo(msg);
                passed[i] = true;
            }
            return InnerErrorContext.PASS(null);
        }

        private InnerErrorContext subrunning_per_test(ATM_ROLE tx_role, ATM_ROLE rx_role, uint ch, ATM_PHY phy, byte gain, ATM_PKTTYPE packet_type, ushort packet_length, uint duration_ms, ref uint TXCNT, ref ushort RXCNT, ref sbyte[] RSSI)
        {
            // Common PER sequence for Rx and Tx: reset the receiving side, then the sending side,
            // set the sender's gain, then let the fixture count packets and collect RSSI. Error
            // codes 2..5 tell which of those four calls failed.
            DTrace("Call PrisaRenBoardReset");
            bool r = AtmMeasure.PrisaRenBoardReset(DevId, rx_role);
            if (r == false)
            {
                return InnerErrorContext.create_inner_error_context(2);
            }
            r = AtmMeasure.PrisaRenBoardReset(DevId, tx_role);
            if (r == false)
            {
                return InnerErrorContext.create_inner_error_context(3);
            }
            DTrace("Call PrisaRenUnitRfTxGainSet");
            r = AtmMeasure.PrisaRenUnitRfTxGainSet(DevId, tx_role, gain);
            if (r == false)
            {
                return InnerErrorContext.create_inner_error_context(4);
            }
            DTrace("Call PrisaRenAptPerTest");
            r = AtmMeasure.PrisaRenAptPerTest(DevId, tx_role, rx_role, phy, ch, packet_type, packet_length, duration_ms, ref TXCNT, ref RXCNT, RSSI, (uint)RSSI.Length);
            if (r == false)
            {
                return InnerErrorContext.create_inner_error_context(5);
            }
            return InnerErrorContext.PASS(null);
        }

        private InnerErrorContext running_test_tx(ref MPItem ti, ATM_PHY phy, int[] rssi_min, int[] rssi_max, bool[] passed)
        {
            // Tx counterpart of running_test_rx, with the DUT sending. The PER columns are filled
            // and judged only when enable_tx_per_test is on; otherwise they stay as running_txtest
            // allocated them and only RSSI decides. The RSSI line is logged before the verdict,
            // and a passing slot is not logged again.
            DTrace("Start");
            TestTxByAG ag = st_test.AGTxTest;
            uint tx_count = 0;
            ushort rx_count = 0;
            sbyte[] rssi = new sbyte[32];
            for (int i = 0; i < MAX_COUNT_OF_RF_CHANNELS; i++)
            {
                if (!ag.MultiChannels.is_ch_test[i])
                {
                    DTrace($"Ignore {ag.MultiChannels.channel[ti.Colidx][i]}");
                    continue;
                }
                string msg = "";
                uint ch = (uint)ag.MultiChannels.channel[ti.Colidx][i];
                string ch_desc = String.Format("{0}, CH{1:D2}", phy, ch);
                if (passed[i])
                {
                    DTrace(ch_desc + " has passed");
                    continue;
                }
                int log_idx = i * 4;
                if (GuiXmlSetting.Inst.enable_tx_per_test)
                {
                    ti.LogResult[log_idx] = "fail";
                    ti.LogResult[log_idx + 1] = "XX";
                }
                ti.LogResult[log_idx + 2] = "fail";
                ti.LogResult[log_idx + 3] = "XX";
                msg = "DUT: TX, " + ch_desc;
                DInfo("TX  : " + ch_desc + ", " + AttributeUtils.GetDescription(ag.Gain));

                ATM_ROLE ag_role = boardtype == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT ? ATM_ROLE.APTP_AG : ATM_ROLE.AG;
                if (ag_role == ATM_ROLE.APTP_AG)
                {
                    if (false == SequenceCtrlMgr.Inst[SequenceType.APTP_AG].wait_permission(DevId, 40000))
                    {
                        return InnerErrorContext.create_inner_error_context(1);
                    }
                }
                // Roles are swapped compared with the Rx test: the DUT sends and the tester side
                // receives.
                var subrun = subrunning_per_test(ATM_ROLE.DUT, ag_role, ch, phy, (byte)ag.Gain, ag.PacketType, ag.PacketLength, (uint)ag.TestTime, ref tx_count, ref rx_count, ref rssi);
                if (ag_role == ATM_ROLE.APTP_AG)
                {
                    SequenceCtrlMgr.Inst[SequenceType.APTP_AG].release_permission();
                }
                if (subrun.is_fail)
                {
                    DError(msg);
                    return subrun;
                }

                double per = tx_count != 0 ? 1 - (double)rx_count / tx_count : 1;

                string rssi_str = "";
                List<sbyte> valid_rssi = new List<sbyte>();
                for (int k = 0; k < rssi.Length; k++)
                {
                    if (rssi[k] != 0) valid_rssi.Add(rssi[k]);
                }
                if (valid_rssi.Count == 0)
                {
                    return InnerErrorContext.create_inner_error_context(6);
                }
                DTrace("Sort RSSI");
                valid_rssi.Sort();
                foreach (sbyte r in valid_rssi)
                {
                    rssi_str += r.ToString() + " ";
                }
                DTrace("RSSI: " + rssi_str);
                int median_rssi = valid_rssi[valid_rssi.Count / 2];
                if (GuiXmlSetting.Inst.enable_tx_per_test)
                {
                    msg += String.Format(", PER={0}/{1}({2:P})", tx_count - rx_count, tx_count, per);
                    ti.LogResult[log_idx + 1] = String.Format("{0:P}", per);
                }
                msg += String.Format(", RSSI({0})", median_rssi);
                ti.LogResult[log_idx + 3] = String.Format("{0}", median_rssi);
                DInfo(msg);

                ErrorCodeRfTest err = ErrorCodeRfTest.SUCCESS;
                if (GuiXmlSetting.Inst.enable_tx_per_test)
                {
                    // Same percent comparison as the Rx step, here against PerTolerance.value.
                    if (per * 100 > ag.PerTolerance.value)
                    {
                        msg += ", PER too high.";
                        err = ErrorCodeRfTest.PER_TOO_HIGH;
                    }
                    else
                    {
                        ti.LogResult[log_idx] = "pass";
                    }
                }
                if (median_rssi < rssi_min[i])
                {
                    msg += ", RSSI too low.";
                    err = ErrorCodeRfTest.RSSI_IS_TOO_LOW;
                }
                else if (median_rssi > rssi_max[i])
                {
                    msg += ", RSSI too high.";
                    err = ErrorCodeRfTest.RSSI_IS_TOO_HIGH;
                }
                else
                {
                    ti.LogResult[log_idx + 2] = "pass";
                }
                if (err != ErrorCodeRfTest.SUCCESS)
                {
                    DError(msg);
                    return InnerErrorContext.create_inner_error_context((int)err);
                }
                passed[i] = true;
            }
            return InnerErrorContext.PASS(null);
        }

        /// <summary>
        /// Burn the RAM test code for battery test
        /// </summary>
        private InnerErrorContext burn_atm2_atm3_vbat_test_ram_code(MPItem ti)
        {
            // Loads the battery-test RAM code into the DUT. It needs a known ROM, a path from
            // GetGuiHciCodePath and an existing .BIN file. Column 1 gets the path with the file's
            // CRC32 in hex, and a DUT reset afterwards must succeed or the step fails with code 5.
            DTrace("Start");
            if (RomVersion == ROM_VERSION.ROM_not_CHECK)
            {
                return InnerErrorContext.create_inner_error_context(1);
            }
            AtmMeasure.RamCodeInfo ram_code_info = GetGuiHciCodePath(RomVersion); 
            DDebug("RAM file: " + ram_code_info.path + ", address: " + String.Format("{0}", ram_code_info.program_address));
            DTrace ("Check HCI vendor file exists");
            if (false == File.Exists(ram_code_info.path))
            {
                return InnerErrorContext.create_inner_error_context(2);
            }

            CalcCRC32 calcCRC32 = new CalcCRC32();
            ulong runtime_test_code_checksum_from_host_side = calcCRC32.FileCRC(ram_code_info.path);
            ti.LogResult[1] = ram_code_info.path + "(0x" + runtime_test_code_checksum_from_host_side.ToString("X2") + ")";

            DTrace("Call PrisaRenRamFwProgram");
            bool ret = false;
            // 460800 is sent as 0; any other configured rate is sent unchanged, so 115200 stays
            // 115200.
            uint bdrate = GuiXmlSetting.Inst.baudrate == 460800 ? 0 : GuiXmlSetting.Inst.baudrate;
            var uart_setting = st_test.burn_test_code_atm2.uart_setting;
            byte u_tx = uart_setting.Tx;
            byte u_rx = uart_setting.Rx;
            byte u_cts = uart_setting.Cts;
            byte u_rts = uart_setting.Rts;
            // The pins are sent only when set_uart_pin is on, and the flow-control pins only when
            // hardware flow control is also on; otherwise 0 is sent for them.
            if (false == GuiXmlSetting.Inst.set_uart_pin)
            {
                u_tx = 0;
                u_rx = 0;
                u_cts = 0;
                u_rts = 0;
            }
            if (false == GuiXmlSetting.Inst.uart_hard_flowcontrol)
            {
                u_cts = 0;
                u_rts = 0;
            }
            // Only .BIN RAM code is supported; any other extension fails with code 4, naming the
            // extension.
            switch (Path.GetExtension(ram_code_info.path).ToUpper())
            {
                case ".BIN":
                    ret = AtmMeasure.PrisaRenProgramHciVendorRamToDUT(DevId, ram_code_info, bdrate, u_tx, u_rx, u_cts, u_rts);
                    if (!ret)
                    {
                        return InnerErrorContext.create_inner_error_context(3);
                    }
                    break;
                default:
                    return InnerErrorContext.create_inner_error_context(4, new ErrorContextVariable() { { "ext", Path.GetExtension(ram_code_info.path) } });
            }
            DTrace("Call PrisaRenBoardReset");
            if (false == AtmMeasure.PrisaRenBoardReset(DevId, ATM_ROLE.DUT))
            {
                DWarn("HCI Reset is not work, download ram failed, or please check UART pin setting");
                return InnerErrorContext.create_inner_error_context(5);
            }
            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        private AtmMeasure.RamCodeInfo GetGuiHciCodePath(ROM_VERSION RomVersion)
        {
            // Sydney2_3 takes the path and program address from burn_test_code_atm2, and Paris_B0
            // only the path from burn_test_code. Every other ROM, Sydney2_2 included, throws, so
            // the caller's ROM_not_CHECK check does not cover those cases.
            AtmMeasure.RamCodeInfo info = new AtmMeasure.RamCodeInfo();
            switch (RomVersion)
            {
                case ROM_VERSION.Sydney2_3:
                    info.path = st_test.burn_test_code_atm2.runtime_test_code_path;
                    info.program_address = st_test.burn_test_code_atm2.runtime_program_address;
                    break;
                case ROM_VERSION.Paris_B0:
                    info.path = st_test.burn_test_code.runtime_test_code_path;
                    break;
                default:
                    throw new Exception("please give a valid ROM_VERSION");
            }
            return info;
        }

        [MpGuiTaskRunning(GuiTestItemName.FrequencyOffset)]
        public InnerErrorContext running_fostest(MPItem ti)
        {
            // Frequency-offset step. The channel is the entry of ag.Channels at this step's
            // Colidx. The DUT sends, the measured offset comes back in Hz, and it is also shown in
            // ppm with 2400 Hz per ppm. Columns are result, Hz and ppm.
            ATM_PHY phy = (ATM_PHY)ti.Param[1];
            TestFosByAG ag = (TestFosByAG)ti.Param[2];
            uint ch = ag.Channels[ti.Colidx];
            GAIN gain = ag.Gain;

            ti.LogResult = new string[] { "fail", "XX", "XX" };
            
            ATM_ROLE ag_role = boardtype == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT ? ATM_ROLE.APTP_AG : ATM_ROLE.AG;

            if (ag_role == ATM_ROLE.AG)
            {
                if (false == SequenceCtrlMgr.Inst[SequenceType.APTP_AG].wait_permission(DevId, 40000))
                {
                    return InnerErrorContext.create_inner_error_context(1);
                }
            }
            int fos = 0;
            var subrun = subrunning_fostest(ag_role, ch, (byte)gain, phy, ag.PacketType, ag.PacketLength, ref fos);

            if (ag_role == ATM_ROLE.AG)
            {
                SequenceCtrlMgr.Inst[SequenceType.APTP_AG].release_permission();
            }

            if (subrun.is_fail)
            {
                DError($"DUT: TX, {phy}, CH{ch:D2} fail");
                return subrun;
            }

            // Example: -6000 Hz gives -2.5, written as "-2.5" by the 0.0 format.
            double actualvalue = (double)fos / 2400;
            DDebug(String.Format("ppm={0}", actualvalue));
            ti.LogResult[1] = String.Format("{0}", fos);
            ti.LogResult[2] = String.Format("{0:0.0}", actualvalue);

            // The cast applies to FreThr before the multiplication, so a fractional threshold such
            // as 12.5 becomes 12 and the limit 28800 Hz. The offset's absolute value is compared,
            // so -30000 Hz fails that limit.
            int maxfreq = (int)ag.FreThr * 2400;
            int a_fos = fos >= 0 ? fos : -1 * fos;
            if (a_fos > maxfreq)
            {
                return InnerErrorContext.create_inner_error_context(6, new ErrorContextVariable() { { "ch", ch.ToString() }, { "fos", fos.ToString() }, { "maxfreq", maxfreq.ToString() } });
            }
            DInfo($"CH{ch}, Frequency offset = {fos}Hz, {actualvalue:0.0}ppm");
            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        public InnerErrorContext subrunning_fostest(ATM_ROLE ag_role, uint ch, byte gain, ATM_PHY phy, ATM_PKTTYPE packet_type, uint packet_length, ref int fos)
        {
            // Resets the tester role, then the DUT, sets the DUT's gain and runs the offset
            // measurement with the DUT sending. Codes 2..5 name the failing call, and fos is
            // written only by the last call.
            DTrace("Call PrisaRenBoardReset");

            bool r = AtmMeasure.PrisaRenBoardReset(DevId, ag_role);
            if (r == false)
            {
                return InnerErrorContext.create_inner_error_context(2);
            }
            r = AtmMeasure.PrisaRenBoardReset(DevId, ATM_ROLE.DUT);
            if (r == false)
            {
                return InnerErrorContext.create_inner_error_context(3);
            }
            DDebug(String.Format("Start CH{0}", ch));
            DTrace("Call PrisaRenUnitRfTxGainSet");
            r = AtmMeasure.PrisaRenUnitRfTxGainSet(DevId, ATM_ROLE.DUT, gain);
            if (r == false)
            {
                return InnerErrorContext.create_inner_error_context(4);
            }
            DTrace("Call PrisaRenAptFosTest");
            
            r = AtmMeasure.PrisaRenAptFosTest(DevId, ATM_ROLE.DUT, ag_role, phy, ch, packet_type, packet_length, ref fos);     
            if (r == false)
            {
                return InnerErrorContext.create_inner_error_context(5);
            }
            return InnerErrorContext.PASS(null);
        }


        public void running_IQ_rftesting(object param)
        {

        }

        [MpGuiTaskRunning(GuiTestItemName.SydneyHwOtpConfig)]
        public InnerErrorContext running_otp_hw_cfg(MPItem ti)
        {
            // Programs each selected OTP hardware bit with its own call, in this order: no 32 kHz
            // crystal, ignore the 32 kHz check, disable SWD. The first failing call returns its
            // code, and bits programmed before it are not undone. Column 1 joins the labels
            // without separators, e.g. "No32KDisSwd".
            DTrace("Start");
            bool ret = false;
            ti.LogResult = new string[] { "fail", "XX" };
            if (st_storage.otp.Hwcfg.Inst(MPStStorage_Otp.HwCfg.E.Disable_32K))
            {
                DInfo("Disable 32K Xtal");
                DTrace("Call PrisaRenOtpProgramHwBits BIT_INDEX_OF_NO_32KHZ_XTAL_ON_BOARD");
                ret = AtmMeasure.PrisaRenOtpProgramHwBits(DevId, OTP_HW_BIT_INDEX.BIT_INDEX_OF_NO_32KHZ_XTAL_ON_BOARD);
                if (!ret)
                {
                    return InnerErrorContext.create_inner_error_context(1);
                }
                ti.LogResult[1] += "No32K";
            }
            if (st_storage.otp.Hwcfg.Inst(MPStStorage_Otp.HwCfg.E.Ignore_32K_check))
            {
                DInfo("Ignore 32khz crystal check");
                DTrace("Call PrisaRenOtpProgramHwBits BIT_INDEX_OF_IGNORE_32KHZ_XTAL_CHECK");
                ret = AtmMeasure.PrisaRenOtpProgramHwBits(DevId, OTP_HW_BIT_INDEX.BIT_INDEX_OF_IGNORE_32KHZ_XTAL_CHECK);
                if (!ret)
                {
                    return InnerErrorContext.create_inner_error_context(2);
                }
                ti.LogResult[1] += "Ignore32kCheck";
            }
            if (st_storage.otp.Hwcfg.Inst(MPStStorage_Otp.HwCfg.E.Disable_Swd))
            {
                DTrace("Call PrisaRenOtpProgramHwBits BIT_INDEX_OF_SWD_DISABLE");
                ret = AtmMeasure.PrisaRenOtpProgramHwBits(DevId, OTP_HW_BIT_INDEX.BIT_INDEX_OF_SWD_DISABLE);
                if (!ret)
                {
                    return InnerErrorContext.create_inner_error_context(3);
                }
                ti.LogResult[1] += "DisSwd";
            }
            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRearrange(GuiTestItemName.SydneyHwOtpConfig)]
        MPItem[] RearrangeHwOtpConfig()
        {
            // A step is built only if at least one of the three OTP hardware bits is selected.
            if (false == st_storage.otp.Hwcfg.Inst(MPStStorage_Otp.HwCfg.E.Disable_Swd) &&
                false == st_storage.otp.Hwcfg.Inst(MPStStorage_Otp.HwCfg.E.Disable_32K) &&
                false == st_storage.otp.Hwcfg.Inst(MPStStorage_Otp.HwCfg.E.Ignore_32K_check))
            {
                return null;
            }
            else
            {
                return new MPItem[]
                {
                    new MPItem(DevId, Index, ExecuteSituation.OnlyPass)
                        {
                            Topic = ItemTopic.SetOtpBit,
                            LogTopic = new string[]{"OTPBit", "OTPBit_Value"},
                            func = new TaskRunningFunction(running_otp_hw_cfg),
                            Param = new object[]{new TaskItemReport(CbByItem)}
                        }
                };
            }
        }

        /// <summary>
        /// The setter keeps shared_context.is_fail_occurred true exactly when a failed step is
        /// recorded; jump_to_task and run_final_process read that flag. With no shared_context,
        /// only the field changes.
        /// </summary>
        private MPItem fail_task
        {
            get
            {
                return _fail_task;
            }
            set
            {
                this._fail_task = value;
                if (this.shared_context != null)
                {
                    this.shared_context.is_fail_occurred = this._fail_task != null;
                }
            }
        }

        public void RearrangeTestItem(MPStOthers others, MPStTest test, MPStStorage storage)
        {
            // Rebuilds the list from scratch. The settings fields are set first because
            // PrepareUiInfoAndNvds and the Rearrange methods read them. PrepareUiInfoAndNvds runs
            // before the flow because RearrangeTestFuncByAG needs the address it sets. The init
            // step comes first and the final step last, with the flow's steps between them in
            // GuiSetting order.
            this.Clear();
            added_gui_test_tasks.Clear();
            this.st_storage = storage;
            this.st_others = others;
            this.st_test = test;
            this.PrepareUiInfoAndNvds();
            List<MPItem> mps = new List<MPItem>();
            mps.AddRange(RearrangeInitTesting());
            foreach (GuiTestItemSetting item_setting in GuiSetting.Inst.test_flow)
            {
                MPItem[] items = RearrangeOneTestItem(others, test, storage, item_setting);
                if (items != null && items.Length > 0)
                    mps.AddRange(items);
            }
            mps.AddRange(RearrangeFinalAction());
            // Rowidx equals the list position; the terminate path jumps to the final step by this
            // number.
            for (int i = 0; i < mps.Count; i++)
            {
                mps[i].Rowidx = i;
            }
            this.AddRange(mps);
        }

        private MPItem[] RearrangeOneTestItem(MPStOthers others, MPStTest test, MPStStorage storage, GuiTestItemSetting item_setting)
        {
            // Maps a flow entry to its builder. Names without a case go to the registered task
            // classes, and if that yields null the user sees a message box and the rebuild throws.
            // A disabled registered task yields an empty array, which is not an error.
            MPItem[] mps = null;
            switch (item_setting.name)
            {
                case GuiTestItemName.ReadIcInfor:
                    mps = RearrangeReadIcInfor();
                    break;
                case GuiTestItemName.CrystalTrim:
                    mps = RearrangeXtalCalibration();
                    break;
                case GuiTestItemName.FrequencyOffset:
                    mps = RearrangeTestFosByAG(test);
                    break;
                case GuiTestItemName.Tx:
                    mps = RearrangeTestTxByAG(test);
                    break;
                case GuiTestItemName.Rx:
                    mps = RearrangeTestRxByAG(test);
                    break;
                case GuiTestItemName.Gyro:
                    mps = RearrangeTestGyro(test);
                    break;
                case GuiTestItemName.TemperatureCalibration:
                    mps = RearrangeTemperatureCali(test);
                    break;
                case GuiTestItemName.PV:
                    mps = RearrangeTestPV(test);
                    break;
                case GuiTestItemName.Check32kCrystal:
                    mps = RearrangeCheck32kCrystalTest(test);
                    break;
                case GuiTestItemName.WakeUpRx:
                    mps = RearrangeWuRxTest(test);
                    break;
                case GuiTestItemName.BurnNvmFile:
                    mps = RearrangeProgrammingNvmFile(storage);
                    break;
                case GuiTestItemName.BurnFwNvds:
                    mps = RearrangeProgramming(others, test, storage);
                    break;
                case GuiTestItemName.TestFwFunctionWork:
                    mps = RearrangeTestFuncByAG(test);
                    break;
                case GuiTestItemName.CurrentTest:
                    mps = RearrangeTestCurrent(test, others);
                    break;
                case GuiTestItemName.BurnCalData:
                    mps = RearrangeProgrammingOTP(others, test, storage);
                    break;
                case GuiTestItemName.FixedSydneyBattery:
                    mps = RearrangeVbatTest();
                    break;
                case GuiTestItemName.SydneyHwOtpConfig:
                    mps = RearrangeHwOtpConfig();
                    break;
                default:
                    mps = RearrangeGuiTestTask(item_setting);
                    if (mps == null)
                    {
                        String ErrorMsg = $"Test item \"{item_setting.name.ToString()}\" can't rearrange.";
                        MessageBox.Show(ErrorMsg);
                        throw new Exception(ErrorMsg);
                    }
                    break;
            }
            return mps;
        }

        /// <summary>
        /// First step of every flow; it opens the DUT link and powers the DUT on.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.SetupInit)]
        MPItem[] RearrangeInitTesting()
        {
            return new MPItem[]
            {
                new MPItem(this.DevId, Index, ExecuteSituation.OnlyPass)
                        {
                            Topic = ItemTopic.GeneralInit,
                            LogTopic = new string[]{ AttributeUtils.GetDescription(ItemTopic.GeneralInit)},
                            func = new TaskRunningFunction(running_init_testing),
                            Param = new object[]{new TaskItemReport(CbByItem)}
                        }
            };
        }

        [MpGuiTaskRunning(GuiTestItemName.SetupInit)]
        public InnerErrorContext running_init_testing(MPItem ti)
        {
            // Initialises the DUT link with the configured baud rate and flow control, then powers
            // the DUT on; codes 1 and 2 tell which of the two failed.
            DTrace("Start");

            ti.LogResult = new string[] { "fail" };

            if (!AtmMeasure.PrisaRenBoardInit(DevId, ATM_ROLE.DUT, GuiXmlSetting.Inst.baudrate, GuiXmlSetting.Inst.uart_hard_flowcontrol)) return InnerErrorContext.create_inner_error_context(1);

            // Hard Reset
            if (!power_on_dut()) return InnerErrorContext.create_inner_error_context(2);
            ti.LogResult = new string[] { "pass" };
            return InnerErrorContext.PASS(null);
        }

        /// <summary>
        /// Last step of every flow. ExecuteSituation.Always lets it run after a failure, and the
        /// terminate path finds it by its GeneralTestFinished topic.
        /// </summary>
        [MpGuiTaskRearrange(GuiTestItemName.TestFinishedSetup)]
        MPItem[] RearrangeFinalAction()
        {
            return new MPItem[]
            {
                new MPItem(this.DevId, Index, ExecuteSituation.Always)
                        {
                            Topic = ItemTopic.GeneralTestFinished,
                            LogTopic = new string[]{ AttributeUtils.GetDescription(ItemTopic.GeneralTestFinished)},
                            func = new TaskRunningFunction(running_final_action),
                            Param = new object[]{new TaskItemReport(CbByItem)}
                        }
            };
        }

        [MpGuiTaskRunning(GuiTestItemName.TestFinishedSetup)]
        InnerErrorContext running_final_action(MPItem ti)
        {
            // Powers the DUT off and stops the board; a stop failure names the board id.
            DTrace("Start");
            ti.LogResult = new String[] { "fail" };
            if (!power_off_dut())
            {
                return InnerErrorContext.create_inner_error_context(1);
            }
            if (!AtmMeasure.PrisaRenBoardStop(DevId))
            {
                return InnerErrorContext.create_inner_error_context(2, new ErrorContextVariable() { { "dev_id", DevId.ToString() } });
            }
            ti.LogResult = new String[] { "pass" };
            return InnerErrorContext.PASS(null);
        }

        public void reset_shared_context()
        {
            // Used by Prepare before update_runtime_setting runs.
            this.shared_context.reset_shared_context();
        }

        void update_runtime_setting()
        {
            // Copies this device's identity into runtime_settings for class-based tasks. The
            // serial number is BarText only when the start option is the serial-number one, and
            // empty otherwise. The address and its source are copied only when an address exists,
            // so otherwise the earlier values stay.
            this.runtime_settings.device.device_id = this.DevId;
            this.runtime_settings.device.com_port = com_port;
            this.runtime_settings.device.sn = st_others.gui.Startopt.IsSn() ? BarText : "";
            this.runtime_settings.device.barcode_text = BarText;
            if (shared_context.bd_address != null)
            {
                this.runtime_settings.device.current_BD_address = shared_context.bd_address;
                this.runtime_settings.BD_address_from = GetInforMethod.BY_UI;
            }
            this.runtime_settings.test_flow_start_time = this.TestStart;
        }

        public DateTime TestStart;

        public bool Prepare(bool is_retry_fail_device, DateTime start_time)
        {
            // Readies one run. The shared context and runtime settings are reset first. In
            // retry-of-failed mode, a device whose last run passed then returns true with
            // reporting off and nothing else reset. Otherwise the flags and fail count are
            // cleared, an .ATM firmware file decides use_zephyr_process, the NVDS data is rebuilt,
            // the CSV columns are cleared, every step becomes ready and listeners get
            // StatusChangedAll. It returns false only when st_others is missing.
            TestStart = start_time;
            reset_shared_context();
            update_runtime_setting();
            if (is_retry_fail_device && false == is_last_testing_fail)
            {
                is_need_report = false;
                return true;
            }
            DInfo("============================= New testing start at " + start_time.ToString("yyyy/MM/dd HH:mm:ss") + " ==========================");
            ReportStatus(ItemCollectionStatus.NonStarted, null);
            is_pass_by_terminate = false;
            is_need_report = true;
            failcount = 0;
            this.fail_task = null;

            if (this.st_others == null)
            {
                MPLoggerService.Main.Error("MpSettingGlobal is null");
                return false;
            }

            {
                // The Zephyr flag is updated only for an existing .ATM file; other firmware leaves
                // use_zephyr_process as it was.
                string firmwareFile = st_storage.programming.FlashFwPath;
                if (DIMgr.get<SysFunc.File__Exists>().Invoke(firmwareFile))
                {
                    string firmwareExt = Path.GetExtension(firmwareFile).ToUpper();
                    AtmFile af = null;
                    if (firmwareExt == ".ATM")
                    {
                        af = DIMgr.get<CLib>().GetAtmFileInfor(firmwareFile);
                        runtime_settings.use_zephyr_process = af.is_zephyr;
                    }
                }
            }

            PrepareUiInfoAndNvds();
            csv_log.Clear();
            foreach (MPItem mpi in this)
            {
                mpi.Status = ItemStatus.ready;
            }
            OnPropertyChanged("StatusChangedAll");
            return true;
        }

        public void Start(bool is_retry_fail_device)
        {
            // Starts the run that Prepare readied, with the same retry-of-failed skip. Stopwatches
            // and task instances are reset and step 0 is launched through run_task; later steps
            // are chained from CbByItem.
            if (is_retry_fail_device && false == is_last_testing_fail)
            {
                is_need_report = false;
                return;
            }
            ReportStatus(ItemCollectionStatus.Started, null);
            foreach (MPItem mpi in this)
            {
                mpi.sw.Reset();
            }
            reset_all_gui_test_tasks();
            current_task_index = 0;
            DDebug("Start run first task");
            run_task(0);
        }

        private void get_bd_address_from_ui()
        {
            // Random-address mode reuses the address drawn earlier until a pass consumes it.
            // Sequence mode asks for the address belonging to this device's Index each time, marks
            // it as coming from the UI and drops any held random address.
            if (st_storage.FlashNvdsTags.BdaGenType == BDAGENTYPE.BDATYPE_RANDOM)
            {
                if (unused_random_bd_address == null)
                {
                    unused_random_bd_address = st_storage.FlashNvdsTags.AcquireRandomBdaddr();
                }
                shared_context.bd_address = unused_random_bd_address;
            }
            else
            {
                // Index is cast to byte, so values of 256 and above wrap, 300 becoming 44.
                shared_context.bd_address = st_storage.FlashNvdsTags.AcquireSequenceBdaddr((byte)Index);
                shared_context.bd_address_from = GetInforMethod.BY_UI;
                unused_random_bd_address = null;
            }
        }

        void PrepareUiInfoAndNvds()
        {
            // Builds this run's address, name and custom NVDS tags. Address sources in priority
            // order are a BDADDR first barcode, a BDADDR second barcode, the UI setting, and
            // otherwise none. The name comes from DEVNAME barcodes in the same order, else from
            // AcquireName. The tags are merged into a copy of the configured NVDS only when one is
            // configured; otherwise nvds_pending_burn is not touched here.
            List<TLV> addition_nvds = new List<TLV>();

            BarCodeData barcode1 = GenerateNvdsFromBarText1();
            BarCodeData barcode2 = GenerateNvdsFromBarText2();

            if (barcode1 != null && barcode1.tag == NvdsTags.BDADDR)
            {
                shared_context.bd_address = barcode1.get_byte_array();
            }
            else if (barcode2 != null && barcode2.tag == NvdsTags.BDADDR)
            {
                shared_context.bd_address = barcode2.get_byte_array();
            }
            else if (st_storage.FlashNvdsTags.Method == GetInforMethod.BY_UI)
            {
                this.get_bd_address_from_ui();
            }
            else
            {
                shared_context.bd_address = null;
                unused_random_bd_address = null;
            }
            if (shared_context.bd_address != null)
            {
                // The address is written to the NVDS only when is_write_bdaddress_to_nvds is set,
                // but shared_context keeps it either way for later steps.
                if (st_storage.FlashNvdsTags.is_write_bdaddress_to_nvds) addition_nvds.Add(new TLV(NvdsTags.BDADDR, TLV.NOT_LOCKED_ERASED, shared_context.bd_address));
            }

            string nametmp = null;
            if (barcode1 != null && barcode1.tag == NvdsTags.DEVNAME)
            {
                nametmp = barcode1.origin_input;
            }
            else if (barcode2 != null && barcode2.tag == NvdsTags.DEVNAME)
            {
                nametmp = barcode2.origin_input;
            }
            else
            {
                nametmp = st_storage.FlashNvdsTags.AcquireName();
            }

            // A null name adds no DEVNAME tag; the name is stored as UTF-8 bytes.
            if (nametmp != null)
                addition_nvds.Add(new TLV(NvdsTags.DEVNAME, TLV.NOT_LOCKED_ERASED, Encoding.UTF8.GetBytes(nametmp)));

            // GetCurTag also sets CurTagIdx, which the later consume and remand calls use to find
            // this tag; asked again before the run ends, it gives this device the same tag.
            TLV cust_tag_file_tlv = st_storage.FlashNvdsTags.CustomTagFile?.GetCurTag(DevId, out CurTagIdx);
            CurDesc = GenearteUiDesc(nametmp, cust_tag_file_tlv);
            if (cust_tag_file_tlv != null)
                addition_nvds.Add(cust_tag_file_tlv);

            // Barcodes mapped to any other tag become that tag directly, with the value from
            // get_byte_array.
            if (barcode1 != null && barcode1.tag != NvdsTags.BDADDR && barcode1.tag != NvdsTags.DEVNAME) addition_nvds.Add(new TLV(barcode1.tag, TLV.NOT_LOCKED_ERASED, barcode1.get_byte_array()));
            if (barcode2 != null && barcode2.tag != NvdsTags.BDADDR && barcode2.tag != NvdsTags.DEVNAME) addition_nvds.Add(new TLV(barcode2.tag, TLV.NOT_LOCKED_ERASED, barcode2.get_byte_array()));

            if (st_storage.programming.FlashNvdsBin != null)
            {
                this.shared_context.nvds_pending_burn = GenearteCustomizationNvds(addition_nvds);
            }
        }

        private BarCodeData GenerateNvdsFromBarText1()
        {
            // Turns BarText into a tag only when the start option is a tag type and the text is
            // not empty; the tag number comes from the option.
            MPStOthers_Gui.StartOption start_option = st_others.gui.Startopt;
            if (!start_option.IsTag() || string.IsNullOrEmpty(BarText))
            {
                return null;
            }
            return new BarCodeData() { tag = (NvdsTags)start_option.GetTagTag(), origin_input = BarText };
        }

        private BarCodeData GenerateNvdsFromBarText2()
        {
            MPStOthers_Gui.SecondInput second_input = st_others.gui.Secondinput;
            if (!second_input.IsTag() || string.IsNullOrEmpty(Bar2Text))
            {
                return null;
            }
            return new BarCodeData() { tag = (NvdsTags)second_input.GetTagTag(), origin_input = Bar2Text };
        }

        private void reset_all_gui_test_tasks()
        {
            // Null entries in the list are skipped.
            foreach (var task in added_gui_test_tasks)
            {
                if (task != null)
                {
                    task.reset_task();
                }
            }
        }

        public void running_class_base_task(object param)
        {
            // Entry point run_task hands to MPThread for class-based steps; param is the step's
            // index, and Param[1] holds the task instance. Column storage is sized to LogTopic so
            // process_csv_log finds equal counts. The result's message is resolved, with the
            // function where the error arose appended, and the outcome goes to CbByItem at 100 %.
            int taskidx = (int)param;
            MPItem ti = this[taskidx];
            TaskItemReport cb = ti.Param[0] as TaskItemReport;
            ForMPItemCollectionTask task_ins = ti.Param[1] as ForMPItemCollectionTask;

            // Reports running at 0 % before the work starts.
            cb(ref ti, 0, ItemStatus.running, "started");

            ti.LogResult = new String[ti.LogTopic.Length];

            // The task gets the same shared_context the function-based steps use before its
            // runners are initialised and it runs.
            task_ins.set_shared_context(this.shared_context);
            task_ins.init_runtime_runners();
            var x = task_ins.run_for_MPItemCollection(runtime_settings);
            string msg = DIMgr.get<ErrorMessageResolver>().get_message(x);
            if (msg == null) msg = "";
            if (x.error_occur_function != "")
            {
                msg += " in " + x.error_occur_function;
            }
            // A passed task that answers Terminate reports terminate, which stops the following items.
            if (x.is_pass && task_ins.next_action() == NextActionOfTask.Terminate)
            {
                cb(ref ti, 100, ItemStatus.terminate, ti.TopicOnTestPage + " success, and terminate following test.");
                return;
            }
            cb(ref ti, 100, x.is_pass ? ItemStatus.pass : ItemStatus.fail, msg);
        }

        private MPItem[] RearrangeGuiTestTask(GuiTestItemSetting item_setting)
        {
            // Builds a step for a registered task class. Unknown names and missing enable checks
            // return null, which the caller treats as an error, while a disabled or unneeded task
            // returns an empty array. For ExternalProcess, the enable check, topic and columns
            // come from the flow entry's index.
            MpTaskDefinition task_definition = DIMgr.get<MpTaskRegistry>().get_info(item_setting.name);
            if (task_definition == null) return null;

            DeleCheckEnable dele_check_enable = task_definition.dele_check_enable;
            ItemTopic task_topic = task_definition.topic;
            string[] log_topics = task_definition.log_topics;
            if (item_setting.name == GuiTestItemName.ExternalProcess)
            {
                int ext_proc_index = item_setting.external_task_index;
                dele_check_enable = () => { return MPSetting.Inst.test.ExtProc[ext_proc_index].IsTest; };
                // The topic is offset from External1 by the index. Columns are the topic text, the
                // topic text plus "_ExitCode", then the entry's own columns: "Flash" with ["A"]
                // gives "Flash", "Flash_ExitCode", "A".
                task_topic = (ItemTopic)((int)ItemTopic.External1 + ext_proc_index);

                String base_topic = task_topic.GetDescription();
                if (item_setting.topic != "")
                {
                    base_topic = item_setting.topic;
                }
                var topics = item_setting.log_topics != null ? item_setting.log_topics.ToList() : new List<String>();
                topics.Insert(0, base_topic);
                topics.Insert(1, base_topic + "_ExitCode");
                log_topics = topics.ToArray();
            }
            if (dele_check_enable == null) return null;
            if (!dele_check_enable()) return new MPItem[0];
            var task_ins = task_definition.task_builder();
            if (task_ins == null)
            {
                throw new Exception(String.Format("{0} can't find ", item_setting.name) + "task_builder, please check");
            }
            if (!task_ins.is_test_item_need_to_add())
            {
                return new MPItem[0];
            }
            if (task_ins is ExternalProcess)
            {
                (task_ins as ExternalProcess).set_index_of_external(item_setting.external_task_index);
            }
            // Registered so Start can reset it and running_check_ic_infor can check it against the
            // chip. The step has no func, so run_task runs it through running_class_base_task.
            added_gui_test_tasks.Add(task_ins);
            var testitem = new MPItem(DevId, Index, ExecuteSituation.OnlyPass)
            {
                Topic = task_topic,
                LogTopic = log_topics,
                RunPageWordsFromSetting = item_setting.topic,
                Param = new object[] { new TaskItemReport(CbByItem), task_ins },
                retry_counts = item_setting.retry_counts
            };
            // The thread timeout comes from the same per-topic table run_task uses.
            task_ins.mp_thread_timeout = TestTimeoutSetting.Inst.mp_item.get_timeout(testitem.TopicOnTestPage);
            task_ins.set_mp_item(testitem);
            task_ins.set_logger(MPLoggerService.Main, MPLoggerService.LOG(this.devidname));
            return new MPItem[] { testitem };
        }

        public void running_function_base_task(object param)
        {
            // Entry point for function-based steps; param is [step index, running function]. The
            // method's name finds the test item, and create_from_inner pairs it with the returned
            // local code before the message lookup. Codes are numbered per test item: under
            // TestFwFunctionWork, running_test_adv returns 1 and running_test_conn returns 2.
            object[] objs = param as object[];
            int taskidx = (int)objs[0];
            TaskRunningFunction task_run_func = objs[1] as TaskRunningFunction;

            MPItem ti = this[taskidx];
            TaskItemReport cb = ti.Param[0] as TaskItemReport;

            string method_name = task_run_func.Method.Name;
            GuiTestItemName test_item_name = DIMgr.get<MpTaskRegistry>().found_test_item_for_running_func(method_name);

            var initial_ret = task_run_func(ti);
            ErrorContext error_context = ErrorContext.create_from_inner(test_item_name, initial_ret);
            string msg = DIMgr.get<ErrorMessageResolver>().get_message(error_context);

            cb(ref ti, 100, initial_ret.is_pass ? ItemStatus.pass : ItemStatus.fail, msg);
        }

        private void CbByItem(ref MPItem item, int progress, ItemStatus sts = ItemStatus.running, string desc = null)
        {
            // Report callback every step receives as Param[0]. It sets progress and, on a status
            // change or any running report, publishes the step through StatusChangeItemOnly. On
            // pass, fail or terminate it stops the stopwatch, stores the columns and picks what
            // runs next.
            if (item.Progress != progress) item.Progress = progress;
            // Running reports are always published again, so repeated progress updates reach
            // listeners even though the status is unchanged.
            if (item.Status != sts || sts == ItemStatus.running)
            {
                item.Status = sts;
                StatusChangeItemOnly = item;
                OnPropertyChanged("StatusChangeItemOnly");
            }
            if (desc != null)
            {
                // The topic is right-aligned in 6 characters and the status in 7: topic "Rx",
                // status pass and text "done" give "    Rx[   pass] done".
                string log_msg = String.Format("{0,6}[{1,7}]", " " + item.TopicOnTestPage, String.Format("{0}", sts)) + " " + desc;
                // Fail and retry go to the device log as errors, and fail also goes to the main
                // log; everything else is device-log info.
                if (sts == ItemStatus.fail || sts == ItemStatus.retry)
                {
                    MPLoggerService.LOG(devidname).Error(log_msg);
                    if (sts == ItemStatus.fail)
                    {
                        MPLoggerService.LOG("main").Error(log_msg);
                    }
                }
                else
                {
                    MPLoggerService.LOG(devidname).Info(log_msg);
                }
            }
            bool is_finished = sts == ItemStatus.pass || sts == ItemStatus.fail || sts == ItemStatus.terminate;
            if (is_finished)
            {
                item.sw.Stop();
                // A column count mismatch turns even a passing step into a failure that enters the
                // retry logic.
                if (!process_csv_log(item))
                {
                    item.Status = ItemStatus.fail;
                    when_task_failure(item);
                }
                else if (sts == ItemStatus.fail)
                {
                    when_task_failure(item);
                }
                else if (sts == ItemStatus.pass)
                {
                    run_next_task();
                }
                else
                {
                    // Terminate is a pass that ends the run early: control jumps straight to the
                    // final step, or the run finishes at once when the list has no final step.
                    is_pass_by_terminate = true;
                    MPItem final_task = null;
                    foreach (MPItem mpi in this)
                    {
                        if (mpi.Topic == ItemTopic.GeneralTestFinished)
                        {
                            final_task = mpi;
                            break;
                        }
                    }
                    if (final_task != null)
                    {
                        DDebug($"Run target task, index #{final_task.Rowidx}");
                        jump_to_task(final_task.Rowidx);
                    }
                    else
                    {
                        run_final_process();
                    }
                }
            }
        }

        private bool process_csv_log(MPItem item)
        {
            // Copies the step's columns into csv_log. Null arrays count as length 0, so a step
            // with neither columns nor results passes. A topic already present is overwritten, so
            // the later step's value wins.
            if ((item.LogResult?.Length ?? 0) != (item.LogTopic?.Length ?? 0))
            {
                MPLoggerService.LOG("main").Error("The count of the test result is different between LogTopic, please notify the developer.");
                return false;
            }
            for (int i = 0; i < (item.LogTopic?.Length ?? 0); i++)
            {
                _csv_log[item.LogTopic[i]] = item.LogResult[i];
            }
            return true;
        }

        void CbTaskTimeout(Object param)
        {
            // Timeout callback given to MPThread with each step. A step can time out while this
            // device holds the fixture permission, so the permission is released first; then the
            // step is reported failed and goes through the normal retry logic.
            int taskidx = (int)param;
            MPItem ti = this[taskidx];
            if (ti.DevId == SequenceCtrlMgr.Inst[SequenceType.APTP_AG].CurrentDev)
            {
                SequenceCtrlMgr.Inst[SequenceType.APTP_AG].release_permission();
            }

            TaskItemReport cb = ti.Param[0] as TaskItemReport;
            cb(ref ti, 0, ItemStatus.fail, $"Timeout");
        }
        #region Private Method
        private void ReportStatus(ItemCollectionStatus status, MPItem lastitem)
        {
            if (CollectionStatus != status)
            {
                CollectionStatus = status;
                OnPropertyChanged("CollectionStatus");
            }
        }
        private void run_task(int task_index)
        {
            // Launches the step at task_index through MPThread.ManagedTaskRunAsync with the
            // timeout configured for its topic; an index past the end finishes the run instead.
            // Function-based steps pass [index, func], class-based steps pass the index alone. The
            // stopwatch restarts after the launch call.
            DDebug($"Run task #{task_index}");
            if (task_index >= this.Count())
            {
                DDebug($"[WARN] Call run_task but task_index > totoal task count, call run_final_process");
                run_final_process();
            }
            else
            {
                var target_task = this[task_index];
                var timeout = TestTimeoutSetting.Inst.mp_item.get_timeout(target_task.TopicOnTestPage);
                DInfo($"Run task \"{target_task.TopicOnTestPage}\", timeout: {timeout} ms");
                if (target_task.func != null)
                {
                    MPThread.ManagedTaskRunAsync(running_function_base_task, new object[] { task_index, target_task.func }, target_task.TopicOnTestPage, timeout, CbTaskTimeout);
                }
                else
                {
                    MPThread.ManagedTaskRunAsync(running_class_base_task, task_index, target_task.TopicOnTestPage, timeout, CbTaskTimeout);
                }
                target_task.sw.Restart();
            }
        }
        private void run_next_task()
        {
            // Moves to the step after current_task_index through jump_to_task.
            DDebug($"Run next task, index #{current_task_index + 1}");
            jump_to_task(current_task_index + 1);
        }
        private void jump_to_task(int target_index)
        {
            // Skips steps that do not match the run's state: OnlyFail steps when nothing failed,
            // and OnlyPass steps after a failure; Always steps run in both cases. Each skip calls
            // run_next_task again, so a series of skipped steps nests that many calls. The fail
            // count restarts at 0 only for a step that actually runs.
            DDebug($"Jump to task #{target_index}");
            current_task_index = target_index;

            if (current_task_index >= this.Count())
            {
                run_final_process();
            }
            else if (false == shared_context.is_fail_occurred && this[current_task_index].execute_state == ExecuteSituation.OnlyFail)
            {
                run_next_task();
            }
            else if( shared_context.is_fail_occurred && this[current_task_index].execute_state == ExecuteSituation.OnlyPass)
            {
                run_next_task();
            }
            else
            {
                failcount = 0;
                DDebug($"Call run_task in jump_to_task");
                this.run_task(current_task_index);
            }
        }
        private void when_task_failure(MPItem failed_task)
        {
            // Retries while failcount stays below retry_counts: with 3, the first and second
            // failures rerun the step and the third records it, and a value of 0 or 1 means a
            // single attempt. A recorded failure sets fail_task, which sets
            // shared_context.is_fail_occurred, and the run moves on.
            failcount++;
            if (failcount < failed_task.retry_counts)
            {
                DDebug("Call run_task in when_task_failure");
                run_task(current_task_index);
            }
            else
            {
                this.fail_task = failed_task;
                run_next_task();
            }
        }
        private void run_final_process()
        {
            // Adds up the stopwatches, clears is_last_testing_fail, runs the pass or fail ending
            // chosen by shared_context.is_fail_occurred, and then calls cb_test_finish; without a
            // handler it shows a message box and throws.
            totaltime = 0;
            foreach (MPItem mpi in this)
                totaltime += mpi.sw.ElapsedMilliseconds;
            is_last_testing_fail = false;
            if (false == shared_context.is_fail_occurred)
            {
                run_final_pass_process();
            }
            else
            {
                run_final_fail_process();
            }
            if (null != cb_test_finish)
            {
                cb_test_finish();
            }
            else
            {
                string msg = $"Callback function cb_test_finish not defined " +
                                $"in {nameof(MPItemCollection)}[{DevId}], test cannot " +
                                $"finished.";
                MessageBox.Show(msg);
                throw new Exception(msg);
            }
        }
        private void run_final_pass_process()
        {
            // Logs the pass with the label, address and time, then consumes the address and custom
            // tag.
            DInfo($"{devidname} " + $"Pass! [{CurDesc}, {MPUtil.BDADDR2String(shared_context.bd_address, "")}] " + String.Format("({0}ms)", totaltime));
            ConsumeCurCustomization(true);
            ReportStatus(ItemCollectionStatus.AllSuccess, null);
        }
        private void run_final_fail_process()
        {
            // Logs the failure, names the recorded step in FailItemName, returns the custom tag
            // and marks the device as failed for retry mode.
            DError($"{devidname} " + $"Fail! [{CurDesc}, {MPUtil.BDADDR2String(shared_context.bd_address, "")}]  " + String.Format("({0}ms)", totaltime));
            FailItemName = "Fail(" + fail_task.TopicOnTestPage + ")";
            ConsumeCurCustomization(false);
            ReportStatus(ItemCollectionStatus.SomeFailed, fail_task);
            is_last_testing_fail = true;
        }

        private NVDSFile GenearteCustomizationNvds(List<TLV> addition_nvds)
        {
            // Starts from Mimic of the configured NVDS and applies each additional tag with
            // OverwriteTag in list order. Beacon power is replaced only when the file has beacon
            // data and TxPower is not D0DB.
            NVDSFile customizationnvds_bin = st_storage.programming.FlashNvdsBin.Mimic();
            foreach (TLV tlv in addition_nvds)
            {
                customizationnvds_bin.OverwriteTag(tlv, false);
            }
            // TxPower D0DB leaves the beacon power in the file unchanged.
            if (customizationnvds_bin.Tags.CheckBeacon() && st_storage.FlashNvdsTags.TxPower != GAIN.D0DB)
            {
                customizationnvds_bin.ReplaceBeaconPower(st_storage.FlashNvdsTags.TxPower);
            }
            return customizationnvds_bin;
        }

        private String GenearteUiDesc(String name, TLV cust_tag_file_tlv)
        {
            // Appends the custom tag as its number in hex and its value as hex digits without
            // dashes: name "N1" with value bytes 01 AB gives "N1/ [", the tag, "]:01AB". A null
            // name leaves only the tag part.
            String ret = name;
            if (cust_tag_file_tlv != null)
            {
                String str_val = BitConverter.ToString(cust_tag_file_tlv.Value).Replace("-", "");
                ret += String.Format("/ [{0:X}]:{1}", cust_tag_file_tlv.Tag, str_val);
            }
            return ret;
        }

        private void ConsumeCurCustomization(bool HasUsed)
        {
            // After a pass with an address, the address is consumed and remembered as the previous
            // one, then cleared along with the held random address and the label, so the next
            // Prepare takes a new one; the custom tag is consumed too. After a failure, only the
            // tag is handed back for reuse, and the address is kept.
            NVDSTags nvds_tags = st_storage.FlashNvdsTags;
            if (HasUsed)
            {
                if (shared_context.bd_address != null)
                {
                    nvds_tags.ConsumeBdaddr(DevId, shared_context.bd_address, HasUsed);
                    PrevBdAddr = shared_context.bd_address;
                    PrevName = CurDesc;
                    shared_context.bd_address = null;
                    unused_random_bd_address = null;
                    CurDesc = null;
                }
                nvds_tags.CustomTagFile?.ConsumCurTag(CurTagIdx);
            }
            else
            {
                nvds_tags.CustomTagFile?.RemandPreused(CurTagIdx);
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            lock (propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private byte[] ReverseBdaddr(byte[] addr)
        {
            // Returns a new 6-byte array in reverse order: 01 02 03 04 05 06 becomes 06 05 04 03
            // 02 01. addr must hold at least 6 bytes.
            byte[] reversed = new byte[6];
            for (int i = 0; i < 6; i++) reversed[i] = addr[5 - i];
            return reversed;
        }

        /// <summary>
        /// mesage in this function is  really a mess, need clean up
        /// </summary>
        /// <param name="nvm"></param>
        /// <returns>0 : success</returns>
        private ErrorCodeBurnCalData NvmOtaOk(NVDSFile nvm, out String otpmsg, out String capmsg, out String burnmsg, ref MPItem items)
        {
            // Merges calibration data into the OTP NVDS read from the chip: the additional
            // permanent tags that pass IS_TAG_OK, the cap, the timestamp and the address, each
            // when configured. When none of these applied, the OTP is left alone and SUCCESS is
            // returned. Otherwise the merged file is written out and programmed. otpmsg is set
            // only for an invalid OTP, and burnmsg only in the no-update and temp-file cases.
            bool bAdd = false; bool bCap = false; bool bBdaddr = false; bool bTimeStamp = false;
            otpmsg = null;
            capmsg = null;
            burnmsg = null;

            if (!nvm.is_valid)
            {
                otpmsg = String.Format("OTP in chip is not valid");
                return ErrorCodeBurnCalData.INVALID_DEVICE_OTP_NVDS;
            }
            DDebug(String.Format("Origin nvm size: {0} byte", nvm.BinFileSize));

            if (shared_context.addition_permanent_nvds != null && shared_context.addition_permanent_nvds.Count > 0)
            {
                bAdd = true;
                foreach (TLV tag in shared_context.addition_permanent_nvds)
                {
                    if (tag.IS_TAG_OK())
                    {
                        DTrace($"Add tag: {tag}");
                        nvm.OverwriteTag(tag);
                    }
                }
            }
            if (st_storage.calibration.IsWriteCapToOtp)
            {
                DTrace("call NvmAddCap");
                NvmAddCap(nvm, out capmsg, out bCap);
            }
            if (st_storage.calibration.IsWriteTimeStampToOtp)
            {
                String timestamp_str = "";
                // Auto mode uses the current date as two-digit day, two-digit month and four-digit
                // year; manual mode uses TimeStampValue. Column 4 receives the text.
                if (st_storage.calibration.TimeStampGenerateMethod == MPStStorage_Calibration.TIMESTAMP_GEN_TYPE.TIMESTAMP_GEN_TYPE_AUTO)
                    timestamp_str = DateTime.Now.ToString("dd/MM/yyyy");
                else
                    timestamp_str = st_storage.calibration.TimeStampValue;
                items.LogResult[4] = timestamp_str;

                CurTimeStamp = Encoding.ASCII.GetBytes(timestamp_str);
                if (CurTimeStamp != null)
                {
                    bTimeStamp = true;
                    DTrace($"add Timestamp={CurTimeStamp} to nvm");
                    nvm.OverwriteTag(new TLV(NvdsTags.TIMESTAMP, TLV.NOT_LOCKED_ERASED, CurTimeStamp));
                }
            }

            if (st_storage.FlashNvdsTags.is_write_bdaddress_to_cali_area && shared_context.bd_address != null)
            {
                bBdaddr = true;
                DTrace($"add bdaddr={shared_context.bd_address} to nvm");
                nvm.OverwriteTag(new TLV(NvdsTags.BDADDR, TLV.NOT_LOCKED_ERASED, shared_context.bd_address));
            }

            if (!bCap && !bAdd && !bBdaddr && !bTimeStamp)
            {
                burnmsg = "OTP don't need updated.";
                return ErrorCodeBurnCalData.SUCCESS;
            }
            string tmpfile = nvm.ToTmpFile(null, 0);
            DDebug(String.Format("Combined nvm size: {0} byte", nvm.BinFileSize));
            if (tmpfile == null)
            {
                burnmsg = "OTP temporary file generate fail";
                return ErrorCodeBurnCalData.GENERATE_NEW_OTP_NVDS_FILE_FAIL;
            }

            var result = program_atm2_atm3_nvm(tmpfile);
            if (!result.ret)
            {
                return ErrorCodeBurnCalData.PROGRAM_OTP_NVDS_FILE_FAIL;
            }
            return ErrorCodeBurnCalData.SUCCESS;
        }

        private void NvmAddCap(NVDSFile nvm, out String finalmsg, out bool push_nvds)
        {
            DTrace("Start");
            // Chooses the cap: the fixed cap when only a fixed value is written, else the trimmed
            // value in shared_context.cap. The new CUST_CFG is written only when push_nvds ends up
            // true, with IsCapOtpForce passed as the force flag.
            push_nvds = false;
            uint trim_cap_write_to_otp = 0;

            if (st_test.XtalCal.IsOnlyWriteFixedCap)
            {
                finalmsg = $"Trim setting not enable, write fixed CAP " +
                              $"0x{st_test.XtalCal.fixed_cap:X2} to OTP";
                DTrace(finalmsg);
                trim_cap_write_to_otp = st_test.XtalCal.fixed_cap;
            }
            else
            {
                finalmsg = $"Crystal trimmed, write 0x" + $"{shared_context.cap:X2} to OTP";
                DTrace(finalmsg);
                trim_cap_write_to_otp = shared_context.cap;
            }

            DTrace("Get TLV object from nvm object");
            TLV tlv = null;
            byte[] cust_cfg_value_arr = null;

            DTrace("Create PSEQ_XTAL_BITS0 with final cap value");
            tlv = nvm.FindTag(NvdsTags.CUST_CFG);
            cust_cfg_value_arr = get_atm2_atm3_cust_cfg_array(ref push_nvds, trim_cap_write_to_otp, tlv);
            // The Sydney2_2 register word can also require a write, so its result is OR-ed into
            // push_nvds.
            push_nvds = fix_x0x_pmu2_reg_addr(ref cust_cfg_value_arr, ref finalmsg) || push_nvds;
            if( tlv!=null)
            {
                // Recovers the old 5-bit cap from bits 1..5 of the first byte: 0x1A gives 0x0D.
                uint origin_value_pseqone_val = (uint)(tlv.Value[0] >> 1 & 0x1F);
                finalmsg += $"\nOriginal OTP " +
                            $"CAP value is 0x{origin_value_pseqone_val:X2}";
            }
            if (push_nvds)
            {
                TLV needed_parsever_writing_tlv = new TLV(NvdsTags.CUST_CFG, TLV.NOT_ERASED, cust_cfg_value_arr);
                DDebug($"Add CAP to nvm: {needed_parsever_writing_tlv}, isForce: " +
                          $"{st_storage.calibration.IsCapOtpForce}");
                nvm.OverwriteTag(needed_parsever_writing_tlv, st_storage.calibration.IsCapOtpForce);
            }
        }
        #region Helper function
        byte[] get_atm2_atm3_cust_cfg_array(ref bool push_nvds, uint new_cap_value, TLV old_cust_cfg_nvds)
        {
            // Makes the CUST_CFG value, 4 bytes for Sydney2_3 and 8 otherwise, starting from the
            // old value up to that length. An old value of a different length, or any changed byte
            // among the first four, sets push_nvds; bytes past four keep the old value.
            int cust_cfg_need_write_len = RomVersion == ROM_VERSION.Sydney2_3 ? CUST_CFG_NEED_WRITE_LEN_2_3 : CUST_CFG_NEED_WRITE_LEN_2_2;

            byte[] cust_cfg_value_arr = new byte[cust_cfg_need_write_len];
            if (old_cust_cfg_nvds != null)
            {
                int len = Math.Min(old_cust_cfg_nvds.Len, cust_cfg_need_write_len);
                DTrace("Copy old value to cust_cfg value temp array");
                Array.Copy(old_cust_cfg_nvds.Value, cust_cfg_value_arr, len);

                if (!(old_cust_cfg_nvds.Value.Length == cust_cfg_need_write_len))
                {
                    push_nvds = true;
                }
            }

            // The 5-bit cap is written twice, at bits 1..5 and 6..10: cap 0x0D gives 0x1A | 0x340
            // = 0x35A, which is bytes 5A 03 00 00 on a little-endian machine. Caps above 31 lose
            // their high bits, so 0x25 becomes 0x05.
            uint val = (uint)((new_cap_value & 0x1F) << 6) | (uint)((new_cap_value & 0x1F) << 1); // cap is in bits 6-10 and 1-5
            byte[] value_pseqone_arr = BitConverter.GetBytes(val); // value_pseqone[0] is the cap

            for (int i = 0; i < 4; ++i)
            {
                if (cust_cfg_value_arr[i] == value_pseqone_arr[i]) continue;
                cust_cfg_value_arr[i] = value_pseqone_arr[i];
                push_nvds = true;
            }
            return cust_cfg_value_arr;
        }

        bool fix_x0x_pmu2_reg_addr(ref byte[] cust_cfg_value_arr, ref string finalmsg)
        { 
            // Acts only on Sydney2_2, and only when bytes 4..7 are all zero: it writes the
            // register word there and notes it in the message. It returns true when it changed the
            // array, so the caller writes CUST_CFG.
            if (RomVersion != ROM_VERSION.Sydney2_2)
            {
                return false;
            }
            var is_skipped_4_byte_fixed_value = cust_cfg_value_arr.Skip(4).Take(4).SequenceEqual(zero4);
            if (!is_skipped_4_byte_fixed_value)
            {
                // there is no need to fix
                return false;
            }
            // do the fix
            DTrace("Do sydney 2.2 OTP fixed");
            uint regaddr2 = 0x0000_15CA;
            byte[] regaddr2arr = BitConverter.GetBytes(regaddr2);
            Array.Copy(regaddr2arr, 0, cust_cfg_value_arr, 4, 4);
            finalmsg += $" PMU2_REG_ADDR update to 0x{regaddr2:X8}, ";
            return true;
        }
        #endregion

        [MpGuiTaskRunning(GuiTestItemName.BurnCalData)]
        public InnerErrorContext running_programming_atm2_atm3_otp(MPItem item)
        {
            // Reads the OTP from the chip into a temp file, merges the calibration data through
            // NvmOtaOk and programs it if needed. Columns: 0 is the result, 1 stays empty here, 2
            // and 3 are the address and timestamp results when those are configured, and 4 is the
            // timestamp NvmOtaOk writes. Exceptions are caught and their text added to the
            // message; the returned code is whatever ret_otp holds.
            DTrace("Start");
            item.LogResult = new string[] { "", "", "", "", "" };
            string postString = null, capMsg = null, ErrorMsg = null;
            ErrorCodeBurnCalData ret_otp = ErrorCodeBurnCalData.SUCCESS;
            try
            {
                UniqueTempFilePath apath = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                DTrace($"Get tmep file path: {apath}, call PrisaRenOtpPull");

                NVDSFile otpTag = null;

                bool ret = AtmMeasure.PrisaRenOtpPull(item.DevId, apath.Path);
                if (!ret)
                {
                    postString = "Pull OTP from chip fail!";
                    ret_otp = ErrorCodeBurnCalData.PULL_OTP_NVDS_FAIL;
                    // The bare exception only jumps to the catch; ret_otp already carries the
                    // code.
                    throw new Exception();
                }
                otpTag = NVDSFile.load_otp_nvds_file(apath.Path);

                DTrace("Call MergeNvmWrite");
                ret_otp = NvmOtaOk(otpTag, out postString, out capMsg, out ErrorMsg, ref item);
                if (ret_otp!= ErrorCodeBurnCalData.SUCCESS)
                {
                    throw new Exception($"\nOTP write fail." +
                                        $" Internal: {otpTag.BinFileSize} bytes Updated: " +
                                        $"{st_storage.otp.OtpNvdsBin?.BinFileSize} " +
                                        $"bytes");
                }
            }
            catch (Exception e)
            {
                ErrorMsg += e.Message;
            }

            item.LogResult[0] = ret_otp == ErrorCodeBurnCalData.SUCCESS ? "pass" : "fail";
            if (st_storage.FlashNvdsTags.is_write_bdaddress_to_cali_area)
                item.LogResult[2] = ret_otp == ErrorCodeBurnCalData.SUCCESS ? "pass" : "fail";
            if (st_storage.calibration.IsWriteTimeStampToOtp)
                item.LogResult[3] = ret_otp == ErrorCodeBurnCalData.SUCCESS ? "pass" : "fail";
            String msg = item.LogResult[0] + ".\n";
            // Appending a null string adds nothing, so only the messages that were set appear,
            // each followed by ".\n".
            msg += postString != null ? postString + ".\n" : null;
            msg += capMsg != null ? capMsg + ".\n" : null;
            msg += ErrorMsg != null ? ErrorMsg + ".\n" : null;
            if (ret_otp != ErrorCodeBurnCalData.SUCCESS)
            {
                DError(msg);
                return InnerErrorContext.create_inner_error_context((int)ret_otp);
            }
            DInfo(msg);
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRunning(GuiTestItemName.BurnCalData)]
        public InnerErrorContext running_checkandfix_x0x_otp(MPItem item)
        {
            // Checks the OTP words this chip family needs and repairs them, passing Sydney2_3
            // without action. A missing PMU_WKUP tag is written with a fixed word. A CUST_CFG with
            // a zero cap word, a zero second word or a length other than 8 gets the zero parts
            // replaced. Changes are programmed, and then, changed or not, the OTP is read again to
            // confirm both tags. Columns 0..3 hold the original and final values of the two words.
            DTrace("Start");
            bool ret = false;
            item.LogResult = new string[4];
            string postString = "";
            string ErrorMsg = null;
            NVDSFile otpTag = null;
            if (RomVersion == ROM_VERSION.Sydney2_3)
            {
                DInfo("Sydney 2.3 skip this task.");
                return InnerErrorContext.PASS(null);
            }

            ErrorCodeBurnCalData ret_otp = ErrorCodeBurnCalData.SUCCESS;
            try
            {
                UniqueTempFilePath apath = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                DTrace($"Get tmep file path: {apath}, call PrisaRenOtpPull");
                ret = AtmMeasure.PrisaRenOtpPull(item.DevId, apath.Path);
                if (!ret)
                {
                    postString = "Pull OTP from chip fail!";
                    ret_otp = ErrorCodeBurnCalData.PULL_OTP_NVDS_FAIL;
                    throw new Exception();
                }
                otpTag = NVDSFile.load_otp_nvds_file(apath.Path);

                bool is_need_update_originotp = false;
                var pmu_wkup = otpTag.FindTag(NvdsTags.PMU_WKUP);
                if (pmu_wkup != null)
                {
                    // Bytes 0..3 are read as one 32-bit word and shown as 8 hex digits.
                    item.LogResult[0] = "0x" + DataConverter.BytesToUInt32(pmu_wkup.Value[0], pmu_wkup.Value[1], pmu_wkup.Value[2], pmu_wkup.Value[3]).ToString("X8");
                }
                else
                {
                    item.LogResult[0] = "0x00000000";
                    uint regaddr1 = 0x0086_0400;
                    otpTag.OverwriteTag(new TLV(NvdsTags.PMU_WKUP, 4, BitConverter.GetBytes(regaddr1)), true);
                    postString += $"PMU1_REG_ADDR update to 0x{regaddr1:X8}, ";
                    is_need_update_originotp = true;
                }
                var cust_cfg = otpTag.FindTag(NvdsTags.CUST_CFG);
                // Shorter values are zero-padded to 8 bytes, so a missing or short CUST_CFG shows
                // zero words and gets them replaced.
                var tmparr = new byte[8];
                if (cust_cfg != null)
                {
                    int len = Math.Min(cust_cfg.Len, 8);
                    DTrace("Copy old value to cust_cfg value temp array");
                    Array.Copy(cust_cfg.Value, tmparr, len);
                }


                MPLoggerService.LOG(devidname).Debug("CUST CFG: " + BitConverter.ToString(tmparr));
                item.LogResult[1] = "0x" + DataConverter.BytesToUInt32(tmparr[4], tmparr[5], tmparr[6], tmparr[7]).ToString("X8");
                if (tmparr.Take(4).SequenceEqual(zero4) ||
                    tmparr.Skip(4).Take(4).SequenceEqual(zero4) ||
                    (cust_cfg != null && cust_cfg.Len != 8))
                {
                    if (tmparr.Take(4).SequenceEqual(zero4))
                    {
                        MPLoggerService.LOG(devidname).Debug("CAP is 0, fix to 0x0D");
                        // Cap 0xD is packed as in get_atm2_atm3_cust_cfg_array; the shifts bind
                        // before |, giving 0x1A | 0x340 = 0x35A.
                        uint capvalue = 0xD << 1 | 0xD << 6;
                        byte[] capdat = BitConverter.GetBytes(capvalue);
                        Array.Copy(capdat, tmparr, 4);
                    }
                    if (tmparr.Skip(4).Take(4).SequenceEqual(zero4))
                    {
                        uint regaddr2 = 0x0000_15CA;
                        MPLoggerService.LOG(devidname).Debug($"PMU2_REG_ADDR is 0, fix to" +
                                           $" {regaddr2}");
                        postString += $" PMU2_REG_ADDR update to 0x{regaddr2:X8}, ";
                        byte[] regaddr2arr = BitConverter.GetBytes(regaddr2);
                        Array.Copy(regaddr2arr, 0, tmparr, 4, 4);
                    }
                    otpTag.OverwriteTag(new TLV(NvdsTags.CUST_CFG, 4, tmparr), true);
                    is_need_update_originotp = true;
                }

                if (is_need_update_originotp)
                {
                    var otmpfilename = otpTag.ToTmpFile(null, 0);
                    DTrace($"Get tmep file path: {apath}");
                    DDebug($"Combined nvm size: {otpTag.BinFileSize} byte");

                    if (otmpfilename == null)
                    {
                        DTrace("OTP temporary file generate fail");
                        ErrorMsg = "OTP temporary file generate fail";
                        ret_otp = ErrorCodeBurnCalData.GENERATE_NEW_OTP_NVDS_FILE_FAIL;
                        throw new Exception();
                    }

                    var result_message = program_atm2_atm3_nvm(otmpfilename);
                    ret = result_message.ret;
                    if (!result_message.ret)
                    {
                        DTrace($"OTP push failed: " + result_message.msg);
                        ErrorMsg = "OTP push failed: " + result_message.msg;
                        ret_otp = ErrorCodeBurnCalData.PROGRAM_OTP_NVDS_FILE_FAIL;
                        throw new Exception();
                    }
                    DTrace("OTP push success");
                    ErrorMsg = "OTP push success";
                }
                else
                {
                    DTrace("Do not need update OTP");
                    ErrorMsg = "Do not need update OTP";
                }

                // do a double check is really write success, and not lost in middle
                DTrace($"Dobule check fixed otp program real write");
                // A second read into a new temp file, so the check sees what the chip holds rather
                // than the merged copy.
                UniqueTempFilePath bpath = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                DTrace("Call PrisaRenOtpPull");

                ret = AtmMeasure.PrisaRenOtpPull(item.DevId, bpath.Path);
                if (!ret)
                {
                    DTrace("Repull OTP from chip fail!");
                    postString = "Repull OTP from chip fail!";
                    ret_otp = ErrorCodeBurnCalData.REPULL_OTP_NVDS_FAIL;
                    throw new Exception();

                }
                NVDSFile repulled_otp = NVDSFile.load_otp_nvds_file(bpath.Path);
                var newotppmu_wkup = repulled_otp.FindTag(NvdsTags.PMU_WKUP);
                if (newotppmu_wkup == null)
                {
                    DTrace("Repull OTP has no tag PMU_WKUP");
                    postString += "Repull OTP has no tag PMU_WKUP";
                    ret_otp = ErrorCodeBurnCalData.NO_PMU_WKUP_TAG;
                    throw new Exception();
                }
                postString += "Repull OTP ";
                item.LogResult[2] = "0x" + DataConverter.BytesToUInt32(newotppmu_wkup.Value[0], newotppmu_wkup.Value[1], newotppmu_wkup.Value[2], newotppmu_wkup.Value[3]).ToString("X8");
                postString += "PMU1_REG_ADDR: " + item.LogResult[2];
                DTrace("PMU1_REG_ADDR: " + item.LogResult[2]);
                var newotpcust_cfg = repulled_otp.FindTag(NvdsTags.CUST_CFG);
                // The re-read value is copied into a 32-byte buffer, where bytes 4..7 are the
                // second word.
                byte[] otp = new byte[32];
                if (newotpcust_cfg == null)
                {
                    DTrace("Repull OTP has no tag CUST_CFG");
                    postString += ", Repull OTP has no tag CUST_CFG";
                    ret_otp = ErrorCodeBurnCalData.NO_CUST_CFG_TAG;
                    throw new Exception();
                }
                newotpcust_cfg.Value.CopyTo(otp, 0);
                item.LogResult[3] = "0x" + DataConverter.BytesToUInt32(otp[4], otp[5], otp[6], otp[7]).ToString("X8");
                postString += ", PMU2_REG_ADDR:" + item.LogResult[3];
                DTrace("PMU2_REG_ADDR: " + item.LogResult[3]);
            }
            catch
            {
                // A re-read tag too short to index fails the item instead of keeping the pull's success.
                if (ret_otp == ErrorCodeBurnCalData.SUCCESS)
                    ret_otp = ErrorCodeBurnCalData.INVALID_DEVICE_OTP_NVDS;
            }
            finally
            {
                // The pass/fail text follows ret_otp, the returned result.
                String msg = ret_otp == ErrorCodeBurnCalData.SUCCESS ? "pass" : "fail";
                msg += postString != "" ? ". " + postString + "\n" : null;
                // When OTP data was loaded and the last call failed, the loaded and configured
                // file sizes are added to the message.
                if (otpTag != null && (!ret))
                {
                    ErrorMsg += $"\nOTP write fail. Internal: " +
                                $"{otpTag.BinFileSize} bytes Updated: " +
                                $"{st_storage.otp.OtpNvdsBin?.BinFileSize} bytes ";
                }
                msg += ErrorMsg != null ? ErrorMsg + "\n" : null;
                if (ret_otp != ErrorCodeBurnCalData.SUCCESS)
                {
                    DError(msg);
                }
                else
                {
                    DInfo(msg);
                }
            }
            if (ret_otp != ErrorCodeBurnCalData.SUCCESS)
            {
                return InnerErrorContext.create_inner_error_context((int)ret_otp);
            }
            return InnerErrorContext.PASS(null);
        }

        private ReturnVar<bool> program_atm2_atm3_nvm(string tmpfile)
        {
            // Programs an OTP NVDS file into this device and returns the call's result together
            // with its message.
            DTrace("call PrisaRenOtpProgram");
            ReturnVar<bool> ret = AtmMeasure.PrisaRenOtpProgram(DevId, tmpfile);
            return ret;
        }

        [MpGuiTaskRearrange(GuiTestItemName.BurnCalData, null)]
        MPItem[] RearrangeProgrammingOTP(MPStOthers others, MPStTest test, MPStStorage storage)
        {
            // Builds up to two steps. The OTP write step needs something to write: the cap, an
            // address for the calibration area, a timestamp for OTP, or external NVDS. It is then
            // dropped if a needed source is missing, meaning a UI address that is null or a manual
            // timestamp that is empty. The check-and-repair step is added when IsCheckFixOtp is
            // on, and with neither step the method returns null.
            MPStStorage_Calibration mPStorage_Calibration = storage.calibration;

            bool need_write_otp = false;
            if (mPStorage_Calibration.IsWriteCapToOtp ||
                (mPStorage_Calibration.IsWriteToOtp && storage.FlashNvdsTags.is_write_bdaddress_to_cali_area) ||
                (mPStorage_Calibration.IsWriteTimeStampToOtp && mPStorage_Calibration.calibration_target == MPStStorage_Calibration.DataTarget.OTP))
            {
                need_write_otp = true;
            }
            if (storage.FlashNvdsTags.IsNeedGetExternalNvds)
            {
                need_write_otp = true;
            }
            if (storage.FlashNvdsTags.is_write_bdaddress_to_cali_area)
            {
                if (storage.FlashNvdsTags.Method == GetInforMethod.BY_UI)
                {
                    // &= can only clear the flag: with external NVDS wanted, the address going to
                    // the calibration area from the UI, and no address available, the step is not
                    // built.
                    need_write_otp &= (shared_context.bd_address != null);
                }
            }
            if (mPStorage_Calibration.IsWriteTimeStamp)
            {
                if (mPStorage_Calibration.TimeStampGenerateMethod == MPStStorage_Calibration.TIMESTAMP_GEN_TYPE.TIMESTAMP_GEN_TYPE_MANUAL)
                {
                    need_write_otp &= (mPStorage_Calibration.TimeStampValue != "");
                }
            }

            List<MPItem> mps = new List<MPItem>();
            if (need_write_otp)
            {
                mps.Add(new MPItem(this.DevId, Index, ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.WNOTP,
                    LogTopic = new string[]{"POTP_Result", "POTP_File_Name",
                        "POTP_BD_Addr_Result",
                        "POTP_Time_Stamp_Result" ,
                        "POTP_Time_Stamp" },
                    func = new TaskRunningFunction(running_programming_atm2_atm3_otp),
                    Param = new object[]{new TaskItemReport(CbByItem), test.XtalCal},
                    DescCommon = String.Format("Default CAP = 0x" + String.Format("{0:X2}", test.XtalCal.fixed_cap))
                });
            }
            if (storage.otp.IsCheckFixOtp)
            {
                mps.Add(new MPItem(this.DevId, Index, ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.CheckAndFixXOTP,
                    LogTopic = new string[]{"CFOTP_Origin_PMU1_REG_ADDR", "CFOTP_Origin_PMU2_REG_ADDR", "CFOTP_Final_PMU1_REG_ADDR", "CFOTP_Final_PMU2_REG_ADDR",},
                    func = new TaskRunningFunction(running_checkandfix_x0x_otp),
                    Param = new object[]{new TaskItemReport(CbByItem)},
                });
            }
            return mps.Count == 0 ? null: mps.ToArray();
        }

        [MpGuiTaskRunning(GuiTestItemName.BurnNvmFile)]
        public InnerErrorContext running_programming_atm2_atm3_nvm_file(MPItem item)
        {
            // Reads the OTP, checks that it is valid, overwrites it with every valid tag from the
            // configured OTP NVDS file and programs the result. Column 1 is the configured file
            // name.
            bool ret = false;
            item.LogResult = new string[] { "fail", "" };
            UniqueTempFilePath apath = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            DTrace($"Get tmep file path: {apath}, call pull nvm");

            NVDSFile nvmtag = null;
            ret = AtmMeasure.PrisaRenOtpPull(item.DevId, apath.Path);
            if (!ret)
            {
                return InnerErrorContext.create_inner_error_context(1);
            }
            nvmtag = NVDSFile.load_otp_nvds_file(apath.Path);

            DTrace("Call MergeNvmWrite");
            if (!nvmtag.is_valid)
            {
                return InnerErrorContext.create_inner_error_context(2);
            }
            DDebug(String.Format("Origin nvm size: {0} byte", nvmtag.BinFileSize));
            DTrace("Start merge not cap nvm from nvm object");
            item.LogResult[1] = st_storage.otp.OtpNvdsBin.BinFile;
            foreach (TLV tag in st_storage.otp.OtpNvdsBin.Tags)
            {
                if (tag.IS_TAG_OK())
                {
                    DTrace($"Add tag: {tag}");
                    nvmtag.OverwriteTag(tag);
                }
            }
            string tmpfile = nvmtag.ToTmpFile(null, 0);
            DDebug(String.Format("Combined nvm size: {0} byte", nvmtag.BinFileSize));
            if (tmpfile == null)
            {
                return InnerErrorContext.create_inner_error_context(3);
            }
            var program_atm2_atm3_nvm_result = program_atm2_atm3_nvm(tmpfile);
            if (!program_atm2_atm3_nvm_result.ret)
            {
                return InnerErrorContext.create_inner_error_context(4);
            }
            item.LogResult[0] = "pass";
            DInfo("Programming NVM success");
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRearrange(GuiTestItemName.BurnNvmFile, null)]
        MPItem[] RearrangeProgrammingNvmFile(MPStStorage storage)
        {
            // Built only for a loaded and valid OTP NVDS file.
            if (storage.otp.OtpNvdsBin == null || !storage.otp.OtpNvdsBin.is_valid)
                return null;
            return new MPItem[]
            {
               new MPItem(this.DevId, Index, ExecuteSituation.OnlyPass)
                        {
                            Topic = ItemTopic.WNNvmFile,
                            LogTopic = new string[]{ "Prog_NVM_File_Result", "Prog_NVM_File_Path"},
                            func = new TaskRunningFunction(running_programming_atm2_atm3_nvm_file),
                            Param = new object[]{new TaskItemReport(CbByItem)},
                            DescCommon = ""
                        }
            };
        }

        [MpGuiTaskRunning(GuiTestItemName.FixedSydneyBattery)]
        public InnerErrorContext running_atm2_atm3_testvbat(MPItem ti)
        {
            // Battery voltage check. It loads RAM code, reads the ADC on channel 0 and passes when
            // the reading is within Threshold × Volt of Volt. With AutoCaliEn, a reading outside
            // that range triggers a calibration whose 4-byte result replaces the start of the OTP
            // CALI tag, and a successful write passes the step without measuring again. Short
            // codes in column 1 name the failing call.
            ti.LogResult = new String[] { "fail", "XX" };
            float volt = 0;
            short gadc = 0;
            uint reg = 0;

            var subti = burn_atm2_atm3_vbat_test_ram_code(ti);
            if (subti.is_fail)
            {
                return subti;
            }

            var r = st_test.VbatTest; // record data

            DTrace("Call PrisaRenMiscGadcChStart");
            var ret = AtmMeasure.PrisaRenMiscGadcChStart(DevId, ATM_ROLE.DUT, (byte)0, (byte)0);
            if (ret == false)
            {
                ti.LogResult[1] = "GSF";
                return InnerErrorContext.create_inner_error_context(6);
            }
            DTrace("Call PrisaRenMiscGadcChResultGet");
            ret = AtmMeasure.PrisaRenMiscGadcChResultGet(DevId, ATM_ROLE.DUT, (byte)0, ref volt, ref gadc, ref reg);
            if (ret == false)
            {
                ti.LogResult[1] = "GGF";
                return InnerErrorContext.create_inner_error_context(7);
            }
            DInfo(String.Format("{0} v, 0x{1:X}", volt, reg));
            ti.LogResult[1] = String.Format("{0}", volt);

            // Example: Volt 3.0 with Threshold 0.05 allows 0.15, so a reading of 2.9 passes and
            // 3.2 does not.
            ret = ((Math.Abs(r.Volt - volt)) <= (r.Threshold * r.Volt));
            if (ret == false && r.AutoCaliEn)
            {
                DInfo("recalibrating..");
                DTrace("Call PrisaRenMiscGadcCaliSetting");

                ret = AtmMeasure.PrisaRenMiscGadcCaliSetting(DevId, ATM_ROLE.DUT, r.Volt, r.Ratio);
                if (ret == false)
                {
                    ti.LogResult[1] = "KSF";
                    return InnerErrorContext.create_inner_error_context(8);
                }
                DTrace("Call PrisaRenMiscGadcCaliStart");
                ret = AtmMeasure.PrisaRenMiscGadcCaliStart(DevId, ATM_ROLE.DUT, (byte)0, (byte)0);
                if (ret == false)
                {
                    ti.LogResult[1] = "KF";
                    return InnerErrorContext.create_inner_error_context(9);
                }
                uint cali = 0;
                Thread.Sleep(10);
                DTrace("Call PrisaRenMiscGadcCaliResultGet");
                ret = AtmMeasure.PrisaRenMiscGadcCaliResultGet(DevId, ATM_ROLE.DUT, (byte)0, ref cali);
                if (ret == false)
                {
                    ti.LogResult[1] = "KGF";
                    return InnerErrorContext.create_inner_error_context(10);
                }

                UniqueTempFilePath poripath = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                DTrace($"temp file name {poripath}, Call PrisaRenOtpPull");

                ret = AtmMeasure.PrisaRenOtpPull(DevId, poripath.Path);
                if (ret == false)
                {
                    ti.LogResult[1] = "POTPF";
                    return InnerErrorContext.create_inner_error_context(11);
                }
                NVDSFile oritag = NVDSFile.load_otp_nvds_file(poripath.Path);

                TLV oldcalitag = oritag.FindTag(NvdsTags.CALI);
                DTrace($"Get old CALI TLV: {oldcalitag}");
                byte[] tmparr = BitConverter.GetBytes(cali);
                byte[] oldcalivalue = new byte[oldcalitag.Value.Length];
                Array.Copy(oldcalitag.Value, 0, oldcalivalue, 0, oldcalivalue.Length);
                // Only bytes 0..3 of the old CALI value change; the rest is kept, so the tag must
                // hold at least four bytes.
                oldcalivalue[0] = tmparr[0]; oldcalivalue[1] = tmparr[1]; oldcalivalue[2] = tmparr[2]; oldcalivalue[3] = tmparr[3];
                oritag.OverwriteTag(new TLV(NvdsTags.CALI, 4, oldcalivalue), true);
                var tmpfile = oritag.ToTmpFile(null, 0);
                var result_message = program_atm2_atm3_nvm(tmpfile);
                if (!result_message.ret)
                {
                    ti.LogResult[1] = "OTPF";
                    return InnerErrorContext.create_inner_error_context(12);
                }
                DInfo(String.Format("new value: 0x{0:X}", cali));
                ti.LogResult[1] += String.Format(" 0x{0:X}", cali);
            }

            if (ret == false)
            {
                return InnerErrorContext.create_inner_error_context(13);
            }
            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRearrange(GuiTestItemName.FixedSydneyBattery, typeof(FixedSydneyBatteryGuiOptionHider))]
        MPItem[] RearrangeVbatTest()
        {
            // Built only when the battery test is on; Param[1] carries the PV test flag.
            if (st_test.VbatTest.IsTest == false)
                return null;
            return new MPItem[1]
            {
                new MPItem(this.DevId, Index, ExecuteSituation.OnlyPass)
                        {
                            Topic = ItemTopic.VBatTest,
                            LogTopic = new string[]{ AttributeUtils.GetDescription(ItemTopic.VBatTest), AttributeUtils.GetDescription(ItemTopic.VBatTest) + "_Value"},
                            func = new TaskRunningFunction(running_atm2_atm3_testvbat),
                            Param = new object[]{new TaskItemReport(CbByItem), st_test.PVTest.IsTest}
                        }
            };
        }
        public class FixedSydneyBatteryGuiOptionHider : IGuiOptionHider
        {
            public void hide()
            {
                MPUtil.SetRrowsable(MPSetting.Inst.test.GetType(), false, "VbatTest");
                MPSetting.Inst.test.VbatTest.IsTest = false;

            }
        }

        [MpGuiTaskRearrange(GuiTestItemName.BurnFwNvds, null)]
        MPItem[] RearrangeProgramming(MPStOthers others, MPStTest test, MPStStorage storage)
        {
            // Chooses one programming step from what exists: firmware plus NVDS (or Zephyr
            // firmware without NVDS), firmware only, or NVDS only. With neither a firmware file
            // nor valid NVDS, no step is built.
            String programming_firmware_file_path = storage.programming.FlashFwPath;
            String programming_user_bin_file_path = storage.programming.UserBinFilePath;

            bool fw_file_exist = File.Exists(storage.programming.FlashFwPath);
            bool config_file_or_bin_file_exist = storage.programming.FlashNvdsBin != null && storage.programming.FlashNvdsBin.is_valid;
            bool is_zephyr = st_storage.programming.is_zephyr_atm;
            var user_bin_from = storage.programming.user_bin_file_from;
            MPItem burnitem = null;
            // The single | is a plain OR of two bools already computed.
            if (fw_file_exist && programming_firmware_file_path != "" && programming_firmware_file_path != null && (config_file_or_bin_file_exist | is_zephyr))
            {
                burnitem = new MPItem(this.DevId, Index, ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.WFNvds,
                    LogTopic = new string[]{"FW download", "FW name", "NVDS" },
                    func = new TaskRunningFunction(running_programming_fw_nvds),
                    Param = new object[]{new TaskItemReport(CbByItem), programming_firmware_file_path, programming_user_bin_file_path, user_bin_from, storage},
                    DescCommon = programming_firmware_file_path
                };
            }
            else if (fw_file_exist && (programming_firmware_file_path != "" && programming_firmware_file_path != null))
            {
                burnitem = new MPItem(this.DevId, Index, ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.WFirmware,
                    LogTopic = new string[]{"FW download", "FW name"},
                    func = new TaskRunningFunction(running_programming_fw),
                    Param = new object[]{new TaskItemReport(CbByItem), programming_firmware_file_path, programming_user_bin_file_path, user_bin_from},
                    DescCommon = programming_firmware_file_path
                };
            }
            else if (config_file_or_bin_file_exist)
            {
                burnitem = new MPItem(this.DevId, Index, ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.WNvds,
                    LogTopic = new string[]{"FW download", "NVDS"},
                    func = new TaskRunningFunction(running_programming_nvds),
                    Param = new object[]{new TaskItemReport(CbByItem), storage},
                    DescCommon = programming_firmware_file_path
                };
            }

            return (burnitem!=null)? new MPItem[]{ burnitem }:null;
        }

        [MpGuiTaskRunning(GuiTestItemName.BurnFwNvds)]
        public InnerErrorContext running_programming_fw(MPItem ti)
        {
            // Programs the firmware without NVDS, chosen by extension. ATM files go through
            // MpProgramAtm with the secure-debug PEM when it is enabled, followed by the MP region
            // when calibration goes there. MPBIN files go through MpProgram_mpbin. Other files are
            // written as ELF, decrypted to a temp file first when they end in .ENC. Afterwards the
            // secure-debug PEM is changed when it is configured to be enabled after programming.
            String program_fw_file_path = (String)ti.Param[1];
            String user_bin_file_path = (String)ti.Param[2];
            UserBinFileFrom user_bin_from = (UserBinFileFrom)ti.Param[3];
            ti.LogResult = new String[] { "fail", Path.GetFileName(program_fw_file_path) };
            bool ret = false;

            string firmwareExt = Path.GetExtension(program_fw_file_path).ToUpper();
            DDebug($"fw_file_path ext is {firmwareExt}");
            if (firmwareExt == ".ATM")
            {
                DTrace("Call Atm_MpProgramAtm_openocd");
                string secureDebugPin = GlobalValue.NO_SECURE_DEBUG_FILE;
                if (st_storage.programming.secure_debug_status != MPStStorage_Programming.SecureDebugType.Disabled)
                    secureDebugPin = st_storage.programming.secure_debug_pem;

                DInfo("Burn " + Path.GetFileName(program_fw_file_path) + " ");
                ret = DIMgr.get<CLib>().MpProgramAtm(DevId, program_fw_file_path, user_bin_file_path, user_bin_from, true, st_storage.programming.EraseFullyFlash, "", false, st_storage.programming.IsUseRamCode, secureDebugPin);

                // set mp region
                if (ret && st_storage.calibration.calibration_target == MPStStorage_Calibration.DataTarget.MP_region)
                {
                    var x = running_programming_mp_region(ti);
                    if (x.is_fail)
                    {
                        return x;
                    }
                }
            }
            else if (firmwareExt == ".MPBIN")
            {
                ret = DIMgr.get<CLib>().MpProgram_mpbin(DevId, program_fw_file_path, true, st_storage.programming.EraseFullyFlash, "", false, st_storage.programming.IsUseRamCode);
                if (!ret)
                {
                    return InnerErrorContext.create_inner_error_context(9);
                }
            }
            else
            {
                AdvanceFilePath tmp_file_path = new AdvanceFilePath(program_fw_file_path);
                MPStStorage_Programming stp = st_storage.programming;
                // The programmed length is capped at the NVDS start: a flash size of 0x80000 with
                // the NVDS at 0x70000 programs 0x70000.
                uint programming_firmware_length = stp.TypingFlashSize;
                if (programming_firmware_length > stp.TypingNvdsStart)
                    programming_firmware_length = stp.TypingNvdsStart;
                if (Path.GetExtension(program_fw_file_path).ToUpper() == ".ENC")
                {
                    DTrace("fw_file is enc");
                    tmp_file_path = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                    ret = BelrelinCrypto.AES.decrypt(program_fw_file_path, stp.RDUsage, (string)null, tmp_file_path.Path);
                    if (false == ret)
                    {
                        return InnerErrorContext.create_inner_error_context(14);
                    }
                }
                DTrace("call Atm_MpProgramFlashToDUT_elf");
                ret = DIMgr.get<CLib>().Atm_MpProgramFlashToDUT_elf(DevId, tmp_file_path.Path, MPConst.DEFAULT_FSTART, programming_firmware_length, true, stp.EraseFullyFlash);
                DInfo("Burn " + Path.GetFileName(program_fw_file_path) + " " + $"{MPConst.DEFAULT_FSTART} 0x{programming_firmware_length:x}...");
                if (!ret)
                {
                    return InnerErrorContext.create_inner_error_context(11);
                }
            }

            if (st_storage.programming.secure_debug_status == MPStStorage_Programming.SecureDebugType.EnabledAfterProgramming)
            {
                DInfo("Change PEM of secure debug to \"" + st_storage.programming.secure_debug_pem + "\"");
                DIMgr.get<CLib>().SetSecureDebugPem(DevId, st_storage.programming.secure_debug_pem);
            }

            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRunning(GuiTestItemName.BurnFwNvds)]
        public InnerErrorContext running_programming_nvds(MPItem ti)
        {
            // Writes only the NVDS built in Prepare. Paris_B0 gets 4096 as ToTmpFile's size
            // argument and other chips get 0. Sydney chips use the flash NVDS call, and the others
            // the RRAM call.
            bool ret = false;
            DTrace("call GenerateNvdsFromBarText");

            string mpbin = shared_context.nvds_pending_burn.ToTmpFile(null, RomVersion == ROM_VERSION.Paris_B0 ? 4096 : 0);

            ti.LogResult = new String[] { "fail", Path.GetFileName(mpbin) };

            uint programming_nvds_length = st_storage.programming.TypingNvdsSize;
            uint nvdsaddr = st_storage.programming.TypingNvdsStart;
            DInfo($"Programming 0x{nvdsaddr:x} 0x{programming_nvds_length:x}...");
            if (RomVersion == ROM_VERSION.Sydney2_2 || RomVersion == ROM_VERSION.Sydney2_3)
            {
                DTrace("call PrisaRenFlashNvdsProgram");
                ret = DIMgr.get<CLib>().PrisaRenFlashNvdsProgram(DevId, mpbin, nvdsaddr, programming_nvds_length);
                if (!ret)
                {
                    return InnerErrorContext.create_inner_error_context(12);
                }
            }
            else
            {
                ret = DIMgr.get<CLib>().Atm_MpProgramRRamNvdsToDUT(DevId, mpbin, nvdsaddr);
                if (!ret)
                {
                    return InnerErrorContext.create_inner_error_context(15);
                }
            }
            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }


        [MpGuiTaskRunning(GuiTestItemName.BurnFwNvds)]
        public InnerErrorContext running_programming_fw_nvds(MPItem ti)
        {
            // Programs firmware and NVDS together. ATM files that are Zephyr builds switch to NVS
            // factory data and get no NVDS temp file, and a named user bin must exist. ATM files
            // then go through program_atm, MPBIN files pass the NVDS file to MpProgram_mpbin, and
            // other files are written as ELF together with the NVDS.
            bool ret = true;
            String program_fw_file_path = (String)ti.Param[1];
            String user_bin_file_path = (String)ti.Param[2];
            UserBinFileFrom user_bin_from = (UserBinFileFrom)ti.Param[3];
            if (!File.Exists(program_fw_file_path))
            {
                return InnerErrorContext.create_inner_error_context(1, new ErrorContextVariable() { { "program_fw_file_path", program_fw_file_path } });
            }
            
            VolatileDeviceDataType dev_data_type = VolatileDeviceDataType.BareMetal_NVDS;
            string firmwareExt = Path.GetExtension(program_fw_file_path).ToUpper();
            AtmFile af = null;
            if (firmwareExt == ".ATM")
            {
                af = DIMgr.get<CLib>().GetAtmFileInfor(program_fw_file_path);
                if (af.is_zephyr)
                {
                    dev_data_type = VolatileDeviceDataType.Zephyr_NVS;
                }
            }

            if(user_bin_file_path != "" && false == File.Exists(user_bin_file_path))
            {
                return InnerErrorContext.create_inner_error_context(2, new ErrorContextVariable() { { "user_bin_file_path", user_bin_file_path } });
            }

            String nvds_tmp_file = "";
            if (dev_data_type == VolatileDeviceDataType.BareMetal_NVDS)
            {
                DTrace("call NvdsFile.ToTmpFile");
                // RRAM chips get 4096 as the size argument, Sydney chips 0.
                nvds_tmp_file = this.shared_context.nvds_pending_burn.ToTmpFile(null, this.is_main_storage_rram(RomVersion) ? 4096 : 0);
            }

            ti.LogResult = new String[] { "fail", Path.GetFileName(program_fw_file_path), Path.GetFileName(nvds_tmp_file) };

            DateTime start;
            DateTime end;
            if (firmwareExt == ".ATM")
            {
                return program_atm(ti, program_fw_file_path, user_bin_file_path, user_bin_from, dev_data_type, af, nvds_tmp_file, out start, out end);
            }
            else if (firmwareExt == ".MPBIN")
            {
                start = DateTime.Now;
                ret = DIMgr.get<CLib>().MpProgram_mpbin(DevId, program_fw_file_path, true, st_storage.programming.EraseFullyFlash, nvds_tmp_file, false, st_storage.programming.IsUseRamCode);
                end = DateTime.Now;
                if (!ret)
                {
                    return InnerErrorContext.create_inner_error_context(9);
                }
                ti.LogResult[0] = "pass";
            }
            else
            {
                MPStStorage_Programming stp = st_storage.programming;
                uint programming_nvds_start = stp.TypingNvdsStart;
                uint programming_nvds_length = stp.TypingNvdsSize;
                AdvanceFilePath tmp_file_path = new AdvanceFilePath(program_fw_file_path);
                uint programming_firmware_length = stp.TypingFlashSize;

                start = DateTime.Now;
                DInfo("Burn " + Path.GetFileName(program_fw_file_path) + " " + $"{MPConst.DEFAULT_FSTART} 0x{programming_firmware_length:x}...");
                DInfo("Burn " + Path.GetFileName(nvds_tmp_file) + " " + $"0x{programming_nvds_start:x} 0x{programming_nvds_length:x}...");
                if (Path.GetExtension(program_fw_file_path).ToUpper() == ".ENC")
                {
                    tmp_file_path = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                    ret = BelrelinCrypto.AES.decrypt(program_fw_file_path, stp.RDUsage, (string)null, tmp_file_path.Path);
                }
                if (ret)
                {
                    DTrace("call Atm_MpProgramFlashNvdsToDUT_elf");
                    ret = DIMgr.get<CLib>().Atm_MpProgramFlashNvdsToDUT_elf(DevId, tmp_file_path.Path, MPConst.DEFAULT_FSTART, programming_firmware_length, nvds_tmp_file, programming_nvds_start, programming_nvds_length, true, stp.EraseFullyFlash);
                }
                end = DateTime.Now;
                if (!ret)
                {
                    // After a failed ELF write, an encrypted file fails with 10; otherwise the
                    // firmware is validated, and a validation failure gives 11 while a passing
                    // validation gives 12.
                    if (Path.GetExtension(program_fw_file_path).ToUpper() == ".ENC")
                    {
                        return InnerErrorContext.create_inner_error_context(10);
                    }

                    DTrace("call PrisaRenFlashFwValidate");
                    ret = DIMgr.get<CLib>().PrisaRenFlashFwValidate(DevId, tmp_file_path.Path, MPConst.DEFAULT_FSTART);
                    if (!ret) {
                        return InnerErrorContext.create_inner_error_context(11);
                    }
                    return InnerErrorContext.create_inner_error_context(12);
                }
            }
            DDebug($"{(end - start).TotalMilliseconds} ms used.");
            return InnerErrorContext.PASS(null);
        }

        private InnerErrorContext program_atm(MPItem ti, string program_fw_file_path, string user_bin_file_path, UserBinFileFrom user_bin_from, VolatileDeviceDataType dev_data_type, AtmFile atmfile, String nvds_tmp_file, out DateTime start, out DateTime end)
        {
            // Builds the full list of items to program for an ATM file and programs it in one
            // call. The list holds the file's bins, the volatile device data, user bins chosen by
            // user_bin_from, bins other steps queued in shared_context, the secure journal and the
            // OTP hardware bits. MP region programming and the secure-debug PEM change follow.
            start = DateTime.Now;
            end = start;

            DTrace("Call GetBinsFromAtm");
            List<OpenocdInfo> infos = new List<OpenocdInfo>();
            List<ProgramInfo> program_infos;
            bool ret = DIMgr.get<CLib>().GetBinsFromAtm(out program_infos, program_fw_file_path);
            if (!ret)
            {
                return InnerErrorContext.create_inner_error_context(3, new ErrorContextVariable() { { "program_fw_file_path", program_fw_file_path } });
            }
            foreach (ProgramInfo info in program_infos)
            {
                infos.Add(info);
            }

            InnerErrorContext subrslt = process_volatile_device_data(dev_data_type, atmfile, infos, nvds_tmp_file);
            if (subrslt.is_fail) return subrslt;

            // update infos if user_bin_from is NONE or FWBIN
            if (user_bin_from == UserBinFileFrom.SkipUserData || user_bin_from == UserBinFileFrom.UserBinSettingFile)
            {
                // Every ProgramInfo of write type Flash but the NVDS is collected here and removed
                // below. With FWBIN the bins from the user bin file are then added in their place.
                List<ProgramInfo> stayed_bins = new List<ProgramInfo>();
                foreach (OpenocdInfo openocdinfo in infos)
                {
                    if (!(openocdinfo is ProgramInfo))
                    {
                        continue;
                    }
                    ProgramInfo info = (ProgramInfo)openocdinfo;
                    if (info.write_type == "Flash" && info.bin_name != "NVDS")
                    {
                        stayed_bins.Add(info);
                    }
                }
                foreach (ProgramInfo info in stayed_bins)
                {
                    infos.Remove(info);
                }
            }

            // Merge mode adds the user bins to the ATM bins, while UserBinSettingFile mode adds
            // them after the ATM flash bins were removed above. Each path is resolved relative to
            // the XML file.
            if (user_bin_from == UserBinFileFrom.MergeUserBinAndAtmFile || user_bin_from == UserBinFileFrom.UserBinSettingFile)
            {
                Belrelin.XML.UserBins ubs = Belrelin.XML.UserBins.Load(user_bin_file_path);
                foreach (Belrelin.XML.Bin bin in ubs.bins)
                {
                    ProgramInfo info = new ProgramInfo() { bin_addr = bin.address, bin_file = ubs.get_absolute_path_inner_xml(bin.path), bin_name = bin.name, region_start = bin.region_start, region_size = bin.region_size, storage_base_address = 0, write_type = "Flash" };

                    infos.Add(info);
                }
            }

            if (shared_context.bins_pending_burn != null && shared_context.bins_pending_burn.Count > 0)
            {
                foreach (ProgramInfo info in shared_context.bins_pending_burn)
                {
                    infos.Add(info);
                }
            }

            add_secure_journal(infos);
            add_hw_otp_bits(infos);

            DTrace("call MpProgramBins");
            string secureDebugPin = GlobalValue.NO_SECURE_DEBUG_FILE;
            if (st_storage.programming.secure_debug_status != MPStStorage_Programming.SecureDebugType.Disabled)
                secureDebugPin = st_storage.programming.secure_debug_pem;
            ret = DIMgr.get<CLib>().MpProgramBins(DevId, infos, true, st_storage.programming.IsUseRamCode, st_storage.programming.EraseFullyFlash, secureDebugPin);
            if (!ret)
            {
                return InnerErrorContext.create_inner_error_context(8);
            }

            end = DateTime.Now;
            // set mp region, because only MpProgramBins has param is_prog_mpregion
            if (ret && st_storage.calibration.calibration_target == MPStStorage_Calibration.DataTarget.MP_region)
            {
                var x = running_programming_mp_region(ti);
                if (x.is_fail)
                {
                    return x;
                }
            }

            if(st_storage.programming.secure_debug_status == MPStStorage_Programming.SecureDebugType.EnabledAfterProgramming)
            {
                DInfo("Change PEM of secure debug to \"" + st_storage.programming.secure_debug_pem + "\"");
                DIMgr.get<CLib>().SetSecureDebugPem(DevId, st_storage.programming.secure_debug_pem);
            }

            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        private void add_hw_otp_bits(List<OpenocdInfo> infos)
        {
            // Maps the battery setting to OTP hardware bit indexes 24, 25 and 26 and adds one
            // ProgramHwOtpBits entry: G1_8V_RECHARGE_VBAT gives [24, 25], and LE1_8V_VBATLI gives
            // an empty list that is still added. NOT_SELECT and EXPERIMENT add nothing, and an
            // unlisted setting throws.
            if (this.st_others.battery_setting != BatterySetting.NOT_SELECT && this.st_others.battery_setting != BatterySetting.EXPERIMENT)
            {
                bool sydney_issue_g1_recharge_v_tie_v_con = false;
                bool sydney_issue_le1_recharge_v_tie_v_con = false;
                bool sydney_issue_vbat_drop_ignore_result = false;
                switch (this.st_others.battery_setting)
                {
                    case BatterySetting.LE1_8V_VBATLI:
                        sydney_issue_g1_recharge_v_tie_v_con = false;
                        sydney_issue_le1_recharge_v_tie_v_con = false;
                        sydney_issue_vbat_drop_ignore_result = false;
                        break;
                    case BatterySetting.LE1_8V_RECHARGE_VBAT:
                        sydney_issue_g1_recharge_v_tie_v_con = false;
                        sydney_issue_le1_recharge_v_tie_v_con = true;
                        sydney_issue_vbat_drop_ignore_result = false;
                        break;
                    case BatterySetting.LE1_8V_NONRECHARGE_VBAT:
                        sydney_issue_g1_recharge_v_tie_v_con = false;
                        sydney_issue_le1_recharge_v_tie_v_con = true;
                        sydney_issue_vbat_drop_ignore_result = true;
                        break;
                    case BatterySetting.G1_8V_VBATLI:
                        sydney_issue_g1_recharge_v_tie_v_con = true;
                        sydney_issue_le1_recharge_v_tie_v_con = false;
                        sydney_issue_vbat_drop_ignore_result = false;
                        break;
                    case BatterySetting.G1_8V_RECHARGE_VBAT:
                        sydney_issue_g1_recharge_v_tie_v_con = true;
                        sydney_issue_le1_recharge_v_tie_v_con = true;
                        sydney_issue_vbat_drop_ignore_result = false;
                        break;
                    case BatterySetting.G1_8V_NONRECHARGE_VBAT:
                        sydney_issue_g1_recharge_v_tie_v_con = true;
                        sydney_issue_le1_recharge_v_tie_v_con = true;
                        sydney_issue_vbat_drop_ignore_result = true;
                        break;
                    default:
                        throw new NotImplementedException();
                }
                List<byte> bitindex = new List<byte>();
                if (sydney_issue_g1_recharge_v_tie_v_con)
                {
                    bitindex.Add(24);
                }
                if (sydney_issue_le1_recharge_v_tie_v_con)
                {
                    bitindex.Add(25);
                }
                if (sydney_issue_vbat_drop_ignore_result)
                {
                    bitindex.Add(26);
                }

                infos.Add(new ProgramHwOtpBits() { indexes = bitindex }
                    );
            }
        }

        private void add_secure_journal(List<OpenocdInfo> infos)
        {
            // Only Perth chips get a secure-journal entry.
            switch (shared_context.chip_type)
            {
                case ROM_VERSION.Perth: add_secure_journal_atm34(infos); break;
                default: break;
            }
        }

        private void add_secure_journal_atm34(List<OpenocdInfo> infos)
        {
            // Adds a CUST_CFG secure-journal entry when LNA/TIA results or a fixed 32 kHz cap are
            // present. It starts from the CUST_CFG in the journal read by running_check_ic_infor,
            // or from a new one. It sets version 1 with the LNA/TIA data, or is_has_pmu_top_pmu2
            // with Cap32K, as needed, and appends the entry with a fixed tag and status.
            if (!is_need_prog_secjrnl_cust_cfg()) return;

            var cust_cfg = shared_context.sec_jrnl == null ? null : shared_context.sec_jrnl.FindTag(NvdsTags.CUST_CFG);
            var work_off_cust_cfg = cust_cfg != null ? PerthCustCfgHelper.load_cust_cfg_from_bytes(cust_cfg.Value) : PerthCustCfgHelper.create_new_cust_cfg();
            if (is_need_prog_secjrnl_lna_tia_result())
            {
                work_off_cust_cfg.cust_cfg.version = 1;
                work_off_cust_cfg.cust_cfg.SetLnaTiaData(shared_context.lna_tia_cali_result);
            }
            if (is_need_prog_32k_cap())
            {
                work_off_cust_cfg.is_has_pmu_top_pmu2 = true;
                work_off_cust_cfg.cust_cfg.Cap32K = st_storage.permanent_data.fixed_32k_cap;
            }

            ProgramSecureJournalTag info = new ProgramSecureJournalTag() { tag = 0xbd, status = 0x6, data = work_off_cust_cfg.cust_cfg_bytes };
            infos.Add(info);
        }

        private bool is_need_prog_secjrnl_cust_cfg()
        {
            return is_need_prog_secjrnl_lna_tia_result() ||
                is_need_prog_32k_cap();
        }

        private bool is_need_prog_secjrnl_lna_tia_result()
        {
            return shared_context.lna_tia_cali_result != null && shared_context.lna_tia_cali_result.Length != 0;
        }

        private bool is_need_prog_32k_cap()
        {
            // A fixed cap of 0 means none is configured.
            return st_storage.permanent_data.fixed_32k_cap != 0;
        }

        private InnerErrorContext running_programming_mp_region(MPItem ti)
        {
            // Writes calibration data to the MP region unless the region is kept. The address goes
            // in when MP region writing and the calibration-area address are both on and an
            // address exists. The cap goes in twice as a 2-byte value, fixed or trimmed as in
            // NvmAddCap. Programming happens only when something was added.
            if (st_storage.programming.IsKeepMpRegion)
            {
                DInfo("You chose keep MP region, skip programming MP region");
                return InnerErrorContext.PASS(null);
            }
            bool hasupdate = false;
            var nvdsfile = NVDSFile.load_mpregion_nvds_file("");
            if (st_storage.calibration.IsWriteToMpregion && st_storage.FlashNvdsTags.is_write_bdaddress_to_cali_area && shared_context.bd_address != null)
            {
                hasupdate = true;
                DTrace($"add bdaddr=" + MPUtil.BDADDR2String(shared_context.bd_address, "") + " to mp_reigion nvm");
                nvdsfile.OverwriteTag(new TLV(NvdsTags.BDADDR, TLV.NOT_LOCKED_ERASED, shared_context.bd_address));
            }

            if (st_storage.calibration.IsWriteCapToMpregion)
            {
                hasupdate = true;
                string capmsg = "";
                byte targetcap = 0;
                if (st_test.XtalCal.IsOnlyWriteFixedCap)
                {
                    DTrace($"Trim setting not enable, write fixed setting " +
                              $"CAP 0x{st_test.XtalCal.fixed_cap:X2}");
                    capmsg = $"Write fixed CAP " +
                                $"0x{st_test.XtalCal.fixed_cap:X2} to OTP";
                    targetcap = (byte)st_test.XtalCal.fixed_cap;
                }
                else
                {
                    capmsg =
                        $"CAP values differ, " +
                        $"trimmed : 0x{shared_context.cap:X2}";
                    DTrace($"Trim final result is " +
                           $"0x{shared_context.cap:X2}");
                    targetcap = (byte)shared_context.cap;
                }
                DTrace($"{capmsg} to mp_region");
                nvdsfile.OverwriteTag(new TLV(NvdsTags.MPR_XTAL_CAP, TLV.NOT_LOCKED_ERASED, new byte[2] { targetcap, targetcap }));
            }

            if (hasupdate)
            {
                var combinedmp = nvdsfile.ToTmpFile(null, 0);
                DInfo($"Burn mp region {combinedmp}...");
                bool ret = DIMgr.get<CLib>().Atm_MpProgramMpRegion(DevId, combinedmp, st_storage.programming.MpRegionStart, st_storage.programming.MpRegionSize, st_storage.programming.MpRegionLockSize);
                if (!ret)
                {
                    return InnerErrorContext.create_inner_error_context(13);
                }
            }
            else
            {
                DInfo("No MP region need to update!");
            }
            return InnerErrorContext.PASS(null);
        }

        private InnerErrorContext process_volatile_device_data(VolatileDeviceDataType dev_data_type, AtmFile atm_info, List<OpenocdInfo> infos, String nvds_tmp_file)
        {
            // Zephyr builds use NVS factory data, and the others use NVDS.
            if (dev_data_type == VolatileDeviceDataType.Zephyr_NVS)
            {
                return process_volatile_device_data_nvs(atm_info, infos);
            }
            else
            {
                return process_volatile_device_data_nvds(infos, nvds_tmp_file);
            }
        }

        private InnerErrorContext process_volatile_device_data_nvs(AtmFile atm_info, List<OpenocdInfo> infos)
        {
            // Places Zephyr factory data. The partition map must hold FACTORY_DATA_START,
            // FACTORY_DATA_SIZE and ERASE_BLOCK_SIZE together, or lack the first two; anything
            // else fails with 18. Without the partition, wanted data fails with 19, and otherwise
            // nothing is added. With the partition but no data, the region is erased. Otherwise an
            // NVS image from the ATM file must match the region exactly, and it and the UI data
            // are rebuilt into one factory file.
            ProgramInfo? found_zephyr_nvs = (ProgramInfo?)infos.Find(e => e is ProgramInfo && ((ProgramInfo)e).write_type == "EraseRram");

            bool has_factory_data_start_in_atm = atm_info.partition_map.ContainsKey("FACTORY_DATA_START");
            bool has_factory_data_size_in_atm = atm_info.partition_map.ContainsKey("FACTORY_DATA_SIZE");
            bool has_erase_block_size_in_atm = atm_info.partition_map.ContainsKey("ERASE_BLOCK_SIZE");

            bool has_zephyr_nvs_info_in_atm = has_factory_data_start_in_atm && has_factory_data_size_in_atm && has_erase_block_size_in_atm;

            bool has_no_zephyr_nvs_info_in_atm = !has_factory_data_start_in_atm && !has_factory_data_size_in_atm;
            if (!has_zephyr_nvs_info_in_atm && !has_no_zephyr_nvs_info_in_atm) return InnerErrorContext.create_inner_error_context(18);

            bool should_program_zephyr_nvs = has_zephyr_nvs_info_in_atm;

            bool found_zephyr_nvs_data_from_atmbin = found_zephyr_nvs != null;
            bool has_zephyr_nvs_data_from_ui = is_has_nvs_data_from_gui();
            bool should_program_volatile_data = found_zephyr_nvs_data_from_atmbin || has_zephyr_nvs_data_from_ui;


            // uint.Parse takes decimal text, so a map value like "0x1000" throws. When
            // FACTORY_DATA_SIZE is present here, the earlier check has also guaranteed
            // ERASE_BLOCK_SIZE.
            uint factory_data_start = has_factory_data_start_in_atm ? uint.Parse(atm_info.partition_map["FACTORY_DATA_START"]) : 0;
            uint factory_data_size = has_factory_data_size_in_atm ? uint.Parse(atm_info.partition_map["FACTORY_DATA_SIZE"]) : 0;
            uint erase_block_size = has_factory_data_size_in_atm ? uint.Parse(atm_info.partition_map["ERASE_BLOCK_SIZE"]) : 0;
            if (!should_program_zephyr_nvs)
            {
                if (should_program_volatile_data) return InnerErrorContext.create_inner_error_context(19);
                return InnerErrorContext.PASS(null);
            }

            if (!should_program_volatile_data) 
            {
                infos.Add(new ProgramInfo() { bin_addr = factory_data_start,
                    bin_file = "",
                    bin_name = "FACTORY_DATA",
                    region_start = factory_data_start,
                    region_size = factory_data_size,
                    storage_base_address = 0,
                    write_type = "EraseRram" });
                return InnerErrorContext.PASS(null);
            }

            if (found_zephyr_nvs_data_from_atmbin)
            {
                if (!(found_zephyr_nvs.Value.region_start == factory_data_start))
                {
                    return InnerErrorContext.create_inner_error_context(16);
                }
                if (!(found_zephyr_nvs.Value.region_size == factory_data_size))
                {
                    return InnerErrorContext.create_inner_error_context(17);
                }
                infos.Remove(found_zephyr_nvs.Value); // need remove it, as we choice to recreate for merging other ui data, including devname and bda
                if (false == shared_context.volatile_dev_data_helper.append_by_nvs_file(found_zephyr_nvs.Value.bin_file, found_zephyr_nvs.Value.region_size, erase_block_size))
                {
                    return InnerErrorContext.create_inner_error_context(6);
                }
            }

            if (has_zephyr_nvs_data_from_ui)
            {
                prepare_nvs_data_from_gui();
            }
            var tmpnvs = create_nvs_factory_file(factory_data_size, erase_block_size);
            if (tmpnvs == null)
            {
                return InnerErrorContext.create_inner_error_context(7);
            }
            infos.Add(new ProgramInfo() { bin_addr = factory_data_start, bin_file = tmpnvs.Path, bin_name = "FACTORY_DATA", region_start = factory_data_start, region_size = factory_data_size, storage_base_address = 0, write_type = "Rram" });
            // A secure-journal entry with a fixed tag and status and no data follows the factory
            // data.
            infos.Add(new ProgramSecureJournalTag() { tag = 0xe0, status = 0x6, data = new byte[0] });
            return InnerErrorContext.PASS(null);
        }

        private InnerErrorContext process_volatile_device_data_nvds(List<OpenocdInfo> infos, String nvds_tmp_file)
        {
            // Replaces the ATM file's NVDS bin with the NVDS temp file, keeping its address,
            // region, base address and write type. When the file has no NVDS bin, or the temp file
            // name is empty, the list is left unchanged.
            ProgramInfo? found_nvds = (ProgramInfo?)infos.Find(e => e is ProgramInfo && ((ProgramInfo)e).bin_name == "NVDS");
            if (!found_nvds.HasValue)
            {
                return InnerErrorContext.PASS(null);
            }
            if (nvds_tmp_file == "")
            {
                return InnerErrorContext.PASS(null);
            }
            // use the nvds from config file, that should be merge the nvds from gui, has same size
            infos.Remove(found_nvds.Value);
            infos.Add(new ProgramInfo() { bin_addr = found_nvds.Value.bin_addr, bin_file = nvds_tmp_file, bin_name = "NVDS", region_start = found_nvds.Value.region_start, region_size = found_nvds.Value.region_size, storage_base_address = found_nvds.Value.storage_base_address, write_type = found_nvds.Value.write_type });
            return InnerErrorContext.PASS(null);
        }

        private bool is_has_nvs_data_from_gui()
        {
            // NVS data comes from the UI only when the name comes from the UI and writing it is
            // enabled.
            if (st_storage.FlashNvdsTags.Method == GetInforMethod.BY_UI && st_storage.FlashNvdsTags.IsWriteDevname) return true;
            return false;
        }

        public void prepare_nvs_data_from_gui()
        {
            // Adds the device name as ASCII bytes in reverse order under key "02": "AB" is stored
            // as 42 41.
            if (st_storage.FlashNvdsTags.Method == GetInforMethod.BY_UI && st_storage.FlashNvdsTags.IsWriteDevname) {
                shared_context.volatile_dev_data_helper.add_data("02", Encoding.ASCII.GetBytes(st_storage.FlashNvdsTags.AcquireName()).AsEnumerable().Reverse().ToArray());
            }
        }

        public UniqueTempFilePath create_nvs_factory_file(uint size, uint erase_block_size)
        {
            // Writes the collected NVS data into an auto-deleting temp file of the given size,
            // returning null when the write fails.
            var tmpnvs = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            if (false == shared_context.volatile_dev_data_helper.to_nvs_file(tmpnvs.Path, size, erase_block_size))
            {
                return null;
            }
            return tmpnvs;
        }
        #endregion

        private InnerErrorContext subrunning_xtalcal(ATM_ROLE golden_role, byte gain, uint ch, ref byte trim_cap, ref int fdelta)
        {
            // Resets the golden side, then the DUT, waits 500 ms, reads the DUT's current cap for
            // the log only, and then runs the trim with the DUT sending, which returns the trimmed
            // cap and the remaining offset. Codes 2..5 name the failing call.
            bool ret = false;
            DTrace("Call PrisaRenBoardReset");
            ret = AtmMeasure.PrisaRenBoardReset(DevId, golden_role);
            if (!ret)
            {
                return InnerErrorContext.create_inner_error_context(2);
            }
            ret = AtmMeasure.PrisaRenBoardReset(DevId, ATM_ROLE.DUT);
            if (!ret)
            {
                return InnerErrorContext.create_inner_error_context(3);
            }
            Thread.Sleep(500);
            DTrace("Call PrisaRenUnitCalRead");
            byte current_cap = 0;
            ret = AtmMeasure.PrisaRenUnitCalRead(DevId, ATM_ROLE.DUT, ref current_cap);
            if (!ret)
            {
                return InnerErrorContext.create_inner_error_context(4);
            }
            DDebug($"Current Cap: {current_cap}");
            DTrace("Call PrisaRenAptXtalCal");
            AtmMeasure.RfTestRoles roles = new AtmMeasure.RfTestRoles() { Tx = ATM_ROLE.DUT, Rx = golden_role };
            AtmMeasure.RfTestParam rf_param = new AtmMeasure.RfTestParam() { Gain = gain, Channel = ch };
            ret = AtmMeasure.PrisaRenAptXtalCal(DevId, roles, rf_param, ref trim_cap, ref fdelta);
            DDebug($"Trim Cap: {trim_cap}, fdelta: {fdelta}");
            if (!ret)
            {
                return InnerErrorContext.create_inner_error_context(5);
            }
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRunning(GuiTestItemName.CrystalTrim)]
        public InnerErrorContext running_xtalcal(MPItem ti)
        {
            // With calibration on, it trims the crystal; the offset left after trimming must be
            // within FreThr × 2400 Hz (10 gives 24000), and the cap is saved in shared_context.cap
            // for the OTP and MP region writes. With calibration off but the HCI vendor code
            // loaded, the fixed cap is applied instead, and a return of 0 from Atm_SetCap counts
            // as failure.
            ti.LogResult = new string[] { "fail", "XX" };
            if (st_test.XtalCal.IsCalibration)
            {
                uint ch = (uint)ti.Param[1];
                byte gain = (byte)st_test.XtalCal.Gain;
                byte trimcap = 0;
                int fdelta = 0;
                ATM_ROLE GoldenRole = boardtype == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT ? ATM_ROLE.APTP_AG : ATM_ROLE.AG;
                if (GoldenRole == ATM_ROLE.AG)
                {
                    if (false == SequenceCtrlMgr.Inst[SequenceType.APTP_AG].wait_permission(DevId, 40000))
                    {
                        return InnerErrorContext.create_inner_error_context(1);
                    }
                }
                var ret = subrunning_xtalcal(GoldenRole, gain, ch, ref trimcap, ref fdelta);
                if (GoldenRole == ATM_ROLE.AG)
                {
                    SequenceCtrlMgr.Inst[SequenceType.APTP_AG].release_permission();
                }
                if (ret.is_fail)
                {
                    return ret;
                }
                int maxdeltafreq = (int)st_test.XtalCal.FreThr * 2400;
                DDebug($"Max frequency: {maxdeltafreq}");
                if (Math.Abs(fdelta) > maxdeltafreq)
                {
                    return InnerErrorContext.create_inner_error_context(6, new ErrorContextVariable() { { "trim_cap", trimcap.ToString("X2") }, { "fdelta", fdelta.ToString() }, { "max_delta_freq", maxdeltafreq.ToString() } });
                }
                ti.LogResult[0] = "pass";
                ti.LogResult[1] = string.Format("0x{0:X2}", trimcap);
                DTrace("Call AssignCap");
                shared_context.cap = trimcap;
                
                
                DInfo($"OK, CAP: 0x{trimcap:X2} FREQ: {fdelta}Hz");
            }
            else if (shared_context.is_hci_vendor_loaded) 
            {
                byte trimcap;
                trimcap = (byte)st_test.XtalCal.fixed_cap;
                if (0 == AtmMeasure.Atm_SetCap(DevId, ATM_ROLE.DUT, trimcap))
                {
                    return InnerErrorContext.create_inner_error_context(7, new ErrorContextVariable() { { "cap", trimcap.ToString("X2") } });
                }
                
                ti.LogResult[0] = "pass";
                ti.LogResult[1] = string.Format("0x{0:X2}", trimcap);
                

                DInfo($"OK, write fixed CAP: 0x{trimcap:X2}");
            }
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRunning(GuiTestItemName.PV)]
        public InnerErrorContext running_pvtest(MPItem ti)
        {
            // Runs the PV count test. The limits are unboxed as ushort, while the expected count
            // is converted, so any numeric type works for it. A lower limit above the upper limit
            // fails before any hardware call. The count passes inclusively: limits 90..110 accept
            // 90, 95 and 110.
            ti.LogResult = new string[] { "fail", "XX" };
            ushort countLowerLimitValue = (ushort)ti.Param[1];
            ushort countUpperLimitValue = (ushort)ti.Param[2];
            ushort expectedCount = System.Convert.ToUInt16(ti.Param[3]);
            ushort count = 0;
            bool ret;

            DTrace("Check tolerance value");
            
            if (countLowerLimitValue > countUpperLimitValue)
            {
                return InnerErrorContext.create_inner_error_context(1);
            }

            DTrace("Call PrisaRenMiscPVTestStart");
            ret = AtmMeasure.PrisaRenMiscPVTest(DevId, ATM_ROLE.DUT, expectedCount, ref count);
            
            if (false == ret)
            {
                return InnerErrorContext.create_inner_error_context(2);
            }

            DInfo(String.Format("Test Count: {0}", count));
            ti.LogResult[1] = String.Format("Test Count:{0}", count);
            
            if (count < countLowerLimitValue)
            {
                return InnerErrorContext.create_inner_error_context(3, new ErrorContextVariable() { { "counts", count.ToString() } });
            }
            else if (count > countUpperLimitValue)
            {
                return InnerErrorContext.create_inner_error_context(4, new ErrorContextVariable() { { "counts", count.ToString() } });
            }

            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRunning(GuiTestItemName.Gyro)]
        public InnerErrorContext running_gyrotest(MPItem ti)
        {
            // contain gyr_self_test, gyr_cali, var_gyro_offset
            ti.LogResult = new String[9] { "XX", "XX", "XX", "XX", "XX", "XX", "XX", "XX", "XX" };

            short maxNegSelfTestAvgDataLimtX = 983;
            short minPosSelfTestAvgDataLimtZ = 7050;
            short maxPosSelfTestAvgDataLimtZ = 9344;
            short minSelfTestOscLimit = 6558;
            short maxSelfTestOscLimit = 9836;
            short maxABSDiffSelfTestAvgDataLimit = 410;
            short maxABSDiffSelfTestAvgDataLimitNonNorSens = 13934;
            short maxNegFIFODataLimit = 571;
            short maxABSDiffSTDataLimitLSB = 2143;
            short maxABSDiffSTDataLimitLSBNonNorSens = 10000;
            short maxNegSTDataLimitLSB = 571;

            bool selftest = (bool)ti.Param[1];
            bool calibrationtest = (bool)ti.Param[2];
            bool gyroActionResult = false;
            bool runExec = false;
            string selfTestData = "";
            string calibrationData = "";
            bool IsSelfVal = true;
            int itemLogIndex = 0;

            if (selftest)
            {
                DTrace("Call PrisaRenMiscGyroSelfTestStart");
                runExec = AtmMeasure.PrisaRenMiscGyroSelfTest(DevId, ATM_ROLE.DUT, out selfTestData);
                
                if (selfTestData != "")
                {
                    DInfo("*** Self test ***");

                    // The self-test data must hold at least 36 bytes, since bytes up to index 35
                    // are read.
                    byte[] datbuf = selfTestData.TrimEnd(' ').Split(' ').Select(t => byte.Parse(t, NumberStyles.HexNumber)).ToArray();
                    IsSelfVal = true;
                    itemLogIndex = 1;
                    short NoSTAVGdataX = (short)(datbuf[1] << 8 | datbuf[0]);
                    short NoSTAVGdataY = (short)(datbuf[3] << 8 | datbuf[2]);
                    short NoSTAVGdataZ = (short)(datbuf[5] << 8 | datbuf[4]);
                    short PosSTAVGdataX = (short)(datbuf[7] << 8 | datbuf[6]);
                    short PosSTAVGdataY = (short)(datbuf[9] << 8 | datbuf[8]);
                    short PosSTAVGdataZ = (short)(datbuf[11] << 8 | datbuf[10]);
                    // Magnitude of the three averages: 0, 0 and 8192 give 8192.
                    short NoSTAVGdataOsc = (short)Math.Sqrt(Math.Pow(NoSTAVGdataX, 2) + Math.Pow(NoSTAVGdataY, 2) + Math.Pow(NoSTAVGdataZ, 2));
                    string TmpStr;

                    TmpStr = string.Format("NoSTAVG=[{0} {1} {2} {3}]. PosSTAVG - NoSTAVG =[{4} {5} {6}]", NoSTAVGdataX, NoSTAVGdataY, NoSTAVGdataZ, NoSTAVGdataOsc, PosSTAVGdataX, PosSTAVGdataY, PosSTAVGdataZ);
                    DInfo(TmpStr);

                    if ((NoSTAVGdataX < maxNegSelfTestAvgDataLimtX) && (NoSTAVGdataY < maxNegSelfTestAvgDataLimtX) && (NoSTAVGdataZ > minPosSelfTestAvgDataLimtZ)
                         && (NoSTAVGdataZ < maxPosSelfTestAvgDataLimtZ) && (NoSTAVGdataOsc > minSelfTestOscLimit) && (NoSTAVGdataOsc < maxSelfTestOscLimit)
                         && (PosSTAVGdataX > maxABSDiffSelfTestAvgDataLimit) && (PosSTAVGdataY > maxABSDiffSelfTestAvgDataLimit) && (PosSTAVGdataZ > maxABSDiffSelfTestAvgDataLimit)
                         && (PosSTAVGdataX < maxABSDiffSelfTestAvgDataLimitNonNorSens) && (PosSTAVGdataY < maxABSDiffSelfTestAvgDataLimitNonNorSens) && (PosSTAVGdataZ < maxABSDiffSelfTestAvgDataLimitNonNorSens)
                         )
                    {
                        ti.LogResult[itemLogIndex++] = "pass";
                    }
                    else
                    {
                        ti.LogResult[itemLogIndex++] = "fail";
                        IsSelfVal = false;
                    }
                    ti.LogResult[itemLogIndex++] = TmpStr;

                    short FIFOdataX = (short)(datbuf[31] << 8 | datbuf[30]);
                    short FIFOdataY = (short)(datbuf[33] << 8 | datbuf[32]);
                    short FIFOdataZ = (short)(datbuf[35] << 8 | datbuf[34]);
                    TmpStr = string.Format("FIFO=[{0} {1} {2}]", FIFOdataX, FIFOdataY, FIFOdataZ);
                    DInfo(TmpStr);

                    if ((FIFOdataX < maxNegFIFODataLimit) && (FIFOdataY < maxNegFIFODataLimit) && (FIFOdataZ < maxNegFIFODataLimit))
                    {
                        ti.LogResult[itemLogIndex++] = "pass";
                    }
                    else
                    {
                        ti.LogResult[itemLogIndex++] = "fail";
                        IsSelfVal = false;
                    }
                    ti.LogResult[itemLogIndex++] = TmpStr;

                    short NoSTGdataX = (short)(datbuf[13] << 8 | datbuf[12]);
                    short NoSTGdataY = (short)(datbuf[15] << 8 | datbuf[14]);
                    short NoSTGdataZ = (short)(datbuf[17] << 8 | datbuf[16]);
                    // Difference between the second and first readings; the cast to short wraps
                    // results outside -32768..32767.
                    short diffSTGdataX = (short)((datbuf[19] << 8 | datbuf[18]) - NoSTGdataX);
                    short diffSTGdataY = (short)((datbuf[21] << 8 | datbuf[20]) - NoSTGdataY);
                    short diffSTGdataZ = (short)((datbuf[23] << 8 | datbuf[22]) - NoSTGdataZ);
                    TmpStr = string.Format("NoSTAVG=[{0} {1} {2}]. PosSTAVG-NoSTAVG=[{3} {4} {5}]", NoSTGdataX, NoSTGdataY, NoSTGdataZ, diffSTGdataX, diffSTGdataY, diffSTGdataZ);
                    DInfo(TmpStr);

                    if ((NoSTGdataX < maxNegSTDataLimitLSB) && (NoSTGdataY < maxNegSTDataLimitLSB) && (NoSTGdataZ < maxNegSTDataLimitLSB)
                        && (diffSTGdataX > maxABSDiffSTDataLimitLSB) && (diffSTGdataY > maxABSDiffSTDataLimitLSB) && (diffSTGdataZ > maxABSDiffSTDataLimitLSB)
                        && (diffSTGdataX < maxABSDiffSTDataLimitLSBNonNorSens) && (diffSTGdataY < maxABSDiffSTDataLimitLSBNonNorSens) && (diffSTGdataZ < maxABSDiffSTDataLimitLSBNonNorSens)
                        )
                    {
                        ti.LogResult[itemLogIndex++] = "pass";
                    }
                    else
                    {
                        ti.LogResult[itemLogIndex++] = "fail";
                        IsSelfVal = false;
                    }
                    ti.LogResult[itemLogIndex++] = TmpStr;

                }

                if (!runExec || !IsSelfVal)
                {
                    DError("Self test fail");
                    gyroActionResult = true;
                }
            }

            if (calibrationtest)
            {
                DTrace("Call PrisaRenMiscGyroCalibrationTestStart");
                runExec = AtmMeasure.PrisaRenMiscGyroCalibartionTest(DevId, ATM_ROLE.DUT, out calibrationData);
                byte[] datbuf = null;
                if (calibrationData != "")
                {
                    DInfo("*** Calibration test ***");
                    // Split() splits on any whitespace here, while the self-test parse above
                    // splits on single spaces.
                    datbuf = calibrationData.TrimEnd(' ').Split().Select(t => byte.Parse(t, NumberStyles.HexNumber)).ToArray();
                    IsSelfVal = true;
                    itemLogIndex = 7;

                    short calibRAWdataX = (short)(datbuf[1] << 8 | datbuf[0]);
                    short calibRAWdataY = (short)(datbuf[3] << 8 | datbuf[2]);
                    short calibRAWdataZ = (short)(datbuf[5] << 8 | datbuf[4]);
                    string TmpStr = string.Format("Gyro offset=[{0} {1} {2}]", calibRAWdataX, calibRAWdataY, calibRAWdataZ);
                    DInfo(TmpStr);

                    if ((calibRAWdataX < maxNegSTDataLimitLSB) && (calibRAWdataY < maxNegSTDataLimitLSB) && (calibRAWdataZ < maxNegSTDataLimitLSB))
                    {
                        ti.LogResult[itemLogIndex++] = "pass";
                    }
                    else
                    {
                        ti.LogResult[itemLogIndex++] = "fail";
                        IsSelfVal = false;
                    }
                    ti.LogResult[itemLogIndex] = TmpStr;
                }

                if (!runExec || !IsSelfVal)
                {
                    DError("Calibration test fail");
                    gyroActionResult = true;
                }
                else
                {
                    if (shared_context.nvds_pending_burn != null)
                    {
                        DTrace("call WriteCalibrationValueToNVDS");
                        // On a passing calibration the raw bytes are queued as GYRO_CALIBRATION in
                        // the pending NVDS.
                        shared_context.nvds_pending_burn.OverwriteTag(new TLV(NvdsTags.GYRO_CALIBRATION, TLV.NOT_LOCKED_ERASED, datbuf));
                    }
                }
            }

            if (gyroActionResult)
            {
                ti.LogResult[0] = "fail";
                return InnerErrorContext.create_inner_error_context(1);
            }              

            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRunning(GuiTestItemName.TemperatureCalibration)]
        public InnerErrorContext running_temperature_cali(MPItem ti)
        {
            // Measures the temperature and stores its offset from the base temperature. The
            // allowed range is base minus the lower offset to base plus the upper offset,
            // inclusive: base 25 with 3 up and 2 down accepts 23..28. A reading of 26 stores delta
            // 1, as the short's bytes 01 00 on a little-endian machine, under TEMPERATURE_CALI in
            // the pending NVDS when one exists.
            ti.LogResult = new string[] { "fail", "XX" };

            short temp_value = 0;
            var ret = AtmMeasure.Atm_Get_LMP6DSOP_Temperature(DevId, 5, ref temp_value);
            if (ret != AtmMeasure.CLibGetTempResult.Success)
            {
                return InnerErrorContext.create_inner_error_context(1);
            }
            DInfo($"Measured temperature: {temp_value}");

            short upper_limit = (short)(st_test.TemperatureCali.BaseTemperature + st_test.TemperatureCali.OffsetUpperLimit);
            short lower_limit = (short)(st_test.TemperatureCali.BaseTemperature - st_test.TemperatureCali.OffsetLowerLimit);

            if (temp_value > upper_limit)
            {
                return InnerErrorContext.create_inner_error_context(2, new ErrorContextVariable() { { "temperature", temp_value.ToString() }, { "upper", upper_limit.ToString() } });
            }
            else if (temp_value < lower_limit)
            {
                return InnerErrorContext.create_inner_error_context(3, new ErrorContextVariable() { { "temperature", temp_value.ToString() }, { "lower", lower_limit.ToString() } });
            }
            short delta = (short)(temp_value - st_test.TemperatureCali.BaseTemperature);
            
            DInfo($"Base temperature: {st_test.TemperatureCali.BaseTemperature}, delta: {delta}");
            ti.LogResult[1] = string.Format("T={0}", temp_value);

            byte[] tmparr = BitConverter.GetBytes(delta);

            if (shared_context.nvds_pending_burn != null)
            {
                DTrace("call WriteCalibrationValueToNVDS");
                shared_context.nvds_pending_burn.OverwriteTag(new TLV(NvdsTags.TEMPERATURE_CALI, TLV.NOT_LOCKED_ERASED, tmparr));
            }

            ti.LogResult[0] = "pass";
            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRunning(GuiTestItemName.CurrentTest)]
        public InnerErrorContext running_currenttest(MPItem ti)
        {
            // Measures current through the shared MPCurrentTestControl: the settings are loaded
            // into it, the measurement is started, and this thread polls every 100 ms until it
            // reports done. In all-device mode the total is compared with ItCriteria and the DUT
            // is power-cycled; in individual mode this device's current is compared with
            // IuCriteria. Zero or negative current also fails, and the verdict is reported to the
            // controller.
            ti.LogResult = new string[] { "fail", "XX" };
            
            float ItCriteria = (float)ti.Param[1];
            float IuCriteria = (float)ti.Param[2];
            int MeasurementRangeType = (int)ti.Param[3];
            int AutoMeasureInterval = (int)ti.Param[4];
            string MeterIO = (string)ti.Param[5];
            float MeasureRange = (float)ti.Param[6];
            float Resolution = (float)ti.Param[7];
            int Timeout = (int)ti.Param[8];

            if (false == shared_context.is_fail_occurred)
            {
                MPCurrentTestControl.Inst.meter_interface = MeterIO;
                MPCurrentTestControl.Inst.meter_range = MeasureRange;
                MPCurrentTestControl.Inst.meter_resolution = Resolution;
                MPCurrentTestControl.Inst.interval = MeasurementRangeType;
                MPCurrentTestControl.Inst.timeout = AutoMeasureInterval;
                MPCurrentTestControl.Inst.delay_after_vm = Timeout;
                MPCurrentTestControl.Inst.tolerance_upper_all = ItCriteria;
                MPCurrentTestControl.Inst.tolerance_upper_each = IuCriteria;
                DTrace("Call wait_measure_current_start()");
                MPCurrentTestControl.Inst.wait_measure_current_start();
                float amp = 0;
                string tmpStr = "";
                do
                {
                    Thread.Sleep(100);
                } while (!MPCurrentTestControl.Inst.is_measure_current_done);

                DTrace("Call get_all_device_current()");
                if (MPCurrentTestControl.Inst.is_measure_all_current)
                    amp = MPCurrentTestControl.Inst.get_all_device_current();
                else if (MPCurrentTestControl.Inst.is_measure_induvial_current)
                    amp = MPCurrentTestControl.Inst.get_runtime_current(DevId);

                tmpStr = String.Format("Final current is :{0} mA", amp);
                DInfo(tmpStr);

                if (MPCurrentTestControl.Inst.is_measure_all_current)
                {
                    power_off_dut();                    
                    power_on_dut();
                    
                    ti.LogResult[1] = "IT=" + String.Format("{0}", amp);

                    if (amp > ItCriteria)
                    {
                        MPCurrentTestControl.Inst.set_device_status(DevId, MPCurrentTestControl.devices_status.fail);
                        return InnerErrorContext.create_inner_error_context(2, new ErrorContextVariable() { { "current", amp.ToString() } });
                    }
                    if (amp <= 0 )
                    {
                        MPCurrentTestControl.Inst.set_device_status(DevId, MPCurrentTestControl.devices_status.fail);
                        return InnerErrorContext.create_inner_error_context(3, new ErrorContextVariable() { { "current", amp.ToString() } });
                    }

                    ti.LogResult[0] = "pass";
                    MPCurrentTestControl.Inst.set_device_status(DevId, MPCurrentTestControl.devices_status.pass); 
                    return InnerErrorContext.PASS(null);
                }
                else if (MPCurrentTestControl.Inst.is_measure_induvial_current)
                {
                    ti.LogResult[1] = "IU=" + String.Format("{0}", amp);

                    if (amp > IuCriteria)
                    {
                        MPCurrentTestControl.Inst.set_device_status(DevId, MPCurrentTestControl.devices_status.fail); 
                        return InnerErrorContext.create_inner_error_context(4, new ErrorContextVariable() { { "current", amp.ToString() } });
                    }
                    if (amp <= 0)
                    {
                        MPCurrentTestControl.Inst.set_device_status(DevId, MPCurrentTestControl.devices_status.fail); 
                        return InnerErrorContext.create_inner_error_context(5, new ErrorContextVariable() { { "current", amp.ToString() } });
                    }

                    ti.LogResult[0] = "pass";
                    MPCurrentTestControl.Inst.set_device_status(DevId, MPCurrentTestControl.devices_status.pass);
                    return InnerErrorContext.PASS(null);
                }
            }
            else
            {
                return InnerErrorContext.create_inner_error_context(1);
            }

            return InnerErrorContext.PASS(null);
        }

        [MpGuiTaskRunning(GuiTestItemName.CurrentTest)]
        public InnerErrorContext running_currenttest_wait(MPItem ti)
        {
            // Group wait before measuring. A device without a failure powers off, applies reset
            // and power control, waits the configured delay and then waits for the group, failing
            // with 6 on timeout. A device with an earlier failure only registers with its flag and
            // returns 1. Every device, failed or not, sets the all-device flag from Param[1].
            bool range_is_all_device = (bool)ti.Param[1];
            bool is_hw_reset = (bool)ti.Param[2];
            bool is_swd_reset = (bool)ti.Param[3];
            int delay = (int)ti.Param[4];

            MPCurrentTestControl.Inst.measure_range_is_all_device = range_is_all_device;

            if (false == shared_context.is_fail_occurred)
            {
                MPLoggerService.LOG("main").Info($"Power off device {DevId}");
                power_off_dut();

                MPLoggerService.LOG("main").Info("Reset and set VBAT high");
                AtmMeasure.Atm_ResetAndPowerControl(DevId, is_hw_reset, is_swd_reset);
                if (delay > 0)
                {
                    MPLoggerService.LOG("main").Info($"Delay {delay} ms");
                    Thread.Sleep(delay);
                }
            }

            DTrace("Call add_wait_device()");
            MPCurrentTestControl.Inst.add_wait_device(DevId, shared_context.is_fail_occurred);

            if (false == shared_context.is_fail_occurred)
            {
                MPCurrentTestControl.Inst.wait();

                if (MPCurrentTestControl.Inst.is_wait_device_in_timeout)
                {
                    return InnerErrorContext.create_inner_error_context(6);
                }
            }
            else
            {
                return InnerErrorContext.create_inner_error_context(1);
            }

            return InnerErrorContext.PASS(null);
        }
    }
}
