/*
 * Builds the ordered list of column titles for the per-device CSV result log, plus a map from each
 * title to its position in that list. The shared instance fills both on first access by calling
 * InitLogTitle, which clears them and re-adds every title in a fixed order. Column order in the
 * log is exactly that call order. Tasks find where their value goes with GetTopicIndex, and
 * CsvFileHeader wraps the titles in fixed leading and trailing columns to form the header row.
 */
using System;
using System.Collections.Generic;

namespace Belrelin.MPTool
{
    public class CsvLog
    {
        /// <summary>
        /// Created on first read of Inst; later reads return the same object, so all callers share
        /// one title list.
        /// </summary>
        private static CsvLog g_instance = null;
        private CsvLog()
        {
            InitLogTitle();
        }

        public static CsvLog Inst
        {
            get
            {
                if (g_instance == null)
                {
                    g_instance = new CsvLog();
                }
                return g_instance;
            }
        }

        /// <summary>
        /// Each of the four RF loops below adds four titles per channel, so 3 channels give 12
        /// titles per loop and 48 in all.
        /// </summary>
        const int MAX_COUNT_OF_RF_CHANNELS = 3;

        private List<String> _Topics = new List<String>();
        /// <summary>
        /// Maps a title to its index in _Topics; AddLogTitle and ClearLogTitle keep it in step with
        /// the list.
        /// </summary>
        private Dictionary<String, int> _ResultByTopic = new Dictionary<string, int>();

        /// <summary>
        /// Exposes the live list rather than a copy, so changes made through it bypass the index
        /// map.
        /// </summary>
        public List<String> Topics { get => _Topics; }

        void ClearLogTitle()
        {
            _Topics.Clear();
            _ResultByTopic.Clear();
        }

