using RennoDor;
using JalraNor;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;
using System.Xml.Serialization;

namespace Belrelin.MPTool
{
    public class SettingBurnTestCode : TestSettingVariable
    {
        /// <summary>
        /// Sentinel meaning "use the default test code from GUI settings"; runtime_test_code_path
        /// resolves it.
        /// </summary>
        private const string USING_DEFAULT_TEST_CODE = "[Default]";

        private string _test_code_path = USING_DEFAULT_TEST_CODE;

        private MPUartSetting_Atm33 _uart_setting = new MPUartSetting_Atm33();

        public SettingBurnTestCode()
        {
        }

        public void Update()
        {
            // Visibility of all rows follows IsTest; the next line must come after it to keep the
            // runtime row hidden.
            MPUtil.SetRrowsableExcept(typeof(SettingBurnTestCode), IsTest, nameof(IsTest));

            MPUtil.SetRrowsable(typeof(SettingBurnTestCode), false, nameof(runtime_test_code_path));
        }

        [Editor(typeof(OpenWpfWindowEditor<RennoDor.Source.PropertyGridEditor.TestCodeSelector>), typeof(UITypeEditor))]
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string test_code_path
        {
            get => _test_code_path;
            set
            {
                // Skips notification when the value is unchanged.
                if (value == _test_code_path)
                {
                    return;
                }
                // Empty input and the default's own path are both stored as the sentinel, so the
                // default is followed rather than fixed.
                if (
                    value != "" &&
                    value != GuiXmlSetting.Inst.test_code.default_test_code.filepath
                    )
                {
                    this.SetToFieldAndNotifyChanged(ref _test_code_path, value);
                }
                else
                {
                    this.SetToFieldAndNotifyChanged(ref _test_code_path, USING_DEFAULT_TEST_CODE);
                }
            }
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        [XmlIgnore]
        public string runtime_test_code_path => _test_code_path != USING_DEFAULT_TEST_CODE ? _test_code_path : GuiXmlSetting.Inst.test_code.default_test_code.filepath;

        [DisplayName]
        [Display(Order = 2)]
        [Browsable(true)]
        [Editor(typeof(OpenWindowEditor<EVKUartInfo>), typeof(UITypeEditor))]
        public MPUartSetting_Atm33 uart_setting
        {
            get
            {
                // Refreshes the nested object's row visibility on every read before the grid
                // displays it.
                _uart_setting.Update();
                return _uart_setting;
            }
            set => _uart_setting = value;
        }
    }
}
