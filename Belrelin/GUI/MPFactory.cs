using System;
using System.Collections.Generic;
using System.ComponentModel;
using Belrelin.XML;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using Belrelin.Lib;
using Belrelin.Common;
using System.Runtime.CompilerServices;
using NLog;
using Belrelin.DI;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace Belrelin.GUI
{
    public class MPFactory
    {
        /// <summary>
        /// The single instance, created by Inst on first access; the constructor is private, so
        /// Inst is the only way to get one.
        /// </summary>
        private static MPFactory g_instance = null;
        private TaskSettingFilePathHelper _MyMruList;
        /// <summary>
        /// Step in milliseconds of the sleep loop in running_WaitingDutIn; the same value is also
        /// passed to MPThread along with the board-search task.
        /// </summary>
        private const int AUTO_TESTING_SUB_INTERVAL = 300;
        /// <summary>
        /// Its name doubles as the property name that RefreshItems and ClearItems raise when the
        /// test items are rebuilt.
        /// </summary>
        public readonly int ItemsRebuilt;
        /// <summary>
        /// Stages of the flow. Member order matters, because FactoryPropertyChangedEventHandler
        /// compares states with &gt;, so Wait4Start and every later member count as past
        /// initialisation.
        /// </summary>
        public enum ToolState
        {
            NonState = 0,
            InitMpSoftware,
            SearchingMpBoard,
            InitMpBoard,
            Wait4Start,
            WaitingDutIn,
            DutTesting,
            DutRetryTesting,
            AptpAgResetFail,
            TestingPrepareFail,
            DutTestedFail,
            DutTestedPass,
            UpdateResultFail,
            WaitingDutOut,
            Nothing2Run,
            Wait4Close,
            BoardNotFound,
        }

        /// <summary>
        /// Arguments for Init: resource is the base name for the ResourceManager, cfgfilenum goes
        /// to the recent-file helper, and appProperChangeEventHandler is subscribed to the factory
        /// and to every device created later.
        /// </summary>
        public struct InitParam
        {
            public string assembly;
            public int cfgfilenum;
            public string resource;
            public PropertyChangedEventHandler appProperChangeEventHandler;
        }

        public delegate void UIRefresh(string status = null, MPBelrelinColor color = null);
        
        /// <summary>
        /// Set when DutReady begins a run. It is passed to each device's Prepare and to the pretest
        /// hook as start_click_time, so all devices of one run share it.
        /// </summary>
        public DateTime TestStartTime = new DateTime();
        /// <summary>
        /// True only while LoadConfig is loading a file. This keeps the settings changes raised by
        /// the load out of the Fatal log in FactoryPropertyChangedEventHandler.
        /// </summary>
        private bool onloading = false;
        MPFactory.InitParam init_param;
        /// <summary>
        /// Number of ids last handed to CheckDevicesType or CreateDevices. The first count includes
        /// the AG board; the second does not.
        /// </summary>
        public static int supportdevices = 0;
        /// <summary>
        /// Device id that routes native log messages to the main log instead of a per-device log;
        /// it is also the initial owner of the AG board's log output.
        /// </summary>
        public const int MAIN_LOG_DEVICE_ID = -1;
        /// <summary>
        /// Id 0 is where CheckDevicesType looks for the AG board, and where init, reset and stop of
        /// that board are sent.
        /// </summary>
        public const int APTP_AG_DEVICE_ID = 0;
        /// <summary>
        /// Manual reset: if a device finishes before running_DutTesting starts waiting, the event
        /// stays set. running_DutTesting clears it itself after each wake-up.
        /// </summary>
        EventWaitHandle EventOneDutTestFinished = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// EventBack and EventDutOut are auto reset, so one Stop or one DutOut call releases a
        /// single wait.
        /// </summary>
        EventWaitHandle EventBack = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);
        EventWaitHandle EventDutOut = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);
        /// <summary>
        /// Manual reset with no Reset call in this class. Once RequestClose sets it, every later
        /// wait that includes it returns at once.
        /// </summary>
        EventWaitHandle EventExit = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// One entry per DUT board in ascending id order, without the AG board. It is null before
        /// the first board search, after DutRefresh, and when no board is found.
        /// </summary>
        public MPItemCollection[] Devices = null;
        /// <summary>
        /// Common type of the DUT boards, set by CheckDevicesType and copied into each device by
        /// CreateDevices.
        /// </summary>
        public ATM_BOARD_TYPE boardtype = ATM_BOARD_TYPE.ATM_BOARD_INVALID;
        /// <summary>
        /// Run before each test by run_kill_all_openocd_bat, but only when the file exists.
        /// </summary>
        private static string kill_all_openocd_batch = "C:\\BelrelinMP\\kill_all_openocd.bat";
        /// <summary>
        /// OTP bit number 61, which the checks below tie to secure debug support.
        /// </summary>
        private static int OTP_BIT_SECURE_DEBUG = 61;
        public List<ThreadStart> RunningTasks = new List<ThreadStart>();
        /// <summary>
        /// has_aptp_ag means an AG board answered on id 0; has_apt means the DUT boards themselves
        /// are of the ATMFG type. CheckDevicesType recomputes both, and either one lets RF tests
        /// run.
        /// </summary>
        bool has_aptp_ag = false;
        bool has_apt = false;
        /// <summary>
        /// Static fields keep the delegates handed to the native library referenced for the life of
        /// the process, so the garbage collector cannot collect them while native code can still
        /// call them.
        /// </summary>
        public static readonly LogDelegate cb = new LogDelegate(LogFromLowerDll);
        public static readonly WLogDelegate wcb = new WLogDelegate(LogFromLowerDll);
        public static ResourceManager resources = null;
        /// <summary>
        /// Device whose log receives the messages the native library tags with the AG id. It is
        /// updated by the sequence callback registered in the constructor.
        /// </summary>
        public static int aptp_ag_owner_id = MPFactory.MAIN_LOG_DEVICE_ID;
        /// <summary>
        /// Registers a callback on the AG sequence. When the sequence hands the AG board to another
        /// device, the board's native log output follows to that device's log.
        /// </summary>
        private MPFactory()
        {
            SequenceCtrlMgr.Inst[SequenceType.APTP_AG].set_on_change_allow_dev_callback(on_aptp_ag_change_allow_dev);
        }

        private void on_aptp_ag_change_allow_dev(int old, int next)
        {
            MPFactory.aptp_ag_owner_id = next;
        }

        /// <summary>
        /// Creates the instance on first access and returns the same one afterwards.
        /// </summary>
        public static MPFactory Inst
        {
            get
            {
                if (g_instance == null)
                {
                    g_instance = new MPFactory();
                }
                return g_instance;
            }
        }

        public static string GetToolTips()
        {
            return "Please enable the item by change property in setting.";
        }

        /// <summary>
        /// Releases running_WaitingDutOut, which then moves the flow to WaitingDutIn.
        /// </summary>
        public void DutOut()
        {
            EventDutOut.Set();
        }

        StreamWriter _curPlogSw = null;
        string csvlogfilepath = "";

        /// <summary>
        /// Restarts the log time base and writes a run header with the exe version and git hash to
        /// each device log. Devices must be non-null.
        /// </summary>
        private void CreateNewLogFile()
        {
            MPLoggerService.UpdateLogStartTime();
            for (int i = 0; i < this.Devices.Length; ++i)
            {
                this.Devices[i].DInfo("New test starting, V" + GuiSetting.Inst.exe_version + ", " + GuiSetting.Inst.git_hash);
            }
        }

        /// <summary>
        /// Begins a run without checking state: Start checks for Wait4Start first, while
        /// running_WaitingDutIn calls this directly with BarText null. Barcodes are assigned before
        /// the option check, so a rejected run still leaves them on the devices. Returns false with
        /// the state unchanged when check_option_compatibility fails.
        /// </summary>
        public bool DutReady(string[] BarText, bool isRetry)
        {
            TestStartTime = DateTime.Now;
            MPLoggerService.RefreshRichTextBoxLogger();
            CreateNewLogFile();

            for (int i = 0; i < Devices.Length; i++)
            {
                // A missing barcode becomes an empty string. For example, two barcodes for four
                // devices leave devices 2 and 3 with an empty BarText.
                string dut_barcode = (BarText != null && i < BarText.Length) ? BarText[i] : "";
                Devices[i].BarText = dut_barcode;
            }

            if (!check_option_compatibility(BarText))
            {
                return false;
            }

            // The state change runs ExecuteTask, which hands running_DutTesting to MPThread.
            change_tool_flow_state(isRetry ? ToolState.DutRetryTesting : ToolState.DutTesting);

            return true;
        }

        /// <summary>
        /// Refused while a test runs or a board search is in progress. Otherwise it drops the
        /// device list and restarts at InitMpSoftware, which moves straight on to SearchingMpBoard.
        /// </summary>
        public bool DutRefresh()
        {
            if (state == ToolState.DutTesting || state == ToolState.DutRetryTesting
                || state == ToolState.SearchingMpBoard)
            {
                return false;
            }
            this.Devices = null;
            OnPropertyChanged("Devices");
            change_tool_flow_state(ToolState.InitMpSoftware);
            return true;
        }
        
        /// <summary>
        /// Re-announces a settings change under the group name the listeners watch: "others",
        /// "storage", "test", or both of the first two. Collection status names are ignored. Any
        /// other name, Secondinput included, is logged as Fatal once the flow is past InitMpBoard
        /// and no config is loading, as a reminder that every raised name needs a case here.
        /// </summary>
        public void FactoryPropertyChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            var changedItem = sender as MPItemCollection;
            switch (e.PropertyName)
            {
                case "TimeStampGenerateMethod":
                case "TimeStampValue":
                case "IsWriteTimeStamp":
                case "NvdsStart":
                    OnPropertyChanged("others");
                    break;
                // When the start option reads tag 1, the tag customization method is forced to
                // DISABLE. The barcode then carries the BD address, which matches the BDADDR rule
                // in check_option_compatibility.
                case "Startopt":
                    if (Setting.others.gui.Startopt.IsTag())
                    {
                        if (Setting.others.gui.Startopt.GetTagTag() == 1)
                        {
                            Setting.storage.FlashNvdsTags.Method = GetInforMethod.DISABLE;
                        }
                    }
                    OnPropertyChanged("others");
                    break;
                // Same rule as for Startopt, so switching the method back on is undone while the
                // start option is tag 1.
                case "Method":
                    if (Setting.others.gui.Startopt.IsTag())
                    {
                        if (Setting.others.gui.Startopt.GetTagTag() == 1)
                        {
                            Setting.storage.FlashNvdsTags.Method = GetInforMethod.DISABLE;
                        }
                    }
                    OnPropertyChanged("storage");
                    break;
                case "BarcodeLength":
                case "user_bin_file_from":
                case "UserBinFilePath":
                case "secjrnl_rule":
                case "fixed_32k_cap":
                    OnPropertyChanged("others");
                    OnPropertyChanged("storage");
                    break;
                case "FlashFwPath":
                case "EraseFullyFlash":
                case "nvds_file_from":
                case "IndepenFlashNvdsBin":
                case "FlashNvdsBin":
                case "secure_debug_status":
                case "secure_debug_pem":
                case "OtpNvdsBin":
                case "Hwcfg":
                case "Total":
                case "Left":
                case "TxPower":
                case "IsWriteBdaddress":
                case "Bdaddr_01":
                case "IsWriteDevname":
                case "Devname_02":
                case "BdaGenType":
                case "CustomTagFile":
                case "GetCmd":
                case "FinishCmd":
                case "bin_gen_hook":
                case "GenerateCmd":
                case "ResultCallbackCmd":
                case "permanent_data":
                case "UpdateFinalResultCommand":
                case "SWDWakeupSetting":
                case "HWResetSetting":
                case "Tx":
                case "Rx":
                case "Cts":
                case "Rts":
                    OnPropertyChanged("others");
                    OnPropertyChanged("storage");
                    break;
                case "IsTest":
                case "TestTimes":
                case "ToleranceUpper":
                case "BaseTemperature":
                case "CalibrationOrWriteFixed":
                case "FreThr":
                case "fixed_cap":
                case "WriteToCaliData":
                case "isAdvTest":
                case "isConnTest":
                case "Timeout":
                case "MultiChannels":
                case "Gain":
                case "PacketLength":
                case "PacketType":
                case "Phy":
                case "TestTime":
                case "RssiToleranceLower":
                case "RssiToleranceUpper":
                case "PerTolerance":
                case "GoldenRssi":
                case "ToleranceLower":
                case "MeasureRange":
                case "ToleranceUpper_All":
                case "ToleranceUpper_Each":
                case "ReadInterval":
                case "DelayAfterVM":
                case "ReadTimeout":
                case "MeterInterface":
                case "MeterRange":
                case "MeterResolution":
                case "Volt":
                case "Ratio":
                case "AutoCaliEn":
                case "Threshold":
                case "Channels":
                case "Txrx":
                case "Testtimes":
                case "ProcessCommand":
                case "ExtProcNeedUart":
                case "IsNeedSequential":
                case "time_for_boot":
                case "str_Slot0":
                case "str_Slot1":
                case "str_Slot2":
                case "str_Slot3":
                case "str_Slot4":
                case "str_Slot5":
                case "str_Slot6":
                case "str_Slot7":
                case "sec_jrnl_bin":
                case "test_code_path":
                case "program_address":
                case "is_log_before_burn":
                case "is_log_after_reset":
                case "is_log_after_burn":
                case "TaskThreadTimeoutMs":
                    OnPropertyChanged("test");
                    break;
                // Status notifications from the device collections need no settings
                // re-announcement.
                case "Count":
                case "StatusChangedAll":
                case "StatusChangeItemOnly":
                case "CollectionStatus":
                    break;
                // Secondinput has no mapping of its own and is handled by the default case.
                case "Secondinput": //MPStOthers.Gui
                default:
                    if (state > ToolState.InitMpBoard && !onloading)
                    {
                        MPLoggerService.LOG("main").Fatal("Please add " + e.PropertyName + " to FactoryPropertyChangedEventHandler in " + this.GetType().FullName);
                    }
                    break;
            }
        }

        /// <summary>
        /// Clears the BD addresses and custom tags handed out so far and rebuilds each device's
        /// test items from the current settings. It then reopens the production log, which starts a
        /// new file whenever the CSV header differs from the current file's. ItemsRebuilt is raised
        /// when there are devices or force is set; with no device array at all it is raised anyway.
        /// </summary>
        public void RefreshItems(bool force = false)
        {
            if (this.Devices != null)
            {
                Setting.storage.FlashNvdsTags.ResetAcquiredBdaddr();
                Setting.storage.FlashNvdsTags.CustomTagFile?.ResetAcquiredTag();
                foreach (var dev in this.Devices)
                {
                    if (dev == null)
                    {
                        continue;
                    }

                    dev.RearrangeTestItem(Setting.others, Setting.test, Setting.storage);
                }
                ResetProductionLogFile();
                if (Devices.Length != 0 | force) 
                    OnPropertyChanged("ItemsRebuilt");
            }
            else
            {
                OnPropertyChanged("ItemsRebuilt");
            }
        }

        /// <summary>
        /// Warns with message boxes before a run can burn OTP bits or program a battery setting.
        /// Does nothing when the GUI XML setting turns these pop-ups off.
        /// </summary>
        public void pop_risky_action_message()
        {
            if(!GuiXmlSetting.Inst.pop_risky_action_message)
            {
                return;
            }
            // The selected OTP bit numbers are joined with commas into the localized notice.
            if (Setting.test.burn_hw_otp.IsTest && Setting.test.burn_hw_otp.HwOtp.Count != 0)
            {
                MessageBox.Show(
                    string.Format(MPUtil.GetResourceString("SELECT_OTP_NOTICE"),
                    string.Join(",", Setting.test.burn_hw_otp.HwOtp)
                    ),
                    MPUtil.GetResourceString("SELECT_OTP_NOTICE_TITLE"));
            }
            if ((Setting.others.battery_setting != BatterySetting.NOT_SELECT) &&
                // skip show popup for experiment.
                (Setting.others.battery_setting != BatterySetting.EXPERIMENT))
            {
                MessageBox.Show(MPUtil.GetResourceString("SELECT_BATTERY_SETTING_NOTICE"),
                    MPUtil.GetResourceString("SELECT_BATTERY_SETTING_NOTICE_TITLE"));
            }
        }

        /// <summary>
        /// Stops the AG board first, then moves to Wait4Close, after which change_tool_flow_state
        /// stores no further state. Finally it signals every wait that watches EventExit.
        /// </summary>
        public void RequestClose()
        {
            if (has_aptp_ag)
            {
                uninit_aptp_ag();
            }
            change_tool_flow_state(ToolState.Wait4Close);
            EventExit.Set();
        }

        /// <summary>
        /// Only accepted in Wait4Start; in any other state nothing happens and false is returned.
        /// </summary>
        public bool Start(string[] BarsText, bool isRetry)
        {
            if (state == ToolState.Wait4Start)
            {
                return DutReady(BarsText, isRetry);
            }
            else
                return false;
        }

        /// <summary>
        /// Acts only while waiting for a DUT to be inserted or removed. It releases
        /// running_WaitingDutOut through EventBack, returns to Wait4Start and closes the production
        /// log writer; ResetProductionLogFile, reached through RefreshItems, is what opens one
        /// again.
        /// </summary>
        public bool Stop()
        {
            if (state == ToolState.WaitingDutOut || state == ToolState.WaitingDutIn)
            {
                EventBack.Set();
                change_tool_flow_state(ToolState.Wait4Start);
                StopProductionLog();
                return true;
            }
            else
                return false;
        }
        
        /// <summary>
        /// Subscribed to each device's cb_test_finish by CreateDevices. It wakes the wait loop in
        /// running_DutTesting, which then checks the status of all devices.
        /// </summary>
        public void OnDutTestFinish()
        {
            EventOneDutTestFinished.Set();
        }

        /// <summary>
        /// Clears every device's items and announces ItemsRebuilt; Devices must be non-null.
        /// </summary>
        private void ClearItems()
        {
            foreach (var item in this.Devices)
                item.Clear();
            OnPropertyChanged("ItemsRebuilt");
        }

        /// <summary>
        /// Runs on the thread that changed the state. States that move on at once (InitMpSoftware,
        /// TestingPrepareFail) therefore nest a further change_tool_flow_state call. The working
        /// states hand a running_* method to MPThread. Wait4Start, Nothing2Run, Wait4Close and the
        /// states without a case, such as BoardNotFound and AptpAgResetFail, leave the flow where
        /// it is until outside code acts.
        /// </summary>
        private void ExecuteTask()
        {
            switch (state)
            {
                case ToolState.InitMpSoftware:
                    change_tool_flow_state(ToolState.SearchingMpBoard);
                    break;
                case ToolState.SearchingMpBoard:
                    // running_SearchingMpBoard reads its parm as the retry count for each of its
                    // two loops.
                    MPThread.ManagedTaskRunCancelableAsync(running_SearchingMpBoard, 10, AUTO_TESTING_SUB_INTERVAL);
                    break;
                case ToolState.Wait4Start:
                    break;
                case ToolState.WaitingDutIn:
                    MPThread.StateChageTaskRunAsync(running_WaitingDutIn, 30);
                    break;
                case ToolState.DutTesting:
                    // Both test states use the same worker, which reads state itself to tell a
                    // retry from a first run. timeout only logs an error.
                    MPThread.StateChageTaskRunAsync(running_DutTesting, 20 * 60, timeout);
                    break;
                case ToolState.DutRetryTesting:
                    MPThread.StateChageTaskRunAsync(running_DutTesting, 20 * 60, timeout);
                    break;
                // Handled inline: listeners hear that testing finished, then the flow waits for
                // the next DUT without saving any results.
                case ToolState.TestingPrepareFail:
                    if (OnTestingFinished != null)
                        OnTestingFinished();
                    change_tool_flow_state(ToolState.WaitingDutIn);
                    break;
                case ToolState.DutTestedFail:
                    MPThread.StateChageTaskRunAsync(running_DutTestedError, 3);
                    break;
                case ToolState.DutTestedPass:
                    MPThread.StateChageTaskRunAsync(running_DutTestedPass, 3);
                    break;
                case ToolState.WaitingDutOut:
                    MPThread.StateChageTaskRunAsync(running_WaitingDutOut, 3);
                    break;
                case ToolState.UpdateResultFail:
                    MPThread.StateChageTaskRunAsync(running_AfterUpdateResultFail, 3);
                    break;
                case ToolState.Nothing2Run:
                    break;
                case ToolState.Wait4Close:
                    break;
            }
        }
        
        /* true: no confliction */
        private bool check_option_compatibility(string[] BarText)
        {
            // Checks run in order and the first conflict ends the method with an error log, so
            // only one problem is reported per start. The exception is a tag shortage, where every
            // unassigned device is logged before failing.
            var others = Setting.others;
            var storage = Setting.storage;
            var test = Setting.test;
            NVDSFile binproc_flashnvds = storage.programming.FlashNvdsBin;
            NVDSTags _SmartNvdsInfo = storage.FlashNvdsTags;

            // An NVDS bin that carries its own BDADDR tag conflicts with disabled tag
            // customizations, unless the start option supplies the address as tag 1.
            if (binproc_flashnvds != null && binproc_flashnvds.is_valid)
            {
                if (_SmartNvdsInfo.Method == GetInforMethod.DISABLE)
                {
                    if (binproc_flashnvds.FindTag(NvdsTags.BDADDR, false) != null)
                    {
                        if (!others.gui.Startopt.IsTag() || others.gui.Startopt.GetTagTag() != 1)
                        {
                            MPLoggerService.LOG("main").Error("BDADDR setting conflict. Correct with one of two ways:" +
                                                              $" \n1. Enable [Tag customizations]." +
                                                              $" \n2. Use NVDS bin without tag BDADDR.\n3. Start option with tag BDADDR");
                            return false;
                        }
                    }
                }
            }

            // A sequential BD address range with Left and UnderUsed both zero has no address to
            // hand out.
            if (_SmartNvdsInfo.Method != GetInforMethod.DISABLE && _SmartNvdsInfo.BdaGenType == BDAGENTYPE.BDATYPE_SEQUENCE
                && _SmartNvdsInfo.Left == 0 && _SmartNvdsInfo.UnderUsed == 0)
            {
                MPLoggerService.LOG("main").Error("No BT address. Please assign new or disable.");
                return false;
            }

            // With a valid custom tag file, a file already used up fails at once. Otherwise each
            // device whose CurTagIdx is still uint.MaxValue is logged before the check fails, so
            // all short devices show in the log.
            if (_SmartNvdsInfo.CustomTagFile?.IsValid() == true)
            {
                if (_SmartNvdsInfo.CustomTagFile.IsOut())
                {
                    MPLoggerService.LOG("main").Error("Out of tags. Please assign new file");
                    return false;
                }
                else
                {
                    bool ret = true;
                    foreach (var dev_item in this.Devices)
                    {
                        if (dev_item.CurTagIdx == uint.MaxValue)
                        {
                            MPLoggerService.LOG("main").Error(string.Format($"Tag shortage, DUT({dev_item.DevId}) haven't assigned"));
                            ret = false;
                        }
                    }
                    // Only a failed tag check returns here; otherwise the checks below still run.
                    if (!ret) return false;
                }
            }
            else
            {
                // Without a tag file, an external NVDS finish command needs the matching get
                // command.
                if (!_SmartNvdsInfo.IsNeedGetExternalNvds && _SmartNvdsInfo.IsNeedExternalNvdsFinished)
                {
                    MPLoggerService.Main.Error("External NVDS finished command is setting but get command is not setting");
                    return false;
                }
            }
            
            // Optional guard from the GUI XML setting: the found device count must equal the
            // configured count. For example, a count of 8 with 6 boards found stops every run
            // until the setting is changed and the tool reopened.
            if (GuiXmlSetting.Inst.check_device_count.enable)
            {
                if (GuiXmlSetting.Inst.check_device_count.count != (ulong)this.Devices.Length) {
                    MPLoggerService.Main.Error("Check device count failure, expected count: " +
                    $"{GuiXmlSetting.Inst.check_device_count.count}, " +
                    $"actual count: {this.Devices.Length}, please modify the " +
                    $"option in the \"{GuiXmlSetting.loaded_setting_path}\" and reopen the tool.");
                    MessageBox.Show(MPUtil.GetResourceString("CHECK_DEVICE_COUNT_FAILURE_MSG"));
                    return false;
                }
            }

            // BarText is null when DutReady is called by auto test: there are no barcodes to compare.
            if (others.gui.IsCheckBarcodeDuplicate && BarText != null)
            {
                // Empty strings count too, so two devices with empty barcodes fail this check. The
                // first repeated value is the one named, e.g. A1 in A1, B2, A1.
                HashSet<string> set = new HashSet<string>();
                foreach (string barcode in BarText)
                {
                    if (!set.Add(barcode))
                    {
                        string msg = string.Format(MPUtil.GetResourceString("CHECK_BARCODE_DUPLICATE_FAIL"), barcode);
                        MPLoggerService.Main.Error(msg);
                        MessageBox.Show(msg);
                        return false;
                    }
                }
            }

            // Test code cannot run on a device whose secure debug is already enabled.
            if (test.IsNeedTestCode)
            {
                if (storage.programming.secure_debug_status == MPStStorage_Programming.SecureDebugType.AlreadyEnabledSecureDebug)
                {
                    MPLoggerService.Main.Error("After enabled Secure Debug, the device can't run the test code. Please disable the test items which need brun the test code");
                    return false;
                }
            }
            
            // Burning OTP bit 61 requires is_use_secure_debug_auth. The error names the secure
            // debug options that turn it on.
            var burn_hw_otp = test.burn_hw_otp;
            if (burn_hw_otp.IsTest)
            {
                if (burn_hw_otp.HwOtp.Contains(OTP_BIT_SECURE_DEBUG))
                {
                    if (storage.programming.is_use_secure_debug_auth == false)
                    {
                        MPLoggerService.Main.Error("Use PEM Authenticate reset when burning OTP: Authenticate Debug (61).\nSwitch Option: Secure Debug status to EnabledAfterProgramming or AlreadyEnabledSecureDebug.");
                        return false;
                    }
                }
            }

            // When a chip family is set, programming a firmware file needs a battery setting other
            // than NOT_SELECT.
            if (GuiXmlSetting.Inst.chip_family != ROM_GROUP.NOT_SET)
            {
                BatterySetting battery_setting = others.battery_setting;
                string filepath = storage.programming.FlashFwPath;
                if (!string.IsNullOrWhiteSpace(filepath) && battery_setting == BatterySetting.NOT_SELECT)
                {
                    MPLoggerService.Main.Error("When programming the firmware file, the OTP's battery settings must be specified.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Pass and fail share running_DutTestedFinished. The two states differ only in how
        /// change_tool_flow_state logs them.
        /// </summary>
        private void running_DutTestedError()
        {
            running_DutTestedFinished();
        }

        private void running_DutTestedPass()
        {
            running_DutTestedFinished();
        }

        public event Action OnTestingFinished;
        /// <summary>
        /// Notifies listeners, stops the current measurement when that test is enabled, then writes
        /// the results. A failed result update command leads through UpdateResultFail, whose worker
        /// also ends in WaitingDutIn.
        /// </summary>
        private void running_DutTestedFinished()
        {
            if (OnTestingFinished != null)
                OnTestingFinished();

            if (Setting.test.CurrentTest.IsTest)
            {
                MPCurrentTestControl.Inst.Stop();
            }

            if(SaveResult2ProductionLog())
            {
                change_tool_flow_state(ToolState.WaitingDutIn);
            }
            else
            {
                change_tool_flow_state(ToolState.UpdateResultFail);
            }
        }

        private void running_AfterUpdateResultFail()
        {
            change_tool_flow_state(ToolState.WaitingDutIn);
        }

        /// <summary>
        /// Runs the batch hidden, with both output streams captured. Returns false only on a
        /// non-zero exit code, logging stderr; on success stdout is logged at debug level.
        /// </summary>
        public static bool run_kill_all_openocd_bat()
        {
            // Without the batch file (no openocd installed, as off Windows) there is nothing to
            // kill.
            if (!File.Exists(kill_all_openocd_batch))
            {
                MPLoggerService.Main.Debug($"{kill_all_openocd_batch} not found, no openocd to kill.");
                return true;
            }
            ProcessStartInfo processInfo = new ProcessStartInfo(kill_all_openocd_batch)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (Process process = Process.Start(processInfo))
            {
                // Both streams are read before WaitForExit, so a batch writing more than the pipe
                // buffer does not block before exiting.
                var error_task = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                string error = error_task.Result;

                if (process.ExitCode != 0)
                {
                    MPLoggerService.Main.Error($"Batch file execution failed.");
                    MPLoggerService.Main.Error($"Error: {error}");
                    return false;
                }
                else
                {
                    MPLoggerService.Main.Debug($"Batch file executed successfully.");
                    MPLoggerService.Main.Debug($"Output: {output}");
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a TaskPretestHook with the main logger and one logger per device. It passes the
        /// three setting groups, the run's start time, the current time, and each device's barcode
        /// and COM port (plus the serial number when the start option is SN), then runs the hook. A
        /// failure in either step is logged with its message and returns false. Device ids must be
        /// unique, because Dictionary.Add throws on a repeated key.
        /// </summary>
        private bool run_pretest_hook()
        {
            var task_pretest_hook = new TaskPretestHook();
            var loggerMap = new Dictionary<ushort, Logger>();
            foreach (var dev in this.Devices)
            {
                loggerMap.Add(dev.DevId, MPLoggerService.LOG(dev.DevId));
            }
            task_pretest_hook.set_logger(MPLoggerService.Main, loggerMap);
            task_pretest_hook.init_runtime_runners();
            var param = new SettingObjectForUnifiedTask();
            param.others = MPSetting.Inst.others;
            param.storage = MPSetting.Inst.storage;
            param.test = MPSetting.Inst.test;
            param.start_click_time = this.TestStartTime;
            param.test_item_start_time = DateTime.Now;
            foreach (var dev in this.Devices)
            {
                var device_info = new DeviceInfoForTask();
                device_info.device_id = dev.DevId;
                device_info.barcode_text = dev.BarText;
                if(MPSetting.Inst.others.gui.Startopt.IsSn()) {
                    device_info.sn = dev.BarText;
                }
                device_info.com_port = dev.com_port;
                param.devices.Add(dev.DevId, device_info);
            }
            var set_result = task_pretest_hook.set_parameter(param);
            if(!set_result.ret)
            {
                MPLoggerService.Main.Error($"PreTest hook set_parameter fail: {set_result.msg}");
                return false;
            }
            var exec_result = task_pretest_hook.run();
            if(!exec_result.ret)
            {
                MPLoggerService.Main.Error($"PreTest hook run fail: {exec_result.msg}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// RF tests are crystal calibration and the AG Fos, Tx and Rx tests. running_DutTesting
        /// refuses them when neither the AG board nor ATMFG DUT boards are present.
        /// </summary>
        private bool has_rf_test()
        {
            if (Setting.test.XtalCal.IsCalibration)
            {
                return true;
            }
            else if (Setting.test.AGFosTest.IsTest)
            {
                return true;
            }
            else if (Setting.test.AGTxTest.IsTest)
            {
                return true;
            }
            else if (Setting.test.AGRxTest.IsTest)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for any RF test, or for the PV, gyro or temperature calibration test.
        /// </summary>
        private bool is_need_hci_vendor()
        {
            if (has_rf_test())
            {
                return true;
            }
            else if (Setting.test.PVTest.IsTest)
            {
                return true;
            }
            else if (Setting.test.GyroTest.IsTest)
            {
                return true;
            }
            else if (Setting.test.TemperatureCali.IsTest)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prepares and runs one test on all devices. Each failing preparation step moves the flow
        /// to TestingPrepareFail, except an AG board that cannot be reset, which shows a message
        /// box and goes to AptpAgResetFail. Global CLib values are set before device Prepare, and
        /// openocd is killed and the pretest hook run before the AG reset; only then does each
        /// device Start.
        /// </summary>
        private void running_DutTesting()
        {
            if (has_rf_test() && !has_aptp_ag && !has_apt)
            {
                MPLoggerService.Main.Error("Enable RF test need AG board.");
                change_tool_flow_state(ToolState.TestingPrepareFail);
                return;
            }

            // WaitAfterTestingStart is passed to Thread.Sleep, so it is in milliseconds.
            if (Setting.others.gui.WaitAfterTestingStart > 0)
            {
                MPLoggerService.LOG("main").Info(string.Format($"Testing will start after " + $"{Setting.others.gui.WaitAfterTestingStart}"));
                Thread.Sleep(Setting.others.gui.WaitAfterTestingStart);
            }

            //InitClibGlobalValue
            if (InitClibGlobalValue() == false)
            {
                change_tool_flow_state(ToolState.TestingPrepareFail);
                return;
            }

            // only use for aptp_ag
            SequenceCtrlMgr.Inst[SequenceType.APTP_AG].Reset();

            // The retry flag comes from state, which DutReady set to DutRetryTesting for a retry.
            if (Setting.test.CurrentTest.IsTest)
            {
                MPCurrentTestControl.Inst.Start(Setting.others, state == ToolState.DutRetryTesting);
            }

            // The first device whose Prepare fails stops the run, and the devices after it are not
            // prepared.
            for (int i = 0; i < Devices.Length; ++i)
            {
                if (!Devices[i].Prepare(state == ToolState.DutRetryTesting, TestStartTime))
                {
                    change_tool_flow_state(ToolState.TestingPrepareFail);
                    return;
                }
            }


            if (!run_kill_all_openocd_bat())
            {
                change_tool_flow_state(ToolState.TestingPrepareFail);
                return;
            }

            if (GuiXmlSetting.Inst.gui_test_items.using_pretest_hook && Setting.test.pretest_hook.IsTest)
            {
                if(!run_pretest_hook())
                {
                    change_tool_flow_state(ToolState.TestingPrepareFail);
                    return;
                }
            }

            // Up to five reset attempts with no pause between them; the first success ends the
            // loop.
            if (has_aptp_ag)
            {
                int retry_count = 5;
                bool reset_success = false;
                for (int i = 0; i < retry_count; ++i)
                {
                    if (reset_aptp_ag())
                    {
                        reset_success = true;
                        break;
                    }
                }
                if (!reset_success)
                {
                    MessageBox.Show("The connection between the AG board and the PC can’t be established, please close the tool and check the COM port connection and make sure MFx interface driver is installed.");
                    change_tool_flow_state(ToolState.AptpAgResetFail);
                    return;
                }
            }

            for (int i = 0; i < Devices.Length; ++i)
            {
                Devices[i].Start(state == ToolState.DutRetryTesting);
            }

            // Woken each time a device finishes. The event is cleared before the status scan, so a
            // device finishing during the scan sets it again and causes another pass. A device
            // counts as finished at AllSuccess or SomeFailed. Example: AllSuccess, SomeFailed and
            // one still running keep waiting; once the last one finishes, the run ends as
            // DutTestedFail.
            while (true)
            {
                bool allFinished = true;
                bool allPass = true;
                // Index 1 is EventExit; the worker then returns without changing the state.
                if (WaitHandle.WaitAny(new WaitHandle[] { EventOneDutTestFinished, EventExit }) == 1)
                {

                    MPLoggerService.LOG("main").Info("Exit Pressed");
                    return ;
                }
                EventOneDutTestFinished.Reset();

                foreach (MPItemCollection device in Devices)
                {
                    if (!(device.CollectionStatus == ItemCollectionStatus.AllSuccess
                        || device.CollectionStatus == ItemCollectionStatus.SomeFailed))
                        allFinished = false;
                    else if (device.CollectionStatus == ItemCollectionStatus.SomeFailed)
                        allPass = false;
                }
                if (allFinished)
                {
                    if (allPass)
                        change_tool_flow_state(ToolState.DutTestedPass);
                    else
                        change_tool_flow_state(ToolState.DutTestedFail);
                    break;
                }
            }
        }

        /// <summary>
        /// Clears each device's PEM in CLib first, so a PEM from an earlier run does not stay set.
        /// It then validates the secure debug and Zephyr options against the firmware file. The PEM
        /// is set for every device only when secure debug is already enabled.
        /// </summary>
        private bool InitClibGlobalValue()
        {
            foreach (var device in Devices)
            {
                DIMgr.get<CLib>().SetSecureDebugPem(device.DevId, "");
            }

            // Burning OTP bit 61 needs a firmware file built for secure debug. With no firmware
            // path, this check is skipped.
            if (Setting.test.burn_hw_otp.HwOtp.Contains(OTP_BIT_SECURE_DEBUG))
            {
                if (!string.IsNullOrEmpty(Setting.storage.programming.FlashFwPath))
                {
                    var info = DIMgr.get<CLib>().GetAtmFileInfor(Setting.storage.programming.FlashFwPath);
                    if (!info.is_using_secure_debug)
                    {
                        MPLoggerService.Main.Error($"You want to program OTP Secure Debug({OTP_BIT_SECURE_DEBUG}), but the ATM file doesn't support secure debug");
                        return false;
                    }
                }
            }
            
            // Any secure debug status other than NOT_SET needs a PEM file. With a firmware path,
            // the file must also support secure debug and hold the MD5 of that same PEM.
            if (Setting.storage.programming.secure_debug_status != MPStStorage_Programming.SecureDebugType.NOT_SET)
            {
                if (string.IsNullOrEmpty(Setting.storage.programming.secure_debug_pem))
                {
                    MPLoggerService.Main.Error("When you want use secure debug support, please select the PEM file.");
                    return false;
                }
                else if(!string.IsNullOrEmpty(Setting.storage.programming.FlashFwPath))
                {
                    Belrelin.Lib.AtmFile info = DIMgr.get<CLib>().GetAtmFileInfor(Setting.storage.programming.FlashFwPath);
                    if (!info.is_using_secure_debug)
                    {
                        MPLoggerService.Main.Error("The ATM file doesn't support secure debug");
                        return false;
                    }
                    var md5 = Md5.get_file_md5(Setting.storage.programming.secure_debug_pem);
                    if (info.md5_of_secure_debug_pem != md5)
                    {
                        MPLoggerService.Main.Error($"The ATM file can't authenticate by the pem: {Setting.storage.programming.secure_debug_pem}");
                        return false;
                    }
                }

                if (Setting.storage.programming.secure_debug_status == MPStStorage_Programming.SecureDebugType.AlreadyEnabledSecureDebug)
                {
                    MPLoggerService.Main.Info("Using secure debug PEM: {0}", Setting.storage.programming.secure_debug_pem);
                    foreach(var device in Devices)
                    {
                        DIMgr.get<CLib>().SetSecureDebugPem(device.DevId, Setting.storage.programming.secure_debug_pem);
                    }
                }
            }

            // A Zephyr ATM file cannot take a BD address written to NVDS.
            if (Setting.storage.programming.is_zephyr_atm)
            {
                if (Setting.storage.FlashNvdsTags.is_write_bdaddress_to_nvds)
                {
                    MPLoggerService.Main.Error("This is Zephyr ATM, can't write BD address to NVDS");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts the board on id 0 in the APTP_AG role at the configured baud rate. It confirms
        /// the board answers by reading its chip ROM version, then sets its DUT timeout to 2000.
        /// </summary>
        private bool init_aptp_ag()
        {
            ushort dev_id = APTP_AG_DEVICE_ID;
            if (!AtmMeasure.PrisaRenBoardInit(dev_id, ATM_ROLE.APTP_AG, GuiXmlSetting.Inst.AG_baudrate, true))
            {
                MPLoggerService.LOG("main").Error("Initial APT+ AG failed");
                return false;
            }

            Common.ROM_VERSION rom;
            bool dutInBootMode;
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out rom, out dutInBootMode, true, false))
            {
                MPLoggerService.LOG("main").Error("Get APT+ AG chip info failed");
                return false;
            }

            AtmMeasure.PrisaRenMiscDutToutSet(dev_id, 2000);

            return true;
        }

        /// <summary>
        /// Atm_NormalReset reports success as 1; any other value is a failure.
        /// </summary>
        private bool reset_aptp_ag()
        {
            ushort dev_id = APTP_AG_DEVICE_ID;

            int ret = AtmMeasure.Atm_NormalReset(dev_id);
            if (ret != 1)
            {
                MPLoggerService.Main.Error($"Reset APT+ AG failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops the AG board; RequestClose calls this when one was found.
        /// </summary>
        private bool uninit_aptp_ag()
        {
            ushort dev_id = APTP_AG_DEVICE_ID;
            if (!AtmMeasure.PrisaRenBoardStop(dev_id))
            {
                MPLoggerService.LOG("main").Error("Stop APT+ AG failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs two retry loops, each allowed parm attempts. The first repeats the board scan until
        /// CheckDevicesType accepts the set; the second repeats CreateDevices. Each attempt first
        /// waits up to 2000 ms on EventExit, which also paces the retries. Running out of attempts
        /// in either loop ends in BoardNotFound. Success initializes the AG board, enters
        /// Wait4Start and rebuilds the items with force set.
        /// </summary>
        private async Task running_SearchingMpBoard(object parm, System.Threading.CancellationToken token)
        {
            int retry = (int)parm;
            bool device_type_checked = false;
            ushort[] arry;
            do
            {
                // check exit first due to async func not using 'MPThread.StateChageTaskRunAsync'
                if (exit_press_detected())
                {
                    MPLoggerService.LOG("main").Info("Exit Pressed");
                    return;
                }

                if (token.IsCancellationRequested)
                { // in case canceled by yourself
                    // Cancellation surfaces as a TaskCanceledException from this task.
                    throw new TaskCanceledException();
                }

                arry = AtmMeasure.refresh_device_list();
                device_type_checked = CheckDevicesType(arry);

                // Example: with parm 10, the first scan logs 9 left, and the loop gives up after
                // the tenth scan.
                retry--;
                MPLoggerService.LOG("main").Info("Searching board {0} left", retry);
            } while (!device_type_checked && retry > 0);

            if (!device_type_checked)
            {
                change_tool_flow_state(ToolState.BoardNotFound);
                MPLoggerService.LOG("main").Warn("No board found !");
                return;
            }

            // Ids are unsigned, so after sorting id 0 comes first. has_aptp_ag is only set for id
            // 0, so dropping index 0 removes exactly the AG board: ids 3, 0, 1 become 1, 3. If the
            // AG was the only board, the array ends up empty and CreateDevices fails every
            // attempt.
            Array.Sort(arry);
            if (has_aptp_ag)
                arry = arry.Where((e, i) => i != 0).ToArray();

            bool devices_created = false;
            // The second loop gets the full retry count again.
            retry = (int)parm;
            do
            {
                // check exit first due to async func not using 'MPThread.StateChageTaskRunAsync'
                if (exit_press_detected())
                {
                    MPLoggerService.LOG("main").Info("Exit Pressed");
                    return;
                }

                devices_created = CreateDevices(arry);

                retry--;
                MPLoggerService.LOG("main").Info("Searching board {0} left", retry);
            } while (!devices_created && retry > 0);

            if (!devices_created)
            {
                change_tool_flow_state(ToolState.BoardNotFound);
                MPLoggerService.LOG("main").Warn("No board found !");
                return;
            }

            // init_aptp_ag logs its own failure; the flow continues to Wait4Start either way.
            if (has_aptp_ag)
            {
                init_aptp_ag();
            }

            change_tool_flow_state(ToolState.Wait4Start);
            RefreshItems(true);
        }

        /// <summary>
        /// WaitAny returns 0 when EventExit is set, and WaitHandle.WaitTimeout after 2000 ms. This
        /// call both checks for exit and delays the caller.
        /// </summary>
        private bool exit_press_detected()
        {
            // check exit first with time out in ms
            return (WaitHandle.WaitAny(new WaitHandle[] { EventExit }, 2000) == 0);
        }

        /// <summary>
        /// Does something only in auto test mode: it sleeps in 300 ms steps until the summed sleep
        /// reaches auto_test_interval, then starts the next run with no barcodes. Example: an
        /// interval of 1000 sleeps at 0, 300, 600 and 900, so the run starts after 1200 ms. Without
        /// auto test, or if it is switched off while waiting, the method returns and the state
        /// stays WaitingDutIn.
        /// </summary>
        private void running_WaitingDutIn()
        {
            int loops = 0;
            while (DevelopAngel.Inst.is_auto_test != false)
            {
                if (loops < DevelopAngel.Inst.auto_test_interval)
                {
                    Thread.Sleep(AUTO_TESTING_SUB_INTERVAL);
                    loops += AUTO_TESTING_SUB_INTERVAL;
                }
                else
                {
                    this.DutReady(null, false);
                    return;
                }
            }
        }

        /// <summary>
        /// Indexes follow the array: 0 is EventDutOut, 1 is EventExit, 2 is EventBack. A timeout
        /// (500 ms in auto test, 100000000 ms otherwise) returns WaitHandle.WaitTimeout, which
        /// moves on to WaitingDutIn just as a DutOut does.
        /// </summary>
        private void running_WaitingDutOut()
        {
            var got = WaitHandle.WaitAny(
                new[] { EventDutOut, EventExit, EventBack },
                DevelopAngel.Inst.is_auto_test ? 500 : 100000000);

            if (got == 1 || got == 2) // Exit or Back
            {
                if (got == 1)
                    MPLoggerService.LOG("main").Info($"Exit Pressed {got.ToString()}");
                else
                    MPLoggerService.LOG("main").Warn($"Back Pressed {got.ToString()}");
                return;
            }
            change_tool_flow_state(ToolState.WaitingDutIn);
        }

        /// <summary>
        /// Closing also flushes the writer. The null check lets this be called when no log is open.
        /// </summary>
        private void StopProductionLog()
        {
            if (_curPlogSw != null)
            {
                _curPlogSw.Close();
                _curPlogSw = null;
            }
        }

        /// <summary>
        /// Returns the file's first line, or an empty string when the name is null or the file is
        /// missing or empty.
        /// </summary>
        private string get_csv_header(string filename)
        {
            if (filename == null || !File.Exists(filename)) {
                return "";
            }
            using (var fs = File.OpenRead(filename)) {
                StreamReader reader = new StreamReader(fs);
                if (reader.EndOfStream) {
                    return "";
                }
                return reader.ReadLine();
            }
        }
        /// <summary>
        /// Makes sure a log directory exists. The default is logs/production under the current
        /// directory, with a trailing separator because file names are appended with +. The current
        /// writer is closed. If the last CSV file still has the current header, rows keep being
        /// appended to it; otherwise an empty CSV is deleted and a new file named after the current
        /// time in yyMMdd_HHmmss form is started with the header. A failure to open shows the
        /// exception and exits the application.
        /// </summary>
        private void ResetProductionLogFile()
        {
            if (Setting.LogDirectory == null || !Directory.Exists(Setting.LogDirectory))
            {
                string directory = Path.Combine(Directory.GetCurrentDirectory(), "logs", "production") + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(directory);
                Setting.LogDirectory = directory;
            }
            StopProductionLog();
            string latest_header = CsvLog.Inst.CsvFileHeader();
            string exist_header = "";
            // On the first call csvlogfilepath is empty, so exist_header stays empty.
            if (csvlogfilepath != "" && File.Exists(csvlogfilepath)) {
                exist_header = get_csv_header(csvlogfilepath);
            }
            // append to latest file 
            if (exist_header == latest_header) 
            {
                try
                {
                    _curPlogSw = File.AppendText(csvlogfilepath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                }
                return;
            }

            // delete null csv file
            if(File.Exists(csvlogfilepath) && EnhanceFile.is_null_csv_file(csvlogfilepath)) {
                File.Delete(csvlogfilepath);
            }

            // need new file
            csvlogfilepath = Setting.LogDirectory + DateTime.Now.ToString("yyMMdd_HHmmss") + ".csv";
            try
            {
                _curPlogSw = File.AppendText(csvlogfilepath);
                _curPlogSw.WriteLine(latest_header);
                _curPlogSw.Flush();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        /// <summary>
        /// Writes one CSV row per device whose is_need_report is set to the open production log.
        /// When UpdateFinalResultCommand is set, each row also goes to a temporary
        /// update_yyMMddHHmmss.csv in the log directory, which is passed to that command. Returns
        /// false only when the command exits non-zero. Relies on ResetProductionLogFile having
        /// opened _curPlogSw.
        /// </summary>
        private bool SaveResult2ProductionLog()
        {
            StreamWriter swTemp = null;
            string temp_process_result_csv = Setting.LogDirectory + "update_" + DateTime.Now.ToString("yyMMddHHmmss") + ".csv";
            if (Setting.others.hasUpdateFinalResultCommand)
            {
                // The temporary file starts with the same header as the production log, so the
                // command receives a complete CSV on its own.
                swTemp = File.CreateText(temp_process_result_csv);
                swTemp.WriteLine(CsvLog.Inst.CsvFileHeader());
            }

            foreach (var device in Devices)
            {
                if (!device.is_need_report){
                    continue;
                }
                string strData = "";

                // Only key content distinct
                string strMac = "";
                string strName = "";

                string failItem = device.FailItemName;
                // Only passing devices report the BD address and name remembered from the run.
                // Failing ones leave both empty unless a barcode supplies them below, and their
                // fail item stays FailItemName.
                if (device.CollectionStatus == ItemCollectionStatus.AllSuccess)
                {
                    strMac = device.PrevBdAddr != null ? MPUtil.BDADDR2String(device.PrevBdAddr, "") : "";
                    strName = (device.PrevName != null) ? device.PrevName : "";
                    failItem = "pass";
                }

                MPStOthers_Gui.StartOption start_option = Setting.others.gui.Startopt;
                MPStOthers_Gui.SecondInput second_input = Setting.others.gui.Secondinput;
                byte[] bda = null;
                // A barcode given as tag 1 replaces the MAC column, with the start option taking
                // priority over the second input. Its bytes are reversed before formatting, so the
                // column shows the parsed barcode's bytes in the opposite order.
                if (start_option.IsTag() && start_option.GetTagTag() == 1)
                {
                    // tag is BDADDR
                    bda = MPUtil.String2Array(device.BarText);
                }
                else if (second_input.IsTag() && second_input.GetTagTag() == 1)
                {
                    bda = MPUtil.String2Array(device.Bar2Text);
                }
                if (bda != null)
                {
                    Array.Reverse(bda);
                    strMac = MPUtil.BDADDR2String(bda, "");
                }
                // Second input tag 2 puts Bar2Text in the name column.
                if (second_input.IsTag() && second_input.GetTagTag() == 2)
                {
                    strName = device.Bar2Text;
                }

                // Columns: device id, MAC, COM port, name, fail item or pass, total time; then the
                // two barcodes, the serial number, one column per CsvLog topic, the config file
                // name and the device's start time.
                strData += $"{device.DevId}, {strMac}, {device.com_port}, " +
                          $"{strName}, {failItem}, {device.totaltime},";

                if (!string.IsNullOrEmpty(device.BarText))
                {
                    if (start_option.IsSn())
                    {
                        MPLoggerService.LOG(device.devidname).Info("SN: " + device.BarText);
                    }
                    else if (start_option.IsTag())
                    {
                        // X2 prints the tag number as two hex digits, so tag 1 appears as 01.
                        MPLoggerService.LOG(device.devidname).Info($"Tag {Setting.others.gui.Startopt.GetTagTag():X2}, Data {device.BarText}");
                    }

                    if (second_input.IsTag())
                    {
                        MPLoggerService.LOG(device.devidname).Info($"Tag {Setting.others.gui.Secondinput.GetTagTag():X2}, Data {device.Bar2Text}");
                    }
                }

                strData += device.BarText + ", " + device.Bar2Text + ",";
                // The SN column repeats BarText only when the start option is SN; otherwise it
                // stays empty.
                strData += start_option.IsSn() ? device.BarText + "," : ", ";
                // Topics are walked in CsvLog order so the cells line up with the header. A topic
                // the device did not log leaves an empty cell.
                foreach (var topic in CsvLog.Inst.Topics)
                {
                    if (device.csv_log.ContainsKey(topic))
                    {
                        strData += device.csv_log[topic] + ",";
                    }
                    else
                    {
                        strData += ",";
                    }
                }

                strData += Path.GetFileName(this.Setting.ConfigFile) + ", " +
                    device.TestStart.ToString("MM/dd/yyyy HH:mm:ss");
                _curPlogSw.WriteLine(strData);
                if (Setting.others.hasUpdateFinalResultCommand)
                {
                    swTemp.WriteLine(strData);
                }
            }
            // Flushed once after all rows so they reach the file, even though the writer stays
            // open for the next run.
            _curPlogSw.Flush();

            if (Setting.others.hasUpdateFinalResultCommand)
            {
                swTemp.Flush();
                swTemp.Close();

                MPLoggerService.LOG("main").Info($"Create result update process");
                MPLoggerService.LOG("main").Info($"Result file: \"{temp_process_result_csv}\"");
                string update_cmd = Setting.others.UpdateFinalResultCommand;
                // A command containing no quote at all is quoted as a whole, so a path with spaces
                // stays one token: tool.exe becomes "tool.exe" followed by the quoted result file.
                // A command that already contains quotes is used as written.
                if (!update_cmd.Contains("\""))
                {
                    update_cmd = $"\"{update_cmd}\"";
                }
                // The same runner as the hooks, with the result file as the last argument; a
                // non-zero exit moves the flow to UpdateResultFail, the rows are already written to
                // the production log either way.
                if (new WinCommandRunner(MPLoggerService.LOG("main")).run($"{update_cmd} \"{temp_process_result_csv}\"") != 0)
                {
                    return false;
                }
            }
            return true;
        }

        private void timeout()
        {
            MPLoggerService.LOG("main").Error("Timeout Error\n");
        }

        /// <summary>
        /// Linear search for the array position of a device id. The index is returned as a byte,
        /// and an unknown id throws.
        /// </summary>
        public byte GetIndexFromDeviceID(int id)
        {
            for (byte a = 0; a < this.Devices.Length; ++a)
            {
                if (id == this.Devices[a].DevId)
                {
                    return a;
                }
            }
            throw new Exception(String.Format("This ID({0}) is not exist.", id));
        }

        /// <summary>
        /// The public event wraps this private one, which OnPropertyChanged raises.
        /// </summary>
        private event PropertyChangedEventHandler _PropertyChanged;
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { this._PropertyChanged += value; }
            remove { this._PropertyChanged -= value; }
        }

        public TaskSettingFilePathHelper MyMruList { get => _MyMruList; }
        public MPSetting Setting { get => MPSetting.Inst; }

        /// <summary>
        /// Static, while the class itself is a singleton; it stays NonState until Init starts the
        /// flow.
        /// </summary>
        private static MPFactory.ToolState _state = ToolState.NonState;
        /// <summary>
        /// Setting the current state again is ignored. Fail states log at error level, all others
        /// at info. Once the state is Wait4Close, a new state is only logged, not stored or
        /// executed. Otherwise the change is announced as "state" and ExecuteTask runs
        /// synchronously, so the finished trace comes after any nested changes.
        /// </summary>
        public void change_tool_flow_state(ToolState s)
        {
            if (_state == s)
                return;

            MPLoggerService.Main.Trace("[{0}] start change state to {1}",
                Thread.CurrentThread.ManagedThreadId, s.ToString());
            if (s == ToolState.DutTestedFail
             || s == ToolState.UpdateResultFail)
            {
                MPLoggerService.Main.Error($"Factory state = {s}");
            }
            else
            {
                MPLoggerService.Main.Info($"Factory state = {s}");
            }
            if (_state != ToolState.Wait4Close)
            {
                this.SetField(ref _state, s, "state");
                ExecuteTask();
            }
            MPLoggerService.LOG("main").Trace("[{0}] finished change state to {1}",
                Thread.CurrentThread.ManagedThreadId, s.ToString());
        }

        public ToolState state {
            get {
                return _state;
            }
        }

        // call back from AtmClib write lower level log to .net
        public static bool LogFromLowerDll(Level level, int devid, string msg, LogContextType log_context_type)
        {
            // Messages carrying the AG id go to the device that currently owns the AG sequence.
            // When that owner is MAIN_LOG_DEVICE_ID, they reach the main log.
            if (devid == APTP_AG_DEVICE_ID)
            {
                devid = MPFactory.aptp_ag_owner_id;
            }
            Logger concreated_logger = null;
            if (devid != MAIN_LOG_DEVICE_ID)
            {
                // Per-device logs are named by the id padded to four digits in parentheses, so
                // device 5 logs to "(0005)".
                string cur_log_name = string.Format(String.Format("({0:d4})", devid));
                concreated_logger = MPLoggerService.LOG(cur_log_name);
            }
            else
            {
                concreated_logger = MPLoggerService.LOG("main");
            }

            // Any context other than LOG_CTX_CLIB is tagged [OCD].
            var prefix = (log_context_type == LogContextType.LOG_CTX_CLIB) ? "[CLib]" : "[OCD]";
            switch (level)
            {
                case Level.ATM_LOG_LV_DEBUG:
                    concreated_logger.Debug(prefix + msg);
                    break;
                case Level.ATM_LOG_LV_INFO:
                    concreated_logger.Info(prefix + msg);
                    break;
                case Level.ATM_LOG_LV_WARN:
                    concreated_logger.Warn(prefix + msg);
                    break;
                case Level.ATM_LOG_LV_ERROR:
                    concreated_logger.Error(prefix + msg);
                    break;
                case Level.ATM_LOG_LV_FATAL:
                default:
                    concreated_logger.Fatal(prefix + msg);
                    break;
            }
            return true;
        }
        
        /// <summary>
        /// Registers the log callbacks with the native library at debug level, sets up resources
        /// and the recent-file list, and subscribes the caller's handler. It loads the most recent
        /// config if there is one, announcing default settings otherwise, and starts the flow at
        /// InitMpSoftware. The returned Devices is the field as it stands then; CreateDevices later
        /// announces a filled list through the "Devices" property change.
        /// </summary>
        public (MPSetting, MPItemCollection[]) Init(InitParam parms)
        {
            AtmMeasure.PrisaRenMiscLogCbReg(cb, wcb);
            AtmMeasure.PrisaRenMiscLogLevelSet(Level.ATM_LOG_LV_DEBUG);
            resources = new ResourceManager(parms.resource, Assembly.GetExecutingAssembly());

            this._MyMruList = new TaskSettingFilePathHelper($"MPTool", parms.cfgfilenum);
            this.init_param = parms;
            MPLoggerService.LOG("main").Info("----->Boot<-----");
            // Subscribed before any load, so the caller hears the Setting and MyMruList changes
            // raised below.
            PropertyChanged += parms.appProperChangeEventHandler;

            // Auto load MRU
            var lastConfigFilePath = this._MyMruList.GetLastFile();
            if (null == lastConfigFilePath || !this.LoadConfig(lastConfigFilePath))
            {
                MPLoggerService.LOG("main").Trace("Default setting load");
                OnPropertyChanged("Setting");
            }

            change_tool_flow_state(ToolState.InitMpSoftware);
            GC.KeepAlive(cb);
            GC.KeepAlive(wcb);
            return (Setting, Devices);
        }

        /// <summary>
        /// Boards match when their types are equal, or when both are MPBOARD1 or MPBOARD2 in any
        /// mix.
        /// </summary>
        private bool is_compatible_device(
            ATM_BOARD_TYPE a,
            ATM_BOARD_TYPE b)
        {
            if (a == b)
            {
                return true;
            }
            if ((a == ATM_BOARD_TYPE.MPBOARD1 || a == ATM_BOARD_TYPE.MPBOARD2)
            &&
                (b == ATM_BOARD_TYPE.MPBOARD1 || b == ATM_BOARD_TYPE.MPBOARD2))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Marks the AG only when it is on id 0 and reports the APT board; every other board must
        /// have a driver and be of one compatible type, where MPBOARD1 and MPBOARD2 count as one.
        /// </summary>
        private bool CheckDevicesType(ushort[] dev_id)
        {
            // Counts every id, the AG board included.
            supportdevices = dev_id.Length;

            if (dev_id.Length == 0)
            {
                Devices = null;
                OnPropertyChanged("Devices");
                return false;
            }

            ATM_BOARD_TYPE global_board_type = ATM_BOARD_TYPE.ATM_BOARD_INVALID;
            // Each check starts anew, so a golden board or APT that is gone is no longer counted.
            has_aptp_ag = has_apt = false;
            foreach (var id in dev_id)
            {
                ATM_BOARD_TYPE cur_devive_type = AtmMeasure.PrisaRenBoardCheckType(id);
                if (id == APTP_AG_DEVICE_ID && cur_devive_type == ATM_BOARD_TYPE.ATM_BOARD_ATMFG)
                {
                    has_aptp_ag = true;
                    continue;
                }

                if (cur_devive_type == ATM_BOARD_TYPE.ATM_BOARD_INVALID)
                {
                    MPLoggerService.LOG("main").Error("Found" + $" board {id} without MFx driver installed.");
                    return false;
                }

                if (global_board_type == ATM_BOARD_TYPE.ATM_BOARD_INVALID)
                {
                    global_board_type = cur_devive_type;
                }
                else if (!is_compatible_device(global_board_type, cur_devive_type))
                {
                    MPLoggerService.LOG("main").Error("Different type of boards found simultaneously");
                    MPLoggerService.LOG("main").Error("Please connect only one type of boards");
                    return false;
                }
            }
            // If id 0 was the only board and was the AG, the type stays ATM_BOARD_INVALID but true
            // is still returned. Example: id 0 as ATMFG with ids 1 and 2 as MPBOARD1 gives
            // has_aptp_ag true and boardtype MPBOARD1.
            this.boardtype = global_board_type;
            if (boardtype == ATM_BOARD_TYPE.ATM_BOARD_ATMFG)
            {
                this.has_apt = true;
            }
            MPLoggerService.LOG("main").Trace("Check test board type is " + this.boardtype.ToString());
            return true;
        }

        /// <summary>
        /// Builds a fresh device array in the given id order: one collection per board, with its
        /// COM port, its own runtime settings and a shared context that logs to that device's log.
        /// It subscribes the app handler, the factory handler and the finish callback to each. If a
        /// device's Init fails, the method returns false at once and leaves later slots null; the
        /// search loop then calls it again with a new array.
        /// </summary>
        private bool CreateDevices(ushort[] dev_id)
        {
            supportdevices = dev_id.Length;
            if (dev_id.Length == 0)
            {
                Devices = null;
                OnPropertyChanged("Devices");
                return false;
            }
            this.Devices = new MPItemCollection[dev_id.Length];
            for (int i = 0; i < this.Devices.Length; ++i)
            {
                byte port = 0;
                AtmMeasure.PrisaRenBoardComPort(dev_id[i], ref port);
                RuntimeSettings rtssettings = new RuntimeSettings();
                SharedContextNotifier notifier = new SharedContextNotifier(rtssettings);
                SharedContext context = new SharedContext(MPLoggerService.LOG(dev_id[i]), notifier);
                this.Devices[i] = new MPItemCollection()
                {
                    Index = i,
                    DevId = dev_id[i],
                    com_port = port,
                    boardtype = this.boardtype,
                    shared_context = context,
                    runtime_settings = rtssettings
                };
                this.Devices[i].PropertyChanged += init_param.appProperChangeEventHandler;
                this.Devices[i].PropertyChanged += FactoryPropertyChangedEventHandler;
                this.Devices[i].cb_test_finish += this.OnDutTestFinish;
                if (!this.Devices[i].Init()) return false;
            }
            // Registered once the array is complete; LoadConfig also registers it after each
            // successful load.
            Setting.SetttingPropertyChangeEvent(FactoryPropertyChangedEventHandler);
            OnPropertyChanged("Devices");
            MPLoggerService.LOG("main").Trace("Devices load");

            return true;
        }

        /// <summary>
        /// A null filename skips loading but still rebuilds the items and shows the risky-action
        /// pop-ups. On a failed load, onloading is cleared and false is returned without
        /// rebuilding. A successfully loaded file becomes ConfigFile and the newest recent file.
        /// </summary>
        public bool LoadConfig(string filename)
        {
            if (filename != null)
            {
                onloading = true;
                if (MPSetting.Inst.SerializeLoad(filename))
                {
                    Setting.SetttingPropertyChangeEvent(FactoryPropertyChangedEventHandler);
                    Setting.ConfigFile = filename;
                    OnPropertyChanged("Setting");
                    MPLoggerService.LOG("main").Info("Load config file from: " + filename);

                    this._MyMruList.AddFile(filename);
                    OnPropertyChanged("MyMruList");
                }
                else
                {
                    MPLoggerService.LOG("main").Error($"Load config file from: " + filename + " failed!");
                    onloading = false;
                    return false;
                }
            }
            onloading = false;
            RefreshItems(false);
            pop_risky_action_message();
            return true;
        }

        /// <summary>
        /// With no file name, a save dialog asks for one, starting in the current directory only
        /// when the recent-file list is empty; cancelling returns without saving. The chosen file
        /// becomes ConfigFile and is added to the recent-file list.
        /// </summary>
        public void SaveConfig(string filename)
        {
            if (filename == null || filename=="")
            {
                var dlg = new SaveFileDialog();
                if (MyMruList.FileInfos.Count == 0)
                {
                    dlg.InitialDirectory = Directory.GetCurrentDirectory();
                }
                dlg.Filter = "xml files(*.xml)|*.xml";
                dlg.FilterIndex = 2;
                dlg.RestoreDirectory = true;
                dlg.Title = "Please select file to save configuration:";
                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                filename = dlg.FileName;
            }
            Setting.ConfigFile = filename;
            MPSetting.Inst.SerializeSave(filename, Setting);
            this._MyMruList.AddFile(filename);
            OnPropertyChanged("MyMruList");
            MPLoggerService.LOG("main").Info("Save config to: " + filename);
        }

        /// <summary>
        /// The language choice is kept in the registry under MPTool. GetCurrentLanguage falls back
        /// to the current UI culture name when none is saved.
        /// </summary>
        public static void ChangeCurrentLanguage(String lang)
        {
            RegistryTools.SaveSetting("MPTool", "Language", lang);
        }

        public static String GetCurrentLanguage()
        {
            return (String)RegistryTools.GetSetting("MPTool", "Language", CultureInfo.CurrentUICulture.Name);
        }

        public void ClearRecentConfigFiles()
        {
            this.MyMruList.RemoveAll();
            OnPropertyChanged("MyMruList");
        }

        /// <summary>
        /// Assigns the value and raises PropertyChanged only when it differs by the default
        /// equality comparer; returns whether it changed.
        /// </summary>
        public bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            lock (propertyName)
            {
                this._PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
