/*
 * Runs one device's production test flow. The object is a list of test steps for that device.
 * RearrangeTestItem builds the list from the settings and the configured test_flow, always putting
 * an init step first and a final-action step last. Before each run, Prepare resets the steps and
 * builds the per-device data: the BD address, the device name and a customized NVDS image. Start
 * then runs step 0. Each step method reports through CbByItem, which retries the step, moves to
 * the next one, or jumps to the final action. After the last step, run_final_process totals the
 * stopwatches, consumes or returns the customization data, and calls cb_test_finish.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Belrelin.Common;

namespace Belrelin.MPTool
{
    using static AtmMeasure;

    /// <summary>
    /// The collection is itself the ordered flow. Each step's Rowidx is set to its list index, so
    /// jump_to_task can use Rowidx directly as an index. The step methods all receive that index as
    /// their object parameter.
    /// </summary>
    public class MPItemCollection : List<MPItem>
    {
        /// <summary>
        /// Raised with the names "StatusChangedAll", "StatusChangeItemOnly" and "CollectionStatus",
        /// so a listener can tell a bulk reset from a single-step update or an overall status
        /// change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Prepare raises the name "StatusChangedAll" to tell listeners that every step's status
        /// was reset to ready in one pass.
        /// </summary>
        public readonly int StatusChangedAll;

        /// <summary>
        /// The slot number of this device. It is handed to every MPItem constructor, and
        /// RearrangeXtalCalibration uses it to pick the trim channel.
        /// </summary>
        public int Index = 0;
        public object othervalue;
        /// <summary>
        /// The sum, in milliseconds, of every step's stopwatch. run_final_process recomputes it at
        /// the end of each run, so it includes the time spent on retried attempts.
        /// </summary>
        public long totaltime = 0;
        /// <summary>
        /// Set by Prepare and pushed to the GUI test tasks in Start, so every task of one run sees
        /// the same start time.
        /// </summary>
        public DateTime TestStart;

        /// <summary>
        /// Remembers the BD address generation type used last. A change in the setting makes
        /// PrepareUiInfoAndNvds acquire a fresh address even though CurBdAddr is still held.
        /// </summary>
        BDAGENTYPE last_bda_gen_type;

        /// <summary>
        /// A run counts as failed once some step has used up its retries and been recorded in
        /// fail_task. Prepare clears it, and OnlyPass or OnlyFail steps are skipped based on this
        /// value.
        /// </summary>
        public bool is_fail_occurred
        {
            get { return fail_task != null; }
        }

        /// <summary>
        /// Cleared when a retry-only run skips this device because its last run passed. Callers use
        /// it to tell whether this device has anything to report.
        /// </summary>
        public bool is_need_report = true;
        /// <summary>
        /// Changed only through ReportStatus, which raises the change event only when the value
        /// really differs.
        /// </summary>
        public ItemCollectionStatus CollectionStatus = ItemCollectionStatus.NonStarted;
        /// <summary>
        /// Set when a step reports terminate. The flow then jumps to the final action instead of
        /// running the remaining steps.
        /// </summary>
        public bool is_pass_by_terminate = false;
        /// <summary>
        /// Cleared at the start of run_final_process and set again only on the fail path. Prepare
        /// and Start read it to decide whether a retry-failed-devices run includes this device.
        /// </summary>
        public bool is_last_testing_fail = false;
        /// <summary>
        /// The name of this device's logger. The DevId setter rebuilds it, and every D* logging
        /// method writes to it.
        /// </summary>
        public string devidname = null;
        /// <summary>
        /// Chooses how the DUT is powered. GUI boards switch two IO pins, and other boards use the
        /// FTDI power calls. APT_PLUS boards also share the golden radio between devices through a
        /// permission lock.
        /// </summary>
        public AtmMeasure.ATM_BOARD_TYPE boardtype = AtmMeasure.ATM_BOARD_TYPE.NONE;

        /// <summary>
        /// Setting the id also renames the device logger; for example, 7 becomes "(0007)" through
        /// the {0:d4} format.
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
                devidname = "(" + String.Format("{0:d4}", DevId) + ")";
            }
        }

        /// <summary>
        /// Returns false only for Sydney 2.2 and 2.3 and true for every other value, Invalid_IC
        /// included. running_programming_fw_nvds uses it to pick 4096 instead of 0 as the second
        /// argument when writing the NVDS temp file.
        /// </summary>
        public bool is_main_storage_rram(Common.ROM_VERSION rom)
        {
            if (rom == Common.ROM_VERSION.Sydney_2_3 || rom == Common.ROM_VERSION.Sydney_2_2)
            {
                return false;
            }
            return true;
        }

        #region logging
        /// <summary>
        /// M* methods write to the shared "main" logger. D* methods write to this device's logger.
        /// The Trace, Debug and Fatal variants prefix the caller's method name. NoInlining keeps
        /// each method as its own stack frame, so GetFrame(1) is the caller rather than the
        /// caller's caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void MLog(NLog.LogLevel level, string log)
        {
            // A null message is logged as an empty string instead of being passed on as null.
            MPLoggerService.LOG(MPItemCollection.main_log_name).Log(level, log ?? "");
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void MTrace(string log)
        {
            // Frame 0 is this method, so frame 1 is the method that asked to log.
            var frame = new System.Diagnostics.StackTrace().GetFrame(1);
            MPLoggerService.LOG(MPItemCollection.main_log_name).Trace("[" + frame.GetMethod().Name + "] " + log);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void MDebug(string log)
        {
            var frame = new System.Diagnostics.StackTrace().GetFrame(1);
            MPLoggerService.LOG(MPItemCollection.main_log_name).Debug("[" + frame.GetMethod().Name + "] " + log);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void MDetail(string log)
        {
            // Logged at Debug level with a fixed "[Detail]" prefix instead of the caller's name,
            // so it needs no stack walk.
            MPLoggerService.LOG(MPItemCollection.main_log_name).Debug("[Detail] " + log);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void MInfo(string log)
        {
            MPLoggerService.LOG(MPItemCollection.main_log_name).Info(log ?? "");
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void MWarn(string log)
        {
            MPLoggerService.LOG(MPItemCollection.main_log_name).Warn(log ?? "");
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void MError(string log)
        {
            MPLoggerService.LOG(MPItemCollection.main_log_name).Error(log ?? "");
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void MFatal(string log)
        {
            var frame = new System.Diagnostics.StackTrace().GetFrame(1);
            MPLoggerService.LOG(MPItemCollection.main_log_name).Fatal("[" + frame.GetMethod().Name + "] " + log);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DLog(NLog.LogLevel level, string log)
        {
            MPLoggerService.LOG(devidname).Log(level, log ?? "");
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DTrace(string log)
        {
            var frame = new System.Diagnostics.StackTrace().GetFrame(1);
            MPLoggerService.LOG(devidname).Trace("[" + frame.GetMethod().Name + "] " + log);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DDebug(string log)
        {
            var frame = new System.Diagnostics.StackTrace().GetFrame(1);
            MPLoggerService.LOG(devidname).Debug("[" + frame.GetMethod().Name + "] " + log);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DDetail(string log)
        {
            MPLoggerService.LOG(devidname).Debug("[Detail] " + log);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DInfo(string log)
        {
            MPLoggerService.LOG(devidname).Info(log ?? "");
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DWarn(string log)
        {
            MPLoggerService.LOG(devidname).Warn(log ?? "");
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DError(string log)
        {
            MPLoggerService.LOG(devidname).Error(log ?? "");
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DFatal(string log)
        {
            var frame = new System.Diagnostics.StackTrace().GetFrame(1);
            MPLoggerService.LOG(devidname).Fatal("[" + frame.GetMethod().Name + "] " + log);
        }
        #endregion

        static int RETRY_COUNT = 2;

        /// <summary>
        /// The name of the logger shared by all devices. Step failures are copied here as well as
        /// to the device logger.
        /// </summary>
        static string main_log_name = "main";

        /// <summary>
        /// The three settings objects are assigned by RearrangeTestItem. Most methods dereference
        /// them without a check, so RearrangeTestItem has to run before Prepare and Start.
        /// </summary>
        public MPSettingGlobal MpSettingGlobal = null;
        public MPSettingCustomize MpSettingCusto = null;
        public MPSettingTester MpSettingTester = null;

        /// <summary>
        /// Set by Init from whether the first IO direction command succeeded. It decides whether
        /// Init drives the power pins low.
        /// </summary>
        public bool IOCmdSupport = false;

        #region test item object
        /// <summary>
        /// Set to the step whose status just changed, just before the "StatusChangeItemOnly" event
        /// is raised, so listeners can read which row to refresh.
        /// </summary>
        public MPItem StatusChangeItemOnly = null;
        #endregion

        /// <summary>
        /// A per-device copy of the configured flash NVDS image with this run's tags applied.
        /// External NVDS, gyro and temperature steps change it before the programming steps write
        /// it out. It is rebuilt only when a flash NVDS file is configured.
        /// </summary>
        public NVDSFile TempNvdsFile = null;

        /// <summary>
        /// The BD address for this run. It comes from a barcode (already reversed), from the UI
        /// generator, or from the external process. ConsumeCurCustomization clears it after a pass,
        /// so the next Prepare acquires a new one.
        /// </summary>
        public byte[] CurBdAddr = null;
        /// <summary>
        /// The ASCII bytes of the time stamp written into OTP by the last OTP programming step.
        /// </summary>
        public byte[] CurTimeStamp = null;
        /// <summary>
        /// The index of the custom tag file entry taken by GetCurTag. A pass consumes it, and a
        /// fail returns it through RemandPreused. UInt32.MaxValue means no entry has been taken.
        /// </summary>
        public uint CurTagIdx = UInt32.MaxValue;
        /// <summary>
        /// A label built from the device name and the custom tag, used in the final pass or fail
        /// log line and copied to PrevName after a pass.
        /// </summary>
        public string CurDesc = null;

        /// <summary>
        /// The address and label of the last device that passed, kept after CurBdAddr is cleared.
        /// </summary>
        public byte[] PrevBdAddr = null;
        public string PrevName = null;

        // runtime use
        int failcount = 0;
        /// <summary>
        /// The serial port number pushed to GUI test tasks on every Start.
        /// </summary>
        public int com_port = 0;
        /// <summary>
        /// The position of the step now running. run_next_task and the retry path both read it.
        /// </summary>
        int current_task_index = 0;
        /// <summary>
        /// The first step that used up its retries in this run. Its presence is what
        /// is_fail_occurred reports.
        /// </summary>
        MPItem fail_task = null;
        /// <summary>
        /// Text from the first scanner input. It becomes an NVDS tag when the start option is a
        /// tag, and the serial number when the option is SN.
        /// </summary>
        public string BarText = "";
        /// <summary>
        /// Text from the second scanner input. It is used only when the second input is configured
        /// as a tag.
        /// </summary>
        public string Bar2Text = "";
        /// <summary>
        /// Set on the fail path to "Fail(" plus the failing step's page topic.
        /// </summary>
        public string FailItemName = null;

        /// <summary>
        /// Maps each log column name to its latest value. process_csv_log fills it as each step
        /// ends, and Prepare clears it.
        /// </summary>
        Dictionary<string, string> _csv_log = new Dictionary<string, string>();

        /// <summary>
        /// The device index returned by the external NVDS process. An empty string means there is
        /// nothing to report back. It is cleared only after a successful notify.
        /// </summary>
        string last_device_index = "";
        ushort _devid = 0;
        /// <summary>
        /// Four zero bytes, used to test whether a 4-byte field read from OTP is all zeros.
        /// </summary>
        byte[] zero4 = Enumerable.Repeat((byte)0, 4).ToArray();

        /// <summary>
        /// Set by running_check_ic_infor through an out argument. It stays Invalid_IC until that
        /// step runs, and every ROM-specific branch after it reads this value.
        /// </summary>
        public Common.ROM_VERSION RomVersion = Common.ROM_VERSION.Invalid_IC;

        /// <summary>
        /// Recreated in every Prepare with this device's logger, so NVS factory data never carries
        /// over from the last run.
        /// </summary>
        public FactoryDataFile factory_data;

        /// <summary>
        /// OTP tags received from the external process. running_programming_otp merges them into
        /// the chip's OTP or secure journal.
        /// </summary>
        List<TLV> external_otp_nvds = new List<TLV>();

        /// <summary>
        /// The CAP value found by the last passing crystal trim. Prepare does not reset it, so the
        /// OTP and MP region writers use whatever the most recent trim stored.
        /// </summary>
        uint prepare_write_cap = 0;

        /// <summary>
        /// The GUI task objects behind the added steps. They receive per-run values and take part
        /// in the chip version check.
        /// </summary>
        List<ForMPItemCollectionTask> added_gui_test_tasks = new List<ForMPItemCollectionTask>();

        // required constants
        public const int CUST_CFG_NEED_WRITE_LEN_33 = 14;
        /// <summary>
        /// CUST_CFG value lengths per ROM. get_sydney_cust_cfg_array uses 4 bytes for Sydney 2.3
        /// and 8 bytes for every other ROM.
        /// </summary>
        public const int CUST_CFG_NEED_WRITE_LEN_2_2 = 8;
        public const int CUST_CFG_NEED_WRITE_LEN_2_3 = 4;

        /// <summary>
        /// The RX and TX tests loop over this many channel slots, and BuildChannelLogTopics makes
        /// four log columns for each slot.
        /// </summary>
        const int MAX_COUNT_OF_RF_CHANNELS = 3;
        /// <summary>
        /// RearrangeXtalCalibration reduces Index * 5 modulo this count to pick the trim channel.
        /// </summary>
        const uint BLE_CHANNEL_COUNTS = 41;

        uint RF_TEST_TIMEOUT_S = 300;

        /// <summary>
        /// Static, so the external NVDS commands of all devices run one at a time, even when
        /// several collections run in parallel.
        /// </summary>
        static object call_external_process_lock = new object();
        /// <summary>
        /// Must be set before a run ends; run_final_process shows a message box and throws when it
        /// is null.
        /// </summary>
        public event EventTestFinish cb_test_finish = null;

        public delegate void EventTestFinish();


        #region Public API
        /// <summary>
        /// Nothing is set up here. RearrangeTestItem supplies the settings and the steps, and Init
        /// prepares the board.
        /// </summary>
        public MPItemCollection()
        {
        }

        /// <summary>
        /// Brings the board to a known idle state: board init, DUT timeout, IO setup on GUI boards,
        /// all FTDI pins low, then board stop. Returns false if init or stop fails. A failed IO
        /// probe is only logged.
        /// </summary>
        public bool Init()
        {
            // The baud rate and flow control come from the global GUI XML settings, the same
            // values running_init_testing uses to re-init the board at the start of each run.
            if (!PrisaRenBoardInit(DevId, RennoDor.GuiXmlSetting.Inst.baudrate, RennoDor.GuiXmlSetting.Inst.uart_hard_flowcontrol))
            {
                MError(String.Format("Initial board {0} fail.", DevId));
                return false;
            }

            PrisaRenMiscDutToutSet(DevId, 2000);

            // Only GUI boards have the IO-controlled power pins; other boards go straight to the
            // FTDI pin reset below.
            if (boardtype == AtmMeasure.ATM_BOARD_TYPE.GUI)
            {
                // Both values are passed by ref to the IO control calls. src is used for the
                // direction commands and dest for the value commands.
                byte src = (byte)1;
                byte dest = 0;

                PrisaRenMiscAgToutSet(DevId, 2000);
                // The golden role A is reset before its IO pins are probed.
                PrisaRenBoardReset(DevId, AtmMeasure.ATM_ROLE.ATM_ROLE_A);

                // check power control support
                if (PrisaRenMiscIoCtrl(DevId,
                                    AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET_DIRECTION,
                                    MPConst.APT_LSIO, ref src) == true)
                {
                    IOCmdSupport = true;
                }
                else
                {
                    IOCmdSupport = false;
                    MError("Power control failed, please reconnect APT " + DevId.ToString());
                }

                // With IO support, the BATT pin is also made an output, and both pins are driven
                // with the value 0, the same values power_off_dut writes.
                if (IOCmdSupport == true)
                {
                    // set direction
                    PrisaRenMiscIoCtrl(DevId,
                                    AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET_DIRECTION,
                                    MPConst.APT_BATTIO, ref src);

                    // set output to low
                    PrisaRenMiscIoCtrl(DevId,
                                    AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET_VALUE,
                                    MPConst.APT_LSIO, ref dest);

                    PrisaRenMiscIoCtrl(DevId,
                                    AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET_VALUE,
                                    MPConst.APT_BATTIO, ref dest);
                }
            }

            // Runs for every board type, after the GUI-only IO setup.
            AtmMeasure.Atm_FtdiAllPinLow(DevId);
            // Init leaves the board stopped. running_init_testing initializes it again when the
            // flow starts.
            if (PrisaRenBoardStop(DevId) == false)
            {
                MError(String.Format("Stop board {0} fail.", DevId));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides this run's BD address, device name and custom tag, and builds TempNvdsFile from
        /// them. Barcode inputs take priority over UI-generated values. The collected tags are
        /// applied to a copy of the flash NVDS image, so the configured file itself is never
        /// changed.
        /// </summary>
        void PrepareUiInfoAndNvds()
        {
            var temp_nvdses = new List<TLV>();
            BarCodeData barcode1 = GenerateNvdsFromBarText1();
            BarCodeData barcode2 = GenerateNvdsFromBarText2();

            // do bd addr
            if (barcode1 != null && barcode1.tag == NvdsTags.BDADDR)
            {
                CurBdAddr = barcode1.get_byte_array();
            }
            else if (barcode2 != null && barcode2.tag == NvdsTags.BDADDR)
            {
                CurBdAddr = barcode2.get_byte_array();
            }
            else if (MpSettingCusto.FlashNvdsTags.Method == GetInforMethod.BY_UI)
            {
                // An address already held is reused until it is consumed after a pass. It is also
                // replaced when the generation type changes, so a failed device keeps its address
                // for the next attempt.
                if (CurBdAddr == null || last_bda_gen_type != MpSettingCusto.FlashNvdsTags.BdaGenType)
                {
                    last_bda_gen_type = MpSettingCusto.FlashNvdsTags.BdaGenType;
                    CurBdAddr = MpSettingCusto.FlashNvdsTags.AcquireBdaddr();
                }
            }
            else
            {
                CurBdAddr = null;
            }

            // The address always stays in CurBdAddr for later steps. It goes into the flash NVDS
            // only when that option is on.
            if (CurBdAddr != null && MpSettingCusto.FlashNvdsTags.is_write_bdaddress_to_nvds == true)
            {
                temp_nvdses.Add(new TLV(NvdsTags.BDADDR, TLV.NOT_LOCKED_ERASED, CurBdAddr));
            }

            // do devname
            string use_string = null;
            // The same priority as the address. Barcode text is taken as typed and UTF-8 encoded;
            // otherwise the name comes from the UI setting, and a null name adds no tag.
            if (barcode1 != null && barcode1.tag == NvdsTags.DEVNAME)
            {
                use_string = barcode1.origin_input;
            }
            else if (barcode2 != null && barcode2.tag == NvdsTags.DEVNAME)
            {
                use_string = barcode2.origin_input;
            }
            else
            {
                use_string = MpSettingCusto.FlashNvdsTags.AcquireName();
            }

            if (use_string != null)
            {
                temp_nvdses.Add(new TLV(NvdsTags.DEVNAME, TLV.NOT_LOCKED_ERASED, System.Text.Encoding.UTF8.GetBytes(use_string)));
            }

            // do custom tag file
            TLV cust_tag_file_tlv = MpSettingCusto.FlashNvdsTags.CustomTagFile?.GetCurTag(out CurTagIdx);
            // Built before the null check below, so a run without a custom tag still gets a label
            // made only from the name.
            CurDesc = GenearteUiDesc(use_string, cust_tag_file_tlv);

            if (cust_tag_file_tlv != null)
            {
                temp_nvdses.Add(cust_tag_file_tlv);
            }

            // do barcode1 if not bdaddr
            if (barcode1 != null && barcode1.tag != NvdsTags.BDADDR && barcode1.tag != NvdsTags.DEVNAME)
            {
                temp_nvdses.Add(new TLV(barcode1.tag, TLV.NOT_LOCKED_ERASED, barcode1.get_byte_array()));
            }

            // do barcode2 if not bdaddr
            if (barcode2 != null && barcode2.tag != NvdsTags.BDADDR && barcode2.tag != NvdsTags.DEVNAME)
            {
                temp_nvdses.Add(new TLV(barcode2.tag, TLV.NOT_LOCKED_ERASED, barcode2.get_byte_array()));
            }

            // do nvds file
            if (MpSettingGlobal.programming.FlashNvdsBin != null)
            {
                TempNvdsFile = GenearteCustomizationNvds(temp_nvdses);
            }
        }

        /// <summary>
        /// Returns null unless the first input is configured as an NVDS tag and the scanned text is
        /// not empty. The configured tag number is cast straight to NvdsTags.
        /// </summary>
        BarCodeData GenerateNvdsFromBarText1()
        {
            MPSettingGlobal_Gui.StartOption start_option = MpSettingGlobal.gui.Startopt;
            if (!start_option.IsTag() || string.IsNullOrEmpty(BarText))
            {
                return null;
            }
            return new BarCodeData() { tag = (NvdsTags)start_option.GetTagTag(), origin_input = BarText };
        }

        BarCodeData GenerateNvdsFromBarText2()
        {
            // The same rule for the second scanner input and Bar2Text.
            MPSettingGlobal_Gui.SecondInput second_input = MpSettingGlobal.gui.Secondinput;
            if (!second_input.IsTag() || string.IsNullOrEmpty(Bar2Text))
            {
                return null;
            }
            return new BarCodeData() { tag = (NvdsTags)second_input.GetTagTag(), origin_input = Bar2Text };
        }

        /// <summary>
        /// prepare_testing_item_to_appedn
        /// </summary>
        /// <param name="is_retry_fail_device">is_retry_fail_device</param>
        /// <returns></returns>
        public bool Prepare(bool is_retry_fail_device, DateTime start_time)
        {
            if (is_retry_fail_device && !is_last_testing_fail)
            {
                is_need_report = false;
                return true;
            }
            DInfo("============================= New testing start at " + start_time.ToString("yyyy/MM/dd HH:mm:ss") + " ==========================");
            // The status goes back to NonStarted before the settings check, so even a device that
            // returns false shows as not started.
            ReportStatus(ItemCollectionStatus.NonStarted, null);

            TestStart = start_time;

            is_pass_by_terminate = false;
            is_need_report = true;

            // Clearing fail_task here resets is_fail_occurred, so OnlyPass steps run again in the
            // new run.
            failcount = 0;
            fail_task = null;

            if (null == MpSettingGlobal)
            {
                MPLoggerService.Main.Error("MpSettingGlobal is null");
                return false;
            }

            // Acquires or reuses the address and name and rebuilds TempNvdsFile for this run.
            PrepareUiInfoAndNvds();

            factory_data = new FactoryDataFile(MPLoggerService.LOG(DevId));
            _csv_log.Clear();

            // Every step is set back to ready, and then a single bulk notification is raised
            // instead of one per step.
            foreach (MPItem item in this)
            {
                item.Status = ItemStatus.ready;
            }

            OnPropertyChanged("StatusChangedAll");

            return true;
        }

        /// <summary>
        /// Begins the flow at step 0. It must follow Prepare, which reset the failure state and the
        /// per-run data. It uses the same skip rule as Prepare for devices that passed last time.
        /// </summary>
        public void Start(bool is_retry_fail_device)
        {
            if (is_retry_fail_device && !is_last_testing_fail)
            {
                is_need_report = false;
                return;
            }
            ReportStatus(ItemCollectionStatus.Started, null);

            // Stopwatches are reset so totaltime counts only this run; run_task restarts each one
            // when its step begins.
            foreach (MPItem item in this)
            {
                item.sw.Reset();
            }

            // Tasks are reset before this run's port, serial, barcode, address and start time are
            // pushed to them. Each set_* helper skips tasks that report is_already_executed.
            reset_all_gui_test_tasks();
            set_values_to_gui_test_tasks();
            
            current_task_index = 0;
            DDebug("Start run first task");
            run_task(0);
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so it changes as later steps finish.
        /// </summary>
        public Dictionary<string, string> csv_log
        {
            get { return _csv_log; }
        }

        #endregion

        #region Callbacks from testing task
        /// <summary>
        /// The single report path for every step. It stores progress and status, logs the
        /// description, and for pass, fail or terminate it stops the step's stopwatch, records log
        /// columns and chooses what runs next. A pass moves on, a fail goes to the retry logic, and
        /// terminate jumps to the final-action step.
        /// </summary>
        void CbByItem(ref MPItem item,
                        int progress,
                        ItemStatus sts = ItemStatus.running,
                        string desc = null)
        {
            if (item.Progress != progress)
                item.Progress = progress;

            // A running report always raises the event, even when the status has not changed, so
            // each progress message reaches the UI.
            if (item.Status != sts || sts == ItemStatus.running)
            {
                item.Status = sts;
                StatusChangeItemOnly = item;
                OnPropertyChanged("StatusChangeItemOnly");
            }

            if (desc != null)
            {
                // For example, the topic "FOS" with status fail gives "   FOS[   fail] Timeout".
                // The leading space plus the topic is right-aligned in 6 characters, and the
                // status in 7.
                var str = String.Format("{0,6}[{1,7}]", " " + item.TopicOnTestPage, String.Format("{0}", sts)) + " " + desc;
                // Fail and retry messages go to the device log as errors. Only a final fail is
                // also copied to the main log.
                if (sts == ItemStatus.fail || sts == ItemStatus.retry)
                {
                    MPLoggerService.LOG(devidname).Error(str);
                    if (sts == ItemStatus.fail)
                    {
                        MPLoggerService.LOG(MPItemCollection.main_log_name).Error(str);
                    }
                }
                else
                {
                    MPLoggerService.LOG(devidname).Info(str);
                }
            }

            if (sts == ItemStatus.pass || sts == ItemStatus.fail || sts == ItemStatus.terminate)
            {
                item.sw.Stop();

                // prepare log content for CSV file and table log
                if(false == process_csv_log(item))
                {
                    item.Status = ItemStatus.fail;
                    when_task_failure(item);
                    return;
                }

                // decide what to do next
                if (sts == ItemStatus.fail)
                {
                    when_task_failure(item);
                    return;
                }
                if (sts == ItemStatus.pass)
                {
                    run_next_task();
                    return;
                }
                // terminate
                is_pass_by_terminate = true;

                // on terminate, jump to the final action task if any
                MPItem terminate_task = null;
                foreach (MPItem task in this)
                {
                    if (ItemTopic.Final_Action == task.Topic)
                    {
                        terminate_task = task;
                        break;
                    }
                }

                if (null != terminate_task)
                {
                    DDebug(string.Format("Run target task, index #{0}", terminate_task.Rowidx));
                    jump_to_task(terminate_task.Rowidx);
                    return;
                }

                // Without a final-action step, the run ends at once.
                run_final_process();
            }
        }

        /// <summary>
        /// Copies each log column name and its value into the CSV dictionary. Returns false, and
        /// adds nothing, when the two arrays have different lengths. Topics repeated across steps
        /// overwrite earlier values.
        /// </summary>
        bool process_csv_log(MPItem item)
        {
            int nr_log_result = item.LogResult.Count();
            int nr_log_topic = item.LogTopic.Count();
            
            if (nr_log_result != nr_log_topic)
            {
                MPLoggerService.LOG(MPItemCollection.main_log_name).Error("The count of the test result is different between LogTopic, please notify the developer.");
                return false;
            }

            for (int i = 0; i < nr_log_topic; i++)
            {
                _csv_log[item.LogTopic[i]] = item.LogResult[i];
            }

            return true;
        }

        /// <summary>
        /// Called when a step runs past its timeout. If this device holds the shared golden radio
        /// it is released first, so other devices are not blocked. The timeout is then reported as
        /// a normal fail, so the usual retry and skip rules apply.
        /// </summary>
        void CbTaskTimeout(object param)
        {
            int index = (int)param;
            var item = this[index];
            if (item.DevId == RennoDor.SequenceCtrlMgr.Inst[RennoDor.SequenceType.APTP_AG].CurrentDev)
            {
                RennoDor.SequenceCtrlMgr.Inst[RennoDor.SequenceType.APTP_AG].release_permission();
            }
            // Param[0] of every step is its report callback, which is CbByItem for every step
            // built in this class.
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 0, ItemStatus.fail, "Timeout");
        }

        #endregion

        #region Subroutine
        /// <summary>
        /// Raises the CollectionStatus event only when the status actually changes, so repeated
        /// reports of the same status notify once.
        /// </summary>
        void ReportStatus(ItemCollectionStatus status, MPItem lastitem)
        {
            if (CollectionStatus != status)
            {
                CollectionStatus = status;
                OnPropertyChanged("CollectionStatus");
            }
        }

        /// <summary>
        /// Starts one step on the managed task runner with the step's configured timeout. An index
        /// past the end ends the run instead.
        /// </summary>
        void run_task(int task_index)
        {
            DDebug(string.Format("Run task #{0}", task_index));

            if (task_index >= Count)
            {
                DDebug(string.Format("[WARN] Call run_task but task_index > totoal task count, call run_final_process"));
                run_final_process();
                return;
            }

            var run_task = this[task_index];
            // The timeout is looked up by the step's page topic, so steps with the same topic
            // share one timeout.
            uint task_timeout = RennoDor.TestTimeoutSetting.Inst.mp_item.get_timeout(run_task.TopicOnTestPage);

            DInfo(
                "Run task \""
                + run_task.TopicOnTestPage
                + "\", " + string.Format("timeout: {0} ms", task_timeout)
                );
            // The index is passed as the step's parameter and also given to CbTaskTimeout, which
            // is why every running_* method and the timeout handler cast their object parameter to
            // int.
            MPThread.ManagedTaskRunAsync(run_task.func, task_index, task_timeout, CbTaskTimeout);
            run_task.sw.Restart();
        }

        /// <summary>
        /// Moves past the current step, whether it passed or finally failed. jump_to_task then
        /// applies the skip rules.
        /// </summary>
        void run_next_task()
        {
            DDebug(string.Format("Run next task, index #{0}", (current_task_index + 1)));
            jump_to_task (current_task_index + 1);
        }

        /// <summary>
        /// Makes target_index the current step and runs it, skipping steps whose ExecuteSituation
        /// does not match whether a failure has occurred. It ends the run once the index passes the
        /// last step.
        /// </summary>
        void jump_to_task(int target_index)
        {
            DDebug(string.Format("Jump to task #{0}", target_index));
            current_task_index = target_index;
            if (current_task_index >= Count)
            {
                run_final_process();
                return;
            }


            // run task only if success
            if (!is_fail_occurred && this[current_task_index].execute_state == MPItem.ExecuteSituation.OnlyFail)
            {
                run_next_task();
                return;
            }
            
            // run task only if fail
            if (is_fail_occurred && this[current_task_index].execute_state == MPItem.ExecuteSituation.OnlyPass)
            {
                run_next_task();
                return;
            }

            // Each newly entered step starts with a fresh attempt count; retries of the same step
            // go through when_task_failure and keep the count.
            failcount = 0;
            DDebug("Call run_task in jump_to_task");
            run_task(current_task_index);
        }

        /// <summary>
        /// Counts a failed attempt and either reruns the same step or gives up and moves on. With
        /// retry_counts 2, the first fail makes failcount 1 and reruns the step; the second makes
        /// it 2, so the step is recorded as failed. A retry_counts of 0 or 1 allows one attempt.
        /// </summary>
        void when_task_failure(MPItem failed_task)
        {
            failcount++;

            if (failcount < failed_task.retry_counts)
            {
                DDebug("Call run_task in when_task_failure");
                run_task(current_task_index);
                return;
            }

            // Only the step that used up its retries is recorded. After this, OnlyPass steps are
            // skipped and the Always steps still run.
            fail_task = failed_task;

            run_next_task();
        }

        /// <summary>
        /// Ends the run. It totals step times, runs the pass or fail handling depending on whether
        /// any step failed, then calls cb_test_finish.
        /// </summary>
        void run_final_process()
        {
            totaltime = 0;
            foreach (MPItem item in this)
            {
                totaltime = totaltime + item.sw.ElapsedMilliseconds;
            }

            // Cleared first; run_final_fail_process sets it again, so it reflects only this run.
            is_last_testing_fail = false;

            if (!is_fail_occurred)
            {
                run_final_pass_process();
            }
            else
            {
                run_final_fail_process();
            }

            // A missing finish callback is a setup error. It is shown to the operator and thrown,
            // because the flow could not otherwise tell the caller it has ended.
            if (null == cb_test_finish)
            {
                var error_string = "Callback function cb_test_finish not defined " +
                    String.Format("in {0}[{1}], test cannot ", nameof(MPItemCollection), DevId) +
                    "finished.";
                MessageBox.Show(error_string);
                throw new Exception(error_string);
            }

            cb_test_finish();
        }

        /// <summary>
        /// Logs the pass with the label and address, consumes the address and custom tag so they
        /// are not reused, and reports AllSuccess.
        /// </summary>
        void run_final_pass_process()
        {
            DInfo(
                devidname
                 + " Pass! [" + CurDesc + ", " + MPUtil.BDADDR2String(CurBdAddr, "") + "] "
                 + String.Format("({0}ms)", totaltime));

            ConsumeCurCustomization(true);

            ReportStatus(ItemCollectionStatus.AllSuccess, null);
        }

        /// <summary>
        /// Logs the fail, names the failed step for the UI, returns the custom tag entry, and
        /// reports SomeFailed. The BD address is kept for the device's next attempt.
        /// </summary>
        void run_final_fail_process()
        {
            DError(
                devidname
                + " Fail! [" + CurDesc + ", " + MPUtil.BDADDR2String(CurBdAddr, "") + "]  "
                + String.Format("({0}ms)", totaltime));

            FailItemName = "Fail(" + fail_task.TopicOnTestPage + ")";

            ConsumeCurCustomization(false);

            ReportStatus(ItemCollectionStatus.SomeFailed, fail_task);

            is_last_testing_fail = true;
        }

        /// <summary>
        /// Applies the run's tags to a Mimic copy of the configured NVDS image, in list order:
        /// address, name, custom tag, then the two barcodes. Beacon TX power is also replaced when
        /// the image has a beacon and a power is chosen.
        /// </summary>
        NVDSFile GenearteCustomizationNvds(List<TLV> addition_nvds)
        {
            NVDSFile could_program_nvds = MpSettingGlobal.programming.FlashNvdsBin.Mimic();
            // cannot use "could_program_nvds = MpSettingGlobal.programming.FlashNvdsBin;" it breaks the original file

            foreach (var item in addition_nvds)
            {
                could_program_nvds.OverwriteTag(item);
            }

            if (could_program_nvds.Tags.CheckBeacon() && MpSettingCusto.FlashNvdsTags.TxPower != GAIN.GAIN_NONE)
            {
                could_program_nvds.ReplaceBeaconPower(MpSettingCusto.FlashNvdsTags.TxPower);
            }

            return could_program_nvds;
        }

        /// <summary>
        /// Appends the custom tag to the name as "/ [tag in hex]:value". For example, a value of AB
        /// 01 is written as "AB01", because the dashes from BitConverter.ToString are removed. A
        /// null name gives just the tag part.
        /// </summary>
        string GenearteUiDesc(string name, TLV cust_tag_file_tlv)
        {
            string desc = name;

            if (cust_tag_file_tlv != null)
            {
                var value_string = BitConverter.ToString(cust_tag_file_tlv.Value).Replace("-", "");
                desc += String.Format("/ [{0:X}]:{1}", cust_tag_file_tlv.Tag, value_string);
            }
            return desc;
        }

        /// <summary>
        /// After a pass, consumes the address and the custom tag entry and moves them into the Prev
        /// fields. After a fail, only the custom tag entry is returned; CurBdAddr is kept for the
        /// next attempt.
        /// </summary>
        void ConsumeCurCustomization(bool HasUsed)
        {
            if (HasUsed == true)
            {
                // bd address
                if (CurBdAddr != null)
                {
                    // The generator is told the address is used for this device. Clearing
                    // CurBdAddr afterwards makes the next Prepare acquire a new address.
                    MpSettingCusto.FlashNvdsTags.ConsumeBdaddr(DevId, CurBdAddr, HasUsed);
                    PrevBdAddr = CurBdAddr;
                    PrevName = CurDesc;

                    CurBdAddr = null;
                    CurDesc = null;
                }

                // custom tag file
                MpSettingCusto.FlashNvdsTags.CustomTagFile?.ConsumCurTag(CurTagIdx);
            }
            else
            {
                MpSettingCusto.FlashNvdsTags.CustomTagFile?.RemandPreused(CurTagIdx);
            }
        }

        /// <summary>
        /// True when any of seven tests is enabled: crystal calibration, FOS, TX, RX, PV, gyro or
        /// temperature. RearrangeXtalCalibration adds its step only when this returns true.
        /// </summary>
        bool IsRamNeeded()
        {
            if (MpSettingTester.XtalCal.IsCalibration == true)
            {
                return true;
            }

            if (MpSettingTester.AGFosTest.IsTest == true)
            {
                return true;
            }

            if (MpSettingTester.AGTxTest.IsTest == true)
            {
                return true;
            }

            if (MpSettingTester.AGRxTest.IsTest == true)
            {
                return true;
            }

            if (MpSettingTester.PVTest.IsTest == true)
            {
                return true;
            }

            if (MpSettingTester.GyroTest.IsTest == true)
            {
                return true;
            }

            if (MpSettingTester.TemperatureCali.IsTest == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Raises PropertyChanged for the given name. The lock is taken on the name string, and the
        /// callers pass literals, which are interned, so notifications with the same name are
        /// serialized across all collections.
        /// </summary>
        void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            lock (propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns a new six-byte array in the opposite order; for example, 11 22 33 44 55 66
        /// becomes 66 55 44 33 22 11. addr must hold at least six bytes.
        /// </summary>
        byte[] ReverseBdaddr(byte[] addr)
        {
            var reversed_addr = new byte[6];
            for (int i = 0; i < 6; ++i)
                reversed_addr[i] = addr[6 - 1 - i];
            return reversed_addr;
        }

        /// <summary>
        /// Turns the DUT on. On GUI boards both power pins are made outputs and driven to 1, and
        /// the method stops at the first command that fails. On other boards the FTDI call must
        /// return 1.
        /// </summary>
        public bool power_on_dut()
        {
            if (boardtype == AtmMeasure.ATM_BOARD_TYPE.GUI)
            {
                byte src = (byte)1;
                byte dest = 1;

                if (PrisaRenMiscIoCtrl(DevId,
                                AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                AtmMeasure.ATM_IO_CTL.ATM_IO_SET_DIRECTION,
                                MPConst.APT_LSIO, ref src) != true)
                {
                    return false;
                }
                if (PrisaRenMiscIoCtrl(DevId,
                                    AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET_DIRECTION,
                                    MPConst.APT_BATTIO, ref src) != true)
                {
                    return false;
                }

                if (PrisaRenMiscIoCtrl(DevId,
                                    AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET_VALUE,
                                    MPConst.APT_LSIO, ref dest) != true)
                {
                    return false;
                }

                if (PrisaRenMiscIoCtrl(DevId,
                                    AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET_VALUE,
                                    MPConst.APT_BATTIO, ref dest) != true)
                {
                    return false;
                }
            }
            else
            {
                if (AtmMeasure.Atm_FtdiPowerOn(DevId) != 1)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The mirror of power_on_dut, with the same steps and failure rules, but driving both pins
        /// to 0.
        /// </summary>
        public bool power_off_dut()
        {
            if (boardtype == AtmMeasure.ATM_BOARD_TYPE.GUI)
            {
                byte src = (byte)1;
                byte dest = 0;

                if (PrisaRenMiscIoCtrl(DevId,
                                    AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET_DIRECTION,
                                    MPConst.APT_LSIO, ref src) != true)
                {
                    return false;
                }
                if (PrisaRenMiscIoCtrl(DevId,
                                    AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET_DIRECTION,
                                    MPConst.APT_BATTIO, ref src) != true)
                {
                    return false;
                }

                if (PrisaRenMiscIoCtrl(DevId,
                                    AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET_VALUE,
                                    MPConst.APT_LSIO, ref dest) != true)
                {
                    return false;
                }

                if (PrisaRenMiscIoCtrl(DevId,
                                    AtmMeasure.ATM_ROLE.ATM_ROLE_A,
                                    AtmMeasure.ATM_IO_CTL.ATM_IO_SET_VALUE,
                                    MPConst.APT_BATTIO, ref dest) != true)
                {
                    return false;
                }
            }
            else
            {
                if (AtmMeasure.Atm_FtdiPowerOff(DevId) != 1)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Power-cycles the DUT with a 300 ms pause between off and on. Failures are logged to the
        /// main log only, and the method does not report them.
        /// </summary>
        void DutPowerReset()
        {
            if (power_off_dut() == false)
            {
                MPLoggerService.LOG(MPItemCollection.main_log_name).Error("Close power failed");
            }
            Thread.Sleep(300);
            if (power_on_dut() == false)
            {
                MPLoggerService.LOG(MPItemCollection.main_log_name).Error("Open power failed");
            }
        }

        #endregion

        #region Running

        /// <summary>
        /// The first step of every flow. It re-inits the board with the GUI XML baud rate and flow
        /// control, then powers the DUT on. LogResult is preset to "fail", so the CSV column is
        /// right on any early return.
        /// </summary>
        public void running_init_testing(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            item.LogResult = new string[] { "fail" };
            if (PrisaRenBoardInit(DevId, RennoDor.GuiXmlSetting.Inst.baudrate, RennoDor.GuiXmlSetting.Inst.uart_hard_flowcontrol) == false)
            {
                cb(ref item, 100, ItemStatus.fail, "Initial board failed");
                return;
            }
            if (power_on_dut() != true)
            {
                cb(ref item, 100, ItemStatus.fail, "power on failed");
                return;
            }

            item.LogResult = new string[] { "pass" };
            cb(ref item, 100, ItemStatus.pass, "Initial testing success");
        }

        /// <summary>
        /// The last step, run even after failures because it is an Always step. It powers the DUT
        /// off and stops the board, which leaves the board in the same idle state Init leaves it
        /// in.
        /// </summary>
        private void running_final_action(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            item.LogResult = new string[] { "fail" };
            if (power_off_dut() != true)
            {
                MPLoggerService.LOG(MPItemCollection.main_log_name).Error("Close power failed");
                cb(ref item, 100, ItemStatus.fail, "Power off failed");
                return;
            }

            if (PrisaRenBoardStop(DevId) == false)
            {
                MError(String.Format("Stop board {0} fail.", DevId));
                cb(ref item, 100, ItemStatus.fail, String.Format("Stop board {0} fail.", DevId));
                return;
            }

            item.LogResult = new string[] { "pass" };
            cb(ref item, 100, ItemStatus.pass, "Final action success");
        }

        /// <summary>
        /// Reads the chip's ROM version into RomVersion, then checks it against the settings:
        /// full-erase protection, the GUI task version limits, chip family, firmware file type, MP
        /// region lock and MP region presence. Param[1] and Param[2] are the protection flags set
        /// by RearrangeReadIcInfor.
        /// </summary>
        public void running_check_ic_infor(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            item.LogResult = new string[] { "fail", "XX" };
            bool run_mass_erase_protect_to_check = (bool)item.Param[1];
            bool no_action_about_protection_flag = (bool)item.Param[2];

            cb(ref item, 100, ItemStatus.running, "started");

            DTrace("Call AtmChipRomVersion");
            // RomVersion is written directly through the out argument, so later steps see the
            // detected chip even if this step then fails.
            var ATM_STATUS = AtmChipRomVersion(DevId, out RomVersion, out bool flash_protect, run_mass_erase_protect_to_check, no_action_about_protection_flag);
            if (ATM_STATUS == false)
            {
                // A failed read power-cycles the DUT before reporting, which gives a retry a
                // freshly powered chip.
                DutPowerReset();
                cb(ref item, 100, ItemStatus.fail, "Read chip rom version failed");
                return;
            }

            // A full erase needs the flash to be unprotected.
            if (MpSettingGlobal.programming.EraseFullyFlash)
            {
                if (flash_protect == true)
                {
                    cb(ref item, 100, ItemStatus.fail, "This flash is protecting, and protecting flash cannot use fully erase.");
                    return;
                }
                else
                {
                    cb(ref item, 0, ItemStatus.running, "This flash isn't protecting, can do fully erase");
                }
            }

            DTrace("Check revison");
            if (RomVersion == Common.ROM_VERSION.Invalid_IC)
            {
                cb(ref item, 100, ItemStatus.fail, "Invalid RomVersion string: " + RomVersion.ToString());
                return;
            }

            // Every added GUI task must support the detected ROM. The first one that does not
            // fails the step with its message.
            var sr = check_version_support_for_gui_task(RomVersion);
            if (sr.ret == false)
            {
                cb(ref item, 100, ItemStatus.fail, sr.msg);
                return;
            }

            // Pushed only after the version check passes, and only to tasks that have not run yet.
            set_chip_type_to_gui_test_tasks(RomVersion);

            // The short ROM name is taken from the enum member's Description attribute. "Cannot
            // get ROM" is kept when the member has none.
            string RomShortName = "Cannot get ROM";
            var field = RomVersion.GetType().GetField(RomVersion.ToString());
            if (field != null)
            {
                object[] objs = field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true);
                if (objs != null && objs.Length > 0)
                {
                    RomShortName = ((System.ComponentModel.DescriptionAttribute)objs[0]).Description;
                }
            }
            item.LogResult[1] = RomShortName;
            cb(ref item, 100, ItemStatus.running, "Chip rom version: " + RomShortName);

            // The XML chip_family setting must match the detected chip family: Sydney ROMs need
            // MERCURY_SYDNEY and Paris ROMs need MERCURY_PARIS.
            if ((RomVersion == Common.ROM_VERSION.Sydney_2_3 || RomVersion == Common.ROM_VERSION.Sydney_2_2) && RennoDor.GuiXmlSetting.Inst.chip_family != ROM_GROUP.MERCURY_SYDNEY)
            {
                cb(ref item, 100, ItemStatus.fail, "XML setting <chip_family> is not mapping device.");
                return;
            }
            if ((RomVersion == Common.ROM_VERSION.Paris_2_3 || RomVersion == Common.ROM_VERSION.Paris_2_4) && RennoDor.GuiXmlSetting.Inst.chip_family != ROM_GROUP.MERCURY_PARIS)
            {
                cb(ref item, 100, ItemStatus.fail, "XML setting <chip_family> is not mapping device.");
                return;
            }

            DTrace("Check fw file exist");
            // The firmware checks below run only when the configured file exists. A missing file
            // passes this step, and the programming steps deal with it later.
            if (File.Exists(MpSettingGlobal.programming.FlashFwPath))
            {
                // An .atm file must name a valid chip type, and it must be the same chip that was
                // just read.
                if (Path.GetExtension(MpSettingGlobal.programming.FlashFwPath).ToUpper() == ".ATM")
                {
                    DTrace("Call GetAtmFileInfor");
                    AtmMeasure.AtmFile atm_file = AtmMeasure.GetAtmFileInfor(MpSettingGlobal.programming.FlashFwPath);
                    DTrace("Check chip name");
                    if (atm_file.chip_type == Common.ROM_VERSION.Invalid_IC)
                    {
                        cb(ref item, 100, ItemStatus.fail, "This atm has no valid version information. (" + atm_file.family.ToString() + ", " + atm_file.name.ToString() + ")");
                        return;
                    }
                    if (atm_file.chip_type != RomVersion)
                    {
                        cb(ref item, 100, ItemStatus.fail, "Chip & atm file version is not match." + "(IC: " + RomVersion.ToString() + ", File: " + atm_file.chip_type.ToString() + ")");
                        return;
                    }
                }
                else if (Path.GetExtension(MpSettingGlobal.programming.FlashFwPath).ToUpper() == ".MPBIN")
                {
                    cb(ref item, 0, ItemStatus.running, "It's mpbin file, skip check.");
                }
                else
                {
                    if (RomVersion == Common.ROM_VERSION.Sydney_2_2)
                    {
                        cb(ref item, 0, ItemStatus.running, "FW file check ok");
                    }
                    else
                    {
                        cb(ref item, 100, ItemStatus.fail, "Not atm file only support sydney 2.2!");
                        return;
                    }
                }
            }

            // A non-zero lock size with MP region as the calibration target needs flash that
            // supports protection.
            if (MpSettingGlobal.programming.MpRegionLockSize != 0 &&
                MpSettingGlobal.calibration.calibration_target == MPSettingGlobal_Calibration.DataTarget.MP_region)
            {
                if (AtmMeasure.Atm_CheckFlashCanProtect(DevId) != 1)
                {
                    cb(
                        ref item,
                        100,
                        ItemStatus.fail,
                        "This flash can't do MP region lock, please change MP region lock size"
                    );
                    return;
                }
                else
                {
                    cb(ref item, 100, ItemStatus.running, "This flash can do MP region lock.");
                }
            }
            // When the MP region must be kept, data must already exist at the configured start
            // address.
            if (MpSettingGlobal.programming.IsKeepMpRegion &&
                AtmMeasure.Atm_CheckMpRegionExists(DevId, MpSettingGlobal.programming.MpRegionStart) != 1
                )
            {
                cb(ref item,
                    100,
                    ItemStatus.fail,
                    "Address 0x" +
                    string.Format("{0:x}", MpSettingGlobal.programming.MpRegionStart) +
                    " has no MP region data exists.");
                return;
            }
            else if (MpSettingGlobal.programming.IsKeepMpRegion)
            {
                cb(ref item, 100, ItemStatus.running, "This IC has MP region.");
            }
            item.LogResult[0] = "pass";
            cb(ref item, 100, ItemStatus.pass, "Check IC ok");
        }

        /// <summary>
        /// One frequency-offset measurement. The golden role and the DUT (role C) are reset, the
        /// DUT's TX gain is set, and the DUT transmits while the golden side measures. Returns
        /// false at the first call that fails; the offset comes back through fos.
        /// </summary>
        public bool subrunning_fostest(AtmMeasure.ATM_ROLE ag_role, uint ch, AtmMeasure.ATM_GAIN gain, AtmMeasure.ATM_PHY phy,
                                  AtmMeasure.ATM_PKTTYPE packet_type, uint packet_length, ref int fos)
        {
            DTrace("Call PrisaRenBoardReset");
            bool success = PrisaRenBoardReset(DevId, ag_role);
            if (success == false) return false;

            success = PrisaRenBoardReset(DevId, ATM_ROLE.ATM_ROLE_C);
            if (success == false) return false;

            DDebug(String.Format("Start CH{0}", ch));
            DTrace("Call PrisaRenUnitRfTxGainSet");
            success = PrisaRenUnitRfTxGainSet(DevId, ATM_ROLE.ATM_ROLE_C, gain);
            if (success == false) return false;

            DTrace("Call PrisaRenAptFosTest");
            success = PrisaRenAptFosTest(DevId, ATM_ROLE.ATM_ROLE_C, ag_role, phy, ch, packet_type, packet_length, ref fos);
            return success;
        }

        /// <summary>
        /// Measures the DUT's frequency offset and compares its absolute value with the threshold
        /// converted to Hz. Param[1] is the PHY and Param[2] the FOS settings. The channel is
        /// chosen by the step's Colidx.
        /// </summary>
        public void running_fostest(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            var phy = (AtmMeasure.ATM_PHY)item.Param[1];
            TestFosByAG fos_setting = (TestFosByAG)item.Param[2];
            var ch = fos_setting.Channels[item.Colidx];
            var gain = fos_setting.Gain;

            item.LogResult = new string[] { "fail", "XX", "XX" };

            cb(ref item, 0, ItemStatus.running, "started.");

            // use AG
            AtmMeasure.ATM_ROLE golden_role = AtmMeasure.ATM_ROLE.ATM_ROLE_A;
            // On APT_PLUS boards the golden radio is the shared AG, so the step must get the
            // permission first. Waiting too long fails the step.
            if (boardtype == AtmMeasure.ATM_BOARD_TYPE.APT_PLUS)
            {
                golden_role = AtmMeasure.ATM_ROLE.ATM_ROLE_AG;
                if (RennoDor.SequenceCtrlMgr.Inst[RennoDor.SequenceType.APTP_AG].wait_permission(DevId, 40000) == false)
                {
                    cb(ref item, 1, ItemStatus.fail, "Wait APTP_AG timeout.");
                    return;
                }
            }

            int FOS = 0;
            var success = subrunning_fostest(golden_role, ch, gain, phy, fos_setting.PacketType, fos_setting.PacketLength, ref FOS);
            // The permission is released whether or not the measurement worked, before any result
            // is reported.
            if (boardtype == AtmMeasure.ATM_BOARD_TYPE.APT_PLUS)
            {
                RennoDor.SequenceCtrlMgr.Inst[RennoDor.SequenceType.APTP_AG].release_permission();
            }

            if (success == false)
            {
                cb(ref item,
                    100,
                    ItemStatus.fail,
                    "DUT: TX, " + String.Format("{0}, ", phy) +
                    String.Format("CH{0:D2} fail", ch));
                return;
            }

            // Converts Hz to ppm at 2400 MHz; for example, a FOS of 12000 Hz gives 5.0 ppm.
            double ppm = FOS / (2400.0 * 1);
            DDebug(String.Format("ppm={0}", ppm));

            item.LogResult[1] = String.Format("{0}", FOS);
            item.LogResult[2] = String.Format("{0:0.0}", ppm);

            // The ppm threshold is turned into Hz the same way; a FreThr of 20 gives 48000 Hz. For
            // example, -30000 Hz is compared as 30000 and passes.
            int Upper = ((int)fos_setting.FreThr) * 2400;
            int new_fos = FOS >= 0 ? FOS : -FOS;

            if (new_fos > Upper)
            {
                cb(ref item,
                    100,
                    ItemStatus.fail,
                    String.Format("Failed, CH{0},", ch) +
                    String.Format(" Frequency offset :{0}Hz, Maximal tolerance is", FOS) +
                    String.Format(" {0}Hz.", Upper));
                return;
            }

            cb(ref item,
                100,
                ItemStatus.running,
                String.Format("CH{0}, Frequency ", ch) +
                String.Format("offset = {0}Hz, {1:0.0}ppm", FOS, ppm));
            item.LogResult[0] = "pass";
            cb(ref item, 100, ItemStatus.pass, "pass");
        }

        public void running_IQ_rftesting(object param)
        {
        }

        /// <summary>
        /// Programs the OTP hardware bits that are enabled, in order: no 32 kHz crystal, ignore the
        /// 32 kHz check, then disable SWD. The first two fail the step at once on error. The final
        /// pass or fail follows the last bit attempted. Each programmed bit appends its name to
        /// LogResult[1], so its value starts with "XX", for example "XXNo32KDisSwd".
        /// </summary>
        public void running_otp_hw_cfg(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            bool ret = false;
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 0, ItemStatus.running, "started.");
            byte[] read_len_2_value = new byte[4];

            item.LogResult = new string[] { "fail", "XX" };
            if (MpSettingGlobal.otp.Hwcfg.Inst(MPSettingGlobal_Otp.HwCfg.E.Disable_32K))
            {
                cb(ref item, 10, ItemStatus.running, "Disable 32K Xtal");
                DTrace("Call PrisaRenOtpProgramHwBits BIT_INDEX_OF_NO_32KHZ_XTAL_ON_BOARD");
                ret = PrisaRenOtpProgramHwBits(DevId, OTP_HW_BIT_INDEX.BIT_INDEX_OF_NO_32KHZ_XTAL_ON_BOARD);
                if (ret) { item.LogResult[1] += "No32K"; }
                if (ret == false)
                {
                    cb(ref item, 100, ItemStatus.fail, "Fail !");
                    return;
                }
            }

            if (MpSettingGlobal.otp.Hwcfg.Inst(MPSettingGlobal_Otp.HwCfg.E.Ignore_32K_check))
            {
                cb(ref item, 10, ItemStatus.running, "Ignore 32khz crystal check");
                DTrace("Call PrisaRenOtpProgramHwBits BIT_INDEX_OF_IGNORE_32KHZ_XTAL_CHECK");
                ret = PrisaRenOtpProgramHwBits(DevId, OTP_HW_BIT_INDEX.BIT_INDEX_OF_IGNORE_32KHZ_XTAL_CHECK);
                if (ret) { item.LogResult[1] += "Ignore32kCheck"; }
                if (ret == false)
                {
                    cb(ref item, 100, ItemStatus.fail, "Fail !");
                    return;
                }
            }

            if (MpSettingGlobal.otp.Hwcfg.Inst(MPSettingGlobal_Otp.HwCfg.E.Disable_Swd))
            {
                cb(ref item, 10, ItemStatus.running, "Disable SWD");
                DTrace("Call PrisaRenOtpProgramHwBits BIT_INDEX_OF_SWD_DISABLE");
                ret = PrisaRenOtpProgramHwBits(DevId, OTP_HW_BIT_INDEX.BIT_INDEX_OF_SWD_DISABLE);
                if (ret) { item.LogResult[1] += "DisSwd"; }
            }

            if (ret)
            {
                item.LogResult[0] = "pass";
                cb(ref item, 100, ItemStatus.pass, "Pass");
            }
            else
            {
                cb(ref item, 100, ItemStatus.fail, "Fail");
            }
        }

        /// <summary>
        /// Programs firmware without a separate NVDS image. .atm files use MpProgramAtm and may
        /// then write the MP region. .mpbin files use their own call. Any other file is written as
        /// a raw image from DEFAULT_FSTART, after decrypting it first if it is .enc.
        /// </summary>
        public void running_programming_fw(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            var fw_file_path = (String)item.Param[1];
            var user_bin_path = (String)item.Param[2];
            var user_bin_file_from = (AtmMeasure.UserBinFileFrom)item.Param[3];
            var rst = true;

            item.LogResult = new string[] { "fail", Path.GetFileName(fw_file_path) };

            cb(ref item, 0, ItemStatus.running, "started.");

            string ext = Path.GetExtension(fw_file_path).ToUpper();
            DDebug("fw_file_path ext is " + ext);
            if (ext == ".ATM")
            {
                DTrace("Call Atm_MpProgramAtm_openocd");
                // When secure debug is not disabled, the configured PEM is passed instead of the
                // no-secure-debug marker.
                string pem = AtmMeasure.NO_SECURE_DEBUG_FILE;
                if (MpSettingGlobal.programming.secure_debug_status != MPSettingGlobal_Programming.SecureDebugType.Disabled)
                {
                    pem = MpSettingGlobal.programming.secure_debug_pem;
                }
                rst = AtmMeasure.MpProgramAtm(DevId, fw_file_path, user_bin_path, user_bin_file_from, true, MpSettingGlobal.programming.EraseFullyFlash,
                    "", false, MpSettingGlobal.programming.IsUseRamCode, pem);

                cb(ref item, 0, ItemStatus.running, String.Format("Burn " + Path.GetFileName(fw_file_path) + " "));
                // The MP region is written only after a successful burn, and only when calibration
                // data targets the MP region.
                if (rst && MpSettingGlobal.calibration.calibration_target == MPSettingGlobal_Calibration.DataTarget.MP_region)
                {
                    rst = running_programming_mp_region(param);
                }
                // With EnabledAfterProgramming, the PEM is changed only after everything has been
                // written.
                if (MpSettingGlobal.programming.secure_debug_status == MPSettingGlobal_Programming.SecureDebugType.EnabledAfterProgramming)
                {
                    DInfo("Change PEM of secure debug to \"" + MpSettingGlobal.programming.secure_debug_pem + "\"");
                    AtmMeasure.SetSecureDebugPem(DevId, MpSettingGlobal.programming.secure_debug_pem);
                }
            }
            else if (Path.GetExtension(fw_file_path).ToUpper() == ".MPBIN")
            {
                rst = AtmMeasure.MpProgram_mpbin(DevId, fw_file_path, true, MpSettingGlobal.programming.EraseFullyFlash, "", false, MpSettingGlobal.programming.IsUseRamCode);
            }
            else
            {
                // working_fw_path starts as the original file and is replaced by a temp file only
                // for .enc input.
                AdvanceFilePath working_fw_path = new AdvanceFilePath(fw_file_path);
                var prog_set = MpSettingGlobal.programming;
                uint flash_size = prog_set.TypingFlashSize;
                // The programmed size is limited to the NVDS start; for example, a flash size of
                // 0x80000 with NVDS at 0x7C000 writes 0x7C000 bytes.
                if (flash_size > prog_set.TypingNvdsStart)
                {
                    flash_size = prog_set.TypingNvdsStart;
                }
                if (Path.GetExtension(fw_file_path).ToUpper() == ".ENC")
                {
                    DTrace(string.Format("fw_file is enc"));
                    // The decrypted firmware goes to a temp file that is deleted automatically, so
                    // the plain image is never kept beside the .enc file.
                    working_fw_path = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                    rst = BelrelinCrypto.AES.decrypt(fw_file_path, prog_set.RDUsage, null, working_fw_path.Path);
                    if (rst == false)
                    {
                        cb(ref item, 100, ItemStatus.fail, "enc FW process fail !");
                        return;
                    }
                }
                DTrace("call Atm_MpProgramFlashToDUT_elf");
                // The native call returns 1 on success; any other value counts as failure.
                rst = AtmMeasure.Atm_MpProgramFlashToDUT_elf(DevId, working_fw_path.Path, MPConst.DEFAULT_FSTART, flash_size, true, prog_set.EraseFullyFlash) == 1 ? true : false;
                cb(ref item, 0, ItemStatus.running, String.Format("Burn " + Path.GetFileName(fw_file_path) + " " +
                        String.Format("{0} 0x{1:x}...", MPConst.DEFAULT_FSTART, flash_size)));
            }

            if (rst == false)
            {
                cb(ref item, 100, ItemStatus.fail, "Progress FW fail !");
                return;
            }

            item.LogResult[0] = "pass";
            cb(ref item, 100, ItemStatus.pass, " Burn success !");
        }

        /// <summary>
        /// Writes the calibration data into the MP region: the BD address and/or the CAP value, as
        /// the settings ask. Returns true without writing when the region is to be kept or nothing
        /// needs writing. Used from both firmware programming steps.
        /// </summary>
        bool running_programming_mp_region(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;

            if (MpSettingGlobal.programming.IsKeepMpRegion)
            {
                cb(
                    ref item,
                    0,
                    ItemStatus.running,
                    String.Format(
                        "You chose keep MP region, skip programming MP region"
                        )
                );
                return true;
            }
            bool will_do = false;
            // get data from Programming
            var nvm = NVDSFile.load_mpregion_nvds_file("");
            var st = MpSettingGlobal;

            // add bd_address to fill the last 6 bytes.
            if (MpSettingGlobal.calibration.IsWriteToMpregion &&
                MpSettingCusto.FlashNvdsTags.is_write_bdaddress_to_cali_area &&
                CurBdAddr != null)
            {
                will_do = true;
                DTrace("add bdaddr=" + MPUtil.BDADDR2String(CurBdAddr, "") + " to nvm");
                nvm.OverwriteTag(new TLV(NvdsTags.BDADDR, 6, CurBdAddr));
            }

            if (MpSettingGlobal.calibration.IsWriteCapToMpregion)
            {
                will_do = true;
                String text = "";
                byte cap_to_write = 0;
                // With fixed-CAP mode the configured value is written. Otherwise the value from
                // the last passing trim, stored in prepare_write_cap, is written.
                if (MpSettingTester.XtalCal.IsOnlyWriteFixedCap == true)
                {
                    DTrace("Trim setting not enable, write fixed setting "
                           + String.Format("CAP 0x{0:X2}", MpSettingTester.XtalCal.fixed_cap));
                    text = String.Format("Write fixed CAP 0x"
                                     + String.Format("{0:X2} to OTP", MpSettingTester.XtalCal.fixed_cap));
                    cap_to_write = (byte)MpSettingTester.XtalCal.fixed_cap;
                }
                else
                {
                    text = String.Format("CAP values differ, "
                        + String.Format("trimmed : 0x{0:X2}", prepare_write_cap));
                    DTrace(String.Format("Trim final result is 0x{0:X2}", prepare_write_cap));
                    cap_to_write = (byte)prepare_write_cap;
                }
                DTrace(text + " to mp_region");
                // The CAP TLV value is the chosen CAP byte repeated twice.
                nvm.OverwriteTag(new TLV(NvdsTags.MPR_XTAL_CAP, 6,
                    new[] { cap_to_write, cap_to_write }));
            }
            if (will_do == false)
            {
                return true;
            }

            var file = nvm.ToTmpFile();
            cb(
                ref item,
                0,
                ItemStatus.running,
                String.Format(
                    "Burn mp region " +
                    file +
                    "..."
                    )
            );

            // Start, size and lock size come from the programming settings; the call returns 1 on
            // success.
            return AtmMeasure.Atm_MpProgramMpRegion(DevId, file, st.programming.MpRegionStart, st.programming.MpRegionSize, st.programming.MpRegionLockSize) == 1;
        }

        /// <summary>
        /// Asks the DUT to run its 32 kHz crystal test and reports the result. No CSV values are
        /// produced.
        /// </summary>
        public void running_check_32k_crystal(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");

            DTrace("call PrisaRen32kCrystalTest");
            bool success = AtmMeasure.PrisaRen32kCrystalTest(DevId);
            if (success == false)
            {
                cb(ref item, 100, ItemStatus.fail, "32k crystal not work!");
                return;
            }
            cb(ref item, 100, ItemStatus.pass, "32k crystal worked.");
        }

        /// <summary>
        /// Tries the wake-up receiver test up to three times inside one step attempt. A pass stores
        /// "OK". After three failures, LogResult[0] and the report both carry the message from the
        /// last failure.
        /// </summary>
        public void running_wurx_test(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;

            cb(ref item, 100, ItemStatus.running, "started");

            item.LogResult = new string[] { "" };

            string report_string = "";
            for (int i = 0; i < 3; i++)
            {
                if (i != 0)
                {
                    DDebug(string.Format("Retry WuRx: {0}", i));
                }

                var success = wurx_test_once(ref item, ref report_string);
                if (success)
                {
                    cb(ref item, 100, ItemStatus.pass, "WuRx can work!");
                    item.LogResult[0] = "OK";
                    return;
                }
            }

            cb(ref item, 100, ItemStatus.fail, report_string);
        }

        /// <summary>
        /// One wake-up check. The DUT's receive count is reset, the golden role A sends a wake-up
        /// packet, and the DUT's count is checked. Each failing stage writes its own message into
        /// both report_string and LogResult[0].
        /// </summary>
        bool wurx_test_once(ref MPItem ti, ref string report_string)
        {
            DTrace("call AtmWuRxResetRx");
            bool success = AtmMeasure.AtmWuRxResetRx(DevId, AtmMeasure.ATM_ROLE.ATM_ROLE_C);
            if (success == false)
            {
                report_string = "Reset Rx count failed!";
                ti.LogResult[0] = report_string;
                return false;
            }

            DTrace("call AtmWuRxSendTxPacket");
            success = AtmMeasure.AtmWuRxSendTxPacket(DevId, AtmMeasure.ATM_ROLE.ATM_ROLE_A);
            if (success == false)
            {
                report_string = "Send wake up packet failed!";
                ti.LogResult[0] = report_string;
                return false;
            }

            DTrace("call AtmWuRxCheckRxCount");
            success = AtmMeasure.AtmWuRxCheckRxCount(DevId, AtmMeasure.ATM_ROLE.ATM_ROLE_C, 0, 0);
            if (success == false)
            {
                report_string = "Check packet failed!";
                ti.LogResult[0] = report_string;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets per-device NVDS values from an external command. A request XML is written to a temp
        /// file, and the command gets the input and output paths. The XML it writes back is read,
        /// and each tag goes into TempNvdsFile (flash) or external_otp_nvds (OTP). A returned BD
        /// address also becomes CurBdAddr.
        /// </summary>
        public void running_get_external_nvds(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            item.LogResult = new string[] { "failed" };

            cb(ref item, 0, ItemStatus.running, "started.");

            // Cleared on every attempt, so a retry never merges OTP tags from a failed earlier
            // attempt.
            external_otp_nvds.Clear();

            RennoDor.ExternalNvds external_result = null;

            // start call external process
            lock (call_external_process_lock)
            {

                var temp_xml_output = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                var command_path = item.Param[1] as string;

                // assamble xml into string then write to temp file and pass the path to external process
                ExtProcAttr ea = new ExtProcAttr();
                ea.current_task_start_time = DateTime.Now.ToString("yyyy_MM_dd_hh_mm_ss");
                DDebug("current_task_start_time= " + ea.current_task_start_time);
                // The serial number is filled only when the first input is configured as SN. The
                // barcode text is always passed.
                ea.sn = MpSettingGlobal.gui.Startopt.IsSn() ? BarText : "";
                DDebug("sn= " + ea.sn);
                ea.barcode_text = BarText != "" ? BarText : "";
                DDebug("barcode_text= " + ea.barcode_text);
                ea.atm_file_path = MPSetting.Inst.GlobalSetting.programming.FlashFwPath;
                DDebug("atm_file_path= " + ea.atm_file_path);
                ea.board_id = DevId;

                string prepare_content = XmlSer.Inst.Serialize(ea);
                DTrace("Temp input: \n" + prepare_content + "\n");
                var temp_xml_input = EnhanceFile.WriteAllTextToTempFile(prepare_content, ".xml");
                DTrace("Temp input path: " + temp_xml_input.Path);

                using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
                {
                    proc.StartInfo.FileName = "cmd.exe";
                    // For example, a command "get.bat" gives: /c "get.bat "<input>" "<output>""
                    // 2>&1. The outer quotes keep the whole line together for cmd, and 2>&1 merges
                    // stderr into stdout, so the one read below sees both.
                    proc.StartInfo.Arguments = "/c \"" +
                        command_path + " " +
                        String.Format("\"{0}\" \"{1}\"\" 2>&1",
                            temp_xml_input, temp_xml_output);
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    DInfo(
                        "Prepare call [cmd.exe " + proc.StartInfo.Arguments + "]"
                        );
                    DInfo(
                        "Working directory: " + proc.StartInfo.WorkingDirectory
                        );
                    proc.Start();
                    // stdout is read to the end before WaitForExit, so the child process cannot
                    // block on a full output pipe while this thread waits for it.
                    string cmd_output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    DInfo("===== Got Nvds command print start =======\n" + cmd_output);
                    DLog(proc.ExitCode == 0 ? NLog.LogLevel.Info : NLog.LogLevel.Error,
                        String.Format("Update command exit code: {0}", proc.ExitCode));

                    DInfo("===== Got Nvds command print end =======");

                    // Any non-zero exit code fails the step, whatever output was produced.
                    if (proc.ExitCode != 0)
                    {
                        cb(ref item, 100, ItemStatus.fail, "Get NVDS failure!");
                        return;
                    }
                }
                cb(ref item, 20, ItemStatus.running, "run process success");

                if (false == File.Exists(temp_xml_output.Path))
                {
                    cb(ref item, 100, ItemStatus.fail, "Process finisehd but no xml file !");
                    return;
                }
                cb(ref item, 30, ItemStatus.running, String.Format("find XML {0}", temp_xml_output));

                // A malformed XML file fails the step instead of throwing out of the task.
                try
                {
                    external_result = XmlSer.Inst.DeserializeObject(temp_xml_output.Path, typeof(RennoDor.ExternalNvds))
                        as RennoDor.ExternalNvds;
                }
                catch
                {
                    cb(ref item, 100, ItemStatus.fail, "XML deserialize failed");
                    return;
                }
            }

            if (external_result.device == null)
            {
                cb(ref item, 100, ItemStatus.fail, "XML content has no device");
                return;
            }

            // The device element must list at least one NVDS entry.
            if (external_result.device.nvdses == null || external_result.device.nvdses.Count == 0)
            {
                cb(ref item, 100, ItemStatus.fail, "XML content has no NVDS");
                return;
            }

            cb(ref item, 50, ItemStatus.running, "XML deserialize suceess");

            // Stored for running_external_nvds_finished, which reports this index back when the
            // flow ends.
            last_device_index = external_result.device.index;

            foreach (var nvds in external_result.device.nvdses)
            {
                DTrace(String.Format("find {0} NVDS: {1}, {2}", nvds.nvds_type, nvds.tag, nvds.value));

                // Tags arrive as hex text with a two-character prefix; "0x23" is parsed as the
                // byte 0x23. A tag that does not fit a byte throws.
                NvdsTags tag = (NvdsTags)Convert.ToByte(nvds.tag.Substring(2), 16);

                var value = DataConverter.HexStringToByteArray(nvds.value);
                if (tag == NvdsTags.BDADDR)
                {
                    CurBdAddr = value;
                    // The new address is pushed only to GUI tasks that have not run yet.
                    set_bda_to_gui_test_tasks(CurBdAddr, GetInforMethod.BY_EXTERNAL_PROCESS);
                }
                // make nvds content tlv
                if (nvds.nvds_type == RennoDor.NvdsType.flash_nvds)
                {
                    // Flash NVDS values need a per-device image. Without a configured NVDS file
                    // there is nowhere to put them.
                    if (TempNvdsFile == null)
                    {
                        cb(ref item, 100, ItemStatus.fail, "Got flash NVDS value from external process, but no specified NVDS file in setting option.");
                        return;
                    }
                    
                    // An existing tag keeps its TLV and gets the new value; a missing tag is added
                    // as not-locked-erased.
                    TLV new_tlv = TempNvdsFile.FindTag(tag);
                    if (new_tlv != null)
                    {
                        new_tlv.Value = value;
                    }
                    else
                    {
                        new_tlv = new TLV(tag, TLV.NOT_LOCKED_ERASED, value);
                        TempNvdsFile.OverwriteTag(new_tlv);
                    }
                    
                }
                else if (nvds.nvds_type == RennoDor.NvdsType.otp_nvds)
                {
                    TLV new_tlv = new TLV(tag, TLV.NOT_LOCKED_ERASED, value);
                    external_otp_nvds.Add(new_tlv);
                }
            }

            item.LogResult[0] = "pass";
            cb(ref item, 100, ItemStatus.pass, "Get NVDS success !");
        }

        /// <summary>
        /// Reports the end of a run to the external process, passing the saved device index and
        /// PASS or FAIL. It is an Always step, so it runs after failures too. With no saved index
        /// it passes without calling anything.
        /// </summary>
        public void running_external_nvds_finished(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            item.LogResult = new string[] { "failed" };

            cb(ref item, 100, ItemStatus.running, "started.");

            if (last_device_index == "")
            {
                cb(ref item, 100, ItemStatus.pass, "No last device index, do not update!");
                return;
            }

            var commnad_path = item.Param[1] as string;
            var test_result = is_fail_occurred == false ? "PASS" : "FAIL";

            lock (call_external_process_lock)
            {
                using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
                {
                    proc.StartInfo.FileName = "cmd.exe";
                    // Quotes are removed from the index so it cannot break the quoting. For
                    // example, index 12 after a failed run gives: /c "finish.bat "12" "FAIL""
                    // 2>&1.
                    proc.StartInfo.Arguments = "/c \"" + commnad_path + " \"" + last_device_index.Replace("\"", "") + "\" \"" + test_result + "\"\" 2>&1";
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    DInfo(
                        "Prepare call [cmd.exe " + proc.StartInfo.Arguments + "]"
                        );
                    DInfo(
                        "Working directory: " + proc.StartInfo.WorkingDirectory
                        );
                    proc.Start();
                    string cmd_output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    DInfo("===== Notify got Nvds finished command print start =======\n" + cmd_output);
                    DLog(proc.ExitCode == 0 ? NLog.LogLevel.Info : NLog.LogLevel.Error,
                        String.Format("Update command exit code: {0}", proc.ExitCode));
                    DInfo("===== Notify got Nvds finished command print end =======");

                    if (proc.ExitCode != 0)
                    {
                        cb(ref item, 100, ItemStatus.fail, "Notify external NVDS process finished failure !");
                        return;
                    }
                }

                // The index is cleared only after a successful notify, so a failed notify can be
                // repeated by a retry.
                last_device_index = "";
            }

            item.LogResult[0] = "pass";
            cb(ref item, 100, ItemStatus.pass, "Notify extenal process success !");
        }

        /// <summary>
        /// Programs firmware together with the factory data. Zephyr .atm files carry NVS factory
        /// data; everything else carries the NVDS image. .atm files are split into bins, which are
        /// edited and then programmed together. .mpbin files and raw images are programmed with the
        /// NVDS temp file alongside.
        /// </summary>
        public void running_programming_fw_nvds(object param)
        {
            DTrace("Start");

            bool rst = true;

            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;

            cb(ref item, 100, ItemStatus.running, "started.");

            string fw_file_path = (string)item.Param[1];
            string user_bin = (string)item.Param[2];
            AtmMeasure.UserBinFileFrom user_bin_file_from = (AtmMeasure.UserBinFileFrom)item.Param[3];
            MPSettingCustomize mp_cust_item = item.Param[4] as MPSettingCustomize;

            // The firmware must exist, and a user bin file must exist when one is named.
            if (File.Exists(fw_file_path) == false)
            {
                cb(ref item, 100, ItemStatus.fail, " ATM file \"" + fw_file_path + "\" doesn't exist");
                return;
            }

            var fac_file_inner = FactoryDataType.NVDS;
            var ext = Path.GetExtension(fw_file_path).ToUpper();
            AtmMeasure.AtmFile atm_file = null;
            if (ext == ".ATM")
            {
                atm_file = AtmMeasure.GetAtmFileInfor(fw_file_path);
                // A Zephyr image stores its factory data as NVS, so the NVDS temp file is not
                // built for it.
                if (atm_file.is_zephyr)
                {
                    fac_file_inner = FactoryDataType.NVS;
                }
            }

            if (user_bin != "" &&
                File.Exists(user_bin) == false)
            {
                cb(ref item, 100, ItemStatus.fail, " User bin file \"" + user_bin + "\" doesn't exist");
                return;
            }

            // prepare nvds file in tmp folder
            // fw from .enc or .elf or mpbin, if success then generate mpbin from colected bins
            string temp_nvds_path = "";

            if (fac_file_inner == FactoryDataType.NVDS)
            {
                DTrace("call NvdsFile.ToTmpFile");
                // TempNvdsFile must exist on this path. RRAM-based ROMs get 4096 as the second
                // argument, Sydney ROMs get 0.
                temp_nvds_path = TempNvdsFile.ToTmpFile(null, is_main_storage_rram(RomVersion) ? 4096 : 0);
            }
            item.LogResult = new string[] { "fail", Path.GetFileName(fw_file_path), Path.GetFileName(temp_nvds_path) };

            DateTime start_time;
            DateTime end_time;

            // download atm
            if (ext == ".ATM")
            {
                start_time = DateTime.Now;

                DTrace("Call GetBinsFromAtm");
                List<Belrelin.Lib.ProgramInfo> results;
                // Splits the .atm into its bins; the bin list is edited below before programming.
                rst = Belrelin.DI.ServiceMgr.get<Belrelin.Lib.CLib>().GetBinsFromAtm(out results, fw_file_path);
                if (rst == false)
                {
                    cb(ref item, 100, ItemStatus.fail, " Get bins from \"" + fw_file_path + "\" failed.");
                    return;
                }

                if (fac_file_inner == FactoryDataType.NVS)
                {
                    if (atm_file.partition_map.ContainsKey("FACTORY_DATA_START") == false)
                    {
                        cb(ref item, 100, ItemStatus.fail, " The partition map from ATM has no \"FACTORY_DATA_START\"");
                        return;
                    }
                    if (atm_file.partition_map.ContainsKey("FACTORY_DATA_SIZE") == false)
                    {
                        cb(ref item, 100, ItemStatus.fail, " The partition map from ATM has no \"FACTORY_DATA_SIZE\"");
                        return;
                    }

                    // The partition values are parsed as decimal text. ERASE_BLOCK_SIZE is read
                    // without a presence check, so the map must contain it.
                    var start = UInt32.Parse(atm_file.partition_map["FACTORY_DATA_START"]);
                    var size = UInt32.Parse(atm_file.partition_map["FACTORY_DATA_SIZE"]);
                    var erase_block_size = UInt32.Parse(atm_file.partition_map["ERASE_BLOCK_SIZE"]);
                    // ProgramInfo is a value type, so Find returns the default value when there is
                    // no FACTORY_DATA bin, which the Equals test detects.
                    Belrelin.Lib.ProgramInfo info = results.Find(x => x.bin_name == "FACTORY_DATA");
                    if (info.Equals(default(Belrelin.Lib.ProgramInfo)) == false)
                    {
                        results.Remove(info);
                        // The factory data already in the image is loaded first, so the GUI data
                        // added next is merged with it instead of replacing it.
                        if (factory_data.append_by_nvs_file(info.bin_file, size, erase_block_size) == false)
                        {
                            cb(ref item, 100, ItemStatus.fail, " Read inner nvs file failed.");
                            return;
                        }
                    }
                    prepare_nvs_data_from_gui();
                    // With data to write, a new NVS file is built and written as Rram. With none,
                    // an empty EraseRram entry covers the region, so the factory area is still
                    // cleared.
                    if (factory_data.count_of_prepare_program_data() != 0)
                    {
                        var inner_file = create_nvs_factory_file(size, erase_block_size);
                        if (inner_file == null)
                        {
                            cb(ref item, 100, ItemStatus.fail, " Get nvs file failed.");
                            return;
                        }

                        info = new Belrelin.Lib.ProgramInfo();
                        info.bin_addr = start;
                        info.bin_file = inner_file.Path;
                        info.bin_name = "FACTORY_DATA";
                        info.region_start = start;
                        info.region_size = size;
                        info.storage_base_address = 0;
                        info.write_type = "Rram";
                        results.Add(info);
                    }
                    else
                    {
                        info = new Belrelin.Lib.ProgramInfo();
                        info.bin_addr = start;
                        info.bin_file = "";
                        info.bin_name = "FACTORY_DATA";
                        info.region_start = start;
                        info.region_size = size;
                        info.storage_base_address = 0;
                        info.write_type = "EraseRram";
                        results.Add(info);
                    }
                }
                else
                {
                    // The image's own NVDS bin is replaced by the per-device temp file. If no temp
                    // file was made, the NVDS bin is dropped.
                    Belrelin.Lib.ProgramInfo info = results.Find(x => x.bin_name == "NVDS");
                    results.Remove(info);
                    if (temp_nvds_path != "")
                    {
                        info.bin_file = temp_nvds_path;
                        results.Add(info);
                    }
                }

                // from_atm_and_user_bin and only_from_user_bin drop every Flash bin of the image
                // but the NVDS.
                // from_atm_and_user_bin and only_from_user_bin add the bins listed in the user bin
                // file.
                if (user_bin_file_from == AtmMeasure.UserBinFileFrom.from_atm_and_user_bin ||
                    user_bin_file_from == AtmMeasure.UserBinFileFrom.only_from_user_bin)
                {
                    var remove_flash = new List<Belrelin.Lib.ProgramInfo>();
                    foreach (var info in results)
                    {
                        if (info.write_type == "Flash" && info.bin_name != "NVDS")
                        {
                            remove_flash.Add(info);
                        }
                    }
                    foreach (var info in remove_flash)
                    {
                        results.Remove(info);
                    }
                }
                if (user_bin_file_from == AtmMeasure.UserBinFileFrom.from_atm_and_user_bin ||
                    user_bin_file_from == AtmMeasure.UserBinFileFrom.only_from_user_bin)
                {
                    JalraNor.UserBins user_bins = JalraNor.UserBins.Load(user_bin);
                    foreach (var bin in user_bins.bins)
                    {
                        Belrelin.Lib.ProgramInfo info = new Belrelin.Lib.ProgramInfo();
                        info.bin_addr = bin.address;
                        // User bin paths are resolved against the user bin XML file's location.
                        info.bin_file = user_bins.get_absolute_path_inner_xml(bin.path);
                        info.bin_name = bin.name;
                        info.region_start = bin.region_start;
                        info.region_size = bin.region_size;
                        info.storage_base_address = 0;
                        info.write_type = "Flash";
                        results.Add(info);
                    }
                }

                DTrace("call MpProgramBins");
                string pem = AtmMeasure.NO_SECURE_DEBUG_FILE;
                if (MpSettingGlobal.programming.secure_debug_status != MPSettingGlobal_Programming.SecureDebugType.Disabled)
                {
                    pem = MpSettingGlobal.programming.secure_debug_pem;
                }
                // Every remaining bin is programmed in one call with the RAM-code, full-erase and
                // PEM settings.
                rst = Belrelin.DI.ServiceMgr.get<Belrelin.Lib.CLib>().MpProgramBins(
                    DevId, results, true, MpSettingGlobal.programming.IsUseRamCode, MpSettingGlobal.programming.EraseFullyFlash, pem);
                end_time = DateTime.Now;

                // downlaod test flow
                if (rst && MpSettingGlobal.calibration.calibration_target == MPSettingGlobal_Calibration.DataTarget.MP_region)
                {
                    rst = running_programming_mp_region(param);
                }
                if (rst == false)
                {
                    cb(ref item, 100, ItemStatus.fail, " Burn failed !");
                    return;
                }
                if (MpSettingGlobal.programming.secure_debug_status == MPSettingGlobal_Programming.SecureDebugType.EnabledAfterProgramming)
                {
                    DInfo("Change PEM of secure debug to \"" + MpSettingGlobal.programming.secure_debug_pem + "\"");
                    AtmMeasure.SetSecureDebugPem(DevId, MpSettingGlobal.programming.secure_debug_pem);
                }

                item.LogResult[0] = "pass";
                cb(ref item, 100, ItemStatus.pass, " Burn success !");
            }
            else if (ext == ".MPBIN")
            {
                start_time = DateTime.Now;
                rst = AtmMeasure.MpProgram_mpbin(DevId, fw_file_path, true, MpSettingGlobal.programming.EraseFullyFlash, temp_nvds_path, false, MpSettingGlobal.programming.IsUseRamCode);
                end_time = DateTime.Now;

                if (rst == false)
                {
                    cb(ref item, 100, ItemStatus.fail, " Burn failed !");
                    return;
                }
                item.LogResult[0] = "pass";
                cb(ref item, 100, ItemStatus.pass, " Burn success !");
            }
            else
            {
                // Raw images are written as firmware at DEFAULT_FSTART plus NVDS at
                // TypingNvdsStart, in one call.
                var prog_set = MpSettingGlobal.programming;
                uint nvds_start = prog_set.TypingNvdsStart;
                uint nvds_size = prog_set.TypingNvdsSize;
                AdvanceFilePath working_fw_path = new AdvanceFilePath(fw_file_path);
                uint flash_size = prog_set.TypingFlashSize;

                start_time = DateTime.Now;
                cb(ref item, 0, ItemStatus.running, String.Format("Burn " + Path.GetFileName(fw_file_path) + " " +
                        String.Format("{0} 0x{1:x}...", MPConst.DEFAULT_FSTART, flash_size)));
                cb(ref item, 0, ItemStatus.running, String.Format("Burn" +
                        String.Format(" {0}  0x{1:x}", Path.GetFileName(temp_nvds_path), nvds_start) +
                        String.Format(" 0x{0:x}...", nvds_size)));

                // An .enc image is decrypted first. If decryption fails, rst stays false and the
                // programming call is skipped.
                if (Path.GetExtension(fw_file_path).ToUpper() == ".ENC")
                {
                    working_fw_path = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                    rst = BelrelinCrypto.AES.decrypt(fw_file_path, prog_set.RDUsage, null, working_fw_path.Path);
                }

                if (rst)
                {
                    DTrace("call Atm_MpProgramFlashNvdsToDUT_elf");
                    rst = AtmMeasure.Atm_MpProgramFlashNvdsToDUT_elf(DevId, working_fw_path.Path, MPConst.DEFAULT_FSTART, flash_size,
                                                                      temp_nvds_path, nvds_start, nvds_size, true, prog_set.EraseFullyFlash) == 1 ? true : false;
                }
                end_time = DateTime.Now;

                // For a failed raw image, the firmware is checked alone to tell whether the
                // firmware or the NVDS part failed. An .enc image cannot be checked this way, so
                // it reports a generic failure.
                if (rst == false)
                {
                    if (Path.GetExtension(fw_file_path).ToUpper() == ".ENC")
                    {
                        cb(ref item, 100, ItemStatus.fail, " Burn fail !");
                    }
                    else
                    {
                        DTrace("call PrisaRenFlashFwValidate");
                        rst = AtmMeasure.PrisaRenFlashFwValidate(DevId, working_fw_path.Path, MPConst.DEFAULT_FSTART);
                        if (rst == false)
                        {
                            cb(ref item, 100, ItemStatus.fail, " FW fail !");
                        }
                        else
                        {
                            cb(ref item, 100, ItemStatus.fail, " NVDS fail !");
                        }
                    }
                    return;
                }

                item.LogResult[0] = "pass";
                cb(ref item, 100, ItemStatus.pass, " Burn success !");
            }
            // Only success paths get here, since every failure branch returns first.
            MPLoggerService.LOG(devidname).Debug("{0} ms used.", (end_time - start_time).TotalMilliseconds);
        }

        /// <summary>
        /// Adds GUI-supplied values to the NVS factory data, only when the data comes from the UI.
        /// The device name goes under key "02" as ASCII bytes in reverse order; for example, "AB"
        /// (41 42) is stored as 42 41.
        /// </summary>
        public void prepare_nvs_data_from_gui()
        {
            if (MpSettingCusto.FlashNvdsTags.Method != GetInforMethod.BY_UI)
            {
                return;
            }

            // bind devname to nvs by fixed setting
            if (MpSettingCusto.FlashNvdsTags.IsWriteDevname)
            {
                factory_data.add_data("02", Encoding.ASCII.GetBytes(MpSettingCusto.FlashNvdsTags.AcquireName()).Reverse().ToArray());
            }
        }

        /// <summary>
        /// Writes the collected factory data into a temp NVS file of the given size and erase block
        /// size. Returns null when that fails.
        /// </summary>
        public UniqueTempFilePath create_nvs_factory_file(uint size, uint erase_block_size)
        {
            var nvs_file = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            if (factory_data.to_nvs_file(nvs_file.Path, size, erase_block_size) == false)
            {
                return null;
            }
            return nvs_file;
        }

        /// <summary>
        /// Programs only the per-device NVDS image. Sydney ROMs use the flash NVDS call with both
        /// start and size; other ROMs use the RRAM call with the start only. Paris 2.4 gets 4096 as
        /// the temp-file argument, all others get 0.
        /// </summary>
        public void running_programming_nvds(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");

            MPSettingCustomize mp_motified = item.Param[1] as MPSettingCustomize;

            DTrace("call GenerateNvdsFromBarText");
            bool rst = true;
            string nvds = TempNvdsFile.ToTmpFile(null, RomVersion == Common.ROM_VERSION.Paris_2_4 ? 4096 : 0);
            item.LogResult = new string[] { "fail", Path.GetFileName(nvds) };
            uint NvdsSize = MpSettingGlobal.programming.TypingNvdsSize;
            uint NvdsStart = MpSettingGlobal.programming.TypingNvdsStart;
            cb(ref item, 0, ItemStatus.running, String.Format("Programming 0x{0:x} 0x{1:x}...", NvdsStart, NvdsSize));

            if ((RomVersion == Common.ROM_VERSION.Sydney_2_2) || (RomVersion == Common.ROM_VERSION.Sydney_2_3))
            {
                DTrace("call PrisaRenFlashNvdsProgram");
                rst = PrisaRenFlashNvdsProgram(DevId, nvds, NvdsStart, NvdsSize);
            }
            else
            {
                rst = AtmMeasure.Atm_MpProgramRRamNvdsToDUT(DevId, nvds, NvdsStart) == 1 ? true : false;
            }

            if (rst == true)
            {
                item.LogResult[0] = "pass";
                cb(ref item, 100, ItemStatus.pass, "Program NVDS success.");
            }
            else
            {
                cb(ref item, 100, ItemStatus.fail, "Program NVDS fail !");
            }
        }


        /// <summary>
        /// Reads the chip's OTP (Sydney) or secure journal (other ROMs), applies every valid tag
        /// from the configured OTP NVDS file, and writes the merged image back through program_nvm.
        /// LogResult[1] records the source file name.
        /// </summary>
        public void running_programming_nvm_file(object param)
        {
            DTrace("Start");
            var item = this[(int)param];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");
            bool success = false;

            item.LogResult = new string[] { "fail", "" };
            cb(ref item, 0, ItemStatus.running, "");
            var temp_output = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            DTrace($"Get tmep file path: {temp_output}, call pull nvm");

            NVDSFile nvm = null;

            if (RomVersion == Common.ROM_VERSION.Sydney_2_3 || RomVersion == Common.ROM_VERSION.Sydney_2_2)
            {
                success = AtmMeasure.PrisaRenOtpPull(item.DevId, temp_output.Path);
                if (success == false)
                {
                    cb(ref item, 100, ItemStatus.fail, "Pull OTP from chip fail!");
                    return;
                }
                nvm = NVDSFile.load_otp_nvds_file(temp_output.Path);
            }
            else
            {
                // The native dump call writes the journal size as text into this buffer. The text
                // is parsed as an int to load the file.
                System.Text.StringBuilder size_string = new System.Text.StringBuilder(20);
                success = AtmMeasure.Atm_MpDumpSecJrnl(item.DevId, temp_output.Path, size_string) == 1 ? true : false;

                if (success == false)
                {
                    cb(ref item, 100, ItemStatus.fail, "Pull secure journal from chip fail!");
                    return;
                }

                nvm = NVDSFile.load_serjrnl_file(temp_output.Path, Convert.ToInt32(size_string.ToString()));
            }

            DTrace("Call MergeNvmWrite");
            // A chip image that cannot be parsed fails the step before anything is written.
            if (nvm.is_valid == false)
            {
                cb(ref item, 100, ItemStatus.fail, "NVM in chip is invalid");
                return;
            }

            DDebug(String.Format("Origin nvm size: {0} byte", nvm.BinFileSize));
            DTrace("Start merge not cap nvm from nvm object");
            item.LogResult[1] = MpSettingGlobal.otp.OtpNvdsBin.BinFile;
            bool otp_write = true;

            // Tags that fail IS_TAG_OK are skipped instead of failing the step.
            foreach (var tag in MpSettingGlobal.otp.OtpNvdsBin.Tags)
            {
                if (tag.IS_TAG_OK())
                {
                    DTrace(String.Format("Add tag: {0}", tag));
                    nvm.OverwriteTag(tag);
                }
            }

            if (false == otp_write)
            {
                item.LogResult[0] = "pass";
                cb(ref item, 100, ItemStatus.pass, "NVM don't need updated.");
                return;
            }

            var temp_file_path = nvm.ToTmpFile();

            DDebug(String.Format("Combined nvm size: {0} byte", nvm.BinFileSize));

            if (null == temp_file_path)
            {
                cb(ref item, 100, ItemStatus.fail, "NVM temporary file generate fail");
                return;
            }

            var ret = program_nvm(temp_file_path);
            if (ret.ret == false)
            {
                cb(ref item, 100, ItemStatus.fail, "Programming NVM fail.");
            }
            else
            {
                item.LogResult[0] = "pass";
                ItemStatus static_count = success == true ? ItemStatus.pass : ItemStatus.fail;
                cb(ref item, 100, ItemStatus.pass, "Programming NVM success");
            }
        }

        /// <summary>
        /// Merges the calibration data into the chip's OTP or secure journal and writes it back
        /// when something changed. The data can be external OTP tags, CAP, time stamp and BD
        /// address. Failures are thrown inside the try so that one place builds the report. Column
        /// 0 is the overall result; columns 2 and 3 copy it when address or time stamp writing is
        /// on; column 4 is the time stamp.
        /// </summary>
        public void running_programming_otp(object param)
        {
            DTrace("Start");
            var item = this[(int)param];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");
            bool success = false;

            item.LogResult = new string[] { "", "", "", "", "" };
            string failmessage = null;
            string capmessage = null;
            string successmessage = null;
            string finalmessage = null;

            try
            {
                cb(ref item, 0, ItemStatus.running, "");
                var temp_output = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                DTrace(string.Format("Get tmep file path: {0}, call " +
                       "PrisaRenOtpPull", temp_output));
                NVDSFile nvm = null;

                if (RomVersion == Common.ROM_VERSION.Sydney_2_3 || RomVersion == Common.ROM_VERSION.Sydney_2_2)
                {
                    success = AtmMeasure.PrisaRenOtpPull(item.DevId, temp_output.Path);
                    if (success == false)
                    {
                        failmessage = "Pull OTP from chip fail!";
                        throw new Exception();
                    }

                    nvm = NVDSFile.load_otp_nvds_file(temp_output.Path);
                }
                else
                {
                    System.Text.StringBuilder size_string = new System.Text.StringBuilder(20);
                    success = AtmMeasure.Atm_MpDumpSecJrnl(item.DevId, temp_output.Path, size_string) == 1 ? true : false;

                    if (success == false)
                    {
                        failmessage = "Pull secure journal from chip fail!";
                        throw new Exception();
                    }

                    nvm = NVDSFile.load_serjrnl_file(temp_output.Path, Convert.ToInt32(size_string.ToString()));
                }

                DTrace("Call MergeNvmWrite");
                // MergeNvmWrite returns true without writing when nothing changed, so a pass may
                // mean the chip was left as it was.
                success = MergeNvmWrite(nvm, out failmessage, out capmessage, out successmessage, ref item);
                if (success == false)
                {
                    throw new Exception(String.Format("\nOTP write fail." +
                       String.Format(" Internal: {0} bytes Updated: ", nvm.BinFileSize) +
                       String.Format("{0} ", @MpSettingGlobal.otp.OtpNvdsBin?.BinFileSize) +
                       "bytes"));
                }
            }
            catch (Exception e)
            {
                // The exception text, such as the size summary, is added to the last line of the
                // report.
                successmessage += e.Message;
                success = false;
            }

            item.LogResult[0] = success == true ? "pass" : "fail";

            if (MpSettingCusto.FlashNvdsTags.is_write_bdaddress_to_cali_area == true)
            {
                item.LogResult[2] = success == true ? "pass" : "fail";
            }

            if (MpSettingGlobal.calibration.IsWriteTimeStampToOtp == true)
            {
                item.LogResult[3] = success == true ? "pass" : "fail"; 
            }


            // For example, a pass with a CAP message gives "pass.\n" + the CAP message + ".\n" +
            // any burn message + ".\n". Null parts add nothing.
            finalmessage = item.LogResult[0] + ".\n";
            finalmessage += failmessage != null ? failmessage + ".\n" : null;
            finalmessage += capmessage != null ? capmessage + ".\n" : null;
            finalmessage += successmessage != null ? successmessage + ".\n" : null;

            ItemStatus static_count = success == true ? ItemStatus.pass : ItemStatus.fail;
            cb(ref item, 100, static_count, finalmessage);

            // Applies the changes to the image read from the chip and writes it only if something
            // changed. Each kind of change sets its own flag: external tags, CAP, time stamp and
            // address. The out messages feed the report built above.
            bool MergeNvmWrite(NVDSFile nvm, out string otpmsg, out string capmsg, out string burnmsg, ref MPItem items)
            {
                bool external_changed = false;
                bool cap_changed = false;
                bool bdaddr_changed = false;
                bool timestamp_changed = false;
                bool cap_ok = true;
                otpmsg = null;
                capmsg = null;
                burnmsg = null;

                if (nvm.is_valid == false)
                {
                    otpmsg = "OTP in chip is not valid";
                    return false;
                }

                DDebug(String.Format("Origin nvm size: {0} byte", nvm.BinFileSize));

                // tags got from external process
                if (external_otp_nvds != null && external_otp_nvds.Count != 0)
                {
                    external_changed = true;
                    foreach (var tlv in external_otp_nvds)
                    {
                        if (tlv.IS_TAG_OK())
                        {
                            DTrace(String.Format("Add tag: {0}", tlv));
                            nvm.OverwriteTag(tlv);
                        }
                    }
                }

                if (MpSettingGlobal.calibration.IsWriteCapToOtp)
                {
                    DTrace("call NvmAddCap");
                    cap_ok = NvmAddCap(nvm, out capmsg, out cap_changed);
                    // If the CAP helper fails, its change is not counted, so it alone does not
                    // cause a write.
                    if (cap_ok == false)
                    {
                        cap_changed = false;
                    }
                }

                if (MpSettingGlobal.calibration.IsWriteTimeStampToOtp)
                {
                    string timestamp = "";
                    if (MpSettingGlobal.calibration.TimeStampGenerateMethod ==
                        MPSettingGlobal_Calibration.TIMESTAMP_GEN_TYPE.TIMESTAMP_GEN_TYPE_AUTO)
                    {
                        // The automatic stamp is a 10-character day/month/year string, stored as
                        // 10 ASCII bytes.
                        timestamp = DateTime.Now.ToString("dd/MM/yyyy");
                    }
                    else
                    {
                        timestamp = MpSettingGlobal.calibration.TimeStampValue;
                    }
                    items.LogResult[4] = timestamp;
                    CurTimeStamp = Encoding.ASCII.GetBytes(timestamp);
                    if (CurTimeStamp != null)
                    {
                        timestamp_changed = true;
                        DTrace(String.Format("add Timestamp={0} to nvm", CurTimeStamp));
                        nvm.OverwriteTag(new TLV(NvdsTags.TIMESTAMP, TLV.NOT_LOCKED_ERASED, CurTimeStamp));
                    }
                }

                // The address is written only when the calibration-area option is on and this run
                // has an address.
                if (MpSettingCusto.FlashNvdsTags.is_write_bdaddress_to_cali_area && CurBdAddr != null)
                {
                    bdaddr_changed = true;
                    DTrace(String.Format("add bdaddr={0} to nvm", CurBdAddr));
                    nvm.OverwriteTag(new TLV(NvdsTags.BDADDR, 6, CurBdAddr));
                }

                // Nothing changed, so no write is made and the step reports that the OTP did not
                // need updating.
                if (!cap_changed && !external_changed && !bdaddr_changed && !timestamp_changed)
                {
                    burnmsg = "OTP don't need updated.";
                    return true;
                }

                var temp_file_path = nvm.ToTmpFile();
                DDebug(String.Format("Combined nvm size: {0} byte", nvm.BinFileSize));

                if (null == temp_file_path)
                {
                    burnmsg = "OTP temporary file generate fail";
                    return false;
                }

                return program_nvm(temp_file_path).ret;
            }

            // Chooses the CAP (the fixed value or the last trim) and builds a new CUST_CFG value
            // in the ROM's layout. The TLV is written only when the value differs from what is on
            // the chip. IsCapOtpForce is passed to OverwriteTag on that write.
            bool NvmAddCap(NVDSFile nvm, out string finalmsg, out bool push_nvds)
            {
                DTrace("Start");
                push_nvds = false;
                uint cap_value = 0;

                if (MpSettingTester.XtalCal.IsOnlyWriteFixedCap)
                {
                    finalmsg = "Trim setting not enable, write fixed CAP " +
                        String.Format("0x{0:X2} to OTP", MpSettingTester.XtalCal.fixed_cap);
                    DTrace(finalmsg);
                    cap_value = (uint)MpSettingTester.XtalCal.fixed_cap;
                }
                else
                {
                    finalmsg = "Crystal trimmed, write 0x" +
                        String.Format("{0:X2} to OTP", prepare_write_cap);
                    DTrace(finalmsg);
                    cap_value = prepare_write_cap;
                }

                DTrace("Get TLV object from nvm object");
                byte[] cust_cfg_value_arr = null;
                DTrace("Create PSEQ_XTAL_BITS0 with final cap value");

                if (RomVersion == Common.ROM_VERSION.Sydney_2_3 || RomVersion == Common.ROM_VERSION.Sydney_2_2)
                {
                    TLV old_cust_cfg = nvm.FindTag(NvdsTags.CUST_CFG);
                    cust_cfg_value_arr = get_sydney_cust_cfg_array(ref push_nvds, cap_value, old_cust_cfg);
                    // The Sydney 2.2 fix can also force a write, even when the CAP itself is
                    // unchanged.
                    push_nvds = fix_sydney2_2_pmu2_reg_addr(ref cust_cfg_value_arr, ref finalmsg) || push_nvds;

                    if (old_cust_cfg != null)
                    {
                        // The old CAP is bits 1 to 5 of the first byte; for example, 0x4A gives
                        // (74 >> 1) & 31 = 5.
                        uint old_cap = (uint)((old_cust_cfg.Value[0] >> 1) & 31);
                        finalmsg += "\nOriginal OTP/SecJrnl " + String.Format("CAP value is 0x{0:X2}", old_cap);
                    }

                    if (push_nvds)
                    {
                        TLV new_tlv = new TLV(NvdsTags.CUST_CFG, TLV.NOT_ERASED, cust_cfg_value_arr);
                        DDebug(String.Format("Add CAP to nvm: {0}, isForce: ", new_tlv) +
                               String.Format("{0}", MpSettingGlobal.calibration.IsCapOtpForce));
                        nvm.OverwriteTag(new_tlv, MpSettingGlobal.calibration.IsCapOtpForce);
                    }
                }
                else
                {
                    TLV old_cust_cfg = nvm.FindTag(NvdsTags.CUST_CFG, true);
                    uint old_cap = 0;
                    RennoDor.paris_cust_cfg old_cfg = null;
                    if (old_cust_cfg != null)
                    {
                        // Paris ROMs keep CUST_CFG as a structure, so the old CAP is read from the
                        // parsed structure instead of from bits.
                        old_cfg = DataConverter.FromBytes<RennoDor.paris_cust_cfg>(old_cust_cfg.Value);
                        old_cap = old_cfg.Cap;
                    }

                    cust_cfg_value_arr = get_paris_cust_cfg_array(ref push_nvds, (ushort)cap_value, old_cfg);

                    if (old_cust_cfg != null)
                    {
                        finalmsg += "\nOriginal OTP/SecJrnl " + String.Format("CAP value is 0x{0:X2}", old_cap);
                    }

                    if (push_nvds)
                    {
                        TLV new_tlv = new TLV(NvdsTags.CUST_CFG, TLV.NOT_LOCKED_ERASED, cust_cfg_value_arr);
                        DDebug(String.Format("Add CAP to nvm: {0}, isForce: ", new_tlv) +
                               String.Format("{0}", MpSettingGlobal.calibration.IsCapOtpForce));
                        nvm.OverwriteTag(new_tlv, MpSettingGlobal.calibration.IsCapOtpForce);
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Returns the Paris CUST_CFG bytes with the new CAP. It starts from a clone of the old
        /// structure, or a new one when there is none. push_nvds is only ever set to true here,
        /// never cleared.
        /// </summary>
        static byte[] get_paris_cust_cfg_array(ref bool push_nvds, ushort new_cap_value, RennoDor.paris_cust_cfg old_cust_cfg)
        {
            // process CUST_CFG
            byte[] cust_cfg_value_arr;
            RennoDor.paris_cust_cfg tt = null;

            if (old_cust_cfg == null)
            {
                tt = new RennoDor.paris_cust_cfg();
            }
            else
            {
                tt = old_cust_cfg.Clone();
            }

            // update
            if (tt.Cap != new_cap_value)
            {
                tt.Cap = new_cap_value;
                push_nvds = true;
            }

            cust_cfg_value_arr = DataConverter.ToBytes(tt);

            return cust_cfg_value_arr;
        }

        /// <summary>
        /// Builds the Sydney CUST_CFG value: 4 bytes for Sydney 2.3 and 8 otherwise. Old bytes are
        /// copied up to that length, then the CAP is encoded into the first 4 bytes. push_nvds is
        /// set when the length changes or any of those 4 bytes differs.
        /// </summary>
        byte[] get_sydney_cust_cfg_array(ref bool push_nvds, uint new_cap_value, TLV old_cust_cfg_nvds)
        {
            // process CUST_CFG
            byte[] cust_cfg_value_arr;

            // 2.2:8 2.3:4
            int cust_cfg_len = RomVersion == Common.ROM_VERSION.Sydney_2_3 ? CUST_CFG_NEED_WRITE_LEN_2_3 : CUST_CFG_NEED_WRITE_LEN_2_2;
            cust_cfg_value_arr = new byte[cust_cfg_len];

            // old value copy to arr from tlv
            if (old_cust_cfg_nvds != null)
            {
                // Copies no more than the new length, so a longer old value is cut off and a
                // shorter one is zero-padded.
                int safe_len = Math.Min(old_cust_cfg_nvds.Len, cust_cfg_len);
                DTrace("Copy old value to cust_cfg value temp array");
                Array.Copy(old_cust_cfg_nvds.Value, cust_cfg_value_arr, safe_len);

                if (old_cust_cfg_nvds.Value.Length != cust_cfg_len)
                {
                    push_nvds = true;
                }
            }

            // produce new valud bit
            uint value_fixed = (((new_cap_value & 31) << 6) | ((new_cap_value & 31) << 1));

            // Bytes are in machine order; 0x14A becomes 4A 01 00 00 on a little-endian host. Bytes
            // 4 to 7 keep their old or zero values.
            byte[] cap_value_bytes = BitConverter.GetBytes(value_fixed);
            for (int i = 0; i < 4; i++)
            {
                if (cust_cfg_value_arr[i] == cap_value_bytes[i])
                {
                    continue;
                }

                cust_cfg_value_arr[i] = cap_value_bytes[i];
                push_nvds = true;
            }

            return cust_cfg_value_arr;
        }

        /// <summary>
        /// For Sydney 2.2 only: when bytes 4 to 7 of CUST_CFG are all zero, they are set to a fixed
        /// value, a note is added to the message, and true is returned to force a write. The array
        /// must hold 8 bytes, which get_sydney_cust_cfg_array gives for 2.2.
        /// </summary>
        bool fix_sydney2_2_pmu2_reg_addr(ref byte[] cust_cfg_value_arr, ref string finalmsg)
        {
            if (RomVersion != Common.ROM_VERSION.Sydney_2_2)
            {
                return false;
            }

            var pmu2_reg_addr_origin = cust_cfg_value_arr.Skip(4).Take(4);

            if (pmu2_reg_addr_origin.SequenceEqual(zero4) == false)
            {
                return false;
            }
            
            DTrace("Do sydney 2.2 OTP fixed");

            uint new_msg = 0x15EA;
            byte[] new_values = BitConverter.GetBytes(new_msg);
            Array.Copy(new_values, 0, cust_cfg_value_arr, 4, 4);
            finalmsg += " PMU2_REG_ADDR update to 0x" + new_msg.ToString("X8") + ", ";

            return true;
        }

        /// <summary>
        /// Checks the OTP of Sydney ROMs other than 2.3, which passes at once. PMU_WKUP and
        /// CUST_CFG are read; a missing PMU_WKUP, zero CUST_CFG halves, or a wrong length are
        /// replaced, and the image is written. The OTP is then read again to log the final values.
        /// Columns 0 and 1 hold the original values, columns 2 and 3 the values read back.
        /// </summary>
        public void running_checkandfix_otp(object param)
        {
            DTrace("Start");
            var item = this[(int)param];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");
            bool success = false;

            // The four columns start as null and are filled as each value is read.
            item.LogResult = new string[4];
            string failmessage = "";
            string capmessage = null;
            string finalmessage = null;

            NVDSFile nvm = null;
            if (RomVersion == Common.ROM_VERSION.Sydney_2_3)
            {
                DTrace("Sydney 2.3 skip this task.");
                cb(ref item, 0, ItemStatus.pass, string.Format("Sydney 2.3 skip this task."));
                return;
            }

            try
            {
                var temp_output = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                DTrace(string.Format("Get tmep file path: {0}, call PrisaRenOtpPull", temp_output));
                success = AtmMeasure.PrisaRenOtpPull(item.DevId, temp_output.Path);
                if (success == false)
                {
                    failmessage = string.Format("Pull OTP from chip fail!");
                    throw new Exception();
                }

                nvm = NVDSFile.load_otp_nvds_file(temp_output.Path);

                bool unique_to_write = false;

                // check PMU_WKUP
                var pmu1_reg_addr_to_find = nvm.FindTag(NvdsTags.PMU_WKUP);
                // The first four bytes are shown as eight hex digits. When the tag is missing, all
                // zeros are logged and the tag is added with a fixed value.
                if (pmu1_reg_addr_to_find != null)
                {
                    item.LogResult[0] = "0x" + (DataConverter.BytesToUInt32(
                        pmu1_reg_addr_to_find.Value[0],
                        pmu1_reg_addr_to_find.Value[1],
                        pmu1_reg_addr_to_find.Value[2],
                        pmu1_reg_addr_to_find.Value[3])).ToString("X8");
                }
                else
                {
                    item.LogResult[0] = "0x00000000";
                    nvm.OverwriteTag(new TLV(NvdsTags.PMU_WKUP, 4, BitConverter.GetBytes(0x00860400u)), true);
                    failmessage += "PMU1_REG_ADDR update to 0x" + 0x00860400u.ToString("X8") + ", ";
                    unique_to_write = true;
                }
                // END PMU_WKUP

                byte[] cust_cfg_to_find = new byte[8];
                var cust_cfg_under_work = nvm.FindTag(NvdsTags.CUST_CFG);

                if (cust_cfg_under_work != null)
                {
                    int safe_len = Math.Min(cust_cfg_under_work.Len, 8);
                    DTrace("Copy old value to cust_cfg value temp array");
                    Array.Copy(cust_cfg_under_work.Value, cust_cfg_to_find, safe_len);
                }
                MPLoggerService.LOG(devidname).Debug("CUST CFG: " + BitConverter.ToString(cust_cfg_to_find));

                item.LogResult[1] = "0x" + (DataConverter.BytesToUInt32(
                        cust_cfg_to_find[4],
                        cust_cfg_to_find[5],
                        cust_cfg_to_find[6],
                        cust_cfg_to_find[7])).ToString("X8");

                // A fix is needed when either 4-byte half is all zero, or the stored tag is not
                // exactly 8 bytes long.
                if (cust_cfg_to_find.Take(4).SequenceEqual(zero4) == true ||
                    cust_cfg_to_find.Skip(4).Take(4).SequenceEqual(zero4) == true ||
                    (cust_cfg_under_work != null && cust_cfg_under_work.Len != 8))
                {
                    // A zero first half gets a fixed CAP encoding. Later bytes of the half that
                    // was not zero are kept.
                    if (cust_cfg_to_find.Take(4).SequenceEqual(zero4))
                    {
                        MPLoggerService.LOG(devidname).Debug("CAP is 0, fix to 0x0D");
                        uint new_cap_msg = 858;
                        byte[] new_cap_values = BitConverter.GetBytes(new_cap_msg);
                        Array.Copy(new_cap_values, cust_cfg_to_find, 4);
                    }

                    if (cust_cfg_to_find.Skip(4).Take(4).SequenceEqual(zero4))
                    {
                        uint new_msg = 0x15EA;
                        MPLoggerService.LOG(devidname).Debug("PMU2_REG_ADDR is 0, fix to" + 
                                                             string.Format(" {0}", new_msg));
                        failmessage += " PMU2_REG_ADDR update to 0x" + new_msg.ToString("X8") + ", ";

                        byte[] new_values = BitConverter.GetBytes(new_msg);
                        Array.Copy(new_values, 0, cust_cfg_to_find, 4, 4);
                    }

                    nvm.OverwriteTag(new TLV(NvdsTags.CUST_CFG, 4, cust_cfg_to_find), true);
                    unique_to_write = true;
                }

                // The image is written only when at least one fix was applied. Otherwise the chip
                // is left as it was, but it is still read back below.
                if (unique_to_write == true)
                {
                    var temp_file_path = nvm.ToTmpFile();
                    DTrace(string.Format("Get tmep file path: {0}", temp_output));

                    DDebug(String.Format("Combined nvm size: {0} byte", nvm.BinFileSize));

                    if (null == temp_file_path)
                    {
                        DTrace("OTP temporary file generate fail");
                        capmessage = "OTP temporary file generate fail";
                        throw new Exception();
                    }

                    var ret = program_nvm(temp_file_path);
                    success = ret.ret;
                    if (success == false)
                    {
                        DTrace("OTP push failed: " + ret.msg);
                        capmessage = "OTP push failed: " + ret.msg;
                        throw new Exception();
                    }
                    DTrace("OTP push success");
                    capmessage = "OTP push success";
                }
                else
                {
                    DTrace("Do not need update OTP");
                    capmessage = "Do not need update OTP";
                }

                // double check pull fixed otp
                DTrace("Dobule check fixed otp program real write");
                // The OTP is read again after any write, so the reported final values come from
                // the chip, not from the image that was sent.
                var temp_output_check = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                cb(ref item, 0, ItemStatus.running, "");
                DTrace("Call PrisaRenOtpPull");
                success = AtmMeasure.PrisaRenOtpPull(item.DevId, temp_output_check.Path);
                if (success == false)
                {
                    DTrace($"Repull OTP from chip fail!");
                    failmessage = "Repull OTP from chip fail!";
                    throw new Exception();
                }
                var nvm_check = NVDSFile.load_otp_nvds_file(temp_output_check.Path);
                var pmu1_reg_addr_2_find = nvm_check.FindTag(NvdsTags.PMU_WKUP);
                if (pmu1_reg_addr_2_find == null)
                {
                    DTrace($"Repull OTP has no tag PMU_WKUP");
                    failmessage += "Repull OTP has no tag PMU_WKUP";
                    throw new Exception();
                }
                failmessage += "Repull OTP ";
                item.LogResult[2] = "0x" + (DataConverter.BytesToUInt32(
                    pmu1_reg_addr_2_find.Value[0],
                    pmu1_reg_addr_2_find.Value[1],
                    pmu1_reg_addr_2_find.Value[2],
                    pmu1_reg_addr_2_find.Value[3])).ToString("X8");
                failmessage += "PMU1_REG_ADDR: " + item.LogResult[2];
                DTrace("PMU1_REG_ADDR: " + item.LogResult[2]);

                // A 32-byte buffer receives the read-back value; a CUST_CFG longer than 32 bytes
                // makes CopyTo throw, which the catch reports as a fail.
                byte[] cust_cfg_to_find_2 = new byte[32];
                var cust_cfg_under_work_2 = nvm_check.FindTag(NvdsTags.CUST_CFG);
                if (cust_cfg_under_work_2 == null)
                {
                    DTrace($"Repull OTP has no tag CUST_CFG");
                    failmessage += ", Repull OTP has no tag CUST_CFG";
                    throw new Exception();
                }
                cust_cfg_under_work_2.Value.CopyTo(cust_cfg_to_find_2, 0);

                item.LogResult[3] = "0x" + (DataConverter.BytesToUInt32(
                        cust_cfg_to_find_2[4],
                        cust_cfg_to_find_2[5],
                        cust_cfg_to_find_2[6],
                        cust_cfg_to_find_2[7])).ToString("X8");

                // END PMU_CFG
                failmessage += ", PMU2_REG_ADDR:" + item.LogResult[3];
                DTrace("PMU2_REG_ADDR: " + item.LogResult[3]);
            }
            catch
            {
                success = false;
            }
            finally
            {
                // Reached on every path after the Sydney 2.3 check, since the catch does not rethrow. The
                // pass or fail report is built only here.
                finalmessage = success == true ? "pass" : "fail";
                // failmessage starts as an empty string, so it is added only when some fix or
                // read-back note was recorded.
                finalmessage += failmessage != "" ? ". " + failmessage + "\n" : null;

                // The size summary is added on failure only when an image was read; the updated
                // size comes from the configured OTP file.
                if (nvm != null && success == false)
                {
                    capmessage += String.Format("\nOTP write fail. Internal: " +
                                                  String.Format("{0} bytes Updated: ", nvm.BinFileSize) +
                                                  String.Format("{0} bytes ", @MpSettingGlobal.otp.OtpNvdsBin?.BinFileSize));
                }

                finalmessage += capmessage != null ? capmessage + "\n" : null;

                ItemStatus static_count = success == true ? ItemStatus.pass : ItemStatus.fail;
                cb(ref item, 100, static_count, finalmessage);
            }
        }

        /// <summary>
        /// Writes a temp NVDS image to the chip: Sydney ROMs use the OTP program call, which
        /// returns its own result and message. Other ROMs push a secure journal, with success
        /// meaning the native call returned 1, and no message is set.
        /// </summary>
        ReturnVar<bool> program_nvm (string tmpfile)
        {
            ReturnVar<bool> ret;
            if (RomVersion == Common.ROM_VERSION.Sydney_2_3 || RomVersion == Common.ROM_VERSION.Sydney_2_2)
            {
                DTrace("call PrisaRenOtpProgram");
                ret = AtmMeasure.PrisaRenOtpProgram(DevId, tmpfile);
            }
            else
            {
                ret = new ReturnVar<bool>() { 
                    ret = AtmMeasure.Atm_MpPushSecJrnl(DevId, tmpfile, false) == 1 ? true : false
                };
            }
            return ret;
        }

        /// <summary>
        /// Sets up one RX test step: Param[1] is the PHY, Param[2] and Param[3] are the per-channel
        /// RSSI limits, and Param[4] is the per-channel passed flags. On a first attempt, the flags
        /// and the log columns are cleared. On a retry they are kept, so channels that already
        /// passed are not measured again.
        /// </summary>
        public void running_rxtest(object param)
        {
            DTrace("Start");
            var item = this[(int)param];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");
            var phy = (AtmMeasure.ATM_PHY)item.Param[1];

            var rssi_min = (int[])item.Param[2];
            string rssi_min_str = "";
            foreach (var t in rssi_min)
            {
                rssi_min_str = rssi_min_str + " " + t.ToString();
            }
            DTrace("Rssi min:" + rssi_min_str);

            var rssi_max = (int[])item.Param[3];
            string rssi_max_str = "";
            foreach (var t in rssi_max)
            {
                rssi_max_str = rssi_max_str + " " + t.ToString();
            }
            DTrace("Rssi min:" + rssi_max_str);

            var passed = (bool[])item.Param[4];

            // failcount is 0 only on the first attempt of the current step, which is why retries
            // keep the passed flags.
            if (failcount == 0)
            {
                Array.Clear(passed, 0, passed.Length);
                item.LogResult = new string[item.LogTopic.Length];
            }

            DTrace("Call running_test_rx");
            running_test_rx(ref item, phy, cb, rssi_min, rssi_max, passed);
        }

        /// <summary>
        /// Checks that the golden side can see the DUT's advertising, using CurBdAddr reversed into
        /// over-the-air order. Param[1] is the AG timeout. The address passed when the step was
        /// built is not used; the current field is read instead.
        /// </summary>
        public void running_test_adv(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            item.LogResult = new string[] { "fail" };

            cb(ref item, 100, ItemStatus.running, "started");

            ushort timeout = (ushort)item.Param[1];

            DTrace("Call PrisaRenMiscAgToutSet");
            AtmMeasure.PrisaRenMiscAgToutSet(DevId, timeout);

            DTrace("Call PrisaRenAptAdvTest");
            bool success = AtmMeasure.PrisaRenAptAdvTest(DevId, ReverseBdaddr(CurBdAddr));

            if (success)
            {
                item.LogResult[0] = "pass";
                cb(ref item, 100, ItemStatus.pass, "ADV test success.");
            }
            else
            {
                cb(ref item, 100, ItemStatus.fail, "ADV test fail.");
            }
        }

        /// <summary>
        /// The same as running_test_adv, but checks that a connection can be made, and logs how
        /// long it took.
        /// </summary>
        public void running_test_conn(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            item.LogResult = new string[] { "fail" };

            cb(ref item, 100, ItemStatus.running, "started");

            ushort timeout = (ushort)item.Param[1];

            bool success;
            DateTime start = DateTime.Now;

            DTrace("Call PrisaRenMiscAgToutSet");
            AtmMeasure.PrisaRenMiscAgToutSet(DevId, timeout);

            DTrace("Call PrisaRenAptConnTest");
            success = AtmMeasure.PrisaRenAptConnTest(DevId, ReverseBdaddr(CurBdAddr));

            DateTime end = DateTime.Now;
            // A tick is 100 ns, so dividing by 10 gives microseconds; 2.5 s gives 2500000.
            DDebug(String.Format("{0} used.", (end.Ticks - start.Ticks) / 10));

            if (success)
            {
                item.LogResult[0] = "pass";
                cb(ref item, 100, ItemStatus.pass, "CONN test success.");
            }
            else
            {
                cb(ref item, 100, ItemStatus.fail, "CONN test fail !");
            }
        }

        /// <summary>
        /// Sets up one TX test step, like running_rxtest. Here Param[2] is an unused null slot, so
        /// the limits are Param[3] and Param[4] and the flags Param[5], matching TxItem.
        /// </summary>
        public void running_txtest(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");
            var phy = (AtmMeasure.ATM_PHY)item.Param[1];

            var rssi_min = (int[])item.Param[3];
            string rssi_min_str = "";
            foreach (var t in rssi_min)
            {
                rssi_min_str = rssi_min_str + " " + t.ToString();
            }
            DTrace("Rssi min:" + rssi_min_str);

            var rssi_max = (int[])item.Param[4];
            string rssi_max_str = "";
            foreach (var t in rssi_max)
            {
                rssi_max_str = rssi_max_str + " " + t.ToString();
            }
            DTrace("Rssi min:" + rssi_max_str);

            var passed = (bool[])item.Param[5];

            if (failcount == 0)
            {
                Array.Clear(passed, 0, passed.Length);
                item.LogResult = new string[item.LogTopic.Length];
            }

            DTrace("Call running_test_tx");
            running_test_tx(ref item, phy, cb, rssi_min, rssi_max, passed);
        }

        /// <summary>
        /// One crystal trim. The golden role and the DUT are reset, the DUT's current CAP is read
        /// for the log, and the trim runs with the DUT transmitting and the golden side receiving
        /// on the given channel. Returns a result with the stage that failed; the trimmed CAP and
        /// frequency error come back by ref.
        /// </summary>
        ReturnVar<bool> subrunning_xtalcal(AtmMeasure.ATM_ROLE golden_role,
                                                  AtmMeasure.ATM_GAIN gain,
                                                  uint ch,
                                                  ref byte trim_cap,
                                                  ref int fdelta)
        {
            var ret = new ReturnVar<bool>() { ret = false, msg = "start" };

            DTrace("Call PrisaRenBoardReset");
            ret.ret = PrisaRenBoardReset(DevId, golden_role);
            if (ret.ret == false)
            {
                ret.msg = "HCI reset golden failed";
                return ret;
            }
            ret.ret = PrisaRenBoardReset(DevId, ATM_ROLE.ATM_ROLE_C);
            if (ret.ret == false)
            {
                ret.msg = "HCI reset DUT failed";
                return ret;
            }

            DTrace("Call PrisaRenUnitCalRead");
            byte Cap = 0;

            // The CAP currently on the DUT is read only for the log; the trimmed value comes from
            // PrisaRenAptXtalCal.
            ret.ret = PrisaRenUnitCalRead(DevId, ATM_ROLE.ATM_ROLE_C, ref Cap);
            if (ret.ret == false)
            {
                ret.msg = "Read current CAP failed";
                return ret;
            }

            DDebug(string.Format("Current Cap: {0}", Cap));

            DTrace("Call PrisaRenAptXtalCal");

            RfTestRoles roles = new RfTestRoles()
            {
                Tx = AtmMeasure.ATM_ROLE.ATM_ROLE_C,
                Rx = golden_role
            };

            RfTestParam param = new RfTestParam()
            {
                Gain = gain,
                Channel = ch
            };

            ret.ret = PrisaRenAptXtalCal(DevId, roles, param, ref trim_cap, ref fdelta);
            DDebug(string.Format("Trim Cap: {0}, fdelta: {1}", trim_cap, fdelta));

            if (ret.ret == false)
            {
                ret.msg = "Crystal trim failed";
                return ret;
            }

            ret.msg = "success";
            return ret;
        }

        /// <summary>
        /// Trims the crystal, or writes the fixed CAP when calibration is off. A trim passes only
        /// when the absolute frequency error is within FreThr * 2400 Hz. Only a passing trim stores
        /// its CAP in prepare_write_cap, for the later OTP or MP region writes.
        /// </summary>
        public void running_xtalcal(object param)
        {
            DTrace("Start");
            var item = this[(int)param];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            item.LogResult = new string[] { "fail", "XX" };
            cb(ref item, 100, ItemStatus.running, "started");

            if (MpSettingTester.XtalCal.IsCalibration == true)
            {
                // The channel comes from the step: RearrangeXtalCalibration derived it from the
                // slot Index.
                uint ch = (uint)item.Param[1];
                AtmMeasure.ATM_GAIN gain = MpSettingTester.XtalCal.Gain;
                byte cap = 0;
                int fdelta = 0;

                AtmMeasure.ATM_ROLE golden_role = AtmMeasure.ATM_ROLE.ATM_ROLE_A;
                if (boardtype == AtmMeasure.ATM_BOARD_TYPE.APT_PLUS)
                {
                    golden_role = AtmMeasure.ATM_ROLE.ATM_ROLE_AG;
                    if (RennoDor.SequenceCtrlMgr.Inst[RennoDor.SequenceType.APTP_AG].wait_permission(DevId, 40000) == false)
                    {
                        cb(ref item, 1, ItemStatus.fail, "Wait APTP_AG timeout.");
                        return;
                    }
                }

                // The golden side is held only during the trim; the permission is released before
                // the result is judged.
                var ret = subrunning_xtalcal(golden_role, gain, ch, ref cap, ref fdelta);
                
                if (boardtype == AtmMeasure.ATM_BOARD_TYPE.APT_PLUS)
                {
                    RennoDor.SequenceCtrlMgr.Inst[RennoDor.SequenceType.APTP_AG].release_permission();
                }

                // if fail
                if (ret.ret == false)
                {
                    cb(ref item, 100, ItemStatus.fail, ret.msg);
                    return;
                }
                // if success
                int Upper = ((int)MpSettingTester.XtalCal.FreThr) * 2400;
                DDebug(string.Format("Max frequency: {0}", Upper));
                if (Math.Abs(fdelta) > Upper)
                {
                    cb(ref item,
                        100,
                        ItemStatus.fail,
                        String.Format("Failed, CAP: ", cap) +
                        String.Format("0x{0:X2} FREQ: {1}, Maximal tolerance ", cap, fdelta) +
                        String.Format("is {0}Hz.", Upper));
                    return;
                }

                item.LogResult[0] = "pass";
                item.LogResult[1] = String.Format("0x{0:X2}", cap);
                DTrace("Call AssignCap");
                prepare_write_cap = cap;
                cb(ref item, 100, ItemStatus.pass, String.Format("OK, CAP: ", cap) +
                    String.Format("0x{0:X2} FREQ: {1}Hz", cap, fdelta));
            }
            else
            {
                byte cap = (byte)MpSettingTester.XtalCal.fixed_cap;
                // The fixed-CAP path sets the CAP on the DUT directly. Atm_SetCap returning 0
                // means failure. prepare_write_cap is left unchanged.
                if (AtmMeasure.Atm_SetCap(DevId, AtmMeasure.ATM_ROLE.ATM_ROLE_C, cap) == 0)
                {
                    cb(ref item,
                               100,
                               ItemStatus.fail,
                               "Write fixed cap " + String.Format("failed, CAP: 0x{0:X2}", cap));
                    return;
                }

                item.LogResult[0] = "pass";
                item.LogResult[1] = String.Format("0x{0:X2}", cap);
                cb(ref item,
                            100,
                            ItemStatus.pass,
                            "OK, write fixed CAP: " + String.Format("0x{0:X2}", cap));
            }
        }

        /// <summary>
        /// Runs the DUT's PV test with the configured key and checks that the count it returns
        /// falls within the tolerance range, limits included. For example, with limits 100 and 200,
        /// a count of 150 passes and 99 is too low. Limits in the wrong order fail before the test
        /// runs.
        /// </summary>
        public void running_pvtest(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");
            item.LogResult = new string[] { "fail", "XX" };

            ushort tolerance_lower = (ushort)item.Param[1];
            ushort tolerance_upper = (ushort)item.Param[2];
            var key = Convert.ToUInt16(item.Param[3]);

            ushort test_count_result = 0;
            bool success;

            TestPV setting = MpSettingTester.PVTest;

            DTrace("Check tolerance value");
            if (tolerance_lower > tolerance_upper)
            {
                cb(ref item, 100, ItemStatus.fail,
                    "Tolerance upper needs to greater than tolerance lower");
                return;
            }

            DTrace("Call PrisaRenMiscPVTestStart");
            success = AtmMeasure.PrisaRenMiscPVTest(DevId, ATM_ROLE.ATM_ROLE_C, key, ref test_count_result);
            if (success == false)
            {
                cb(ref item, 100, ItemStatus.fail, "Test fail");
                return;
            }

            cb(ref item, 0, ItemStatus.running, String.Format("Test Count: {0}", test_count_result));

            string str_test_count = String.Format("Test Count:{0}", test_count_result);
            item.LogResult[1] = str_test_count;

            if (test_count_result < tolerance_lower)
            {
                cb(ref item, 100, ItemStatus.fail, str_test_count + String.Format(" too low.", test_count_result));
            }
            else if (test_count_result > tolerance_upper)
            {
                cb(ref item, 100, ItemStatus.fail, str_test_count + String.Format(" too high.", test_count_result));
            }
            else
            {
                item.LogResult[0] = "pass";
                cb(ref item, 100, ItemStatus.pass, "Success");
            }
        }

        /// <summary>
        /// Runs the gyro self test and/or the calibration test, chosen by Param[1] and Param[2],
        /// and checks the returned values against the fixed limits. Column 0 holds the overall
        /// result, columns 1 to 6 the three self-test checks, and columns 7 and 8 the offset check.
        /// A passing calibration also stores its raw bytes in TempNvdsFile.
        /// </summary>
        public void running_gyrotest(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");
            item.LogResult = new string[] { "XX", "XX", "XX", "XX", "XX", "XX", "XX", "XX", "XX" };

            const short GYROX_BIAS_REGW_MIN = 983;
            const short GYROY_BIAS_REGW_MIN = 983;
            const short GYROZ_BIAS_REGW_MIN = 7050;
            const short GYROZ_BIAS_REGW_MAX = 9344;
            const short GYRO_BIAS_LSB_REGW_MIN = 6558;
            const short GYRO_BIAS_LSB_REGW_MAX = 9836;
            const short ACC_AVG_REGW_MIN = 410;
            const short ACC_AVG_REGW_MAX = 13934;
            const short DELTA_ACC_AVG_REGW_MIN = 571;
            const short FIFO_PKT_CNT_DELTA = 571;
            const short GYROX_REGW_MIN = 571;
            const short GYROX_DIF_MIN = 2143;
            const short GYROX_DIF_MAX = 10000;
            const short GYROY_REGW_MIN = 571;
            const short GYROY_DIF_MIN = 2143;
            const short GYROY_DIF_MAX = 10000;
            const short GYROZ_REGW_MIN = 571;

            bool self_test = (bool)item.Param[1];
            bool gib_offset = (bool)item.Param[2];
            
            bool fail = false;
            bool success = false;
            string str_test_result_self_test = "";
            string str_test_result_gyro_offset = "";

            bool are_all_tests_pass = true;
            int result_log_index = 0;

            TestGyro setting = MpSettingTester.GyroTest;

            if (self_test)
            {
                DTrace("Call PrisaRenMiscGyroSelfTestStart");
                success = AtmMeasure.PrisaRenMiscGyroSelfTest(DevId, ATM_ROLE.ATM_ROLE_C, out str_test_result_self_test);
                
                if (str_test_result_self_test != "")
                {
                    cb(ref item, 0, ItemStatus.running, "*** Self test ***");

                    // The DUT returns space-separated hex bytes, which are parsed into a byte
                    // array; the indexes below need at least 36 bytes.
                    var result_in_byte = 
                    (from t in str_test_result_self_test.TrimEnd(' ').Split(' ')
                     select byte.Parse(t, System.Globalization.NumberStyles.HexNumber)).ToArray();

                    are_all_tests_pass = true;
                    result_log_index = 1;

                    // NoSTAVG1
                    short NoSTAVGX = (short)((result_in_byte[1] << 8) | result_in_byte[0]);
                    short NoSTAVGY = (short)((result_in_byte[3] << 8) | result_in_byte[2]);
                    short NoSTAVGZ = (short)((result_in_byte[5] << 8) | result_in_byte[4]);

                    // PosSTAVG - NoSTAVG
                    short PSN_STAVGX = (short)((result_in_byte[7] << 8) | result_in_byte[6]);
                    short PSN_STAVGY = (short)((result_in_byte[9] << 8) | result_in_byte[8]);
                    short PSN_STAVGZ = (short)((result_in_byte[11] << 8) | result_in_byte[10]);

                    // Sqrt(NoSTAVGX^2 + NoSTAVGY^2 + NoSTAVGZ^2)
                    short Sqrt_NoSTAV = (short)Math.Sqrt(Math.Pow(NoSTAVGX, 2) + Math.Pow(NoSTAVGY, 2) + Math.Pow(NoSTAVGZ, 2));
                    string test_noSTAVG_and_test_psSTAVG = String.Format("NoSTAVG=[{0} {1} {2} {3}]. PosSTAVG - NoSTAVG =[{4} {5} {6}]",
                                                                      NoSTAVGX, NoSTAVGY, NoSTAVGZ, Sqrt_NoSTAV,
                                                                      PSN_STAVGX, PSN_STAVGY, PSN_STAVGZ);

                    cb(ref item, 0, ItemStatus.running, test_noSTAVG_and_test_psSTAVG);

                    if (NoSTAVGX < GYROX_BIAS_REGW_MIN &&
                        NoSTAVGY < GYROY_BIAS_REGW_MIN &&
                        NoSTAVGZ > GYROZ_BIAS_REGW_MIN &&
                        NoSTAVGZ < GYROZ_BIAS_REGW_MAX &&
                        Sqrt_NoSTAV > GYRO_BIAS_LSB_REGW_MIN &&
                        Sqrt_NoSTAV < GYRO_BIAS_LSB_REGW_MAX &&
                        PSN_STAVGX > ACC_AVG_REGW_MIN &&
                        PSN_STAVGY > ACC_AVG_REGW_MIN &&
                        PSN_STAVGZ > ACC_AVG_REGW_MIN &&
                        PSN_STAVGX < ACC_AVG_REGW_MAX &&
                        PSN_STAVGY < ACC_AVG_REGW_MAX &&
                        PSN_STAVGZ < ACC_AVG_REGW_MAX)
                    {
                        item.LogResult[result_log_index++] = "pass";
                    }
                    else
                    {
                        item.LogResult[result_log_index++] = "fail";
                        are_all_tests_pass = false;
                    }
                    item.LogResult[result_log_index++] = test_noSTAVG_and_test_psSTAVG;

                    // FIFO
                    short FIFO_PKT_CNTX = (short)((result_in_byte[31] << 8) | result_in_byte[30]);
                    short FIFO_PKT_CNTY = (short)((result_in_byte[33] << 8) | result_in_byte[32]);
                    short FIFO_PKT_CNTZ = (short)((result_in_byte[35] << 8) | result_in_byte[34]);
                    string test_FIFO = String.Format("FIFO=[{0} {1} {2}]", FIFO_PKT_CNTX, FIFO_PKT_CNTY, FIFO_PKT_CNTZ);

                    cb(ref item, 0, ItemStatus.running, test_FIFO);

                    if (FIFO_PKT_CNTX < FIFO_PKT_CNT_DELTA &&
                        FIFO_PKT_CNTY < FIFO_PKT_CNT_DELTA &&
                        FIFO_PKT_CNTZ < FIFO_PKT_CNT_DELTA)
                    {
                        item.LogResult[result_log_index++] = "pass";
                    }
                    else
                    {
                        item.LogResult[result_log_index++] = "fail";
                        are_all_tests_pass = false;
                    }
                    item.LogResult[result_log_index++] = test_FIFO;

                    // Check NoSTGYR
                    short NoSTGYRX = (short)((result_in_byte[13] << 8) | result_in_byte[12]);
                    short NoSTGYRY = (short)((result_in_byte[15] << 8) | result_in_byte[14]);
                    short NoSTGYRZ = (short)((result_in_byte[17] << 8) | result_in_byte[16]);
                    // The positive self-test gyro readings come raw from bytes 18 to 23. The
                    // no-self-test values are subtracted here to get the difference that is
                    // checked.
                    short PSN_STGYRX = (short)(((result_in_byte[19] << 8) | result_in_byte[18]) - NoSTGYRX);
                    short PSN_STGYRY = (short)(((result_in_byte[21] << 8) | result_in_byte[20]) - NoSTGYRY);
                    short PSN_STGYRZ = (short)(((result_in_byte[23] << 8) | result_in_byte[22]) - NoSTGYRZ);
                    string test_NoSTGYR_and_test_psSTGYR = String.Format("NoSTAVG=[{0} {1} {2}]. PosSTAVG-NoSTAVG=[{3} {4} {5}]",
                                                      NoSTGYRX, NoSTGYRY, NoSTGYRZ,
                                                      PSN_STGYRX, PSN_STGYRY, PSN_STGYRZ);

                    cb(ref item, 0, ItemStatus.running, test_NoSTGYR_and_test_psSTGYR);

                    if (NoSTGYRX < GYROX_REGW_MIN &&
                        NoSTGYRY < GYROY_REGW_MIN &&
                        NoSTGYRZ < GYROZ_REGW_MIN &&
                        PSN_STGYRX > GYROX_DIF_MIN &&
                        PSN_STGYRY > GYROY_DIF_MIN &&
                        PSN_STGYRZ > GYROY_DIF_MIN &&
                        PSN_STGYRX < GYROX_DIF_MAX &&
                        PSN_STGYRY < GYROY_DIF_MAX &&
                        PSN_STGYRZ < GYROY_DIF_MAX)
                    {
                        item.LogResult[result_log_index++] = "pass";
                    }
                    else
                    {
                        item.LogResult[result_log_index++] = "fail";
                        are_all_tests_pass = false;
                    }
                    item.LogResult[result_log_index++] = test_NoSTGYR_and_test_psSTGYR;
                }

                // The step fails when the DUT call failed or any of the three checks failed, even
                // if the result text was returned.
                if (!success || !are_all_tests_pass)
                {
                    DError("Self test fail");
                    fail = true;
                }
            }

            if (gib_offset)
            {
                DTrace("Call PrisaRenMiscGyroCalibrationTestStart");
                success = AtmMeasure.PrisaRenMiscGyroCalibartionTest(DevId, ATM_ROLE.ATM_ROLE_C, out str_test_result_gyro_offset);

                byte[] result_in_byte = null;
                if (str_test_result_gyro_offset != "")
                {
                    cb(ref item, 0, ItemStatus.running, "*** Calibration test ***");

                    result_in_byte =
                    (from t in str_test_result_gyro_offset.TrimEnd(' ').Split()
                     select byte.Parse(t, System.Globalization.NumberStyles.HexNumber)).ToArray();

                    are_all_tests_pass = true;
                    // The calibration results go into columns 7 and 8, after the six self-test
                    // columns.
                    result_log_index = 7;

                    // Check agregated Gyro Offsets
                    short agrGyroOffsetX = (short)((result_in_byte[1] << 8) | result_in_byte[0]);
                    short agrGyroOffsetY = (short)((result_in_byte[3] << 8) | result_in_byte[2]);
                    short agrGyroOffsetZ = (short)((result_in_byte[5] << 8) | result_in_byte[4]);
                    
                    string test_Gyro_Offset = String.Format("Gyro offset=[{0} {1} {2}]", agrGyroOffsetX, agrGyroOffsetY, agrGyroOffsetZ);
                    cb(ref item, 0, ItemStatus.running, test_Gyro_Offset);

                    if (agrGyroOffsetX < DELTA_ACC_AVG_REGW_MIN &&
                        agrGyroOffsetY < DELTA_ACC_AVG_REGW_MIN &&
                        agrGyroOffsetZ < DELTA_ACC_AVG_REGW_MIN)
                    {
                        item.LogResult[result_log_index++] = "pass";
                    }
                    else
                    {
                        item.LogResult[result_log_index++] = "fail";
                        are_all_tests_pass = false;
                    }
                    item.LogResult[result_log_index] = test_Gyro_Offset;
                }

                if (!success || !are_all_tests_pass)
                {
                    DError("Calibration test fail");
                    fail = true;
                }
                else
                {
                    // On success the whole returned byte array is stored as the GYRO_CALIBRATION
                    // tag, so a later NVDS programming step writes it.
                    if (TempNvdsFile != null)
                    {
                        DTrace("call WriteCalibrationValueToNVDS");
                        TempNvdsFile.OverwriteTag(new TLV(NvdsTags.GYRO_CALIBRATION, TLV.NOT_LOCKED_ERASED, result_in_byte));
                    }
                }
            }

            if (!fail)
            {
                item.LogResult[0] = "pass";
                cb(ref item, 100, ItemStatus.pass, "Success");
            }
            else
            {
                item.LogResult[0] = "fail";
                cb(ref item, 100, ItemStatus.fail, "fail");
            }

        }

        /// <summary>
        /// Measures supply current through the shared current-test control, only if no step has
        /// failed yet. The step's limits and meter settings are copied into the shared control, the
        /// measurement starts, and the step polls every 100 ms until it is done. The all-device or
        /// per-device current is then checked against its limit and must be above zero; the
        /// device's status is reported back to the shared control.
        /// </summary>
        public void running_currenttest(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");

            item.LogResult = new string[] { "fail", "XX" };

            TestCurrent setting = MpSettingTester.CurrentTest;

            var tolerance_max_value_all = (float)item.Param[1];
            var tolerance_max_value_induvial = (float)item.Param[2];

            var per_interval_time = (int)item.Param[3];
            var measure_timeout_time = (int)item.Param[4];
            var meter_interface = (string)item.Param[5];
            var meter_range = (float)item.Param[6];
            var meter_resolution = (float)item.Param[7];
            var delay_after_measure_vbat = (int)item.Param[8];

            // A device that already failed reports fail at once and leaves the shared control
            // untouched.
            if (is_fail_occurred == false)
            {
                RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.meter_interface = meter_interface;
                RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.meter_range = meter_range;
                RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.meter_resolution = meter_resolution;
                RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.interval = per_interval_time;
                RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.timeout = measure_timeout_time;
                RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.delay_after_vm = delay_after_measure_vbat;
                RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.tolerance_upper_all = tolerance_max_value_all;
                RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.tolerance_upper_each = tolerance_max_value_induvial;

                DTrace("Call wait_measure_current_start()");
                RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.wait_measure_current_start();
                float measure_result = 0;
                string show_result = "";
                // wait measure finish
                do
                {
                    System.Threading.Thread.Sleep(100);
                }
                while (!RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.is_measure_current_done);

                // get result
                DTrace("Call get_all_device_current()");
                if (RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.is_measure_all_current)
                {
                    measure_result = RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.get_all_device_current();
                }
                else if (RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.is_measure_induvial_current)
                {
                    measure_result = RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.get_runtime_current(DevId);
                }

                show_result = String.Format("Final current is :{0} mA", measure_result);
                cb(ref item, 100, ItemStatus.running, show_result);

                // In all-device mode the DUT is power-cycled after the measurement, before the
                // result is checked.
                if (RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.is_measure_all_current)
                {
                    power_off_dut();
                    power_on_dut();
                    item.LogResult[1] = String.Format("IT={0}", measure_result);
                    if (measure_result > tolerance_max_value_all)
                    {
                        cb(ref item, 100, ItemStatus.fail, String.Format("Total current {0} too high.", measure_result));
                        RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.set_device_status(DevId, RennoDor.Source.MPFlow.MPCurrentTestControl.devices_status.fail);
                        return;
                    }
                    if (measure_result <= 0)
                    {
                        cb(ref item, 100, ItemStatus.fail, String.Format("The total current {0} cannot be less than or equal to zero.", measure_result));
                        RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.set_device_status(DevId, RennoDor.Source.MPFlow.MPCurrentTestControl.devices_status.fail);
                        return;
                    }
                    cb(ref item, 100, ItemStatus.pass, "pass");
                    item.LogResult[0] = "pass";
                    RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.set_device_status(DevId, RennoDor.Source.MPFlow.MPCurrentTestControl.devices_status.pass);
                }
                else if (RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.is_measure_induvial_current)
                {
                    item.LogResult[1] = String.Format("IU={0}", measure_result);
                    if (measure_result > tolerance_max_value_induvial)
                    {
                        cb(ref item, 100, ItemStatus.fail, String.Format("Each current {0} too high.", measure_result));
                        RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.set_device_status(DevId, RennoDor.Source.MPFlow.MPCurrentTestControl.devices_status.fail);
                        return;
                    }
                    if (measure_result <= 0)
                    {
                        cb(ref item, 100, ItemStatus.fail, String.Format("The each current {0} cannot be less than or equal to zero.", measure_result));
                        RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.set_device_status(DevId, RennoDor.Source.MPFlow.MPCurrentTestControl.devices_status.fail);
                        return;
                    }
                    cb(ref item, 100, ItemStatus.pass, "pass");
                    item.LogResult[0] = "pass";
                    RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.set_device_status(DevId, RennoDor.Source.MPFlow.MPCurrentTestControl.devices_status.pass);
                }
                
            }
            else
            {
                cb(ref item, 100, ItemStatus.fail, "fail");
            }
        }

        /// <summary>
        /// Reads the temperature sensor and requires the reading to fall within the base
        /// temperature minus and plus the configured offsets. The difference from the base is
        /// stored as TEMPERATURE_CALI in TempNvdsFile. For example, base 25 with offsets 5 accepts
        /// 20 to 30, and a reading of 27 stores a delta of 2.
        /// </summary>
        public void running_temperature_cali(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            item.LogResult = new string[] { "fail", "XX" };

            short temperature_result = 0;

            AtmMeasure.CLibGetTempResult CLIB_STATUS =
                    AtmMeasure.Atm_Get_LMP6DSOP_Temperature(DevId, 5, ref temperature_result);

            if (CLIB_STATUS != AtmMeasure.CLibGetTempResult.CLIB_GET_TEMP_SUCCESS)
            {
                cb(ref item, 100, ItemStatus.fail, "Get temperature failed.");
                return;
            }
            cb(ref item, 50, ItemStatus.running, String.Format("Measured temperature: {0}", temperature_result));

            short upper_value = (short)(MpSettingTester.TemperatureCali.BaseTemperature
              + MpSettingTester.TemperatureCali.OffsetUpperLimit);

            short lower_value = (short)(MpSettingTester.TemperatureCali.BaseTemperature
              - MpSettingTester.TemperatureCali.OffsetLowerLimit);

            if (temperature_result > upper_value)
            {
                cb(ref item, 100, ItemStatus.fail, "Temperature is too " +
                    String.Format("high. ({0}>{1})", temperature_result, upper_value));
                return;
            }
            if (temperature_result < lower_value)
            {
                cb(ref item, 100, ItemStatus.fail, "Temperature is too " +
                    String.Format("low. ({0}<{1})", temperature_result, lower_value));
                return;
            }

            short temperature_delta = (short)(temperature_result - MpSettingTester.TemperatureCali.BaseTemperature);
            cb(ref item, 50, ItemStatus.running,
                String.Format("Base temperature: {0}, delta: {1}", MpSettingTester.TemperatureCali.BaseTemperature, temperature_delta));

            item.LogResult[1] = String.Format("T={0}", temperature_result);

            // The delta is stored as a 2-byte short in machine byte order.
            byte[] value_bytearr = BitConverter.GetBytes(temperature_delta);

            if (TempNvdsFile != null)
            {
                DTrace("call WriteCalibrationValueToNVDS");
                TempNvdsFile.OverwriteTag(new TLV(NvdsTags.TEMPERATURE_CALI, TLV.NOT_LOCKED_ERASED, value_bytearr));
            }

            item.LogResult[0] = "pass";
            cb(ref item, 100, ItemStatus.pass, "started");
        }

        /// <summary>
        /// An Always step that lines this device up with the others before the current measurement.
        /// If no step has failed, the DUT is powered off, the VBAT and reset control is applied,
        /// and the step waits the configured delay. The device is then registered with the shared
        /// control and waits for the group. The parameters arrive in the order RearrangeTestCurrent
        /// builds them: vbat_control_enable, hw_reset_setting, swd_wakeup_setting, delay.
        /// </summary>
        public void running_currenttest_wait(object param)
        {
            DTrace("Start");
            var item = this[(int)param];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");

            TestCurrent setting = MpSettingTester.CurrentTest;

            bool self_vbat_control = (bool)item.Param[1];
            bool vbat_control_setting = (bool)item.Param[2];
            bool vbat_control_enable = (bool)item.Param[3];
            int delay_time = (int)item.Param[4];

            // setting value
            RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.measure_range_is_all_device= self_vbat_control;   

            // sleep
            if (is_fail_occurred == false)
            {
                MPLoggerService.LOG("main").Info(String.Format("Power off device {0}", DevId));
                power_off_dut();

                MPLoggerService.LOG("main").Info(String.Format("Reset and set VBAT high"));
                AtmMeasure.Atm_ResetAndPowerControl(DevId, vbat_control_setting, vbat_control_enable);
                if (delay_time > 0)
                {
                    MPLoggerService.LOG("main").Info(String.Format("Delay {0} ms", delay_time));
                    Thread.Sleep(delay_time);
                }
            }

            DTrace("Call add_wait_device()");
            // Registration happens even after a failure, with is_fail_occurred passed along, so
            // the shared control knows about every device.
            RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.add_wait_device(DevId, is_fail_occurred);

            // wait
            if (is_fail_occurred == false)
            {
                RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.wait();
                if (RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.is_wait_device_in_timeout)
                {
                    cb(ref item, 100, ItemStatus.fail, "timeout fail");
                }
                else
                {
                    cb(ref item, 100, ItemStatus.pass, "pass");
                }
            }
            else
            {
                cb(ref item, 100, ItemStatus.fail, "fail");
            }

        }

        /// <summary>
        /// Loads the RAM test code, then reads the battery voltage through the GADC. A reading off
        /// by more than Threshold * Volt fails, unless automatic calibration is on; then the ADC is
        /// recalibrated and the new value is written into the first 4 bytes of the OTP CALI tag.
        /// For example, Volt 3.0 with Threshold 0.05 accepts 2.85 to 3.15 V. The short codes in
        /// LogResult[1] name the stage that failed.
        /// </summary>
        public void running_testvbat(object param)
        {
            DTrace("Start");
            int idx = (int)param;
            var item = this[idx];
            var cb = item.Param[0] as MPItem.TaskItemReport;
            cb(ref item, 100, ItemStatus.running, "started");
            item.LogResult = new string[] { "fail", "XX" };

            float volt = 0;
            short temp = 0;
            uint vAdc = 0;

            bool ret = false;

            // The RAM loader reports its own fail through the step callback, so this method just
            // returns.
            ret = subrunning_write_ram_code(ref item, param);
            if (ret == false)
                return;

            TestVBat setting = MpSettingTester.VbatTest;

            DTrace("Call PrisaRenMiscGadcChStart");
            ret = AtmMeasure.PrisaRenMiscGadcChStart(DevId, ATM_ROLE.ATM_ROLE_C, (byte)0, (byte)0);
            if (ret == false)
            {
                item.LogResult[1] = "GSF";
                cb(ref item, 100, ItemStatus.fail, "Sense fail");
                return;
            }

            DTrace("Call PrisaRenMiscGadcChResultGet");
            ret = AtmMeasure.PrisaRenMiscGadcChResultGet(DevId, ATM_ROLE.ATM_ROLE_C, (byte)0, ref volt, ref temp, ref vAdc);
            if (ret == false)
            {
                item.LogResult[1] = "GGF";
                cb(ref item, 100, ItemStatus.fail, "Get data fail");
                return;
            }
            

            cb(ref item, 50, ItemStatus.running, String.Format("{0} v, 0x{1:X}", volt, vAdc));

            item.LogResult[1] = String.Format("{0}", volt);
            // Check to see if recalibration needed
            ret = !(Math.Abs(setting.Volt - volt) > (setting.Threshold * setting.Volt));
            if (ret == false && setting.AutoCaliEn)
            {
                // Perform recalibration
                cb(ref item, 50, ItemStatus.running, "recalibrating..");
                DTrace("Call PrisaRenMiscGadcCaliSetting");
                ret = AtmMeasure.PrisaRenMiscGadcCaliSetting(DevId, ATM_ROLE.ATM_ROLE_C, setting.Volt, setting.Ratio);
                if (ret == false)
                {
                    item.LogResult[1] = "KSF";
                    cb(ref item, 100, ItemStatus.fail, "Calibration setting fail");
                    return;
                }
                DTrace("Call PrisaRenMiscGadcCaliStart");
                ret = AtmMeasure.PrisaRenMiscGadcCaliStart(DevId, ATM_ROLE.ATM_ROLE_C, (byte)0, (byte)0);
                if (ret == false)
                {
                    item.LogResult[1] = "KF";
                    cb(ref item, 100, ItemStatus.fail, "Calibration fail");
                    return;
                }
                uint new_vAdc = 0;
                // A 10 ms pause after starting calibration, before the result is read.
                System.Threading.Thread.Sleep(10);
                DTrace("Call PrisaRenMiscGadcCaliResultGet");
                ret = AtmMeasure.PrisaRenMiscGadcCaliResultGet(DevId, ATM_ROLE.ATM_ROLE_C, (byte)0, ref new_vAdc);
                if (ret == false)
                {
                    item.LogResult[1] = "KGF";
                    cb(ref item, 100, ItemStatus.fail, "Calibration data get fail");
                    return;
                }

                AdvanceFilePath temp_output = EnhanceFile.GetAutoDeleteTempFileName(".tmp");

                DTrace(String.Format("temp file name {0}, Call PrisaRenOtpPull", temp_output));
                ret = AtmMeasure.PrisaRenOtpPull(DevId, temp_output.Path);
                if (ret == false)
                {
                    item.LogResult[1] = "POTPF";
                    cb(ref item, 100, ItemStatus.fail, "Pull OTP fail");
                    return;
                }

                NVDSFile nvm = NVDSFile.load_otp_nvds_file(temp_output.Path);
                // The CALI tag must already exist with at least 4 bytes. Only its first 4 bytes
                // are replaced; the rest of the value is kept.
                var current = nvm.FindTag(NvdsTags.CALI);
                DTrace(String.Format("Get old CALI TLV: {0}", current));

                byte[] value_bytearr = BitConverter.GetBytes(new_vAdc);
                var new_value = new byte[current.Value.Length];
                Array.Copy(current.Value, 0, new_value, 0, new_value.Length);

                new_value[0] = value_bytearr[0];
                new_value[1] = value_bytearr[1];
                new_value[2] = value_bytearr[2];
                new_value[3] = value_bytearr[3];

                nvm.OverwriteTag(new TLV(NvdsTags.CALI, 4, new_value), true);

                var temp_file_path = nvm.ToTmpFile();

                var ret2 = program_nvm(temp_file_path);
                if (ret2.ret == false)
                {
                    item.LogResult[1] = "OTPF";
                    cb(ref item, 100, ItemStatus.fail, "Push OTP fail");
                    return;
                }

                cb(ref item, 50, ItemStatus.running, String.Format("new value: 0x{0:X}", new_vAdc));

                item.LogResult[1] += String.Format(" 0x{0:X}", new_vAdc);
            }

            if (ret)
            {
                item.LogResult[0] = "pass";
                cb(ref item, 100, ItemStatus.pass, "pass");
            }
            else
            {
                cb(ref item, 100, ItemStatus.fail, "fail");
            }
        }
        #region For HCI FW download
        /// <summary>
        /// Returns the RAM test code location for the ROM: Sydney 2.3 uses the atm2 settings, with
        /// a program address, and Paris 2.4 uses the path only. Any other ROM throws.
        /// </summary>
        AtmMeasure.HciCodeInfo GetGuiHciCodePath(Common.ROM_VERSION RomVersion)
        {
            AtmMeasure.HciCodeInfo ret = new AtmMeasure.HciCodeInfo();
            switch (RomVersion)
            {
                case Common.ROM_VERSION.Sydney_2_3:
                    ret.path = MpSettingTester.burn_test_code_atm2.runtime_test_code_path;
                    ret.program_address = MpSettingTester.burn_test_code_atm2.runtime_program_address;
                    break;
                case Common.ROM_VERSION.Paris_2_4:
                    ret.path = MpSettingTester.burn_test_code.runtime_test_code_path;
                    break;
                default:
                    throw new Exception("please give a valid ROM_VERSION");

            }

            return ret;
        }

        /// <summary>
        /// Loads the HCI test code into DUT RAM and checks it with an HCI reset. Column 1 records
        /// the file path and its CRC32. .bin files go straight into RAM with the UART settings.
        /// .mpbin files are programmed, then the baud rate, pins and RX are set up. Returns false
        /// after reporting fail through the step callback.
        /// </summary>
        bool subrunning_write_ram_code(ref MPItem ti, object param)
        {
            DTrace("Start");
            var cb = ti.Param[0] as MPItem.TaskItemReport;
            var assert_fail_check = (bool)ti.Param[1];

            cb(ref ti, 100, ItemStatus.running, "started");
            if (RomVersion == Common.ROM_VERSION.Invalid_IC)
            {
                cb(ref ti, 100, ItemStatus.fail, "HCI vendor file not exist");
                return false;
            }

            AtmMeasure.HciCodeInfo hci_vendor_file_path = GetGuiHciCodePath(RomVersion);

            DDebug("RAM file: " + hci_vendor_file_path.path + ", address: " + String.Format("{0}", hci_vendor_file_path.program_address));

            DTrace("Check HCI vendor file exists");
            if (File.Exists(hci_vendor_file_path.path) == false)
            {
                cb(ref ti, 100, ItemStatus.fail, "RAM file not exist");
                return false;
            }

            CalcCRC32 crc = new CalcCRC32();

            var check_num = crc.FileCRC(hci_vendor_file_path.path);

            ti.LogResult[1] = hci_vendor_file_path.path + "(0x" + check_num.ToString("X2") + ")";

            DTrace("Call PrisaRenRamFwProgram");
            bool ret = false;
            // A baud rate of 460800 is passed as 0, and any other rate is passed as it is. The
            // .mpbin path sets the DUT's UART only for rates other than 460800.
            uint baudrate = RennoDor.GuiXmlSetting.Inst.baudrate != 460800 ? (uint)RennoDor.GuiXmlSetting.Inst.baudrate : 0;

            MPUartSetting setting_from_gui;
            if (RennoDor.GuiXmlSetting.Inst.chip_family == ROM_GROUP.MERCURY_SYDNEY)
            {
                setting_from_gui = MpSettingTester.burn_test_code_atm2.uart_setting;
            }
            else
            {
                setting_from_gui = MpSettingTester.burn_test_code.uart_setting;
            }
            var tx = setting_from_gui.Tx;
            var rx = setting_from_gui.Rx;
            var cts = setting_from_gui.Cts;
            var rts = setting_from_gui.Rts;
            // Pin numbers are sent as 0 when pin setting is off, and CTS and RTS as 0 when
            // hardware flow control is off.
            if (RennoDor.GuiXmlSetting.Inst.set_uart_pin == false)
            {
                tx = rx = cts = rts = 0;
            }
            if(RennoDor.GuiXmlSetting.Inst.uart_hard_flowcontrol == false)
            {
                cts = rts = 0;
            }

            switch (Path.GetExtension(hci_vendor_file_path.path).ToUpper())
            {
                case ".BIN":
                    ret = AtmMeasure.PrisaRenProgramHciVendorRamToDUT(DevId, hci_vendor_file_path, baudrate, tx, rx, cts, rts);
                    if (ret == false)
                    {
                        cb(ref ti, 100, ItemStatus.fail, "download HCI vendor file failed");
                        return false;
                    }

                    break;
                case ".MPBIN":
                    ret = AtmMeasure.MpProgram_mpbin(DevId, hci_vendor_file_path.path, true, true, "", true, MpSettingGlobal.programming.IsUseRamCode);
                    if (ret == false)
                    {
                        cb(ref ti, 100, ItemStatus.fail, "download HCI vendor file failed");
                        return false;
                    }

                    if (RennoDor.GuiXmlSetting.Inst.baudrate != 460800)
                    {
                        if (AtmMeasure.Atm_MpSetUart0Baudrate(DevId, RennoDor.GuiXmlSetting.Inst.baudrate) != 1)
                        {
                            cb(ref ti, 100, ItemStatus.fail, "DUT set UART baudrate failed!");
                            return false;
                        }
                    }

                    DTrace("Call PrisaRenMiscDutUartSetPin");
                    if (RennoDor.GuiXmlSetting.Inst.set_uart_pin == true)
                    {
                        if (PrisaRenMiscDutUartSetPin(DevId, tx, rx, cts, rts) == false)
                        {
                            cb(ref ti, 100, ItemStatus.fail, "change pin setting failed");
                            return false;
                        }
                    }

                    if (RennoDor.GuiXmlSetting.Inst.set_rx_enable == true)
                    {
                        DTrace("Call Atm_MpSetUartRxEnable");
                        if (AtmMeasure.Atm_MpSetUartRxEnable(DevId) != 1)
                        {
                            cb(ref ti, 100, ItemStatus.fail, "Uart RX enable failed");
                            return false;
                        }
                    }

                    // With neither pin setting nor RX enable, there is no command to wait for, so
                    // a fixed 500 ms pause gives the test firmware time to start.
                    if (RennoDor.GuiXmlSetting.Inst.set_rx_enable == false && RennoDor.GuiXmlSetting.Inst.set_uart_pin == false)
                    {
                        // wait for vendor fw started
                        Thread.Sleep(500);
                    }
                    break;
                default:
                    cb(ref ti, 100, ItemStatus.fail, "HCI vendor file not exist");
                    return false;
            }

            DTrace("Call PrisaRenBoardReset");
            // A failed HCI reset means the RAM code did not respond, which usually means a failed
            // download or wrong UART pins.
            if (PrisaRenBoardReset(DevId, ATM_ROLE.ATM_ROLE_C) == false)
            {
                DWarn("HCI Reset is not work, download ram failed, or please check UART pin setting");
                cb(ref ti, 100, ItemStatus.fail, "Test HCI command failed");
                return false;
            }

            ti.LogResult[0] = "pass";
            return true;
        }
        #endregion

        /// <summary>
        /// Runs the RX checks on each of three channel slots, with the golden side transmitting and
        /// the DUT receiving. Disabled slots and slots already passed are skipped. Each slot needs
        /// a PER within tolerance and a median RSSI within its limits. The first failing slot
        /// reports fail and returns, so the retry reruns only the unfinished slots.
        /// </summary>
        private void running_test_rx(ref MPItem ti,
                                    AtmMeasure.ATM_PHY phy,
                                    MPItem.TaskItemReport report,
                                    int[] rssi_min,
                                    int[] rssi_max,
                                    bool[] passed)
        {
            DTrace("Start");
            
            const int score = 4;

            TestRxByAG setting = MpSettingTester.AGRxTest;
            MPSettingGlobal setting1 = MpSettingGlobal;
            ushort TXCNT = 0;
            ushort RXCNT = 0;
            sbyte[] RSSI = new sbyte[32];

            var multi_setting = MpSettingTester.AGRxTest;

            for (int idx = 0; idx < MAX_COUNT_OF_RF_CHANNELS; ++idx)
            {
                if (setting.MultiChannels.is_ch_test[idx] == false)
                {
                    DTrace(string.Format("Ignore {0}", multi_setting.MultiChannels.channel[ti.Colidx][idx]));
                    continue;
                }
                // Channels are chosen by the step's Colidx and the slot number.
                var ch = (UInt32)multi_setting.MultiChannels.channel[ti.Colidx][idx];
                var prefix = String.Format(String.Format("{0}, CH{1:D2}", phy, ch));
                if (passed[idx] == true)
                {
                    DTrace(prefix + " has passed");
                    continue;
                }

                // Each slot owns four log columns starting at slot * 4, in the order PER result,
                // PER, RSSI result, RSSI; slot 2 uses columns 8 to 11.
                var idx2 = idx * score;
                ti.LogResult[idx2 + 0] = "fail";
                ti.LogResult[idx2 + 1] = "XX";
                ti.LogResult[idx2 + 2] = "fail";
                ti.LogResult[idx2 + 3] = "XX";

                DDebug("RX Setting: " + prefix + " Power:" + MPUtil.GetDescription(setting.Gain) +
                       ", " + MPUtil.GetDescription(setting.Gain));
                string Prefix = "";
                Prefix = "DUT:RX, " + prefix;
                report(ref ti, 1, ItemStatus.running, String.Format(
                    "RX Setting: " + prefix + " Power:" + MPUtil.GetDescription(setting.Gain)));

                ATM_ROLE golden_role = AtmMeasure.ATM_ROLE.ATM_ROLE_A;
                if (boardtype == AtmMeasure.ATM_BOARD_TYPE.APT_PLUS)
                {
                    golden_role = AtmMeasure.ATM_ROLE.ATM_ROLE_AG;
                    if (RennoDor.SequenceCtrlMgr.Inst[RennoDor.SequenceType.APTP_AG].wait_permission(DevId, 40000) == false)
                    {
                        report(ref ti, 1, ItemStatus.fail, "Wait APTP_AG timeout.");
                        return;
                    }
                }

                var ret = subrunning_per_test(
                                        golden_role, 
                                        ATM_ROLE.ATM_ROLE_C,
                                        ch,
                                        phy,
                                        setting.Gain,
                                        multi_setting.PacketType,
                                        multi_setting.PacketLength,
                                        (uint)multi_setting.TestTime,
                                        ref TXCNT,
                                        ref RXCNT,
                                        ref RSSI
                                        );
                if (boardtype == AtmMeasure.ATM_BOARD_TYPE.APT_PLUS)
                {
                    RennoDor.SequenceCtrlMgr.Inst[RennoDor.SequenceType.APTP_AG].release_permission();
                }

                if (ret == false)
                {
                    report(ref ti, 1, ItemStatus.fail, Prefix);
                    return;
                }

                double PER = 0;
                if (TXCNT != 0)
                {
                    // For example, 1000 sent and 990 received give a PER of 0.01, so PER * 100 = 1
                    // is compared with PerTolerance. No packets sent counts as a PER of 1.
                    PER = 1.0 - ((double)RXCNT / (double)TXCNT);
                }
                else
                {
                    PER = 1.0;  // only for bypass
                }

                List<sbyte> Valid_RSSI = new List<sbyte>();
                for (int i = 0; i < RSSI.Length; i++)
                {
                    // Zero entries in the 32-entry RSSI buffer count as no sample.
                    if (RSSI[i] != 0)
                    {
                        Valid_RSSI.Add(RSSI[i]);
                    }
                }

                if (Valid_RSSI.Count == 0)
                {
                    report(ref ti, 1, ItemStatus.fail, "Request RSSI failed!");
                    return;
                }

                DTrace("Sort rssi");
                Valid_RSSI.Sort();

                var RSSI_STR = "";
                foreach (var i in RSSI)
                {
                    RSSI_STR = RSSI_STR + i.ToString() + " ";
                }
                DTrace("RSSI: " + RSSI_STR);

                // The median is the element at Count / 2 of the sorted samples; for example, -70,
                // -68, -66, -65, -60 give -66, and with four samples the upper middle one is used.
                int median_rssi = (int)Valid_RSSI[Valid_RSSI.Count / 2];
                Prefix +=
                String.Format(
                            ", PER=" + String.Format("{0}/{1}({2:P}), ", TXCNT - RXCNT, TXCNT, PER) +
                            String.Format("DUT RSSI({0})", median_rssi));
                if (ret == false)
                {
                    report(ref ti, 1, ItemStatus.fail, Prefix);
                    return;
                }

                // check result
                var success = true;
                ti.LogResult[idx2 + 1] = String.Format("{0:P}", PER);
                ti.LogResult[idx2 + 3] = String.Format("{0}", median_rssi);

                if (PER * 100 > (double)multi_setting.PerTolerance)
                {
                    Prefix += String.Format(", PER too high.");
                    success = false;
                }
                else
                {
                    ti.LogResult[idx2 + 0] = "pass";
                }

                if (median_rssi < rssi_min[idx])
                {
                    Prefix += String.Format(", RSSI too low.");
                    success = false;
                }
                else if (median_rssi > rssi_max[idx])
                {
                    Prefix += String.Format(", RSSI too high.");
                    success = false;
                }
                else
                {
                    ti.LogResult[idx2 + 2] = "pass";
                }

                if (success == true)
                {
                    report(ref ti, 1, ItemStatus.running, Prefix);
                    passed[idx] = true;
                }
                else
                {
                    report(ref ti, 1, ItemStatus.fail, Prefix);
                    return;
                }
            }

            #region report
            report(ref ti, 100, ItemStatus.pass, "Success");
            #endregion
        }

        /// <summary>
        /// One packet-error-rate run: both roles are reset (receiver first), the transmitter's gain
        /// is set, and packets are sent for the given time. Counts come back by ref, and RSSI
        /// samples are written into the buffer, whose length is passed as the limit.
        /// </summary>
        bool subrunning_per_test(AtmMeasure.ATM_ROLE tx_role, AtmMeasure.ATM_ROLE rx_role, UInt32 ch, AtmMeasure.ATM_PHY phy, AtmMeasure.ATM_GAIN gain,
                                  AtmMeasure.ATM_PKTTYPE packet_type, ushort packer_length, uint duration_ms,
                                  ref ushort TXCNT,
                                  ref ushort RXCNT,
                                  ref sbyte[] RSSI)
        {
            DTrace("Call PrisaRenBoardReset");
            bool success = AtmMeasure.PrisaRenBoardReset(DevId, rx_role);
            if (success == false) return false;

            success = AtmMeasure.PrisaRenBoardReset(DevId, tx_role);
            if (success == false) return false;

            DTrace("Call PrisaRenUnitRfTxGainSet");
            success = AtmMeasure.PrisaRenUnitRfTxGainSet(DevId, tx_role, gain);
            if (success == false) return false;

            DTrace("Call PrisaRenAptPerTest");
            return AtmMeasure.PrisaRenAptPerTest(DevId, tx_role, rx_role, phy, ch, packet_type, packer_length, duration_ms, ref TXCNT, ref RXCNT, RSSI, (uint)RSSI.Length);
        }

        /// <summary>
        /// The TX counterpart of running_test_rx: the DUT transmits and the golden side receives.
        /// The PER columns are written and checked only when enable_tx_per_test is on; the RSSI
        /// columns and checks always apply.
        /// </summary>
        private void running_test_tx(ref MPItem ti, AtmMeasure.ATM_PHY phy, MPItem.TaskItemReport report,
                                    int[] rssi_min, int[] rssi_max,
                                    bool[] passed)
        {
            DTrace("Start");
            const int score = 4;
            TestTxByAG setting = MpSettingTester.AGTxTest;

            ushort TXCNT = 0;
            ushort RXCNT = 0;
            sbyte[] RSSI = new sbyte[32];

            for (int idx = 0; idx < MAX_COUNT_OF_RF_CHANNELS; ++idx)
            {
                if (setting.MultiChannels.is_ch_test[idx] == false)
                {
                    DTrace(string.Format("Ignore {0}", setting.MultiChannels.channel[ti.Colidx][idx]));
                    continue;
                }

                string Prefix = "";
                UInt32 ch = (UInt32)setting.MultiChannels.channel[ti.Colidx][idx];
                var prefix = String.Format(String.Format("{0}, CH{1:D2}", phy, ch));

                if (passed[idx] == true)
                {
                    DTrace(prefix + " has passed");
                    continue;
                }

                var idx2 = idx * score;
                if (RennoDor.GuiXmlSetting.Inst.enable_tx_per_test)
                {
                    ti.LogResult[idx2 + 0] = "fail";
                    ti.LogResult[idx2 + 1] = "XX";
                }
                ti.LogResult[idx2 + 2] = "fail";
                ti.LogResult[idx2 + 3] = "XX";

                DDebug("TX Setting: " + prefix + ", " + MPUtil.GetDescription(setting.Gain));

                Prefix = "DUT: TX, " + prefix;
                report(ref ti, 1, ItemStatus.running, String.Format(
                    "TX  : " + prefix + ", " + MPUtil.GetDescription(setting.Gain)));

                ATM_ROLE golden_role = AtmMeasure.ATM_ROLE.ATM_ROLE_A;
                if (boardtype == AtmMeasure.ATM_BOARD_TYPE.APT_PLUS)
                {
                    golden_role = AtmMeasure.ATM_ROLE.ATM_ROLE_AG;
                    if (RennoDor.SequenceCtrlMgr.Inst[RennoDor.SequenceType.APTP_AG].wait_permission(DevId, 40000) == false)
                    {
                        report(ref ti, 1, ItemStatus.fail, "Wait APTP_AG timeout.");
                        return;
                    }
                }

                var ret = subrunning_per_test(
                                        ATM_ROLE.ATM_ROLE_C, 
                                        golden_role,
                                        ch,
                                        phy,
                                        setting.Gain,
                                        setting.PacketType,
                                        setting.PacketLength,
                                        (uint)setting.TestTime,
                                        ref TXCNT,
                                        ref RXCNT,
                                        ref RSSI
                                        );
                if (boardtype == AtmMeasure.ATM_BOARD_TYPE.APT_PLUS)
                {
                    RennoDor.SequenceCtrlMgr.Inst[RennoDor.SequenceType.APTP_AG].release_permission();
                }

                if (ret == false)
                {
                    report(ref ti, 1, ItemStatus.fail, Prefix);
                    return;
                }

                double PER = 0;
                if (TXCNT != 0)
                {
                    PER = 1.0 - ((double)RXCNT / (double)TXCNT);
                }
                else
                {
                    PER = 1.0;  // only for bypass
                }

                var RSSI_STR = "";

                List<sbyte> Valid_RSSI = new List<sbyte>();
                for (int i = 0; i < RSSI.Length; i++)
                {
                    if (RSSI[i] != 0)
                    {
                        Valid_RSSI.Add(RSSI[i]);
                    }
                }

                if (Valid_RSSI.Count == 0)
                {
                    report(ref ti, 1, ItemStatus.fail, "Request RSSI failed!");
                    return;
                }

                DTrace("Sort RSSI");
                Valid_RSSI.Sort();

                foreach (var i in Valid_RSSI)
                {
                    RSSI_STR = RSSI_STR + i.ToString() + " ";
                }
                DTrace("RSSI: " + RSSI_STR);

                int median_rssi = (int)Valid_RSSI[Valid_RSSI.Count / 2];

                if (RennoDor.GuiXmlSetting.Inst.enable_tx_per_test)
                {
                    Prefix += string.Format(", PER={0}/{1}({2:P})", TXCNT - RXCNT, TXCNT, PER);
                    ti.LogResult[idx2 + 1] = string.Format("{0:P}", PER);
                }
                Prefix += string.Format(", RSSI({0})", median_rssi);
                ti.LogResult[idx2 + 3] = String.Format("{0}", median_rssi);
                DTrace(Prefix);

                // check result
                var success = true;

                if (RennoDor.GuiXmlSetting.Inst.enable_tx_per_test)
                {
                    if (RennoDor.GuiXmlSetting.Inst.enable_tx_per_test && (PER * 100 > (double)setting.PerTolerance.value))
                    {
                        Prefix += String.Format(", PER too high.");
                        success = false;
                    }
                    else
                    {
                        ti.LogResult[idx2 + 0] = "pass";
                    }
                }

                if (median_rssi < rssi_min[idx])
                {
                    Prefix += String.Format(", RSSI too low.");
                    success = false;
                }
                else if (median_rssi > rssi_max[idx])
                {
                    Prefix += String.Format(", RSSI too high.");
                    success = false;
                }
                else
                {
                    ti.LogResult[idx2 + 2] = "pass";
                }

                if (success == true)
                {
                    report(ref ti, 1, ItemStatus.running, Prefix);
                    passed[idx] = true;
                }
                else
                {
                    report(ref ti, 1, ItemStatus.fail, Prefix);
                    return;
                }
            }

            #region report
            report(ref ti, 100, ItemStatus.pass, "Success");
            #endregion

            return;
        }
        #endregion


        #region condition function

        /// <summary>
        /// RF steps need a golden radio, which GUI and APT_PLUS boards have.
        /// </summary>
        public bool is_support_rf_test()
        {
            return boardtype == ATM_BOARD_TYPE.GUI || boardtype == ATM_BOARD_TYPE.APT_PLUS;
        }
        /// <summary>
        /// Current measurement is supported only on APT_PLUS boards.
        /// </summary>
        public bool is_support_current_test()
        {
            return boardtype == ATM_BOARD_TYPE.APT_PLUS;
        }
        #endregion

        #region Test items

        /// <summary>
        /// Rebuilds the flow from the settings: init step, one group per test_flow entry, then the
        /// final action. Rowidx is set to each step's list position, which jump_to_task relies on.
        /// The settings are stored first, and PrepareUiInfoAndNvds runs before the builders, which
        /// read CurBdAddr and the settings.
        /// </summary>
        public void RearrangeTestItem(
            MPSettingGlobal mb,
            MPSettingTester mst,
            MPSettingCustomize msn)
        {
            Clear();
            added_gui_test_tasks.Clear();
            MpSettingCusto = msn;
            MpSettingGlobal = mb;
            MpSettingTester = mst;
            PrepareUiInfoAndNvds();

            List < MPItem > flow_rs = new List<MPItem>();
            flow_rs.AddRange(RearrangeInitTesting());

            foreach (var test_item in RennoDor.GuiSetting.Inst.test_flow)
            {
                var mp_items = RearrangeOneTestItem(mb, mst, msn, test_item);
                if (mp_items != null && 0 != mp_items.Length)
                {
                    flow_rs.AddRange(mp_items);
                }
            }
            flow_rs.AddRange(RearrangeFinalAction());

            for (int i = 0; i < flow_rs.Count; ++i)
            {
                flow_rs[i].Rowidx = i;
            }

            AddRange(flow_rs);
        }

        /// <summary>
        /// Maps one configured test item to its steps. A builder returns null when its test is off
        /// or not supported, and nothing is added. An unknown item shows a message box and throws,
        /// so a flow is never built with an item left out.
        /// </summary>
        MPItem[] RearrangeOneTestItem(
            MPSettingGlobal gui_setting,
            MPSettingTester test_item_setting,
            MPSettingCustomize cus_setting,
            RennoDor.GuiTestItemSetting item_setting)
        {
            MPItem[] flow_rs = null;
            
            switch (item_setting.name)
            {
                case RennoDor.GuiTestItemName.ReadIcInfor:
                    flow_rs = RearrangeReadIcInfor();
                    break;
                case RennoDor.GuiTestItemName.CrystalTrim:
                    flow_rs = RearrangeXtalCalibration();
                    break;
                case RennoDor.GuiTestItemName.FrequencyOffset:
                    flow_rs = RearrangeTestFosByAG(test_item_setting);
                    break;
                case RennoDor.GuiTestItemName.Tx:
                    flow_rs = RearrangeTestTxByAG(test_item_setting);
                    break;
                case RennoDor.GuiTestItemName.Rx:
                    flow_rs = RearrangeTestRxByAG(test_item_setting);
                    break;
                case RennoDor.GuiTestItemName.Gyro:
                    flow_rs = RearrangeTestGyro(test_item_setting);
                    break;
                case RennoDor.GuiTestItemName.TemperatureCalibration:
                    flow_rs = RearrangeTemperatureCali(test_item_setting);
                    break;
                case RennoDor.GuiTestItemName.PV:
                    flow_rs = RearrangeTestPV(test_item_setting);
                    break;
                case RennoDor.GuiTestItemName.Check32kCrystal:
                    flow_rs = RearrangeCheck32kCrystalTest(test_item_setting);
                    break;
                case RennoDor.GuiTestItemName.WukeUpRx:
                    flow_rs = RearrangeWuRxTest(test_item_setting);
                    break;
                case RennoDor.GuiTestItemName.GetExternalNvds:
                    flow_rs = RearrangeGetExternalNvds(gui_setting, test_item_setting, cus_setting);
                    break;
                case RennoDor.GuiTestItemName.BurnNvmFile:
                    flow_rs = RearrangeProgrammingNvmFile(gui_setting);
                    break;
                case RennoDor.GuiTestItemName.BurnFwNvds:
                    flow_rs = RearrangeProgramming(gui_setting, test_item_setting, cus_setting);
                    break;
                case RennoDor.GuiTestItemName.TestFwFunctionWork:
                    flow_rs = RearrangeTestFuncByAG(test_item_setting);
                    break;
                case RennoDor.GuiTestItemName.CurrentTest:
                    flow_rs = RearrangeTestCurrent(test_item_setting, cus_setting);
                    break;
                case RennoDor.GuiTestItemName.BurnCalData:
                    flow_rs = RearrangeProgrammingOTP(gui_setting, test_item_setting, cus_setting);
                    break;
                case RennoDor.GuiTestItemName.ExternalNvdsFinished:
                    flow_rs = RearrangeExternalNvdsFinished(gui_setting, test_item_setting, cus_setting);
                    break;
                case RennoDor.GuiTestItemName.FixedSydneyBattery:
                    flow_rs = RearrangeVbatTest();
                    break;
                case RennoDor.GuiTestItemName.SydneyHwOtpConfig:
                    flow_rs = RearrangeHwOtpConfig();
                    break;
                case RennoDor.GuiTestItemName.BurnTestCode_Atm2:
                case RennoDor.GuiTestItemName.BurnTestCode:
                case RennoDor.GuiTestItemName.ExternalProcess:
                case RennoDor.GuiTestItemName.BurnAtm33Otp:
                case RennoDor.GuiTestItemName.CheckBbAddress:
                case RennoDor.GuiTestItemName.CheckBbAddressAfterBootOn:
                case RennoDor.GuiTestItemName.WritePrivateKey:
                case RennoDor.GuiTestItemName.BurnSecJrnlFile:
                    flow_rs = RearrangeGuiTestTask(item_setting);
                    break;
                default:
                    var err_mesg = "Test item \"" + item_setting.name.ToString() + "\" can't rearrange.";
                    MessageBox.Show(err_mesg);
                    throw new Exception(err_mesg);
            }

            return flow_rs;
        }
                
        /// <summary>
        /// The init step is OnlyPass and has no retries set here.
        /// </summary>
        MPItem[] RearrangeInitTesting()
        {
            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Init_Testing,
                    LogTopic = new String[] { MPUtil.GetDescription(ItemTopic.Init_Testing) },
                    func = running_init_testing, 
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem) }
                }
            };
        }


        /// <summary>
        /// Always, so the DUT is powered off and the board stopped even after a failure.
        /// </summary>
        MPItem[] RearrangeFinalAction()
        {
            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.Always)
                {
                    Topic = ItemTopic.Final_Action,
                    LogTopic = new String[] { MPUtil.GetDescription(ItemTopic.Final_Action) },
                    func = running_final_action, 
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem) }
                }
            };
        }


        /// <summary>
        /// Resets every GUI task added by the last rearrange, skipping null entries.
        /// </summary>
        void reset_all_gui_test_tasks()
        {
            foreach(var item in added_gui_test_tasks)
            {
                if(item != null)
                {
                    item.reset_task();
                }
            }
        }
        
        /// <summary>
        /// Pushes this run's values to the GUI tasks: COM port, serial number (only in SN mode),
        /// barcode, BD address (when one exists) and start time.
        /// </summary>
        void set_values_to_gui_test_tasks()
        {
            set_comport_to_gui_test_tasks(com_port);
            if (MpSettingGlobal.gui.Startopt.IsSn())
            {
                set_sn_to_gui_test_tasks(BarText);
            }
            set_barcode_to_gui_test_tasks(BarText);
            if (CurBdAddr != null)
            {
                set_bda_to_gui_test_tasks(CurBdAddr, GetInforMethod.BY_UI);
            }
            set_start_time_to_gui_test_tasks(TestStart);
        }

        /// <summary>
        /// Each set_* helper skips tasks that report is_already_executed, so a value arriving
        /// mid-run, such as an address from the external process, reaches only tasks that have not
        /// run yet.
        /// </summary>
        void set_bda_to_gui_test_tasks(byte[] bda, GetInforMethod bda_from)
        {
            foreach (var item in added_gui_test_tasks)
            {
                if (item.is_already_executed == true)
                {
                    continue;
                }
                item.set_current_BD_address(bda, bda_from);
            }
        }
        void set_comport_to_gui_test_tasks(int com_port)
        {
            foreach (var item in added_gui_test_tasks)
            {
                if (item.is_already_executed == true)
                {
                    continue;
                }
                item.set_comport(com_port);
            }
        }
        void set_sn_to_gui_test_tasks(string sn)
        {
            foreach (var item in added_gui_test_tasks)
            {
                if (item.is_already_executed == true)
                {
                    continue;
                }
                item.set_sn(sn);
            }
        }
        void set_barcode_to_gui_test_tasks(string barcode)
        {
            foreach (var item in added_gui_test_tasks)
            {
                if (item.is_already_executed == true)
                {
                    continue;
                }
                item.set_barcode_text(barcode);
            }
        }

        void set_start_time_to_gui_test_tasks(DateTime t)
        {
            foreach (var item in added_gui_test_tasks)
            {
                if (item.is_already_executed == true)
                {
                    continue;
                }
                item.set_test_flow_start_time(t);
            }
        }
        

        void set_chip_type_to_gui_test_tasks(Common.ROM_VERSION rv)
        {
            foreach (var item in added_gui_test_tasks)
            {
                if (item.is_already_executed == true)
                {
                    continue;
                }
                item.set_chip_type(rv);
            }
        }

        /// <summary>
        /// Returns the first GUI task that cannot run on this ROM, with its message, or
        /// FunctionSuccess when all can.
        /// </summary>
        public ReturnVar<bool> check_version_support_for_gui_task(Common.ROM_VERSION rom_version)
        {
            foreach (var item in added_gui_test_tasks)
            {
                if (item.limited_chip_version(rom_version) == false)
                {
                    return new ReturnVar<bool> { ret = false, msg = string.Format("{0} can't run {1}", rom_version.ToString(), item) };
                }
            }

            return ForMPItemCollectionTask.FunctionSuccess;
        }


        /// <summary>
        /// Wraps a GUI task object as a step. The item name selects the setting, the topic and the
        /// log columns; for an external process, the topic is offset by its index. Returns null
        /// when the setting is missing or off, or when the task does not need adding. Otherwise the
        /// task is registered, linked to its step, given its timeout and loggers, and initialized.
        /// </summary>
        MPItem[] RearrangeGuiTestTask(RennoDor.GuiTestItemSetting item_setting)
        {
            RennoDor.TestSettingVariable setting = null;
            ItemTopic it = ItemTopic.Invalid_Topic;
            string[] log_it = null;
            switch (item_setting.name)
            {
                case RennoDor.GuiTestItemName.ExternalProcess:
                    setting = MPSetting.Inst.TestingSetting.ExtProc[item_setting.external_task_index];
                    it = ItemTopic.ExternalProcessStart + item_setting.external_task_index;
                    // print result must like external_process_1 external_process_1_ExitCode
                    var item_prefix = it.ToString();
                    // A custom topic names both columns; for example, "flash" gives "flash" and
                    // "flash_ExitCode".
                    if (item_setting.topic != "")
                    {
                        item_prefix = item_setting.topic;
                    }
                    log_it = new string[] { item_prefix, item_prefix + "_ExitCode" };
                    break;
                case RennoDor.GuiTestItemName.BurnAtm33Otp:
                    setting = MPSetting.Inst.TestingSetting.burn_atm33_otp;
                    it = ItemTopic.Atm33_OTP;
                    log_it = new string[] { ItemTopic.Atm33_OTP.ToString() };
                    break;
                case RennoDor.GuiTestItemName.CheckBbAddress:
                    setting = MPSetting.Inst.TestingSetting.check_bd_address;
                    it = ItemTopic.CheckBdAddress;
                    log_it = new string[] { ItemTopic.CheckBdAddress.GetDescription(), ItemTopic.CheckBdAddress.GetDescription() + "_bda" };
                    break;
                case RennoDor.GuiTestItemName.CheckBbAddressAfterBootOn:
                    setting = MPSetting.Inst.TestingSetting.check_bd_address_after_boot_on;
                    it = ItemTopic.CheckBdAddressAfterBootOn;
                    log_it = new string[] { ItemTopic.CheckBdAddressAfterBootOn.GetDescription(), ItemTopic.CheckBdAddressAfterBootOn.GetDescription() + "_bda"};
                    break;
                case RennoDor.GuiTestItemName.WritePrivateKey:
                    setting = MPSetting.Inst.TestingSetting.write_private_key;
                    it = ItemTopic.WritePrivateKey;
                    log_it = new string[] { ItemTopic.WritePrivateKey.GetDescription() };
                    break;
                case RennoDor.GuiTestItemName.BurnSecJrnlFile:
                    setting = MPSetting.Inst.TestingSetting.burn_sec_jrnl_file;
                    it = ItemTopic.BurnSecJrnlFile;
                    log_it = new string[] { ItemTopic.BurnSecJrnlFile.GetDescription() };
                    break;
                case RennoDor.GuiTestItemName.BurnTestCode_Atm2:
                    setting = MPSetting.Inst.TestingSetting.burn_test_code_atm2;
                    it = ItemTopic.DownloadTestCode;
                    log_it = new string[] { ItemTopic.DownloadTestCode.GetDescription(), "Test FW File name" };
                    break;
                case RennoDor.GuiTestItemName.BurnTestCode:
                    setting = MPSetting.Inst.TestingSetting.burn_test_code;
                    it = ItemTopic.DownloadTestCode;
                    log_it = new string[] { ItemTopic.DownloadTestCode.GetDescription(), "Test FW File name" };
                    break;
            }

            if (setting == null)
            {
                return null;
            }
            if (!setting.IsTest)
            {
                return null;
            }

            // check support version or not
            var task_handle = ForMPItemCollectionTask.FindTaskObject(item_setting);
            if (task_handle.is_test_item_need_to_add() == false)
            {
                return null;
            }
            
            if (task_handle is ExternalProcess)
            {
                (task_handle as ExternalProcess).set_index_of_external(item_setting.external_task_index);
            }

            added_gui_test_tasks.Add(task_handle);

            var one_it = new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
            {
                Topic = it,
                LogTopic = log_it,
                RunPageWordsFromSetting = item_setting.topic,
                func = task_handle.run_for_MPItemCollection,
                Param = new object[] {
                        new MPItem.TaskItemReport(CbByItem)
                    },
                retry_counts = item_setting.retry_counts
            };
            // The task gets the same per-topic timeout that run_task will use for its step.
            task_handle.mp_thread_timeout = RennoDor.TestTimeoutSetting.Inst.mp_item.get_timeout(one_it.TopicOnTestPage);
            task_handle.set_mp_item(one_it);
            task_handle.set_logger(MPLoggerService.Main, MPLoggerService.LOG(devidname));
            task_handle.init_runtime_runners();

            return new MPItem[] { one_it };
        }

        /// <summary>
        /// The mass-erase protection check is turned off when the hardware reset is controlled by
        /// VM.
        /// </summary>
        MPItem[] RearrangeReadIcInfor()
        {
            // determine if you want to run erase protection operation here
            bool check_mass_erase_protect_operation = true;
            if (MpSettingCusto._hw_reset_setting == MPSettingCustomize.HWResetCtrl.VM)
            {
                check_mass_erase_protect_operation = false;
            }
            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Check_IC_Infor,
                    LogTopic = new String[] { MPUtil.GetDescription(ItemTopic.Check_IC_Infor), "Rom Version" },
                    func = running_check_ic_infor, 
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem),
                        check_mass_erase_protect_operation,
                        MpSettingCusto._swd_wakeup_setting}
                }
            };
        }
        /// <summary>
        /// Adds the OTP hardware-bit step only when at least one of the three bits is enabled.
        /// </summary>
        MPItem[] RearrangeHwOtpConfig()
        {
            bool diable_approx_disable_swd = MpSettingGlobal.otp.Hwcfg.Inst(MPSettingGlobal_Otp.HwCfg.E.Disable_Swd);
            bool approx_123k_disable_32k = MpSettingGlobal.otp.Hwcfg.Inst(MPSettingGlobal_Otp.HwCfg.E.Disable_32K);
            bool approx_12_5ms_ignore_32k_ok = MpSettingGlobal.otp.Hwcfg.Inst(MPSettingGlobal_Otp.HwCfg.E.Ignore_32K_check);

            if(approx_123k_disable_32k == false &&
               diable_approx_disable_swd == false &&
               approx_12_5ms_ignore_32k_ok == false)
            {
                return null;
            }

            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.HW_Bit_Change,
                    LogTopic = new String[] { "OTPBit", "OTPBit_Value" },
                    func = running_otp_hw_cfg,
                    Param = new object[] {
                        new MPItem.TaskItemReport(CbByItem)
                    }
                }
            };
        }

        
        MPItem[] RearrangeCheck32kCrystalTest(MPSettingTester mst)
        {
            if(mst.Check32kCrystalTest == false)
            {
                return null;
            }

            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Check_32K_Crystal,
                    LogTopic = new String[] { "Check 32kHz crystal" },
                    func = running_check_32k_crystal, 
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem)}
                }
            };
        }
        
        MPItem[] RearrangeWuRxTest(MPSettingTester mst)
        {
            if(mst.WuRxTest == false)
            {
                return null;
            }

            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.WuRx_Test,
                    LogTopic = new String[] { "WuRx test" },
                    func = running_wurx_test, 
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem)}
                }
            };
        }
        /// <summary>
        /// Added only when the external NVDS command is enabled; Param[1] is the command line.
        /// </summary>
        MPItem[] RearrangeGetExternalNvds(
            MPSettingGlobal ip,
            MPSettingTester msg,
            MPSettingCustomize msn)
        {
            if (msn.FlashNvdsTags.IsNeedGetExternalNvds == false)
            {
                return null;
            }

            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Get_External_NVDS,
                    LogTopic = new String[] { ItemTopic.Get_External_NVDS.GetDescription() },
                    func = running_get_external_nvds,
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem),
                        msn.FlashNvdsTags.GetCmd}
                }
            };
        }

        /// <summary>
        /// Picks one programming step. Firmware plus NVDS is used when the firmware exists and a
        /// valid NVDS image or Zephyr mode is set. Firmware only is used when only the firmware
        /// exists. NVDS only is used when only a valid NVDS image exists. Otherwise there is no
        /// step.
        /// </summary>
        MPItem[] RearrangeProgramming(
            MPSettingGlobal ip,
            MPSettingTester mst,
            MPSettingCustomize msn)
        {
            var fw_file_path = ip.programming.FlashFwPath;
            var user_bin_path = ip.programming.UserBinFilePath;
            bool fw_available = System.IO.File.Exists(ip.programming.FlashFwPath);
            bool nvds_available = ip.programming.FlashNvdsBin == null ? false : ip.programming.FlashNvdsBin.is_valid;
            bool zephyr_enabled = MpSettingGlobal.programming.is_zephyr_atm;
            AtmMeasure.UserBinFileFrom user_bin_file_from = ip.programming.user_bin_file_from;

            MPItem item_programming = null;
            if (fw_available == true &&
                fw_file_path != "" &&
                fw_file_path != null &&
                (nvds_available || zephyr_enabled))
            {
                item_programming = new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Programming_FW_NVDS,
                    LogTopic = new String[] { "FW download", "FW name", "NVDS" },
                    func = running_programming_fw_nvds, 
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem),
                        fw_file_path, user_bin_path, user_bin_file_from, msn},
                    DescCommon = fw_file_path
                };
            }
            else if (fw_available == true &&
                fw_file_path != "" &&
                fw_file_path != null)
            {
                item_programming = new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Programming_FW,
                    LogTopic = new String[] { "FW download", "FW name" },
                    func = running_programming_fw, 
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem),
                        fw_file_path, user_bin_path, user_bin_file_from },
                    DescCommon = fw_file_path
                };
            }
            else if (nvds_available)
            {
                item_programming = new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Programming_NVDS,
                    LogTopic = new String[] { "FW download", "NVDS" },
                    func = running_programming_nvds, 
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem), msn },
                    DescCommon = fw_file_path
                };
            }

            return item_programming == null ? null : new MPItem[] { item_programming };
        }
        
        /// <summary>
        /// Added only when a valid OTP NVDS file is configured.
        /// </summary>
        MPItem[] RearrangeProgrammingNvmFile(MPSettingGlobal ip)
        {
            if(ip.otp.OtpNvdsBin == null || ip.otp.OtpNvdsBin.is_valid == false)
            {
                return null;
            }

            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Programming_NVM_File,
                    LogTopic = new String[] { "Prog_NVM_File_Result", "Prog_NVM_File_Path" },
                    func = running_programming_nvm_file, 
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem) },
                        DescCommon = ""
                }
            };
        }

        /// <summary>
        /// The OTP step is needed for CAP writes, address writes to the calibration area, OTP time
        /// stamps, or external NVDS. It is dropped when the address comes from the UI but none
        /// exists yet, or when a manual time stamp is empty. The check-and-fix step is added on its
        /// own setting.
        /// </summary>
        MPItem[] RearrangeProgrammingOTP(MPSettingGlobal ip, MPSettingTester mst, MPSettingCustomize msn)
        {
            var should_program_otp = ip.calibration.IsWriteCapToOtp ||
                        (ip.calibration.IsWriteToOtp &&
                        MpSettingCusto.FlashNvdsTags.is_write_bdaddress_to_cali_area) ||
                        (ip.calibration.IsWriteTimeStampToOtp &&
                        ip.calibration.calibration_target == MPSettingGlobal_Calibration.DataTarget.OTP) ||
                        msn.FlashNvdsTags.IsNeedGetExternalNvds; 

            // use otpnvds or timestamp or user setting btaddress to the last 6 bytes

            if (MpSettingCusto.FlashNvdsTags.is_write_bdaddress_to_cali_area == true)
            {
                if (MpSettingCusto.FlashNvdsTags.Method == GetInforMethod.BY_UI)
                {
                    should_program_otp = should_program_otp && (CurBdAddr != null);
                }
            }
            if(ip.calibration.IsWriteTimeStamp == true)
            {
                if(ip.calibration.TimeStampGenerateMethod ==
                    MPSettingGlobal_Calibration.TIMESTAMP_GEN_TYPE.TIMESTAMP_GEN_TYPE_MANUAL)
                {
                    should_program_otp = should_program_otp && (ip.calibration.TimeStampValue != "");
                }
            }

            List<MPItem> ret = new List<MPItem>();

            if (should_program_otp)
            {
                ret.Add(new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Programming_Otp,
                    LogTopic = new String[] { "POTP_Result", "POTP_File_Name", "POTP_BD_Addr_Result", "POTP_Time_Stamp_Result", "POTP_Time_Stamp" },
                    func = running_programming_otp, 
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem), mst.XtalCal},
                        DescCommon = String.Format("Default CAP = 0x" + String.Format("{0:X2}", mst.XtalCal.fixed_cap))
                });
            }

            if(ip.otp.IsCheckFixOtp)
            {
                ret.Add(new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Check_And_Fix_Otp,
                    LogTopic = new String[] { "CFOTP_Origin_PMU1_REG_ADDR", "CFOTP_Origin_PMU2_REG_ADDR", "CFOTP_Final_PMU1_REG_ADDR", "CFOTP_Final_PMU2_REG_ADDR" },
                    func = running_checkandfix_otp, 
                    Param = new object[] { new MPItem.TaskItemReport(CbByItem) }
                });
            }

            return ret.Count == 0 ? null : ret.ToArray();
        }

        /// <summary>
        /// The finish notification needs the get command too; a finish command alone is logged as
        /// an error and skipped.
        /// </summary>
        MPItem[] RearrangeExternalNvdsFinished(
            MPSettingGlobal ip, MPSettingTester mst, MPSettingCustomize msn)
        {
            if (msn.FlashNvdsTags.IsNeedGetExternalNvds == false &&
                msn.FlashNvdsTags.IsNeedExternalNvdsFinished == true)
            {
                MError("External NVDS finished command is setting but get command is not setting");
                return null;
            }

            if (msn.FlashNvdsTags.IsNeedGetExternalNvds == false ||
                msn.FlashNvdsTags.IsNeedExternalNvdsFinished == false)
            {
                return null;
            }

            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.Always)
                {
                    Topic = ItemTopic.Notify_NVDS_Used,
                    LogTopic = new String[] { ItemTopic.Notify_NVDS_Used.GetDescription() },
                    func = running_external_nvds_finished,
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem),
                        msn.FlashNvdsTags.FinishCmd}
                }
            };
        }


        /// <summary>
        /// Adds a FOS step only for the 1M PHY, and only when RF is supported and the test is on
        /// and valid.
        /// </summary>
        MPItem[] RearrangeTestFosByAG(MPSettingTester msg)
        {
            if(is_support_rf_test() == false)
            {
                return null;
            }

            var fos = msg.AGFosTest;
            if (fos == null || fos.IsTest == false)
            {
                return null;
            }

            if (fos.isValid() == false)
            {
                return null;
            }
            
            if (!fos.Phy.Inst(TESTPHYS.E.PHY_1M))
            {
                return null;
            }

            return new MPItem[]
            {
                FosItem(ItemTopic.Tester_FOS_1M, AtmMeasure.ATM_PHY.ATM_1M_PHY, fos)
            };

            MPItem FosItem(ItemTopic tp, AtmMeasure.ATM_PHY phy, TestFosByAG fos_setting)
            {
                var fos_item = new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = tp,
                    func = running_fostest,
                    Param = new object[] {
                        new MPItem.TaskItemReport(CbByItem),
                        phy,
                        fos_setting},
                    DescCommon = MPUtil.GetDescription(msg.AGFosTest.Gain) + ", " +
                                 String.Format("{0}, + {1} PPM", fos_setting.Channels.ToString(), fos_setting.FreThr)
                };

                // Three columns: result, Hz and ppm, named after the topic's description.
                string topic_desc = MPUtil.GetDescription(fos_item.Topic);
                fos_item.LogTopic = new String[] {
                    topic_desc,
                    topic_desc + "_Hz",
                    topic_desc + "_ppm" };

                return fos_item;
            }
        }

        /// <summary>
        /// Each functional test is added only when it is enabled and an address existed when the
        /// flow was built.
        /// </summary>
        MPItem[] RearrangeTestFuncByAG(MPSettingTester mst)
        {
            if(is_support_rf_test() == false)
            {
                return null;
            }

            List<MPItem> flow = new List<MPItem>();
            
            if (mst.AGFuncTest.isAdvTest & CurBdAddr != null)
            {
                flow.Add(new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Tester_Func_Adv,
                    LogTopic = new String[] { ItemTopic.Tester_Func_Adv.GetDescription() },
                    func = this.running_test_adv,
                    Param = new object[] {
                        new MPItem.TaskItemReport(CbByItem),
                        (ushort)mst.AGFuncTest.Timeout,
                        CurBdAddr},
                        DescCommon = ""
                    });
            }
            if (mst.AGFuncTest.isConnTest & CurBdAddr != null)
            {
                flow.Add(new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Tester_Func_Conn,
                    LogTopic = new String[] { ItemTopic.Tester_Func_Conn.GetDescription() },
                    func = this.running_test_conn,
                    Param = new object[] {
                        new MPItem.TaskItemReport(CbByItem),
                        (ushort)mst.AGFuncTest.Timeout,
                        CurBdAddr},
                        DescCommon = ""
                    });
            }

            return flow.Count == 0 ? null : flow.ToArray();
        }
        
        /// <summary>
        /// One RX step per enabled PHY, 1M and/or 2M.
        /// </summary>
        MPItem[] RearrangeTestRxByAG(MPSettingTester mst)
        {
            if(is_support_rf_test() == false)
            {
                return null;
            }
            
            var rx = MpSettingTester.AGRxTest;
            if (rx == null || rx.IsTest == false)
            {
                return null;
            }

            if (rx.isValid() == false)
            {
                return null;
            }

            List<MPItem> flt = new List<MPItem>();

            if (rx.Phy.Inst(TESTPHYS.E.PHY_1M))
            {
                flt.Add(
                        RxItem(
                            ItemTopic.Tester_RX_1M,
                            AtmMeasure.ATM_PHY.ATM_1M_PHY));
            }
            
            if (rx.Phy.Inst(TESTPHYS.E.PHY_2M))
            {
                flt.Add(
                        RxItem(
                            ItemTopic.Tester_RX_2M,
                            AtmMeasure.ATM_PHY.ATM_2M_PHY));
            }

            return flt.Count == 0 ? null : flt.ToArray();
        }
        
        MPItem[] RearrangeTestTxByAG(MPSettingTester mst)
        {
            if(is_support_rf_test() == false)
            {
                return null;
            }

            var tx = mst.AGTxTest;
            if (tx == null || tx.IsTest == false)
            {
                return null;
            }

            if (tx.isValid() == false)
            {
                return null;
            }
            List<MPItem> flt = new List<MPItem>();

            if (tx.Phy.Inst(TESTPHYS.E.PHY_1M))
            {
                flt.Add(TxItem(
                        ItemTopic.Tester_TX_1M,
                        AtmMeasure.ATM_PHY.ATM_1M_PHY));
            }
            
            if (tx.Phy.Inst(TESTPHYS.E.PHY_2M))
            {
                flt.Add(TxItem(
                        ItemTopic.Tester_TX_2M,
                        AtmMeasure.ATM_PHY.ATM_2M_PHY));
            }

            return flt.Count == 0 ? null : flt.ToArray();
        }

        /// <summary>
        /// Builds one RX step. The RSSI limits are per device, and the passed array has one flag
        /// per limit, which the step keeps between retries.
        /// </summary>
        MPItem RxItem(ItemTopic tp, AtmMeasure.ATM_PHY phy)
        {
            int[] rssi_min;
            int[] rssi_max;
            MpSettingTester.AGRxTest.GetCriteria(DevId, out rssi_min, out rssi_max);
            bool[] passed = new bool[rssi_min.Length];

            var rx_item = new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
            {
                Topic = tp,
                func = running_rxtest,
                Param = new object[] {
                    new MPItem.TaskItemReport(CbByItem),
                    phy,
                    rssi_min,
                    rssi_max,
                    passed},
                DescCommon = MpSettingTester.AGRxTest.TestDescString(MpSettingGlobal, rssi_min, rssi_max)
            };

            rx_item.LogTopic = BuildChannelLogTopics(rx_item.Topic);
            return rx_item;
        }

        /// <summary>
        /// Builds one TX step. The null in Param[2] keeps the limits and flags at indexes 3 to 5,
        /// where running_txtest reads them.
        /// </summary>
        MPItem TxItem(ItemTopic tp, AtmMeasure.ATM_PHY phy)
        {
            int[] rssi_min;
            int[] rssi_max;
            MpSettingTester.AGTxTest.GetCriteria(DevId, MpSettingGlobal, out rssi_min, out rssi_max);
            bool[] passed = new bool[rssi_min.Length];

            var tx_item = new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
            {
                Topic = tp,
                func = running_txtest,
                Param = new object[] {
                    new MPItem.TaskItemReport(CbByItem),
                    phy,
                    null,
                    rssi_min,
                    rssi_max,
                    passed},
                DescCommon = MpSettingTester.AGTxTest.TestDescString(MpSettingGlobal, rssi_min, rssi_max)
            };

            tx_item.LogTopic = BuildChannelLogTopics(tx_item.Topic);
            return tx_item;
        }

        // four csv columns per channel: PER result, PER, RSSI result, RSSI
        static string[] BuildChannelLogTopics(ItemTopic topic)
        {
            // Twelve names for three channels, four per channel, in the order running_test_rx and
            // running_test_tx fill them: slot * 4 + 0 to 3.
            var topics = new List<string>();
            string topic_desc = MPUtil.GetDescription(topic);
            for (int channel = 1; channel <= MAX_COUNT_OF_RF_CHANNELS; channel++)
            {
                string prefix = topic_desc + "_" + CSharpSpecialMethod.GetOrdinal(channel);
                topics.Add(prefix + "_PER_Result");
                topics.Add(prefix + "_PER");
                topics.Add(prefix + "_RSSI_Result");
                topics.Add(prefix + "_RSSI");
            }
            return topics.ToArray();
        }
        
        /// <summary>
        /// Added only when the PV test is on and valid. The limits and key come from its criteria.
        /// </summary>
        MPItem[] RearrangeTestPV(MPSettingTester mst)
        {
            var pv = mst.PVTest;
            if (pv == null || pv.IsTest == false)
            {
                return null;
            }

            if (pv.isValid() == false)
            {
                return null;
            }

            ushort tollerance_lower;
            ushort tollerance_upper;
            ushort key;

            MpSettingTester.PVTest.GetCriteria(out tollerance_lower, out tollerance_upper, out key);

            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Tester_PV,
                    LogTopic = new String[] { 
                        ItemTopic.Tester_PV.GetDescription(), 
                        ItemTopic.Tester_PV.GetDescription() + "_Value" },
                    func = this.running_pvtest,
                    Param = new object[] {
                        new MPItem.TaskItemReport(CbByItem),
                        tollerance_lower,
                        tollerance_upper,
                        key},
                        DescCommon =
                        MpSettingTester.PVTest.TestDescString(
                        tollerance_lower, tollerance_upper, key)
                }
            };
        }
        
        /// <summary>
        /// The nine columns below replace the one-column list in the initializer and match the nine
        /// entries running_gyrotest fills.
        /// </summary>
        MPItem[] RearrangeTestGyro(MPSettingTester mst)
        {
            if(is_support_rf_test() == false)
            {
                return null;
            }
            
            var gyro = mst.GyroTest;
            if (gyro == null || gyro.IsTest == false)
            {
                return null;
            }

            if (gyro.isValid() == false)
            {
                return null;
            }


            bool self_test;
            bool gyro_offset;

            MpSettingTester.GyroTest.GetCriteria(out self_test, out gyro_offset);

            var gyro_item = new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
            {
                Topic = ItemTopic.Tester_Gyro,
                LogTopic = new String[] { ItemTopic.Tester_Gyro.GetDescription() },
                func = this.running_gyrotest,
                Param = new object[] {
                    new MPItem.TaskItemReport(CbByItem),
                    self_test,
                    gyro_offset},
                    DescCommon =
                    MpSettingTester.GyroTest.TestDescString(
                    self_test, gyro_offset )
            };

            gyro_item.LogTopic = new String[] { 
                ItemTopic.Tester_Gyro.GetDescription() + "_Overall_Result", 
                ItemTopic.Tester_Gyro.GetDescription() + "_Self_Test_ACC_Result", 
                ItemTopic.Tester_Gyro.GetDescription() + "_Self_Test_ACC", 
                ItemTopic.Tester_Gyro.GetDescription() + "_Self_Test_FIFO_Result", 
                ItemTopic.Tester_Gyro.GetDescription() + "_Self_Test_FIFO", 
                ItemTopic.Tester_Gyro.GetDescription() + "_Self_Test_GYRO_Result", 
                ItemTopic.Tester_Gyro.GetDescription() + "_Self_Test_GYRO", 
                ItemTopic.Tester_Gyro.GetDescription() + "_Gyro_Offset_Result", 
                ItemTopic.Tester_Gyro.GetDescription() + "_Gyro_Offset" 
            };

            return new MPItem[] { gyro_item };
        }

        /// <summary>
        /// The temperature step is added only when it is enabled.
        /// </summary>
        MPItem[] RearrangeTemperatureCali(MPSettingTester mst)
        {
            if (mst.TemperatureCali.IsTest == false)
            {
                return null;
            }

            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.TemperatureCali,
                    LogTopic = new String[] { 
                        ItemTopic.TemperatureCali.GetDescription(),
                        ItemTopic.TemperatureCali.GetDescription() + "_Value" },
                    func = this.running_temperature_cali,
                    Param = new object[] {
                        new MPItem.TaskItemReport(CbByItem)},
                        DescCommon = MpSettingTester.TemperatureCali.TestDescString()
                }
            };
        }
        /// <summary>
        /// Adds two steps: an Always wait step that gathers the devices, then an OnlyPass
        /// measurement step. Both get their values from CurrentTest criteria and the reset and SWD
        /// settings.
        /// </summary>
        MPItem[] RearrangeTestCurrent(MPSettingTester mst, MPSettingCustomize cust)
        {
            
            if (is_support_current_test() == false)
            {
                return null;
            }
            var current = mst.CurrentTest;
            if (current == null || current.IsTest == false)
            {
                return null;
            }

            if (current.isValid() == false)
            {
                return null;
            }

            bool swd_wakeup_setting = cust._swd_wakeup_setting;
            bool hw_reset_setting = cust._hw_reset_setting == MPSettingCustomize.HWResetCtrl.Button ? true : false;

            float tolerance_max_value_all = 0;
            float tolerance_max_value_induvial = 0;

            int per_interval_time = 0;
            int measure_timeout_time = 0;
            int delay_after_measure_vbat = 0;
            string meter_interface = "";
            float meter_range = 0;
            float meter_resolution = 0;
            bool vbat_control_enable = true;
            MpSettingTester.CurrentTest.GetCriteria(out tolerance_max_value_all,
                                                    out tolerance_max_value_induvial,
                                                    out per_interval_time,
                                                    out measure_timeout_time,
                                                    out meter_interface,
                                                    out meter_range,
                                                    out meter_resolution,
                                                    out vbat_control_enable,
                                                    out delay_after_measure_vbat);

            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.Always)
                {
                    Topic = ItemTopic.Tester_Current_Wait,
                    LogTopic = new String[0],
                    LogResult = new String[0],
                    func = this.running_currenttest_wait,
                    Param = new object[] {
                        new MPItem.TaskItemReport(CbByItem),
                        vbat_control_enable,
                        hw_reset_setting,
                        swd_wakeup_setting,
                    delay_after_measure_vbat},
                    DescCommon = String.Format("Wait all device execute complete"),
	            },

                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.Tester_Current,
                    LogTopic = new String[] { 
                        ItemTopic.Tester_Current.GetDescription(),
                        ItemTopic.Tester_Current.GetDescription() + "_Value"},
                    func = this.running_currenttest,
                    Param = new object[] {
                        new MPItem.TaskItemReport(CbByItem),
                        tolerance_max_value_all,
                        tolerance_max_value_induvial,
                        per_interval_time,
                        measure_timeout_time,
                        meter_interface,
                        meter_range,
                        meter_resolution,
                        delay_after_measure_vbat},
                    DescCommon = MpSettingTester.CurrentTest.TestDescString(
                        tolerance_max_value_all,
                        tolerance_max_value_induvial,
                        per_interval_time,
                        measure_timeout_time,
                        meter_interface,
                        meter_range,
                        meter_resolution,
                        vbat_control_enable,
                        delay_after_measure_vbat)
                },

            };
        }

        /// <summary>
        /// Added only when RF is supported, IsRamNeeded is true and the trim test is on. The
        /// channel is (Index * 5) % 41; slot 3 gets 15 and slot 9 gets 4.
        /// </summary>
        MPItem[] RearrangeXtalCalibration()
        {
            if(is_support_rf_test() == false)
            {
                return null;
            }

            if(IsRamNeeded() == false)
            {
                return null;
            }

            if(MpSettingTester.XtalCal.IsTest == false)
            {
                return null;
            }

            string trim = "Not restore";
            if (MpSettingGlobal.calibration.IsWriteCapToOtp)
            {
                trim = ", Restore to Otp";
            }
            else if (MpSettingGlobal.calibration.IsWriteCapToMpregion)
            {
                trim = ", Restore to MP region";
            }

            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.TesterXtalCalibration,
                    LogTopic = new String[] { 
                        ItemTopic.TesterXtalCalibration.GetDescription(), 
                        ItemTopic.TesterXtalCalibration.GetDescription() + "_Value" },
                    func = this.running_xtalcal,
                    Param = new object[] { 
                        new MPItem.TaskItemReport(CbByItem),
                        (uint)((Index * 5) % BLE_CHANNEL_COUNTS)},
                    DescCommon = String.Format(MPUtil.GetDescription(MpSettingTester.XtalCal.Gain) +
                                              String.Format(", {0} PPM,", MpSettingTester.XtalCal.FreThr) +
                                              trim)
                }
            };
        }
        /// <summary>
        /// Param[1] is PVTest.IsTest, which subrunning_write_ram_code reads as its second
        /// parameter.
        /// </summary>
        MPItem[] RearrangeVbatTest()
        {
            if(MpSettingTester.VbatTest.IsTest == false)
            {
                return null;
            }

            return new MPItem[]
            {
                new MPItem(DevId, Index, MPItem.ExecuteSituation.OnlyPass)
                {
                    Topic = ItemTopic.TestVBat,
                    LogTopic = new String[] { 
                        ItemTopic.TestVBat.GetDescription(),
                        ItemTopic.TestVBat.GetDescription() + "_Value"},
                    func = this.running_testvbat,
                    Param = new object[] { new MPItem.TaskItemReport(CbByItem), MpSettingTester.PVTest.IsTest }
                }
            };
        }
        #endregion

        /// <summary>
        /// One scanned input mapped to an NVDS tag.
        /// </summary>
        class BarCodeData
        {
            public NvdsTags tag;
            public string origin_input;

            public byte[] get_byte_array()
            {
                // Names are ASCII bytes; other tags are parsed by String2Array. Addresses are
                // reversed so a scanned address matches the stored order. PrepareUiInfoAndNvds
                // encodes barcode names as UTF-8 instead of calling this.
                var value = tag == NvdsTags.DEVNAME ? Encoding.ASCII.GetBytes(origin_input) : MPUtil.String2Array(origin_input);

                // bdaddr should reverse
                if (tag == NvdsTags.BDADDR && value != null)
                {
                    Array.Reverse(value);
                }

                return value;
            }
        }

        /// <summary>
        /// Column numbers for a report layout. Several members share a value, such as rssi and
        /// rssi_ch0 (11), power and power_p04ch00 (14), and end and power_n20ch39 (37).
        /// </summary>
        enum ReportColumn
        {
            date = 1,
            id = 5,
            tcxo = 9,
            rssi = 11,
            rssi_ch0 = 11,
            rssi_ch19 = 12,
            rssi_ch39 = 13,
            power = 14,
            power_p04ch00 = 14,
            power_p04ch19 = 15,
            power_p04ch39 = 16,
            power_p02ch00 = 17,
            power_p02ch19 = 18,
            power_p02ch39 = 19,
            power_p00ch00 = 20,
            power_p00ch19 = 21,
            power_p00ch39 = 22,
            power_n02ch00 = 23,
            power_n02ch19 = 24,
            power_n02ch39 = 25,
            power_n04ch00 = 26,
            power_n04ch19 = 27,
            power_n04ch39 = 28,
            power_n06ch00 = 29,
            power_n06ch19 = 30,
            power_n06ch39 = 31,
            power_n10ch00 = 32,
            power_n10ch19 = 33,
            power_n10ch39 = 34,
            power_n20ch00 = 35,
            power_n20ch19 = 36,
            power_n20ch39 = 37,
            end = 37,
        }
    }
}
