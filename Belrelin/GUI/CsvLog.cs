/*
 * Builds the ordered list of column titles for the test-result CSV log, plus a map from each title
 * to its position, so callers can look up which column a result belongs in. A CsvLog is created on
 * first access to Inst, and creating it builds the list at once: fixed titles, four titles per RF
 * channel for several receive tests, and titles taken from external-process test items in
 * GuiXmlSetting. CsvFileHeader places the titles between fixed leading and trailing columns. The
 * same file defines the error records that test steps return: an error code, named variables, and
 * the calling member and line filled in by caller-info attributes.
 */
using Belrelin.Common;
using Belrelin.Lib;
using Belrelin.XML;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belrelin.GUI {
    // 1. Singleton class
    // 2. 提供MP工具GUI DLL的Csv Log檔
    public class CsvLog {
        /// <summary>
        /// Each RF receive test gets this many channels, each producing four titles, so one block
        /// adds 12.
        /// </summary>
        private const Int32 MAX_COUNT_OF_RF_CHANNELS = 3; // NOTE: Maybe it's a magic number.

        /// <summary>
        /// Created lazily by Inst; the constructor is private, so Inst is the only way to obtain
        /// one.
        /// </summary>
        static CsvLog g_instance;          // The single instance of the CsvLog 
        /// <summary>
        /// Column titles in log order; a title's position in this list is its index.
        /// </summary>
        List<string> _Topics = new List<string>(); // Save the generic titles for CVS Log
        /// <summary>
        /// Maps each title to its index in _Topics; AddLogTitle fills the two collections together
        /// and they must stay in step.
        /// </summary>
        Dictionary<string, Int32> _ResultByTopic = new Dictionary<string, Int32>(); // Save the topic's Index
        // private ctor
        // Use private ctor to avoid other to init data again
        private CsvLog() {
            // Builds the titles immediately, so the first access to Inst already reads
            // GuiXmlSetting.
            InitLogTitle();
        }

        public static CsvLog Inst {
            get {
                if (g_instance == null) {
                    g_instance = new CsvLog();
                }
                return g_instance;
            }
        }

        /// <summary>
        /// Returns the internal list itself, not a copy.
        /// </summary>
        public List<string> Topics {
            get => this._Topics;
        }

        private void ClearLogTitle() {
            _Topics.Clear();
            _ResultByTopic.Clear();
        }

        /// <summary>
        /// The index equals the position just appended, so PASS_FAIL gets 0 and Time gets 1.
        /// Dictionary.Add throws on a title already present, so every title in InitLogTitle must be
        /// unique.
        /// </summary>
        private void AddLogTitle(String topic) {
            _Topics.Add(topic);
            _ResultByTopic.Add(topic, _Topics.Count - 1);
        }

        /// <summary>
        /// Returns -1 for any title not in the current list rather than throwing.
        /// </summary>
        public Int32 GetTopicIndex(String topic) {
            if (!_ResultByTopic.ContainsKey(topic)) {
                return -1;
            }

            return _ResultByTopic[topic];
        }

        /// <summary>
        /// Clears and rebuilds both collections, so indices reflect the external-process items in
        /// GuiXmlSetting at the time of the call. The fixed part ends at index 96 and the external
        /// titles start at 97, so every later index depends on the configuration.
        /// </summary>
        public void InitLogTitle() {
            ClearLogTitle();
            AddLogTitle(ItemTopic.PASS_FAIL.GetDescription());
            AddLogTitle(ItemTopic.Time.GetDescription());
            AddLogTitle("Rom Version");
            AddLogTitle(ItemTopic.TX_Power.GetDescription());
            AddLogTitle("Test FW File name");
            AddLogTitle(ItemTopic.Temperature_High.GetDescription());
            AddLogTitle(ItemTopic.Temperature_High.GetDescription() + "_Value");
            AddLogTitle(ItemTopic.Frequency.GetDescription());
            AddLogTitle(ItemTopic.Frequency.GetDescription() + "_Hz");
            AddLogTitle(ItemTopic.Frequency.GetDescription() + "_ppm");

            // With ordinals 1 to 3, BLE_Rx fills indices 10 to 21, BLE_Rx_Low 22 to 33, DTM_Rx 34
            // to 45 and COEX_BLE_Rx 46 to 57.
            for (int i = 0; i < MAX_COUNT_OF_RF_CHANNELS; ++i) {
                AddLogTitle(ItemTopic.BLE_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER_Result");
                AddLogTitle(ItemTopic.BLE_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER");
                AddLogTitle(ItemTopic.BLE_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI_Result");
                AddLogTitle(ItemTopic.BLE_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI");
            }

            for (int i = 0; i < MAX_COUNT_OF_RF_CHANNELS; ++i) {
                AddLogTitle(ItemTopic.BLE_Rx_Low.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER_Result");
                AddLogTitle(ItemTopic.BLE_Rx_Low.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER");
                AddLogTitle(ItemTopic.BLE_Rx_Low.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI_Result");
                AddLogTitle(ItemTopic.BLE_Rx_Low.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI");
            }

            for (int i = 0; i < MAX_COUNT_OF_RF_CHANNELS; ++i) {
                AddLogTitle(ItemTopic.DTM_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER_Result");
                AddLogTitle(ItemTopic.DTM_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER");
                AddLogTitle(ItemTopic.DTM_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI_Result");
                AddLogTitle(ItemTopic.DTM_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI");
            }

            for (int i = 0; i < MAX_COUNT_OF_RF_CHANNELS; ++i) {
                AddLogTitle(ItemTopic.COEX_BLE_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER_Result");
                AddLogTitle(ItemTopic.COEX_BLE_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_PER");
                AddLogTitle(ItemTopic.COEX_BLE_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI_Result");
                AddLogTitle(ItemTopic.COEX_BLE_Rx.GetDescription() + "_" + CSharpSpecialMethod.GetOrdinal(i + 1) + "_RSSI");
            }

            AddLogTitle(ItemTopic.IMU_ICM42670_Test.GetDescription() + "_Overall_Result");
            AddLogTitle(ItemTopic.IMU_ICM42670_Test.GetDescription() + "_Self_Test_ACC_Result");
            AddLogTitle(ItemTopic.IMU_ICM42670_Test.GetDescription() + "_Self_Test_ACC");
            AddLogTitle(ItemTopic.IMU_ICM42670_Test.GetDescription() + "_Self_Test_FIFO_Result");
            AddLogTitle(ItemTopic.IMU_ICM42670_Test.GetDescription() + "_Self_Test_FIFO");
            AddLogTitle(ItemTopic.IMU_ICM42670_Test.GetDescription() + "_Self_Test_GYRO_Result");
            AddLogTitle(ItemTopic.IMU_ICM42670_Test.GetDescription() + "_Self_Test_GYRO");
            AddLogTitle(ItemTopic.IMU_ICM42670_Test.GetDescription() + "_Gyro_Offset_Result");
            AddLogTitle(ItemTopic.IMU_ICM42670_Test.GetDescription() + "_Gyro_Offset");

            AddLogTitle(ItemTopic.Current_M0.GetDescription());
            AddLogTitle(ItemTopic.Current_M0.GetDescription() + "_Value");
            AddLogTitle(ItemTopic.Current_sleep.GetDescription());
            AddLogTitle(ItemTopic.Current_sleep.GetDescription() + "_Value");
            AddLogTitle("Check 32kHz crystal");
            AddLogTitle("WuRx test");

            // From automation log
            AddLogTitle("Prog_NVM_File_Result");
            AddLogTitle("Prog_NVM_File_Path");
            AddLogTitle(ItemTopic.Reset_Board.GetDescription());
            AddLogTitle("FW download");
            AddLogTitle("FW name");
            AddLogTitle("NVDS");
            AddLogTitle(ItemTopic.Read_device_address.GetDescription());
            AddLogTitle(ItemTopic.Write_device_address.GetDescription());

            AddLogTitle(ItemTopic.detect_FT4232H.GetDescription());
            AddLogTitle(ItemTopic.detect_FT4232H.GetDescription() + "_Value");

            // OTP programming result and file name
            AddLogTitle("POTP_Result");
            AddLogTitle("POTP_File_Name");
            AddLogTitle("POTP_BD_Addr_Result");
            AddLogTitle("POTP_Time_Stamp_Result");
            AddLogTitle("POTP_Time_Stamp");

            // Crystal Frequency OTP
            AddLogTitle(ItemTopic.Program_XFTUNE.GetDescription());
            AddLogTitle("CFOTP_Origin_PMU1_REG_ADDR");
            AddLogTitle("CFOTP_Origin_PMU2_REG_ADDR");
            AddLogTitle("CFOTP_Final_PMU1_REG_ADDR");
            AddLogTitle("CFOTP_Final_PMU2_REG_ADDR");

            // Flash CINIT
            AddLogTitle(ItemTopic.Program_Flash_Init.GetDescription());
            AddLogTitle(ItemTopic.Program_Flash_Init.GetDescription() + "_Value");

            // OTP HW BIT
            AddLogTitle("OTPBit");
            AddLogTitle("OTPBit_Value");

            // Takes only items named ExternalProcess, in file order, which is the same order
            // GuiSetting uses to assign external_task_index.
            var external_tasks = GuiXmlSetting.Inst.gui_test_items.items.Where(t => t.name == GuiTestItemName.ExternalProcess.ToString()).ToArray();
            // Five slots are always written, whether or not that many external tasks are
            // configured, matching the limit GuiSetting enforces.
            var max_count = 5;
            for (int i = 0; i < max_count; ++i) {
                // Relies on the ItemTopic values from External1 onward being consecutive; slot 2,
                // for example, uses External1 + 2.
                var external_title = ((ItemTopic)((int)ItemTopic.External1 + i)).GetDescription();
                var log_topics = new List<string>();
                if (i < external_tasks.Length) {
                    // An empty topic keeps the default ItemTopic title.
                    if (external_tasks[i].topic != "") {
                        external_title = external_tasks[i].topic;
                    }
                    if (!string.IsNullOrEmpty(external_tasks[i].log_topics)) {
                        log_topics = external_tasks[i].log_topics.Split(',').ToList();
                    }
                }

                // Every slot begins with its title and an "_ExitCode" column, followed by any
                // configured log topics. With no external tasks the five slots add 10 titles
                // (indices 97 to 106), and SN_Setup ends at index 113.
                log_topics.Insert(0, external_title);
                log_topics.Insert(1, external_title + "_ExitCode");

                foreach (var v in log_topics) {
                    AddLogTitle(v);
                }
            }


            // These titles follow the external slots, so their indices shift with the external
            // configuration.
            AddLogTitle(ItemTopic.NewGroup.GetDescription());
            AddLogTitle(ItemTopic.BLE_Advertising.GetDescription());
            AddLogTitle(ItemTopic.BLE_Advertising.GetDescription() + "_bda");
            AddLogTitle(ItemTopic.Mesh_Advertising.GetDescription());
            AddLogTitle(ItemTopic.Mesh_Advertising.GetDescription() + "_bda");
            AddLogTitle(ItemTopic.ENV_TEMP_HEAD_CHECK.GetDescription());
            AddLogTitle(ItemTopic.SN_Setup.GetDescription());
        }

        /// <summary>
        /// Builds the header line: nine fixed columns, then every title followed by a comma, then
        /// two trailing columns, so title index k lands in zero-based column 9 + k.
        /// </summary>
        public string CsvFileHeader() {
            string result = "APT ID, BT ADDRESS, COM port, Production Name, PASS/FAIL Item, Total Time, bar1, bar2, SN, ";
            foreach (string str in CsvLog.Inst.Topics) {
                result += str + ",";
            }
            result += "Configuration, Start Time";
            return result;
        }
    } // End of CsvLog

    /// <summary>
    /// Named values attached to an error, keyed by string.
    /// </summary>
    public class ErrorContextVariable : Dictionary<string, string> {

    }

    // Error Code Context
    public class ErrorContext : InnerErrorContext {

        // static function
        public static ErrorContext create_error_context(GuiTestItemName test_item_name, int error_code, ErrorContextVariable variables = null, [System.Runtime.CompilerServices.CallerMemberName] string error_occur_function = "", [System.Runtime.CompilerServices.CallerLineNumber] int error_occur_line = 0) {
            // When the caller omits the last two arguments, the compiler fills in the calling
            // member's name and line.
            return new ErrorContext() {
                test_item = test_item_name,
                error_code = error_code,
                variables = variables,
                error_occur_function = error_occur_function,
                error_occur_line = error_occur_line,
            };

        }

        /// <summary>
        /// Passes the inner context's own function and line explicitly, so the location where the
        /// inner error was created is kept rather than this call's.
        /// </summary>
        public static ErrorContext create_from_inner(GuiTestItemName test_item_name, InnerErrorContext inner_context) {
            return create_error_context(test_item_name, inner_context.error_code, inner_context.variables
                , inner_context.error_occur_function, inner_context.error_occur_line);
        }

        // static value
        public static readonly int INVALID_ERRORCODE = -1;
        /// <summary>
        /// Code 0 is success; is_pass and is_fail compare against it.
        /// </summary>
        public static readonly int ERROR_CODE_SUCCESS = 0;


        // variable
        public GuiTestItemName test_item = GuiTestItemName.InvalidItem;

        // constructor (private)
        private ErrorContext() {
        }

    }

    /// <summary>
    /// Error record without a test item; the protected constructor means instances come from the
    /// factories or a derived class such as ErrorContext.
    /// </summary>
    public class InnerErrorContext {
        /// <summary>
        ///   0: SUCCESS
        ///   others: Fail
        /// </summary>
        public int error_code;

        public ErrorContextVariable variables = null;

        #region property

        /// <summary>
        ///   NOTE: The "is_pass" means "There ISN'T ANY error when running".
        /// </summary>
        public bool is_pass => error_code == ErrorContext.ERROR_CODE_SUCCESS;

        /// <summary>
        /// similar to the "is_pass" property, but it is an opposite form
        /// </summary>
        public bool is_fail => error_code != ErrorContext.ERROR_CODE_SUCCESS;

        #endregion property

        #region static method
        /// <summary>
        /// create the InnerErrorContext object
        /// </summary>
        /// <param name="error_code"> ErrorCode </param>
        /// <param name="variables"> Value by Key listed in Xml Tag </param>
        public static InnerErrorContext create_inner_error_context(int error_code, ErrorContextVariable variables = null, [System.Runtime.CompilerServices.CallerMemberName] string error_occur_function = "", [System.Runtime.CompilerServices.CallerLineNumber] int error_occur_line = 0) {
            // Captures the caller's member and line the same way ErrorContext.create_error_context
            // does.
            return new InnerErrorContext() {
                error_code = error_code,
                variables = variables,
                error_occur_function = error_occur_function,
                error_occur_line = error_occur_line,
            };
        }

        public static InnerErrorContext PASS(ErrorContextVariable variables = null) {
            // Passes "" and 0 explicitly, so a success record carries no caller location.
            return create_inner_error_context(ErrorContext.ERROR_CODE_SUCCESS, variables, "", 0);
        }



        #endregion static method
        public string error_occur_function = "";
        public int error_occur_line = 0;

        // protected
        protected InnerErrorContext() { }


    }
}
