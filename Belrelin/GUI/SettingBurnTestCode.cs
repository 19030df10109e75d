/*
 * Settings for burning test code. The path is stored either as a chosen file or as the "[Default]"
 * marker, and runtime_test_code_path turns the marker into the current default file from
 * GuiXmlSetting each time it is read. Update shows or hides properties by IsTest and always hides
 * the derived path; the UART settings are refreshed on every read.
 */
using Belrelin.Lib;
using Belrelin.XML;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;
using System.Xml.Serialization;

namespace Belrelin.GUI
{
    public class SettingBurnTestCode : TestSettingVariable
    {
        /// <summary>
        /// Stored in place of a path so a saved setting keeps following whatever default file
        /// GuiXmlSetting names when it is used.
        /// </summary>
        private const string USING_DEFAULT_TEST_CODE = "[Default]";

        private string _test_code_path = USING_DEFAULT_TEST_CODE;

        private MPUartSetting_Atm33 _uart_setting = new MPUartSetting_Atm33();

        private bool _is_do_verify = true;

        public SettingBurnTestCode()
        {
        }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(SettingBurnTestCode), IsTest, nameof(IsTest));

            MPUtil.SetRrowsable(typeof(SettingBurnTestCode), false, nameof(runtime_test_code_path));
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string test_code_path
        {
            get => _test_code_path;
            set
            {
                if (value == _test_code_path)
                {
                    return;
                }
                // An empty entry or the current default's own path is saved as the marker; typing
                // the default file's path stores "[Default]", so a later change of the default is
                // picked up.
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

        /// <summary>
        /// XmlIgnore keeps this derived value out of saved settings; it is recomputed on every
        /// read.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        [XmlIgnore]
        public string runtime_test_code_path => _test_code_path != USING_DEFAULT_TEST_CODE ? _test_code_path : GuiXmlSetting.Inst.test_code.default_test_code.filepath;

        /// <summary>
        /// Read the programmed test code back and compare it after burning.
        /// </summary>
        [DisplayName]
        [Display(Order = 1)]
        [Browsable(true)]
        public bool is_do_verify
        {
            get => _is_do_verify;
            set => this.SetToFieldAndNotifyChanged(ref _is_do_verify, value);
        }

        [DisplayName]
        [Display(Order = 2)]
        [Browsable(true)]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public MPUartSetting_Atm33 uart_setting
        {
            get
            {
                // Update runs on each read, before the object is returned.
                _uart_setting.Update();
                return _uart_setting;
            }
            set => _uart_setting = value;
        }
    }
}
