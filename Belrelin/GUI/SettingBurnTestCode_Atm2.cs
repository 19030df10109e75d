/*
 * Settings for burning test code with a program address. As in SettingBurnTestCode, the path is
 * either a chosen file or the "[Default]" marker. Choosing a file copies that file's program
 * address from GuiXmlSetting's test code list, and the runtime properties resolve the marker to
 * the default's path and address at read time. Update shows program_address only while a custom
 * path is set, so it must be called again after the path changes.
 */
using Belrelin.Lib;
using Belrelin.XML;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;
using System.Xml.Serialization;

namespace Belrelin.GUI
{
    public class SettingBurnTestCode_Atm2 : TestSettingVariable
    {
        private const string USING_DEFAULT_TEST_CODE = "[Default]";

        private string _test_code_path = USING_DEFAULT_TEST_CODE;
        private uint _program_address = 0;

        private MPUartSetting_Atmx2 _uart_setting = new MPUartSetting_Atmx2();

        public SettingBurnTestCode_Atm2()
        {
        }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(SettingBurnTestCode_Atm2), IsTest, nameof(IsTest));

            MPUtil.SetRrowsable(typeof(SettingBurnTestCode_Atm2), false, nameof(runtime_test_code_path));

            MPUtil.SetRrowsable(typeof(SettingBurnTestCode_Atm2), _test_code_path != USING_DEFAULT_TEST_CODE, nameof(program_address));
            MPUtil.SetRrowsable(typeof(SettingBurnTestCode_Atm2), false, nameof(runtime_program_address));
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string test_code_path
        {
            set
            {
                if (value == _test_code_path)
                {
                    return;
                }
                if (
                    value != "" &&
                    value != GuiXmlSetting.Inst.test_code.default_test_code.filepath
                    )
                {
                    // The path is stored first, then looked up; when no descriptor matches, a
                    // message box asks the user to check, and program_address keeps its previous
                    // value.
                    this.SetToFieldAndNotifyChanged(ref _test_code_path, value);

                    TestCodeDescriptor tc = GuiXmlSetting.Inst.test_code.get_test_code_by_path(value);
                    if (tc != null)
                    {
                        program_address = tc.program_address;
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Please check program address!");
                    }
                }
                else
                {
                    // Going back to the default leaves program_address untouched;
                    // runtime_program_address ignores it while the marker is stored.
                    this.SetToFieldAndNotifyChanged(ref _test_code_path, USING_DEFAULT_TEST_CODE);
                }
            }
            get => _test_code_path;
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        [XmlIgnore]
        public string runtime_test_code_path => _test_code_path != USING_DEFAULT_TEST_CODE ? _test_code_path : GuiXmlSetting.Inst.test_code.default_test_code.filepath;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public uint program_address
        {
            get => _program_address;
            set => this.SetToFieldAndNotifyChanged(ref _program_address, value);
        }

        /// <summary>
        /// With the marker stored this returns the default's address even if program_address still
        /// holds an earlier custom value.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        [XmlIgnore]
        public uint runtime_program_address => _test_code_path != USING_DEFAULT_TEST_CODE ? program_address : GuiXmlSetting.Inst.test_code.default_test_code.program_address;


        [DisplayName]
        [Display(Order = 2)]
        [Browsable(true)]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public MPUartSetting_Atmx2 uart_setting
        {
            get
            {
                // Refreshed on each read; the setter stores the object without calling Update.
                _uart_setting.Update();
                return _uart_setting;
            }
            set => _uart_setting = value;
        }
    }
}
