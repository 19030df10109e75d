/*
 * Tests TaskEnableChecker.is_enabled(), which reads its inputs from the global MPSetting.Inst
 * singleton. xUnit builds a new instance of this class for every test, so the constructor reruns
 * before each one and puts every setting the tests touch back to a value that keeps the checker
 * off. The first test checks that this baseline gives false. Each later test changes one setting,
 * or a group that only counts together, builds a fresh checker and expects true. Because the
 * settings live in a shared singleton, a test's change persists until the next constructor run
 * resets it.
 */
using System.Reflection;
using Belrelin.GUI;
using static Belrelin.GUI.TaskProgramDevice;
using Belrelin.Lib;
using Xunit;

namespace Belrelin.UnitTest
{
    public class TaskProgramDevice_EnableChecker_UT
    {
        /// <summary>
        /// Resets the singleton before each test; a setting left out here would carry its value
        /// from whichever test ran last.
        /// </summary>
        public TaskProgramDevice_EnableChecker_UT()
        {
            // Defaults that do not cause is_enabled() to return true
            MPSetting.Inst.storage.programming.FlashFwPath = "";
            MPSetting.Inst.storage.programming.user_bin_file_from = UserBinFileFrom.Atm;
            MPSetting.Inst.storage.FlashNvdsTags.Method = GetInforMethod.DISABLE;
            MPSetting.Inst.storage.FlashNvdsTags.IsWriteBdaddress = NVDSTags.WriteBdaTarget.No;
            MPSetting.Inst.test.XtalCal.IsTest = false;
            MPSetting.Inst.test.XtalCal.WriteToCaliData = false;
            MPSetting.Inst.storage.calibration.calibration_target = MPStStorage_Calibration.DataTarget.MP_region;
            MPSetting.Inst.test.burn_sec_jrnl_file.IsTest = false;
            MPSetting.Inst.test.read_lna_tia_cali_result.IsTest = false;
            MPSetting.Inst.storage.permanent_data.fixed_32k_cap = 0;
            MPSetting.Inst.test.burn_hw_otp.IsTest = false;
            // Clearing matters because the HwOtp test adds an index to this shared list, and
            // without this the entries would pile up across runs.
            MPSetting.Inst.test.burn_hw_otp.HwOtp.Clear();
            MPSetting.Inst.others.battery_setting = BatterySetting.NOT_SELECT;
        }

        [Fact]
        public void all_disabled__returns_false()
        {
            // Guards the baseline: if a new setting made is_enabled() true by default, this fails
            // before the single-setting tests could mislead.
            var checker = new TaskEnableChecker();
            Assert.False(checker.is_enabled());
        }

        [Fact]
        public void fw_file_path_set__returns_true()
        {
            // Writes the non-public instance field _FlashFwPath directly instead of the
            // FlashFwPath property. If that field is renamed, GetField returns null and the next
            // line throws.
            var fieldInfo = typeof(MPStStorage_Programming).GetField("_FlashFwPath", BindingFlags.NonPublic | BindingFlags.Instance);
            fieldInfo.SetValue(MPSetting.Inst.storage.programming, "dummy.atm");

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }

        [Fact]
        public void user_bin_merge__returns_true()
        {
            MPSetting.Inst.storage.programming.user_bin_file_from = UserBinFileFrom.MergeUserBinAndAtmFile;

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }

        [Fact]
        public void user_bin_setting_file__returns_true()
        {
            MPSetting.Inst.storage.programming.user_bin_file_from = UserBinFileFrom.UserBinSettingFile;

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }

        [Fact]
        public void external_nvds__returns_true()
        {
            MPSetting.Inst.storage.FlashNvdsTags.Method = GetInforMethod.BY_EXTERNAL_PROCESS;
            // The external-process method is paired with a command string so the case has a
            // non-empty command.
            MPSetting.Inst.storage.FlashNvdsTags.GetCmd = "dummy_cmd";

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }

        [Fact]
        public void nvds_by_ui__returns_true()
        {
            MPSetting.Inst.storage.FlashNvdsTags.Method = GetInforMethod.BY_UI;

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }

        [Fact]
        public void xtal_cal_write_to_sec_jrnl__returns_true()
        {
            // All three settings are set together: the calibration must be tested, written to
            // calibration data, and target OTP_SecJrnl.
            MPSetting.Inst.test.XtalCal.IsTest = true;
            MPSetting.Inst.test.XtalCal.WriteToCaliData = true;
            MPSetting.Inst.storage.calibration.calibration_target = MPStStorage_Calibration.DataTarget.OTP_SecJrnl;

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }

        [Fact]
        public void bd_addr_to_cali_area__returns_true()
        {
            MPSetting.Inst.storage.FlashNvdsTags.IsWriteBdaddress = NVDSTags.WriteBdaTarget.CaliDataArea;

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }

        [Fact]
        public void burn_sec_jrnl_file__returns_true()
        {
            MPSetting.Inst.test.burn_sec_jrnl_file.IsTest = true;

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }

        [Fact]
        public void read_lna_tia_cali_result__returns_true()
        {
            MPSetting.Inst.test.read_lna_tia_cali_result.IsTest = true;

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }

        [Fact]
        public void fixed_32k_cap_nonzero__returns_true()
        {
            // Any non-zero value serves here; 1 is the smallest one differing from the reset value
            // 0.
            MPSetting.Inst.storage.permanent_data.fixed_32k_cap = 1;

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }

        [Fact]
        public void hw_otp_enabled_with_indexes__returns_true()
        {
            MPSetting.Inst.test.burn_hw_otp.IsTest = true;
            // Adds one index because the test name covers the case of IsTest with at least one
            // entry in the list.
            MPSetting.Inst.test.burn_hw_otp.HwOtp.Add(0);

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }

        [Fact]
        public void battery_setting_non_default__returns_true()
        {
            // Any value other than NOT_SELECT, the reset value, is the case under test;
            // G1_8V_VBATLI is one such value.
            MPSetting.Inst.others.battery_setting = BatterySetting.G1_8V_VBATLI;

            var checker = new TaskEnableChecker();
            Assert.True(checker.is_enabled());
        }
    }
}