        /// <summary>
        /// The stored index is the list position just taken, so the first title maps to 0.
        /// Dictionary.Add throws on a repeated title, so every title must be unique, including
        /// configured external task names.
        /// </summary>
        void AddLogTitle(String topic)
        {
            _Topics.Add(topic);
            _ResultByTopic.Add(topic, _Topics.Count - 1);
        }
        /// <summary>
        /// Returns -1 for an unknown title. The index counts within Topics only, not within the
        /// full CSV header, which has nine fixed columns before the titles.
        /// </summary>
        public int GetTopicIndex(string topic)
        {
            if (!_ResultByTopic.ContainsKey(topic)) {
                return -1;
            }
            else
                return _ResultByTopic[topic];
        }
        /// <summary>
        /// Because it clears first, calling it again rebuilds the lists from current settings, and
        /// indices handed out earlier may shift.
        /// </summary>
        public void InitLogTitle()
    {
        ClearLogTitle();

        AddLogTitle(MPUtil.GetDescription(ItemTopic.Init_Testing));
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Check_IC_Infor));
        AddLogTitle("Rom Version");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.DownloadTestCode));
        AddLogTitle("Test FW File name");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.TesterXtalCalibration));
        AddLogTitle(MPUtil.GetDescription(ItemTopic.TesterXtalCalibration) + "_Value");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_FOS_1M));
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_FOS_1M) + "_Hz");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_FOS_1M) + "_ppm");
        for (int index = 0; index < MAX_COUNT_OF_RF_CHANNELS; ++index)
        {
            // Channels are numbered from 1 in the title through GetOrdinal(index + 1), and each
            // channel gets a pass/fail column and a value column for both PER and RSSI.
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_TX_1M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_PER_Result");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_TX_1M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_PER");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_TX_1M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_RSSI_Result");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_TX_1M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_RSSI");
        }
        for (int index = 0; index < MAX_COUNT_OF_RF_CHANNELS; ++index)
        {
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_TX_2M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_PER_Result");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_TX_2M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_PER");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_TX_2M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_RSSI_Result");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_TX_2M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_RSSI");
        }
        for (int index = 0; index < MAX_COUNT_OF_RF_CHANNELS; ++index)
        {
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_RX_1M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_PER_Result");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_RX_1M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_PER");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_RX_1M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_RSSI_Result");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_RX_1M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_RSSI");
        }

        for (int index = 0; index < MAX_COUNT_OF_RF_CHANNELS; ++index)
        {
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_RX_2M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_PER_Result");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_RX_2M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_PER");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_RX_2M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_RSSI_Result");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_RX_2M) + "_" + CSharpSpecialMethod.GetOrdinal(index + 1) + "_RSSI");
        }
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Gyro) + "_Overall_Result");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Gyro) + "_Self_Test_ACC_Result");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Gyro) + "_Self_Test_ACC");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Gyro) + "_Self_Test_FIFO_Result");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Gyro) + "_Self_Test_FIFO");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Gyro) + "_Self_Test_GYRO_Result");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Gyro) + "_Self_Test_GYRO");

        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Gyro) + "_Gyro_Offset_Result");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Gyro) + "_Gyro_Offset");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.TemperatureCali));
        AddLogTitle(MPUtil.GetDescription(ItemTopic.TemperatureCali) + "_Value");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_PV));
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_PV) + "_Value");
        AddLogTitle("Check 32kHz crystal");
        AddLogTitle("WuRx test");
        AddLogTitle("Prog_NVM_File_Result");
        AddLogTitle("Prog_NVM_File_Path");
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Get_External_NVDS));
        AddLogTitle("FW download");
        AddLogTitle("FW name");
        AddLogTitle("NVDS");

        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Func_Adv));
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Func_Conn));
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Current));
        AddLogTitle(MPUtil.GetDescription(ItemTopic.Tester_Current) + "_Value");

        AddLogTitle("POTP_Result");
        AddLogTitle("POTP_File_Name");
        AddLogTitle("POTP_BD_Addr_Result");
        AddLogTitle("POTP_Time_Stamp_Result");
        AddLogTitle("POTP_Time_Stamp");

        AddLogTitle(MPUtil.GetDescription(ItemTopic.Notify_NVDS_Used));
        AddLogTitle("CFOTP_Origin_PMU1_REG_ADDR");
        AddLogTitle("CFOTP_Origin_PMU2_REG_ADDR");
        AddLogTitle("CFOTP_Final_PMU1_REG_ADDR");
        AddLogTitle("CFOTP_Final_PMU2_REG_ADDR");

        AddLogTitle(MPUtil.GetDescription(ItemTopic.TestVBat));
        AddLogTitle(MPUtil.GetDescription(ItemTopic.TestVBat) + "_Value");

        AddLogTitle("OTPBit");
        AddLogTitle("OTPBit_Value");

        // External task columns come last except for the seven fixed titles after them, and their
        // names come from the GUI settings at the time this method runs.
        String[] ExternalTaskName = RennoDor.GuiXmlSetting.Inst.gui_test_items.ExternalTaskName;
        // Five external task slots are always added, whatever the length of the configured name
        // array.
        int external_task_count = 5;
        for (int index = 0; index < external_task_count; ++index)
            {
                // The default title is the description of the enum value that lies index steps
                // past ExternalTask1.
                String s = MPUtil.GetDescription(ItemTopic.ExternalTask1 + index);
                // A configured name replaces the default only when the array reaches this slot and
                // the entry is not an empty string.
                if (index < ExternalTaskName.Length)
                {
                    if (ExternalTaskName[index] != "")
                    {
                        s = ExternalTaskName[index];
                    }
                }

            // Each external task gets two columns, its result and its exit code; for example, a
            // task named Flash yields Flash and Flash_ExitCode.
            foreach (String title in new String[]{s, s+"_ExitCode"})
            {
                AddLogTitle(title);
            }
            } 
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Atm33_OTP));
            AddLogTitle(MPUtil.GetDescription(ItemTopic.CheckBdAddress));
            AddLogTitle(MPUtil.GetDescription(ItemTopic.CheckBdAddress) + "_bda");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.CheckBdAddressAfterBootOn));
            AddLogTitle(MPUtil.GetDescription(ItemTopic.CheckBdAddressAfterBootOn) + "_bda");
            AddLogTitle(MPUtil.GetDescription(ItemTopic.WritePrivateKey));
            AddLogTitle(MPUtil.GetDescription(ItemTopic.Final_Action));
    }

    /// <summary>
    /// Reads the shared instance's titles, each followed by a comma, so the last title's comma
    /// separates it from the Configuration column.
    /// </summary>
    public String CsvFileHeader()
        {
            // Nine fixed columns precede the topic titles.
            String CsvLogTitle = "APT ID, BT ADDRESS, COM port, Production Name, PASS/FAIL Item, Total Time, bar1, bar2, SN, ";
            foreach (String title in CsvLog.Inst.Topics)
            {
                CsvLogTitle += title + ",";
            }
            CsvLogTitle += "Configuration, Start Time";
            return CsvLogTitle;
        }

    }
}
