/*
 * Runs a board-based production test tool as a state machine. change_tool_flow_state stores the
 * shared static state, raises a "state" change and calls ExecuteTask, which starts the worker for
 * that state through MPThread; each worker ends by choosing the next state. The normal path is
 * board search, device creation, Wait4Start, DutReady checks, testing, then writing results to the
 * production CSV and waiting for the next DUT. UI calls and worker threads meet through wait
 * handles: EventExit on close, EventBack on Stop, EventDutOut on DutOut, and
 * EventOneDutTestFinished on each device finish. Recent config paths are kept in the registry, and
 * library log callbacks go to per-device loggers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Resources;
using RennoDor.Source.MPFlow;
using static AtmMeasure;
using NLog;
using RennoDor;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace Belrelin.MPTool
{
    public partial class MPFactory
    {
        // singleton {
        private static MPFactory g_instance = null;

        /// <summary>
        /// The first access builds the instance, and building it registers the APTP_AG owner-change
        /// callback, so that registration happens once, before any logging is routed.
        /// </summary>
        public static MPFactory Inst => g_instance ?? (g_instance = new MPFactory());
        private MPFactory()
        {
            // When the sequence controller moves the APTP_AG device to another owner,
            // aptp_ag_owner_id follows it. LogFromLowerDll then files messages for device 0 under
            // that owner's logger.
            RennoDor.SequenceCtrlMgr.Inst[SequenceType.APTP_AG].set_on_change_allow_dev_callback(on_aptp_ag_change_allow_dev) ;
        }
        public delegate void UIRefresh(string status = null, MPBelrelinColor color = null);

        /// <summary>
        /// Only the new owner is kept; the previous owner in old is not needed, because log routing
        /// looks only at the current owner.
        /// </summary>
        private void on_aptp_ag_change_allow_dev(int old, int next)
        {
            aptp_ag_owner_id = next ;
        }
        // singleton }

        // kill all openocd application batch
        private static string kill_all_openocd_batch = @"C:\BelrelinMP\kill_all_openocd.bat";

        /// <summary>
        /// Returns a fixed hint string; the method does not depend on any state or setting.
        /// </summary>
        public static String GetToolTips()
        {
            string tooltips = "Please enable the item by change property in setting.";

            return tooltips;
        }

        /// <summary>
        /// Created by Init, and null before it. LoadConfig, SaveConfig and ClearRecentConfigFiles
        /// all use it, so Init must run first.
        /// </summary>
        private MruList _MyMruList;
        public MruList MyMruList { get => _MyMruList; }

        public MPSetting Setting { get => MPSetting.Inst; }

        /// <summary>
        /// The public event only forwards subscriptions to the private _PropertyChanged, and
        /// OnPropertyChanged raises that private event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                this._PropertyChanged += value;
            }
            remove
            {
                this._PropertyChanged -= value;
            }
        }

        private event PropertyChangedEventHandler _PropertyChanged;
        public readonly int ItemsRebuilt;
        /// <summary>
        /// Saved by Init. CreateDevices later reads its appProperChangeEventHandler to subscribe
        /// each new device collection.
        /// </summary>
        InitParam init_param;
        /// <summary>
        /// Both CheckDevicesType and CreateDevices set this to the number of board IDs they are
        /// given, including zero.
        /// </summary>
        public static int supportdevices = 0 ;
        /// <summary>
        /// True while LoadConfig deserializes. It keeps the default branch of
        /// FactoryPropertyChangedEventHandler from logging Fatal for property names raised during
        /// loading.
        /// </summary>
        private bool onloading;
        public string current_config = null;
        public List<ThreadStart> RunningTasks = new List<ThreadStart>();

        /// <summary>
        /// Writer for the open production CSV. ResetProductionLogFile opens it, StopProductionLog
        /// closes it and sets it to null, and SaveResult2ProductionLog reopens it when it finds
        /// null.
        /// </summary>
        private StreamWriter _curPlogSw = null;
        /// <summary>
        /// Static readonly fields keep both delegates referenced while the class is loaded. Init
        /// passes them to PrisaRenMiscLogCbReg, and both point at LogFromLowerDll.
        /// </summary>
        public static readonly AtmMeasure.LogDelegate cb = new AtmMeasure.LogDelegate(LogFromLowerDll);
        public static readonly AtmMeasure.WLogDelegate wcb = new AtmMeasure.WLogDelegate(LogFromLowerDll);


        /// <summary>
        /// EventDutOut is auto-reset, so one call wakes one wait in running_WaitingDutOut, which
        /// then moves to WaitingDutIn. A call made while nobody waits stays pending until the next
        /// wait uses it.
        /// </summary>
        public void DutOut()
        {
            EventDutOut.Set();
        }

        /// <summary>
        /// Updates the log start time, then writes one line to every device log with the exe
        /// version and git hash. This marks where each new test begins.
        /// </summary>
        private void CreateNewLogFile()
        {
            MPLoggerService.UpdateLogStartTime();
            for (int i = 0; i < Devices.Length; i++)
            {
                Devices[i].DInfo("New test starting, V" + RennoDor.GuiSetting.Inst.exe_version + ", " + RennoDor.GuiSetting.Inst.git_hash);
            }
        }

        public System.DateTime TestStartTime = new System.DateTime();
        /// <summary>
        /// Prepares and starts one test round. It records the start time, refreshes the log view,
        /// marks each device log, and gives each device its barcode. It then runs
        /// InConsistencyCheck and, only on success, switches to a testing state. Switching the
        /// state runs running_DutTesting through ExecuteTask.
        /// </summary>
        public bool DutReady(string[] BarText, bool isRetry)
        {
            TestStartTime = System.DateTime.Now;
            MPLoggerService.RefreshRichTextBoxLogger();
            CreateNewLogFile();
            for (int i = 0; i < Devices.Length; i++)
            {
                // If BarText is null or shorter than Devices, the remaining devices get empty
                // text. For example, four devices with two bars give devices 2 and 3 "".
                var atm = BarText != null && i < BarText.Length ? BarText[i] : "";
                Devices[i].BarText = atm;
            }


            // Barcodes are assigned before this check because the duplicate check reads BarText. A
            // failed check leaves the state unchanged, so the caller can try again.
            if (!InConsistencyCheck(BarText))
            {
                return false;
            }
            change_tool_flow_state(isRetry ? ToolState.DutRetryTesting : ToolState.DutTesting);


            return true;
        }

        /// <summary>
        /// Refused while a test runs or a board search is in progress. Otherwise it drops the
        /// devices and restarts from InitMpSoftware, which goes straight on to SearchingMpBoard.
        /// </summary>
        public bool DutRefresh()
        {
            if (state == ToolState.DutTesting || state == ToolState.DutRetryTesting || state == ToolState.SearchingMpBoard)
            {
                return false;
            }

            Devices = null;
            OnPropertyChanged("Devices");
            change_tool_flow_state(ToolState.InitMpSoftware);
            return true;
        }

        /// <summary>
        /// Receives property names from the setting objects and from each device collection. It
        /// maps them to coarser notifications ("GlobalSetting", "NvdsSetting", "TestingSetting")
        /// for the app handler. A new setting property needs a case here, or the default branch
        /// logs Fatal once the tool is past InitMpBoard.
        /// </summary>
        public void FactoryPropertyChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {

            MPItemCollection MpIset = sender as MPItemCollection;
            switch (e.PropertyName)
            {
                // No.1: Listen all GlobalSetting Properties Changed 
                case "SaveConfig":
                    // Acts as a one-shot request: a true flag is reset to false before
                    // "SaveConfig" is passed on, so each request produces one notification.
                    if (Setting.NvdsSetting.FlashNvdsTags.SaveConfig)
                    {
                        Setting.NvdsSetting.FlashNvdsTags.SaveConfig = false;
                        OnPropertyChanged("SaveConfig");
                    }
                    break;
                // With start option tag 1, SaveResult2ProductionLog takes the BD address from the
                // scanned BarText. The NVDS tag method is therefore forced to DISABLE.
                case "Startopt": if (Setting.GlobalSetting.gui.Startopt.IsTag())
                                    {
                                        if (Setting.GlobalSetting.gui.Startopt.GetTagTag() == 1)
                                        {
                                            Setting.NvdsSetting.FlashNvdsTags.Method = GetInforMethod.DISABLE;
                                        }
                                    }
                                    OnPropertyChanged("GlobalSetting");break;
                case "TimeStampGenerateMethod":
                case "IsWriteTimeStamp":
                case "TimeStampValue":
                case "NvdsStart":
                case "user_bin_file_from":
                case "UserBinFilePath":
                case "BarcodeLength":
                    OnPropertyChanged("GlobalSetting");
                    break;
                case "OtpNvdsBin":
                case "FlashNvdsBin":
                case "nvds_file_from":
                case "IndepenFlashNvdsBin":
                case "FlashFwPath":
                case "EraseFullyFlash":
                case "BdaGenType":
                case "IsWriteBdaddress":
                case "IsWriteDevname":
                case "Devname_02":
                case "HWResetSetting":
                case "SWDWakeupSetting":
                case "HWResetCtrl":
                case "secure_debug_pem":
                case "secure_debug_status":
                case "GetCmd":
                case "FinishCmd":
                case "Bdaddr_01":
                case "CustomTagFile":
                case "Left":
                case "Total":
                case "TxPower":
                case "Tx":
                case "Rx":
                case "Cts":
                case "Rts":
                    OnPropertyChanged("GlobalSetting");
                    OnPropertyChanged("NvdsSetting");
                    break;
                // No.2: Listen all TestingSetting Properties Changed 
                case "TaskThreadTimeoutMs":
                case "ReadTimeout":
                case "Phy":
                case "TestTimes":
                case "Testtimes":
                case "DelayAfterVM":
                case "ProcessCommand":
                case "ExtProcNeedUart":
                case "FreThr":
                case "RssiToleranceUpper":
                case "RssiToleranceLower":
                case "MeterInterface":
                case "MultiChannels":
                case "GoldenRssi":
                case "AutoCaliEn":
                case "CalibrationOrWriteFixed":
                case "time_for_boot":
                case "PacketLength":
                case "PacketType":
                case "ReadInterval":
                case "program_address":
                case "isConnTest":
                case "fixed_cap":
                case "str_Slot1":
                case "is_log_before_burn":
                case "is_log_after_burn":
                case "is_log_after_reset":
                case "isAdvTest":
                case "test_code_path":
                case "IsNeedSequential":
                case "ToleranceUpper":
                case "ToleranceLower":
                case "MeterRange":
                case "MeterResolution":
                case "str_Slot0":
                case "str_Slot2":
                case "str_Slot3":
                case "str_Slot4":
                case "str_Slot5":
                case "str_Slot6":
                case "str_Slot7":
                case "BaseTemperature":
                case "PerTolerance":
                case "WriteToCaliData":
                case "Threshold":
                case "Ratio":
                case "MeasureRange":
                case "RFRamBin":
                case "IsTest":
                case "TestTime":
                case "Channels":
                case "ToleranceUpper_All":
                case "ToleranceUpper_Each":
                case "Gain":
                case "Volt":
                case "Txrx":
                case "Timeout":
                case "sec_jrnl_bin":
                    OnPropertyChanged("TestingSetting");
                    break;
                    // No.3: Listen NvdsSetting Properties Changed 
                case "Method":  if (Setting.GlobalSetting.gui.Startopt.IsTag())
                                {
                                    if (Setting.GlobalSetting.gui.Startopt.GetTagTag() == 1)
                                    {
                                        Setting.NvdsSetting.FlashNvdsTags.Method = GetInforMethod.DISABLE;
                                    }
                                }
                                OnPropertyChanged("NvdsSetting");
                                break;
                // These names come from device collections and are deliberately ignored here.
                case "StatusChangedAll": break;
                case "StatusChangeItemOnly": break;
                case "CollectionStatus": break;
                case "Count": break;
                case "Secondinput":
                default:
                    // The comparison uses enum order. Only states declared after InitMpBoard
                    // (Wait4Start onward) report names that are not mapped, so reordering
                    // ToolState changes when this fires.
                    if ((int)this.state > (int)ToolState.InitMpBoard && onloading==false)
                    {
                        MPLoggerService.LOG("main").Fatal("Please add " + e.PropertyName + " to FactoryPropertyChangedEventHandler in " + GetType().FullName);
                    }
                   break;
            }
        }

        /// <summary>
        /// Rebuilds every device's test items from the current settings, restarts the production
        /// log, and notifies "ItemsRebuilt". The acquired BD address and custom tag state are reset
        /// first, so the rebuilt items start from fresh assignments.
        /// </summary>
        public void RefreshItems(bool force=false)
        {
            if (Devices != null)
            {
                Setting.NvdsSetting.FlashNvdsTags.ResetAcquiredBdaddr();
                Setting.NvdsSetting.FlashNvdsTags.CustomTagFile?.ResetAcquiredTag();
                foreach (MPItemCollection Device in Devices)
                {
                    // Skips null slots, which can remain when CreateDevices stops on a failed
                    // device Init.
                    if (Device == null)
                    {
                        continue;
                    }
                    Device.RearrangeTestItem(Setting.GlobalSetting, Setting.TestingSetting, Setting.NvdsSetting);
                }
                ResetProductionLogFile();
                //track it only when devices count is not zero. component binding should not error.
                if ( Devices.Length != 0 | force ) OnPropertyChanged("ItemsRebuilt");
            }
            else
            {
                OnPropertyChanged("ItemsRebuilt");
            }

            // Reminds the operator which OTP bits are selected whenever OTP burning is enabled
            // with at least one bit. The bits are joined with commas into the resource message.
            if (Setting.TestingSetting.burn_atm33_otp.IsTest && Setting.TestingSetting.burn_atm33_otp.Atm33Otp.Count != 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    String.Format(MPUtil.GetResourceString("SELECT_OTP_NOTICE"), 
                                    String.Join(",", Setting.TestingSetting.burn_atm33_otp.Atm33Otp)),
                                    MPUtil.GetResourceString("SELECT_OTP_NOTICE_TITLE"));
            }
        }

        /// <summary>
        /// Closes the tool flow. The AG is stopped if present, the state becomes Wait4Close, and
        /// then EventExit is set.
        /// </summary>
        public void RequestClose()
        {
            if( has_aptp_ag )
            {
                uninit_aptp_ag();
            }
            // After Wait4Close is stored, change_tool_flow_state no longer stores or runs any
            // state. Workers woken by the manual-reset EventExit therefore cannot move the flow
            // forward.
            change_tool_flow_state(ToolState.Wait4Close);
            EventExit.Set();
        }


        /// <summary>
        /// Testing can start only from Wait4Start; in any other state it returns false without
        /// touching the devices.
        /// </summary>
        public bool Start(string[] BarsText, bool isRetry)
        {
            if (ToolState.Wait4Start == this.state)
            {
                return DutReady(BarsText, isRetry);
            }

            return false;
        }

        /// <summary>
        /// Allowed only while waiting for a DUT. EventBack wakes running_WaitingDutOut, which logs
        /// "Back Pressed" and leaves the state alone. The state then returns to Wait4Start and the
        /// production CSV is closed.
        /// </summary>
        public bool Stop()
        {
            if (ToolState.WaitingDutOut == this.state || ToolState.WaitingDutIn == this.state)
            {
                MPFactory.Inst.EventBack.Set();
                change_tool_flow_state(ToolState.Wait4Start);
                StopProductionLog();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Subscribed to every device's cb_test_finish. The manual-reset event stays set until
        /// running_DutTesting resets it, so a finish is not lost while the loop is busy.
        /// </summary>
        public void OnDutTestFinish()
        {
            EventOneDutTestFinished.Set();
        }

        /// <summary>
        /// Manual reset; set by each device finish and reset by the testing loop before it checks
        /// device statuses.
        /// </summary>
        ManualResetEvent EventOneDutTestFinished = new ManualResetEvent(false);
        /// <summary>
        /// Auto reset, so each Stop signal is consumed by one wait.
        /// </summary>
        EventWaitHandle EventBack = new AutoResetEvent(false);
        /// <summary>
        /// Auto reset, so each DutOut call is consumed by one wait.
        /// </summary>
        EventWaitHandle EventDutOut = new AutoResetEvent(false);
        /// <summary>
        /// Manual reset and never reset in this class. Once RequestClose sets it, every later wait
        /// on it returns at once.
        /// </summary>
        EventWaitHandle EventExit = new ManualResetEvent(false);

        /// <summary>
        /// Set during board search when the board type is APTP_PROX and the lowest enumerated ID is
        /// 0. That ID is then kept out of Devices and handled as the AG.
        /// </summary>
        bool has_aptp_ag = false;

        /// <summary>
        /// Clears the items of every device and notifies a rebuild. Devices must be non-null here,
        /// because the loop does not check it.
        /// </summary>
        void ClearItems()
        {
            foreach (MPItemCollection item in Devices)
                item.Clear();
            OnPropertyChanged("ItemsRebuilt");
        }

        /// <summary>
        /// Step in milliseconds for the auto-test wait loop in running_WaitingDutIn. It is also
        /// passed to the board search task runner.
        /// </summary>
        private const int AUTO_TESTING_SUB_INTERVAL = 300;

        /// <summary>
        /// Runs on the thread that called change_tool_flow_state. States with a worker hand it to
        /// MPThread; InitMpSoftware and TestingPrepareFail change state directly, which re-enters
        /// this method.
        /// </summary>
        private void ExecuteTask()
        {
            switch (this.state)
            {
                case ToolState.InitMpSoftware:
                    change_tool_flow_state(ToolState.SearchingMpBoard);
                    break;
                case ToolState.SearchingMpBoard:
                    MPThread.ManagedTaskRunCancelableAsync(running_SearchingMpBoard, 10, AUTO_TESTING_SUB_INTERVAL);
                    break;
                case ToolState.Wait4Start:
                    break;
                case ToolState.WaitingDutIn:
                    MPThread.StateChageTaskRunAsync(running_WaitingDutIn, 30, null);
                    break;
                case ToolState.DutTesting:
                    // Both testing states use the same worker; running_DutTesting tells them apart
                    // through the state value. The timeout callback only logs an error.
                    MPThread.StateChageTaskRunAsync(running_DutTesting, 1200, timeout);
                    break;
                case ToolState.DutRetryTesting:
                    MPThread.StateChageTaskRunAsync(running_DutTesting, 1200, timeout);
                    break;
                // Preparation failure still raises OnTestingFinished, so listeners see the round
                // end, and then returns to WaitingDutIn.
                case ToolState.TestingPrepareFail:
                    if (OnTestingFinished != null)
                    {
                        OnTestingFinished();
                    }
                    change_tool_flow_state(ToolState.WaitingDutIn);
                    break;
                case ToolState.DutTestedFail:
                    MPThread.StateChageTaskRunAsync(running_DutTestedError, 3, null);
                    break;
                case ToolState.DutTestedPass:
                    MPThread.StateChageTaskRunAsync(running_DutTestedPass, 3, null);
                    break;
                case ToolState.WaitingDutOut:
                    MPThread.StateChageTaskRunAsync(running_WaitingDutOut, 3, null);
                    break;
                case ToolState.UpdateResultFail:
                    MPThread.StateChageTaskRunAsync(running_AfterUpdateResultFail, 3, null);
                    break;
                // These states start no work, and neither do states not listed here, such as
                // BoardNotFound and AptpAgResetFail. The tool stays there until DutRefresh, Start,
                // Stop or close is called.
                case ToolState.Nothing2Run:
                    break;
                case ToolState.Wait4Close:
                    break;
            }
        }

        /// <summary>
        /// Checks the settings for conflicts before a test round. Each failure is logged and
        /// returns false at once. When a valid custom tag file is set, its result is returned
        /// directly and the checks after that block are not run.
        /// </summary>
        private bool InConsistencyCheck(string[] BarText)
        {
            MPSettingGlobal gv = Setting.GlobalSetting;
            MPSettingCustomize nv = Setting.NvdsSetting;
            MPSettingTester tg = Setting.TestingSetting;

            var tgb = gv.programming.FlashNvdsBin;
            // Conflict: the NVDS bin carries a BDADDR tag, tag customization is disabled, and the
            // start option is not tag 1, so nothing supplies the address.
            if (tgb != null && tgb.is_valid)
            {
                if (nv.FlashNvdsTags.Method == GetInforMethod.DISABLE)
                {
                    if (tgb.FindTag(NvdsTags.BDADDR, false) != null)
                    {
                        if (!gv.gui.Startopt.IsTag() || !(gv.gui.Startopt.GetTagTag() == 1))
                        {
                            MPLoggerService.LOG("main").Error("BDADDR setting conflict. Correct with one of two ways: \n1. Enable [Tag customizations]. \n2. Use NVDS bin without tag BDADDR.\n3. Start option with tag BDADDR");
                            return false;
                        }
                    }
                }
            }

            // Manual BD address mode with no addresses left and none in use leaves nothing to
            // write.
            if (nv.FlashNvdsTags.Method != GetInforMethod.DISABLE &&
                nv.FlashNvdsTags.BdaGenType == BDAGENTYPE.BDATYPE_MANUAL
                && nv.FlashNvdsTags.Left == 0 && nv.FlashNvdsTags.UnderUsed == 0)
            {
                MPLoggerService.LOG("main").Error("No BT address. Please assign new or disable.");
                return false;
            }

            if (nv.FlashNvdsTags.CustomTagFile?.IsValid() ?? false)
            {
                if (nv.FlashNvdsTags.CustomTagFile.IsOut())
                {
                    MPLoggerService.LOG("main").Error("Out of tags. Please assign new file");
                    return false;
                }

                bool ret = true;

                // Checks every device rather than stopping at the first, so each device short of a
                // tag gets its own log line.
                foreach(var device in Devices)
                {
                    // uint.MaxValue is the marker for a device that has no tag assigned.
                    if (device.CurTagIdx == uint.MaxValue)
                    {
                        MPLoggerService.LOG("main").Error(String.Format("Tag shortage, DUT({0}) haven't assigned", device.DevId));
                        ret = false;
                    }
                }

                return ret;
            }

            // A finish command for external NVDS is only meaningful together with a get command.
            if (nv.FlashNvdsTags.IsNeedGetExternalNvds == false &&  nv.FlashNvdsTags.IsNeedExternalNvdsFinished == true)
            {
                MPLoggerService.Main.Error("External NVDS finished command is setting but get command is not setting");
                return false;
            }

            
            // When enabled in the XML settings, the number of found boards must equal the
            // configured count exactly.
            if (RennoDor.GuiXmlSetting.Inst.check_device_count.enable && RennoDor.GuiXmlSetting.Inst.check_device_count.count != Devices.Length)
            {
                MPLoggerService.Main.Error("Check device count failure, expected count: " +
                    String.Format("{0}, ", RennoDor.GuiXmlSetting.Inst.check_device_count.count) +
                    String.Format("actual count: {0}, please modify the ", Devices.Length) + "option in the " +
                    "\"" + RennoDor.GuiXmlSetting.loaded_setting_path + "\" and reopen the tool.");
                MessageBox.Show(MPUtil.GetResourceString("CHECK_DEVICE_COUNT_FAILURE_MSG"));
                return false;
            }

            // HashSet.Add returns false on a repeat. For example, {"A","B","A"} fails at the third
            // entry. Two empty barcodes also count as duplicates.
            if (gv.gui.IsCheckBarcodeDuplicate && BarText != null)
            {
                HashSet<string> barcode_collection = new HashSet<string>();
                foreach(string barcode in BarText)
                {
                    if(!barcode_collection.Add(barcode))
                    {
                        string msg = String.Format(MPUtil.GetResourceString("CHECK_BARCODE_DUPLICATE_FAIL"), barcode);
                        MPLoggerService.Main.Error(msg);
                        MessageBox.Show(msg);
                        return false;
                    }
                }
            }
            // The secure-debug rule is checked last; test items that need test code cannot run
            // once secure debug is already enabled on the device.
            if(tg.IsNeedTestCode && gv.programming.secure_debug_status == MPSettingGlobal_Programming.SecureDebugType.AlreadyEnabledSecureDebug) {
                MPLoggerService.Main.Error("After enabled Secure Debug, the device can't run the test code. Please disable the test items which need brun the test code");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Failed and passed rounds finish the same way; the outcome is already in each device's
        /// status for the CSV.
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
        /// Ends a round in this order: notify listeners, stop current measurement if enabled, then
        /// write the CSV. A failed write or a failed update command goes to UpdateResultFail, whose
        /// worker only moves on to WaitingDutIn. So a failure is logged at Error level but does not
        /// stop the flow.
        /// </summary>
        private void running_DutTestedFinished()
        {
            if (OnTestingFinished != null)
            {
                OnTestingFinished();
            }
            if (Setting.TestingSetting.CurrentTest.IsTest)
            {
                RennoDor.Source.MPFlow.MPCurrentTestControl.Inst.Stop();
            }
            if (!SaveResult2ProductionLog())
            {
                change_tool_flow_state(ToolState.UpdateResultFail);
            }else
            {
                change_tool_flow_state(ToolState.WaitingDutIn);
            }
            
        }

        private void running_AfterUpdateResultFail()
        {
            change_tool_flow_state(ToolState.WaitingDutIn);
        }

        /// <summary>
        /// Runs the fixed batch file without a window and with output captured. It returns false on
        /// a nonzero exit code after logging stderr, and logs stdout at Debug on success.
        /// </summary>
        public static bool run_kill_all_openocd_bat()
        {
            var start_info=new ProcessStartInfo(kill_all_openocd_batch)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (Process process = Process.Start(start_info))
            {
                process.WaitForExit();

                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();

                if (process.ExitCode != 0)
                {
                    MPLoggerService.Main.Error("Batch file execution failed.");
                    MPLoggerService.Main.Error("Error: " + error);
                    return false;
                }
                else
                {
                    MPLoggerService.Main.Debug("Batch file executed successfully.");
                    MPLoggerService.Main.Debug("Output: " + output);
                }
            }
            return true;
        }

        // return true success; return false failure
        private bool run_pretest_hook()
        {
            TaskPretestHook hook= new TaskPretestHook();
            Dictionary<ushort, Logger> logger_dict = new Dictionary<ushort, Logger>();
            foreach (var device in Devices)
            {
                // Dictionary.Add throws on a repeated key, so this relies on every DevId being
                // distinct.
                logger_dict.Add(device.DevId, MPLoggerService.LOG(device.DevId));
            }
            hook.set_logger(MPLoggerService.Main, logger_dict);
            hook.init_runtime_runners();

            SettingObjectForUnifiedTask set = new SettingObjectForUnifiedTask();
            set.global = MPSetting.Inst.GlobalSetting;
            set.cust = MPSetting.Inst.NvdsSetting;
            set.tester = MPSetting.Inst.TestingSetting;

            set.start_click_time = this.TestStartTime;
            set.test_item_start_time = DateTime.Now;

            foreach (var device in Devices)
            {
                DeviceInfoForTask di = new DeviceInfoForTask();
                di.device_id = device.DevId;
                di.barcode_text = device.BarText;
                // The barcode is passed as the serial number only when the start option is SN
                // mode; otherwise sn is left unset.
                if (MPSetting.Inst.GlobalSetting.gui.Startopt.IsSn())
                {
                    di.sn = device.BarText;
                }

                di.com_port = device.com_port;

                set.devices.Add(device.DevId, di);
            }

            ReturnVar<bool> param_ret = hook.set_parameter(set);
            if (!param_ret.ret)
            {
                MPLoggerService.Main.Error("PreTest hook set_parameter fail: " + param_ret.msg);
                return false;
            }

            ReturnVar<bool> run_ret = hook.run();

            if (!run_ret.ret)
            {
                MPLoggerService.Main.Error("PreTest hook run fail: " + run_ret.msg);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Worker for a test round. The steps run in order: optional delay, global checks, AG
        /// sequence reset, current test start, per-device Prepare, kill batch, pre-test hook, then
        /// AG reset. Any failure before the devices start sends the flow to TestingPrepareFail and
        /// returns. After that, all devices start and the method waits for them to finish.
        /// </summary>
        private void running_DutTesting()
        {
            if (Setting.GlobalSetting.gui.WaitAfterTestingStart > 0)
            {
                MPLoggerService.LOG("main").Info(String.Format("Testing will start after " +
                        String.Format("{0}", Setting.GlobalSetting.gui.WaitAfterTestingStart)));
                // Thread.Sleep takes milliseconds, so WaitAfterTestingStart is a delay in ms.
                Thread.Sleep(Setting.GlobalSetting.gui.WaitAfterTestingStart);
            }
            if (!InitClibGlobalValue())
            {
                change_tool_flow_state(ToolState.TestingPrepareFail);
                return;
            }
            
            RennoDor.SequenceCtrlMgr.Inst[SequenceType.APTP_AG].Reset();
            // Read once, before any device starts, so every Prepare call sees the same retry flag.
            bool isRetry = this.state == ToolState.DutRetryTesting;
            if (Setting.TestingSetting.CurrentTest.IsTest)
            {
                MPCurrentTestControl.Inst.Start(Setting.NvdsSetting, isRetry);
            }
            for (int i = 0; i < Devices.Length; i++)
            {
                
                // Stops at the first device that fails Prepare; devices after it are not prepared.
                if (!Devices[i].Prepare(isRetry, this.TestStartTime))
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

            if ( RennoDor.GuiXmlSetting.Inst.gui_test_items.using_pretest_hook &&
                Setting.TestingSetting.pretest_hook.IsTest )
            {
                if( !run_pretest_hook() )
                {
                    change_tool_flow_state(ToolState.TestingPrepareFail);
                    return;
                }
            }

            if( has_aptp_ag )
            {
                int retry = 5;
                bool reset_ok = false;
                // Tries the AG reset up to five times and stops at the first success. If all five
                // fail, the operator is told to reconnect and the state becomes AptpAgResetFail,
                // which starts no worker.
                for( int i = 0; i < retry; i++ )
                {
                    if( reset_aptp_ag() )
                    {
                        reset_ok = true;
                        break;
                    }
                }

                if( !reset_ok )
                {
                    MessageBox.Show( "Reset APT+ AG failed, please close tool and reconnect APT+ AG" );
                    change_tool_flow_state( ToolState.AptpAgResetFail );
                    return;
                }
            }

            for ( int i = 0; i < Devices.Length; i++)
            {
                // The retry flag is read from the state again here; nothing between here and its
                // first read changes the state on this path.
                Devices[i].Start(state == ToolState.DutRetryTesting);
            }

            // Each wake means at least one device finished. The loop leaves only when every device
            // is AllSuccess or SomeFailed, or on exit. For example, statuses [AllSuccess,
            // SomeFailed, running] keep waiting; when the third device reaches AllSuccess, the
            // round ends as DutTestedFail.
            while (true)
            {
                bool FinishWithoutError = true;
                bool SucessTest = true;
                // Index 1 is EventExit. It is manual reset, so closing the tool always ends this
                // loop, with no pass or fail state change.
                if (WaitHandle.WaitAny(new WaitHandle[] { EventOneDutTestFinished, EventExit }) == 1)
                {
                    MPLoggerService.LOG("main").Info("Exit Pressed");
                    break;
                }
                // Reset before scanning. A device that finishes after the reset either shows in
                // this scan or sets the event again for the next pass.
                EventOneDutTestFinished.Reset();
                foreach (var device in Devices)
                {
                    if (device.CollectionStatus != ItemCollectionStatus.AllSuccess && device.CollectionStatus != ItemCollectionStatus.SomeFailed)
                    {
                        FinishWithoutError = false;
                    }
                    else if (device.CollectionStatus == ItemCollectionStatus.SomeFailed)
                    {
                        SucessTest = false;

                    }
                }
                if (FinishWithoutError)
                {
                    if (SucessTest)
                        change_tool_flow_state(ToolState.DutTestedPass);
                    else
                        change_tool_flow_state(ToolState.DutTestedFail);
                    break;

                }
            }
        }

        /// <summary>
        /// Runs the secure debug and Zephyr checks that must pass before a round. Every device's
        /// PEM path is overwritten first, and the configured PEM is set again only in
        /// AlreadyEnabledSecureDebug mode. Returning false sends the flow to TestingPrepareFail.
        /// </summary>
        private bool InitClibGlobalValue()
        {
            foreach (var device in Devices)
            {
                AtmMeasure.SetSecureDebugPem(device.DevId, "");
            }
            // Bit 61 is the OTP secure debug bit named in the error message below. Selecting it
            // requires the flash ATM file to support secure debug.
            int OTP_BIT_SECURE_DEBUG = 61;
            //settings check.
            if (Setting.TestingSetting.burn_atm33_otp.Atm33Otp.Contains(OTP_BIT_SECURE_DEBUG))
            {
                if (!String.IsNullOrEmpty(Setting.GlobalSetting.programming.FlashFwPath))
                {
                    var fileInfo = AtmMeasure.GetAtmFileInfor(Setting.GlobalSetting.programming.FlashFwPath);
                    if (!fileInfo.is_using_secure_debug)
                    {
                        MPLoggerService.Main.Error("You want to program OTP Secure Debug(61), but the ATM file doesn't support secure debug");
                        return false;
                    }
                }
            }
            // Any secure debug mode other than the enum's zero value needs a PEM file. If a flash
            // ATM file is set, its recorded PEM MD5 must match the selected PEM's MD5.
            if((uint)Setting.GlobalSetting.programming.secure_debug_status != 0)
            {
                if (String.IsNullOrEmpty(Setting.GlobalSetting.programming.secure_debug_pem))
                {
                    MPLoggerService.Main.Error("When you want use secure debug support, please select the PEM file.");
                    return false;
                }

                if (!String.IsNullOrEmpty(Setting.GlobalSetting.programming.FlashFwPath))
                {
                    var fileInfo = AtmMeasure.GetAtmFileInfor(Setting.GlobalSetting.programming.FlashFwPath);
                    if (!fileInfo.is_using_secure_debug)
                    {
                        MPLoggerService.Main.Error("The ATM file doesn't support secure debug");
                        return false;
                    }
                    var md5_of_pem = Belrelin.Common.Md5.get_file_md5(Setting.GlobalSetting.programming.secure_debug_pem);
                    if(fileInfo.md5_of_secure_debug_pem != md5_of_pem)
                    {
                        MPLoggerService.Main.Error("The ATM file can't authenticate by the pem: " + Setting.GlobalSetting.programming.secure_debug_pem);
                        return false;
                    }
                }
                if (Setting.GlobalSetting.programming.secure_debug_status == MPSettingGlobal_Programming.SecureDebugType.AlreadyEnabledSecureDebug)
                {
                    MPLoggerService.Main.Info("Using secure debug PEM: {0}", Setting.GlobalSetting.programming.secure_debug_pem);
                    foreach (var device in Devices)
                    {
                        AtmMeasure.SetSecureDebugPem(device.DevId, Setting.GlobalSetting.programming.secure_debug_pem);
                    }
                }
            }
            // For Zephyr ATM images, writing the BD address to NVDS is rejected.
            if (Setting.GlobalSetting.programming.is_zephyr_atm)
            {
                if (Setting.NvdsSetting.FlashNvdsTags.is_write_bdaddress_to_nvds)
                {
                    MPLoggerService.Main.Error("This is Zephyr ATM, can't write BD address to NVDS");
                    return false;
                }
                
            }
            return true;
        }

        /// <summary>
        /// Brings up the AG on device ID 0 with the configured baud rate and confirms it answers a
        /// ROM version query. It then sets its DUT timeout value to 2000. Each step logs its own
        /// failure.
        /// </summary>
        private bool init_aptp_ag()
        {
            // init aptp ag
            ushort dev_id = 0;
            if (!AtmMeasure.PrisaRenBoardInit(dev_id, RennoDor.GuiXmlSetting.Inst.AG_baudrate,/*no print log*/true))
            {
                MPLoggerService.LOG("main").Error("Initial APT+ AG failed");
                return false; 
            }
            // confirm it is the AG of the aptp
            Belrelin.Common.ROM_VERSION rev;
            bool loader_run_ok;
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out rev, out loader_run_ok,/*no print log*/true, false))
            {
                MPLoggerService.LOG("main").Error("Get APT+ AG chip info failed");
                return false;
            }
            AtmMeasure.PrisaRenMiscDutToutSet( dev_id, 2000 );

            return true;
        }

        /// <summary>
        /// Atm_NormalReset reports success as 1; any other value counts as failure.
        /// </summary>
        private bool reset_aptp_ag()
        {
            ushort dev_id = 0;
            if(AtmMeasure.Atm_NormalReset(dev_id) != 1 )
            {
                MPLoggerService.Main.Error("Reset APT+ AG failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops the AG board on device ID 0; RequestClose calls it only when has_aptp_ag is set.
        /// </summary>
        private bool uninit_aptp_ag()
        {
            // stop aptp ag
            ushort dev_id = 0;
            if (!AtmMeasure.PrisaRenBoardStop(dev_id))
            {
                MPLoggerService.LOG("main").Error("Stop APT+ AG failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Board search worker, made of two retry loops that each allow parm attempts. The first
        /// enumerates boards until their types check out; the second creates the devices. Each
        /// attempt waits up to 2 s on EventExit, which also spaces the attempts. For example, parm
        /// 3 gives at most three enumerations, logging "2 left", "1 left" and "0 left".
        /// </summary>
        private async Task running_SearchingMpBoard(object parm, CancellationToken token)
        {
            bool CheckTypeOK = false;
            int retry = (int)parm;
            ushort[] arry;
            do
            {
                if (exit_press_detected())
                {
                    MPLoggerService.LOG("main").Info("Exit Pressed");
                    return;
                }
                if(token.IsCancellationRequested)
                {
                    // Cancellation is checked only in the enumeration loop; the device creation
                    // loop stops only on exit or when its attempts run out.
                    throw new TaskCanceledException();
                }
                arry = AtmMeasure.PrisaRenBoardEnum();
                CheckTypeOK = CheckDevicesType(arry);
                retry--;
                MPLoggerService.LOG("main").Info("Searching board {0} left", retry);
            } while(!CheckTypeOK && retry > 0);
            if (!CheckTypeOK)
            {
                change_tool_flow_state(ToolState.BoardNotFound);
                MPLoggerService.LOG("main").Warn("No board found !");
                return;
            }

            // Sorting puts ID 0 first when present. For an APTP_PROX board set, for example,
            // [3,0,1] becomes [0,1,3], and the AG at 0 is dropped, leaving [1,3].
            Array.Sort(arry);
            has_aptp_ag = false;
            // boardtype was set by CheckDevicesType from the first ID in the unsorted enumeration.
            // In a mixed APTP and APTP_PROX set, the enumeration order decides whether an AG is
            // looked for.
            if ( boardtype == ATM_BOARD_TYPE.ATM_BOARD_TYPE_APTP_PROX && arry[0] == 0)
            {
                has_aptp_ag = true;
                arry = arry.Where((u, i) => i != 0).ToArray();
            }

            bool rst = false;
            retry = (int)parm;
            do
            {
                if (exit_press_detected())
                {
                    MPLoggerService.LOG("main").Info("Exit Pressed");
                    return;
                }
                rst = CreateDevices(arry);
                retry--;
                MPLoggerService.LOG("main").Info("Searching board {0} left", retry);
            } while (!rst && retry > 0);
            if (!rst)
            {
                change_tool_flow_state(ToolState.BoardNotFound);
                MPLoggerService.LOG("main").Warn("No board found !");
                return;
            }
            if( has_aptp_ag )
            {
                init_aptp_ag();
            }
            // The state becomes Wait4Start before items are rebuilt. force is true so the rebuild
            // notification is raised even if the UI has not yet seen any devices.
            change_tool_flow_state(ToolState.Wait4Start);
            RefreshItems(true);
        }

        /// <summary>
        /// Blocks up to 2000 ms and returns true if EventExit is set. After RequestClose it returns
        /// true at once, every time.
        /// </summary>
        private bool exit_press_detected()
        {
            return WaitHandle.WaitAny(new WaitHandle[] { EventExit }, 2000) == 0 ;
        }

        /// <summary>
        /// Acts only in auto-test mode. It sleeps in 300 ms steps until auto_test_interval is
        /// reached, then starts a round with no barcodes. For example, an interval of 1000 sleeps
        /// at t = 0, 300, 600 and 900, and starts at t = 1200. With auto-test off it returns at
        /// once, and the state stays WaitingDutIn.
        /// </summary>
        private void running_WaitingDutIn()
        {
            int t = 0;
            while (DevelopAngel.Inst.is_auto_test)
            {
                if (t < DevelopAngel.Inst.auto_test_interval)
                {
                    Thread.Sleep(AUTO_TESTING_SUB_INTERVAL);
                    t += AUTO_TESTING_SUB_INTERVAL;
                }
                else
                {
                    DutReady(null, false);
                    return;
                }
            }
        }

        /// <summary>
        /// Waits for DutOut, exit or back, up to 500 ms in auto-test mode and 100000000 ms
        /// otherwise. A timeout returns WaitHandle.WaitTimeout, which takes the else branch, so
        /// auto-test moves on to WaitingDutIn without a DutOut call.
        /// </summary>
        private void running_WaitingDutOut()
        {
            int sel = WaitHandle.WaitAny(new WaitHandle[] { EventDutOut, EventExit, EventBack },
                                                            DevelopAngel.Inst.is_auto_test ? 500 : 100000000);
            // Exit and back leave the state as it is. Back comes from Stop, which has already set
            // Wait4Start itself.
            if (sel == 1 || sel == 2)
            {
                if (sel == 1)
                    MPLoggerService.LOG("main").Info(String.Format("Exit Pressed {0}", sel));
                else
                    MPLoggerService.LOG("main").Warn(String.Format("Back Pressed {0}", sel));
            }
            else
            {
                change_tool_flow_state(ToolState.WaitingDutIn);
            }
        }

        //log, best performance, append
        private void StopProductionLog()
        {
            if (_curPlogSw != null)
            {
                _curPlogSw.Close();
                _curPlogSw = null;
            }
        }

        /// <summary>
        /// Path of the current production CSV. It is kept across resets so the same file can be
        /// appended to while the header stays the same.
        /// </summary>
        private string csvlogfilepath = "";

        /// <summary>
        /// Returns the first line of the file, or "" when the name is null, the file is missing or
        /// the file is empty.
        /// </summary>
        private string get_csv_header(string filename)
        {
            if(filename == null || !File.Exists(filename))
            {
                return "";
            }

            using (FileStream fs = File.OpenRead(filename))
            {
                StreamReader sr = new StreamReader(fs);
                if(sr.EndOfStream)
                {
                    return "";
                }
                return sr.ReadLine();
            }
        }

        /// <summary>
        /// Makes sure a log directory exists, defaulting to logs\production under the current
        /// directory. It closes the current writer, then compares the expected CSV header with the
        /// first line of the current file. An equal header appends to the same file; otherwise a
        /// new timestamped file is started with the header. An open failure shows the exception and
        /// exits the application.
        /// </summary>
        private void ResetProductionLogFile()
        {
            if (Setting.LogDirectory == null || !Directory.Exists(Setting.LogDirectory) )
            {
                string dir_1 = Directory.GetCurrentDirectory() + "\\logs\\production\\";
                Directory.CreateDirectory(dir_1);
                Setting.LogDirectory = dir_1;
            }

            this.StopProductionLog();

            var header_1 = CsvLog.Inst.CsvFileHeader();
            var header_2 = "";
            if (csvlogfilepath != "" && File.Exists(csvlogfilepath))
            {
                header_2 = get_csv_header(csvlogfilepath);
            }
            if (header_2 == header_1)
            {
                try
                {
                    _curPlogSw = File.AppendText(csvlogfilepath);
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show(e.ToString(), "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    System.Windows.Forms.Application.Exit();
                }
            }
            else
            {      
                // Before switching files, the old one is deleted if EnhanceFile reports it through
                // is_null_csv_file, so abandoned files are not left in the directory.
                if( File.Exists(csvlogfilepath) && Belrelin.Common.EnhanceFile.is_null_csv_file(csvlogfilepath))
                {
                    File.Delete(csvlogfilepath);
                }

                // LogDirectory is joined by plain concatenation, so it must end with a separator;
                // the default directory does. The name is a two-digit year, month and day, an
                // underscore, then 24-hour time.
                csvlogfilepath = Setting.LogDirectory + DateTime.Now.ToString("yyMMdd_HHmmss") + ".csv";

                try
                {
                    _curPlogSw = File.AppendText(csvlogfilepath);
                    _curPlogSw.WriteLine(header_1);
                    _curPlogSw.Flush();
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show(e.ToString(), "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    System.Windows.Forms.Application.Exit();
                }
            }


        }

        /// <summary>
        /// Appends one CSV line per reporting device to the production log. When an update command
        /// is configured, the same lines also go to a separate timestamped file, and cmd.exe runs
        /// the command on that file. Returns false only when the command exits nonzero.
        /// </summary>
        private bool SaveResult2ProductionLog()
        {
            StreamWriter finalStreamWriter=null;

            var update_filename = Setting.LogDirectory + "update_" + DateTime.Now.ToString("yyMMddhhmmss") + ".csv";

            //log the csv for final.

            if (Setting.NvdsSetting.hasUpdateFinalResultCommand)
            {
                finalStreamWriter = File.CreateText(update_filename);
                finalStreamWriter.WriteLine(CsvLog.Inst.CsvFileHeader());
            }
            // Reopens the production log when Stop has closed it since the last refresh.
            if (_curPlogSw == null)
            {
                ResetProductionLogFile();
            }
            foreach (var device in Devices)
            {
                // Devices not marked for reporting produce no line in either file.
                if (!device.is_need_report)
                {
                    continue;
                }
                string line = "";
                var atm = "";
                var barcode1 = "";
                var barcode2 = "";
                var failitem = device.FailItemName;
                // A passing device reports its previous BD address and name; a failing device
                // keeps its fail item name with empty address and barcode columns.
                if (device.CollectionStatus == ItemCollectionStatus.AllSuccess)
                {
                    atm = device.PrevBdAddr != null ? MPUtil.BDADDR2String(device.PrevBdAddr, "") : "";
                    barcode1 = device.PrevName != null ? device.PrevName : "";
                    failitem = "pass";
                }
                MPSettingGlobal_Gui.StartOption startopt = Setting.GlobalSetting.gui.Startopt;
                MPSettingGlobal_Gui.SecondInput secondInput = Setting.GlobalSetting.gui.Secondinput;
                byte[] btAdd = null;
                // When the start option or second input is tag 1, the address comes from the
                // scanned hex text instead. The start option is checked first, and the byte order
                // is reversed before formatting.
                if (startopt.IsTag() && startopt.GetTagTag() == 1)
                {
                    btAdd = MPUtil.String2Array(device.BarText);
                }
                else if (secondInput.IsTag() && secondInput.GetTagTag() == 1)
                {
                    btAdd = MPUtil.String2Array(device.Bar2Text);
                }
                if (btAdd != null)
                {
                    Array.Reverse(btAdd);
                    atm = MPUtil.BDADDR2String(btAdd, "");
                }
                // With second input tag 2, the second scanned text replaces barcode1, for both
                // pass and fail rows.
                if (secondInput.IsTag() && secondInput.GetTagTag() == 2)
                {
                    barcode1 = device.Bar2Text;
                }
                // Column order: device ID, address, COM port, barcode1, result, total time. These
                // are followed by both scanned texts, the SN column (BarText in SN mode, blank
                // otherwise), one column per CsvLog topic, the config file name and the test start
                // time.
                line += String.Format("{0}, {1}, {2}, ", device.DevId, atm, device.com_port) +
                        String.Format("{0}, {1}, {2},", barcode1, failitem, device.totaltime);
                //log sn
                if (!String.IsNullOrEmpty(device.BarText))
                {
                    if (startopt.IsSn())
                    {
                        MPLoggerService.LOG(device.devidname).Info("SN: " + device.BarText);
                    }
                    else if (startopt.IsTag())
                    {
                        MPLoggerService.LOG(device.devidname).Info(String.Format("Tag {0:X2}, Data {1}", startopt.GetTagTag(), device.BarText));
                    }
                    if (secondInput.IsTag())
                    {
                        MPLoggerService.LOG(device.devidname).Info(String.Format("Tag {0:X2}, Data {1}", secondInput.GetTagTag(), device.Bar2Text));
                    }
                }
                line += device.BarText + ", " + device.Bar2Text + ",";
                line += startopt.IsSn() ? device.BarText + "," : ", ";
                // Topics fixes the order of the per-topic columns; a topic the device did not
                // record still takes an empty column, so the columns stay aligned.
                foreach (var topic in CsvLog.Inst.Topics)
                {
                    if (device.csv_log.ContainsKey(topic))
                    {
                        line += device.csv_log[topic] + ",";
                    }
                    else
                    {
                        line += ",";
                    }
                }

                line += Path.GetFileName(Setting.ConfigFile) + ", " + device.TestStart.ToString("MM/dd/yyyy HH:mm:ss");
                _curPlogSw.WriteLine(line);

                if (Setting.NvdsSetting.hasUpdateFinalResultCommand)
                {
                    finalStreamWriter.WriteLine(line);
                }
            }
            _curPlogSw.Flush();

            if (Setting.NvdsSetting.hasUpdateFinalResultCommand)
            {
                finalStreamWriter.Flush();
                finalStreamWriter.Close();
                MPLoggerService.LOG("main").Info("Create result update process");
                MPLoggerService.LOG("main").Info("Result file: \"" + update_filename + "\"");
                var commandnow = Setting.NvdsSetting.UpdateFinalResultCommand;
                // The command is quoted unless it already contains a quote, so a path with spaces
                // stays one token.
                if (!commandnow.Contains("\""))
                {
                    commandnow = "\"" + commandnow + "\"";
                }
                using (Process cmd = new Process())
                {
                    cmd.StartInfo.FileName = "cmd.exe";
                    // cmd /c strips the outer quote pair, leaving the quoted command and quoted
                    // file as separate arguments. 2>&1 merges stderr into stdout, so the single
                    // ReadToEnd below captures both.
                    cmd.StartInfo.Arguments = "/c \"" + commandnow + " \"" +
                        update_filename + "\"\" 2>&1";
                    cmd.StartInfo.UseShellExecute = false;
                    cmd.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
                    cmd.StartInfo.RedirectStandardOutput = true;
                    cmd.StartInfo.RedirectStandardError = true;
                    MPLoggerService.LOG("main").Info("Prepare call [cmd.exe " + cmd.StartInfo.Arguments + "]");
                    MPLoggerService.LOG("main").Info("Working directory: " + cmd.StartInfo.WorkingDirectory);
                    cmd.Start();
                    // Output is read before WaitForExit so redirected output cannot fill the pipe
                    // buffer and block the child.
                    string cmd_output = cmd.StandardOutput.ReadToEnd();
                    cmd.WaitForExit();
                    MPLoggerService.LOG("main").Info("===== Update command print start =======\n\n" + cmd_output);
                    MPLoggerService.LOG("main").Log(cmd.ExitCode==0? LogLevel.Info : LogLevel.Error,
                            String.Format("Update command exit code: {0}", cmd.ExitCode));
                    MPLoggerService.LOG("main").Info("===== Update command print end =======");
                    // A nonzero exit code sends the flow to UpdateResultFail. The CSV lines have
                    // already been written and flushed by then.
                    if (cmd.ExitCode != 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Timeout callback for the testing task; it only logs and does not change state.
        /// </summary>
        private void timeout()
        {
            MPLoggerService.LOG("main").Error("Timeout Error\n");
        }
         
        /// <summary>
        /// Linear search for the position of a device ID in Devices, returned as a byte. An unknown
        /// ID throws instead of returning a sentinel.
        /// </summary>
        public byte GetIndexFromDeviceID(int id)
        {
            
            for (byte i = 0; i < Devices.Length; i++)
            {
                if (id == Devices[i].DevId)
                {
                    return i;
                }
            }
            throw new Exception(String.Format("This ID({0}) is not exist.", id));
        }

        /// <summary>
        /// A null filename skips loading but still refreshes items and returns true. On success the
        /// factory handler is attached to the newly loaded settings and the file moves to the top
        /// of the recent list. onloading is cleared before RefreshItems, so later unmapped names
        /// are reported again.
        /// </summary>
        public bool LoadConfig(string filename)
        {
            if (filename != null)
            {
                onloading = true;
                if (MPSetting.Inst.SerializeLoad(filename))
                {
                    Setting.SetttingPropertyChangeEvent(FactoryPropertyChangedEventHandler);
                    current_config = filename;
                    Setting.ConfigFile = filename;
                    OnPropertyChanged("Setting");
                    MPLoggerService.LOG("main").Info("Load config file from: " + filename);

                    
                    _MyMruList.AddFile(filename);
                    OnPropertyChanged("MyMruList");
                }
                else
                {
                    MPLoggerService.LOG("main").Error("Load config file from: " + filename + " failed!");
                    onloading = false;
                    return false;
                }
            }
          
            onloading = false;
            RefreshItems();
            return true;
        }

        /// <summary>
        /// Records the path as the current config before serializing, so the CSV's config column
        /// names the saved file; then moves it to the top of the recent list.
        /// </summary>
        public void SaveConfig(string filename)
        {
            Setting.ConfigFile = filename;
            MPSetting.Inst.SerializeSave(filename, Setting);
            _MyMruList.AddFile(filename);
            OnPropertyChanged("MyMruList");
            MPLoggerService.LOG("main").Info("Save config to: " + filename);
        }

        /// <summary>
        /// Only stores the language name under MPTool in the registry; nothing here applies it to
        /// the running UI.
        /// </summary>
        public static void ChangeCurrentLanguage(string lang)
        {
            RegistryTools.SaveSetting("MPTool", "Language", lang);
        }
        /// <summary>
        /// Falls back to the current UI culture name when no language has been saved.
        /// </summary>
        public static string GetCurrentLanguage()
        {
            return (string)RegistryTools.GetSetting("MPTool",
                "Language", CultureInfo.CurrentUICulture.Name);
        }

        public void ClearRecentConfigFiles()
        {
            MyMruList.RemoveAll();
            OnPropertyChanged("MyMruList");
        }

        /// <summary>
        /// Static, so the state is shared by all code paths and threads; it starts at NonState
        /// until Init moves it to InitMpSoftware.
        /// </summary>
        private static ToolState _state = ToolState.NonState;

        private static int OTP_BIT_SECURE_DEBUG = 61;
        /// <summary>
        /// Declaration order matters: FactoryPropertyChangedEventHandler compares states
        /// numerically against InitMpBoard, so inserting or moving values changes which states
        /// count as past initialization.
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
            AptpAgResetFail ,
            TestingPrepareFail,
            DutTestedFail, 
            DutTestedPass,
            UpdateResultFail,
            WaitingDutOut,
            Nothing2Run,
            Wait4Close,
            BoardNotFound
        }

        /// <summary>
        /// The single entry point for state changes. Setting the current state again does nothing.
        /// Every change is logged, and unless the tool is closing, the state is stored, "state" is
        /// raised and the matching worker starts synchronously on the calling thread. Nested
        /// changes made by ExecuteTask finish before the "finished" trace line below.
        /// </summary>
        public void change_tool_flow_state(ToolState s)
        {
            if (_state == s)
            {
                return;
            }

            MPLoggerService.Main.Trace("[{0}] start change state to {1}", Thread.CurrentThread.ManagedThreadId, s.ToString());
            // Test failure and result update failure are logged at Error level; every other state
            // change is logged at Info.
            if (s == ToolState.DutTestedFail || s == ToolState.UpdateResultFail)
            {
                MPLoggerService.Main.Error(String.Format("Factory state = {0}", s));
            }
            else
            {
                MPLoggerService.Main.Info(String.Format("Factory state = {0}", s));
            }
            if (_state != ToolState.Wait4Close)
            {
                SetField(ref _state, s, "state");
                ExecuteTask();
            }

            MPLoggerService.LOG("main").Trace("[{0}] finished change state to {1}", Thread.CurrentThread.ManagedThreadId, s.ToString());
        }

        public ToolState state
        {
            get
            {
                return _state;
            }
        }

        /// <summary>
        /// Device ID -1 means the main log. Device ID 0 is the APT+ AG, whose messages are sent to
        /// whichever device currently owns it.
        /// </summary>
        public const int MAIN_LOG_DEVICE_ID = -1;
        public const int APTP_AG_DEVICE_ID = 0;
        public static int aptp_ag_owner_id = MAIN_LOG_DEVICE_ID;

        /// <summary>
        /// Library log callback. Device 0 is mapped to the current AG owner; the main ID goes to
        /// the "main" logger; any other ID goes to a logger named by the zero-padded ID, for
        /// example 12 gives "(0012)". Debug, info, warn and error keep their level, any other level
        /// is logged as Fatal, and the method always returns true.
        /// </summary>
        public static bool LogFromLowerDll(AtmMeasure.Level level, int devid, string msg)
        {
            int log_device_id = devid;
            if( devid == APTP_AG_DEVICE_ID )
            {
                log_device_id = aptp_ag_owner_id;
            }
            Logger logger;
            if( log_device_id != MAIN_LOG_DEVICE_ID )
            {
                string dev_name = String.Format( String.Format( "({0:d4})", log_device_id ) );
                logger = MPLoggerService.LOG( dev_name );
            }
            else
            {
                logger = MPLoggerService.LOG( "main" );
            }

            if ( level == AtmMeasure.Level.LOG_DEBUG )
            {
                logger.Debug( msg );
            }
            else if (level == AtmMeasure.Level.LOG_INFO)
            {
                logger.Info( msg );
            }
            else if (level == AtmMeasure.Level.LOG_WARN)
            {
                logger.Warn( msg );
            }
            else if (level == AtmMeasure.Level.LOG_ERROR)
            {
                logger.Error( msg );
            }
            else
            {
                logger.Fatal( msg );
            }
            return true;
        }

        public static ResourceManager resources = null;

        /// <summary>
        /// Startup order: register the log callbacks at debug level, load resources, build the
        /// recent list, and attach the app handler. It then loads the last config, or announces the
        /// default settings when there is none or loading fails. Finally it starts the state
        /// machine and returns the settings with the current Devices array.
        /// </summary>
        public (MPSetting, MPItemCollection[]) Init(InitParam parms)
        {
            AtmMeasure.PrisaRenMiscLogCbReg(cb, wcb);
            AtmMeasure.PrisaRenMiscLogLevelSet(AtmMeasure.Level.LOG_DEBUG);
            resources = new ResourceManager(parms.resource, Assembly.GetExecutingAssembly());
            _MyMruList = new MruList("MPTool", parms.cfgfilenum);
            init_param = parms;
            MPLoggerService.LOG( "main" ).Info("----->Boot<-----");
            PropertyChanged += parms.appProperChangeEventHandler;
            string fn = _MyMruList.GetLastFile();
            // A successful LoadConfig already raises "Setting", so the default-setting
            // notification is raised only on this fallback path.
            if (fn == null || !LoadConfig(fn))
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
        /// Equal types are compatible, and APTP and APTP_PROX are also treated as one family; any
        /// other pair is refused.
        /// </summary>
        bool is_compatible_device(ATM_BOARD_TYPE a, ATM_BOARD_TYPE b)
        {
            if ( a == b )
            {
                return true;
            }

            if( a == ATM_BOARD_TYPE.ATM_BOARD_TYPE_APTP || a == ATM_BOARD_TYPE.ATM_BOARD_TYPE_APTP_PROX )
            {
                if( b == ATM_BOARD_TYPE.ATM_BOARD_TYPE_APTP || b == ATM_BOARD_TYPE.ATM_BOARD_TYPE_APTP_PROX )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Type of the first enumerated board, set by CheckDevicesType and copied into each device
        /// collection by CreateDevices.
        /// </summary>
        public ATM_BOARD_TYPE boardtype= ATM_BOARD_TYPE.ATM_BOARD_TYPE_NOT_INSTALLED;
        /// <summary>
        /// Rejects an empty list, any board whose type reports NOT_INSTALLED, and any board type
        /// that is not compatible with the first one. For example, [APTP, APTP_PROX] passes with
        /// boardtype APTP. An empty list also sets Devices to null and notifies the UI.
        /// </summary>
        private bool CheckDevicesType(ushort [] dev_id)
        {
            supportdevices = dev_id.Length;
            if (dev_id.Length == 0)
            {
                Devices = null;
                OnPropertyChanged("Devices");
                return false;
            }

            ATM_BOARD_TYPE type_check = ATM_BOARD_TYPE.ATM_BOARD_TYPE_NOT_INSTALLED;
            foreach (var id in dev_id)
            {
                ATM_BOARD_TYPE type_current = AtmMeasure.PrisaRenBoardCheckType(id);
                if( type_current == ATM_BOARD_TYPE.ATM_BOARD_TYPE_NOT_INSTALLED )
                {
                    MPLoggerService.LOG("main").Error("Found"+string.Format(" board {0} without MFx driver installed.",id));
                    return false;
                }
                if ( type_check == ATM_BOARD_TYPE.ATM_BOARD_TYPE_NOT_INSTALLED )
                {
                    type_check = type_current;
                }
                else if(!is_compatible_device(type_check, type_current) )
                {
                    MPLoggerService.LOG("main").Error("Different type of boards found simultaneously");
                    MPLoggerService.LOG("main").Error("Please connect only one type of boards");
                    return false;
                }
            }
            boardtype = type_check;

            MPLoggerService.LOG("main").Trace("Check test board type is " + boardtype.ToString());

            return true;
        }

        /// <summary>
        /// Builds one collection per board ID with its index, ID, queried COM port and board type.
        /// It wires up the app handler, the factory handler and the finish callback for each, then
        /// runs Init. The first failed Init returns false, leaving later slots null for the search
        /// loop to retry.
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


            Devices = new MPItemCollection[dev_id.Length];
            for (int i = 0; i < Devices.Length; i++ )
            {
                byte port = 0;
                AtmMeasure.PrisaRenBoardComPort( dev_id[i], ref port);
                Devices[i] = new MPItemCollection()
                {
                    Index = i,
                    DevId = dev_id[i],
                    com_port = port,
                    boardtype = boardtype
                };
                Devices[i].PropertyChanged += init_param.appProperChangeEventHandler;
                Devices[i].PropertyChanged += new PropertyChangedEventHandler(FactoryPropertyChangedEventHandler);
                Devices[i].cb_test_finish += new MPItemCollection.EventTestFinish(OnDutTestFinish);
                if (!Devices[i].Init())
                {
                    return false;
                }

                // Boards other than ATM31XX and APTP_PROX turn off the AG, crystal, current and
                // gyro test items in the shared settings, so these stay off for the whole tool.
                if (Devices[i].boardtype != ATM_BOARD_TYPE.ATM_BOARD_TYPE_ATM31XX && Devices[i].boardtype != ATM_BOARD_TYPE.ATM_BOARD_TYPE_APTP_PROX)
                {
                    Setting.TestingSetting.XtalCal.IsTest = false;

                    Setting.TestingSetting.AGFosTest.IsTest = false;
                    Setting.TestingSetting.AGTxTest.IsTest = false;
                    Setting.TestingSetting.AGRxTest.IsTest = false;
                    Setting.TestingSetting.AGFuncTest.isAdvTest = false;
                    Setting.TestingSetting.AGFuncTest.isConnTest = false;
                    Setting.TestingSetting.CurrentTest.IsTest = false;
                    Setting.TestingSetting.GyroTest.IsTest = false;  
                }
            }
            // The factory handler is attached to the settings only after every device has
            // initialized.
            Setting.SetttingPropertyChangeEvent(FactoryPropertyChangedEventHandler);
            OnPropertyChanged("Devices");
            MPLoggerService.LOG("main").Trace("Devices load");
            return true;
        }

        /// <summary>
        /// Null until a board search creates devices, and set back to null by DutRefresh or an
        /// empty enumeration; most methods here index it without a null check.
        /// </summary>
        public MPItemCollection[] Devices = null;


    }


    public partial class MPFactory
    {
        /// <summary>
        /// Most-recently-used config list stored in the registry under the application name, one
        /// value per slot, named FilePath0 up to FilePath(NumFiles-1). Index 0 is the newest entry.
        /// </summary>
        public class MruList
        {
            public List<System.IO.FileInfo> FileInfos;
            // The application name.
            private string ApplicationName;

            // The numebr of files to remember.
            private int NumFiles;

            // Construtor.
            public MruList(string application_name, int num_files)
            {
                ApplicationName = application_name;
                NumFiles = num_files;
                FileInfos = new List<System.IO.FileInfo>();

                LoadFiles();
            }

            // Load the file list from the Registry.
            private void LoadFiles()
            {
                // Empty or missing slots are skipped, so any gaps in the registry close up in
                // memory and are written back packed on the next save.
                for (int i = 0; i < NumFiles; i++)
                {
                    string filenum = (string)RegistryTools.GetSetting(ApplicationName, "FilePath" + i.ToString(), "");
                    if (!String.IsNullOrEmpty(filenum))
                    {
                        FileInfos.Add(new System.IO.FileInfo(filenum));
                    }
                }
            }

            // Save the file list into the Registry.
            private void SaveFiles()
            {
                // Remove the current values.
                for (int i = 0; i < NumFiles; i++)
                {
                    // Every slot is deleted first, so a list shorter than before leaves no stale
                    // values behind.
                    RegistryTools.DeleteSetting(ApplicationName, "FilePath" + i.ToString());
                }

                // Save the current values.
                int file_num = 0;
                foreach (System.IO.FileInfo file_info in FileInfos)
                {
                    RegistryTools.SaveSetting(ApplicationName,
                        "FilePath" + file_num.ToString(), file_info.FullName);
                    file_num++;
                }
            }

            // Add a file to the top of the list.
            internal void AddFile(string file_name)
            {
                // Remove the file from the list if it is there.
                RemoveFileInfo(file_name);

                // Add the file at the top.
                FileInfos.Insert(0, new System.IO.FileInfo(file_name));

                // Remove the last file from the list if
                // the list is overfull.
                if (FileInfos.Count > NumFiles) FileInfos.RemoveAt(NumFiles);

                // Update the Registry.
                SaveFiles();
            }

            // Remove the file from the list.
            internal void RemoveFile(string file_name)
            {
                // Remove any occurrances of the file from the list.
                RemoveFileInfo(file_name);

                // Update the Registry.
                SaveFiles();
            }

            // Remove all occurrances of this file path from the FileInfos list.
            private void RemoveFileInfo(string file_name)
            {
                // Walking backwards keeps RemoveAt from skipping the entry after a removal. The
                // match is an exact string comparison with FullName, so only a path given in the
                // same full form is removed.
                for (int i = FileInfos.Count - 1; i >= 0; i--)
                {
                    if (FileInfos[i].FullName == file_name) FileInfos.RemoveAt(i);
                }
            }

            // Return the name of the first file in the list.
            internal string GetLastFile()
            {
                // Returns the newest entry, or null when the list is empty; Init treats null as
                // "no config to load".
                if (FileInfos.Count > 0) return FileInfos[0].FullName;
                return null;
            }

            // remove all configfile list.
            internal void RemoveAll()
            {
                FileInfos.RemoveRange(0, FileInfos.Count);
                SaveFiles();
            }
        }
    }

    public partial class MPFactory
    {
        /// <summary>
        /// Startup parameters given to Init; the handler is attached to the factory and to each
        /// device, cfgfilenum sizes the recent list, and resource names the resource set.
        /// </summary>
        public struct InitParam
        {
            public PropertyChangedEventHandler appProperChangeEventHandler;
            public int cfgfilenum;
            public string assembly;
            public string resource;
        }

        /// <summary>
        /// Assigns and notifies only when the value differs. Equal values return false with no
        /// event, which is why change_tool_flow_state also checks for a repeated state before
        /// logging.
        /// </summary>
        public bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Handlers run synchronously on the thread that raises the change, which for state changes
        /// is often a worker thread started by MPThread.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            lock (propertyName)
            {
                _PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
