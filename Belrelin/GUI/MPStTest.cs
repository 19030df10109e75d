/*
 * Gathers the test items of the setting page as properties of MPStTest, each backed by an item
 * object created along with the class. Most item getters call the item's Update before returning
 * it, so every read, whether by the property grid, by the ExtProc array or by other code, first
 * refreshes the item; the item setters only replace the object and raise no event. The two bool
 * switches are the only properties here that raise PropertyChanged. The constructor runs
 * MPUtil.PropertyNameFilled for MPStTest and then for the type of each property that is a
 * TestSettingVariable.
 */
using Belrelin.Lib;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace Belrelin.GUI
{
    /// <summary>
    /// Test items of the setting page. Reading an item refreshes which of its rows are shown.
    /// </summary>
    public class MPStTest : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each item is created here so its getter can call Update without a null check; assigning
        /// null through an item setter makes the next read of that property throw.
        /// </summary>
        private TestFosByAG _AGFosTest = new TestFosByAG();
        private AGFuncTest _AGFuncTest = new AGFuncTest();
        private TestRxByAG _AGRxTest = new TestRxByAG();
        private TestTxByAG _AGTxTest = new TestTxByAG();
        private TestXtalCalibration _XtalCal = new TestXtalCalibration();
        private TestVBat _VbatTest = new TestVBat();
        private TestPV _PVTest = new TestPV();
        private TestGyro _GyroTest = new TestGyro();
        private TestCurrent _CurrentTest = new TestCurrent();
        private TemperatureCali _TemperatureCali = new TemperatureCali();
        private bool _Check32kCrystalTest;
        private bool _WuRxTest;
        private ExternalProcessSetting1 _ExtProc1 = new ExternalProcessSetting1();
        private ExternalProcessSetting2 _ExtProc2 = new ExternalProcessSetting2();
        private ExternalProcessSetting3 _ExtProc3 = new ExternalProcessSetting3();
        private ExternalProcessSetting4 _ExtProc4 = new ExternalProcessSetting4();
        private ExternalProcessSetting5 _ExtProc5 = new ExternalProcessSetting5();
        private PretestHook _pretest_hook = new PretestHook();
        /// <summary>
        /// _burn_test_code and _burn_test_code_atm2 are also read directly by IsNeedTestCode, which
        /// does not call Update, so it sees each item as of its last refresh.
        /// </summary>
        private SettingBurnTestCode _burn_test_code = new SettingBurnTestCode();
        private SettingBurnTestCode_Atm2 _burn_test_code_atm2 = new SettingBurnTestCode_Atm2();
        private SettingBurnHwOtp _burn_hw_otp = new SettingBurnHwOtp();
        private BurnSecJrnlFile _burn_sec_jrnl_file = new BurnSecJrnlFile();
        private CheckBdAddress _check_bd_address = new CheckBdAddress();
        private CheckBdAddressAfterBootOn _check_bd_address_after_boot_on = new CheckBdAddressAfterBootOn();
        private WritePrivateKey _write_private_key = new WritePrivateKey();
        private SettingReadLnaTiaCaliResult _read_lna_tia_cali_result = new SettingReadLnaTiaCaliResult();

        public MPStTest()
        {
            MPUtil.PropertyNameFilled(GetType());
            // The items take their row names from the resources too.
            foreach (var prop in GetType().GetProperties())
            {
                // IsAssignableFrom matches TestSettingVariable and any type derived from it, so
                // the bool properties are skipped; GetProperties with no flags lists the public
                // properties.
                if (typeof(TestSettingVariable).IsAssignableFrom(prop.PropertyType))
                {
                    // The property's type is passed, not the item object, so the work does not
                    // depend on which instance is assigned later.
                    MPUtil.PropertyNameFilled(prop.PropertyType);
                }
            }
        }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public TestFosByAG AGFosTest { get { _AGFosTest.Update(); return _AGFosTest; } set => _AGFosTest = value; }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public AGFuncTest AGFuncTest { get { _AGFuncTest.Update(); return _AGFuncTest; } set => _AGFuncTest = value; }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public TestRxByAG AGRxTest { get { _AGRxTest.Update(); return _AGRxTest; } set => _AGRxTest = value; }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public TestTxByAG AGTxTest { get { _AGTxTest.Update(); return _AGTxTest; } set => _AGTxTest = value; }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public TestXtalCalibration XtalCal { get { _XtalCal.Update(); return _XtalCal; } set => _XtalCal = value; }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public TestVBat VbatTest { get { _VbatTest.Update(); return _VbatTest; } set => _VbatTest = value; }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public TestPV PVTest { get { _PVTest.Update(); return _PVTest; } set => _PVTest = value; }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public TestGyro GyroTest { get { _GyroTest.Update(); return _GyroTest; } set => _GyroTest = value; }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public TestCurrent CurrentTest { get { _CurrentTest.Update(); return _CurrentTest; } set => _CurrentTest = value; }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public TemperatureCali TemperatureCali { get { _TemperatureCali.Update(); return _TemperatureCali; } set => _TemperatureCali = value; }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public bool Check32kCrystalTest
        {
            get => _Check32kCrystalTest;
            // Assigning the same value again still raises the event.
            set { _Check32kCrystalTest = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Check32kCrystalTest))); }
        }

        [DisplayName, Display(Order = 1), Browsable(true)]
        public bool WuRxTest
        {
            get => _WuRxTest;
            set { _WuRxTest = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WuRxTest))); }
        }

        /// <summary>
        /// ExtProc1..ExtProc5 by zero-based index, as the external process task reads them.
        /// </summary>
        [DisplayName, Browsable(false), XmlIgnore]
        public ExternalProcessSetting[] ExtProc => new ExternalProcessSetting[] { ExtProc1, ExtProc2, ExtProc3, ExtProc4, ExtProc5 };

        /// <summary>
        /// ExtProc1 to ExtProc5 are entries 0 to 4 of ExtProc; ExtProc builds a new array through
        /// these getters on each read, so every entry is updated, and storing into that array does
        /// not replace these properties.
        /// </summary>
        [DisplayName, Display(Order = 2), Browsable(true)]
        public ExternalProcessSetting1 ExtProc1 { get { _ExtProc1.Update(); return _ExtProc1; } set => _ExtProc1 = value; }

        [DisplayName, Display(Order = 2), Browsable(true)]
        public ExternalProcessSetting2 ExtProc2 { get { _ExtProc2.Update(); return _ExtProc2; } set => _ExtProc2 = value; }

        [DisplayName, Display(Order = 2), Browsable(true)]
        public ExternalProcessSetting3 ExtProc3 { get { _ExtProc3.Update(); return _ExtProc3; } set => _ExtProc3 = value; }

        [DisplayName, Display(Order = 2), Browsable(true)]
        public ExternalProcessSetting4 ExtProc4 { get { _ExtProc4.Update(); return _ExtProc4; } set => _ExtProc4 = value; }

        [DisplayName, Display(Order = 2), Browsable(true)]
        public ExternalProcessSetting5 ExtProc5 { get { _ExtProc5.Update(); return _ExtProc5; } set => _ExtProc5 = value; }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public PretestHook pretest_hook { get { _pretest_hook.Update(); return _pretest_hook; } set => _pretest_hook = value; }

        [DisplayName, Display(Order = 3), Browsable(true)]
        public SettingBurnTestCode burn_test_code { get { _burn_test_code.Update(); return _burn_test_code; } set => _burn_test_code = value; }

        [DisplayName, Display(Order = 3), Browsable(true)]
        public SettingBurnTestCode_Atm2 burn_test_code_atm2 { get { _burn_test_code_atm2.Update(); return _burn_test_code_atm2; } set => _burn_test_code_atm2 = value; }

        [DisplayName, Display(Order = 3), Browsable(true)]
        public SettingBurnHwOtp burn_hw_otp { get { _burn_hw_otp.Update(); return _burn_hw_otp; } set => _burn_hw_otp = value; }

        [DisplayName, Display(Order = 3), Browsable(true)]
        public BurnSecJrnlFile burn_sec_jrnl_file { get { _burn_sec_jrnl_file.Update(); return _burn_sec_jrnl_file; } set => _burn_sec_jrnl_file = value; }

        [DisplayName, Display(Order = 3), Browsable(true)]
        public CheckBdAddress check_bd_address { get { _check_bd_address.Update(); return _check_bd_address; } set => _check_bd_address = value; }

        [DisplayName, Display(Order = 3), Browsable(true)]
        public CheckBdAddressAfterBootOn check_bd_address_after_boot_on { get { _check_bd_address_after_boot_on.Update(); return _check_bd_address_after_boot_on; } set => _check_bd_address_after_boot_on = value; }

        [DisplayName, Display(Order = 3), Browsable(true)]
        public WritePrivateKey write_private_key { get { _write_private_key.Update(); return _write_private_key; } set => _write_private_key = value; }

        /// <summary>
        /// Unlike the other item getters, this one returns the object without calling Update.
        /// </summary>
        [DisplayName, Display(Order = 3), Browsable(true)]
        public SettingReadLnaTiaCaliResult read_lna_tia_cali_result { get => _read_lna_tia_cali_result; set => _read_lna_tia_cali_result = value; }

        /// <summary>
        /// True when an enabled item programs the test code into the device.
        /// </summary>
        [DisplayName, Browsable(false), XmlIgnore]
        public bool IsNeedTestCode => _burn_test_code.IsTest || _burn_test_code_atm2.IsTest;
    }
}
