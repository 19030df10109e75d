/*
 * Confirmation panel for turning on an experimental battery mode. The user must build an exact
 * phrase in the text box before OK reports approval through close_event; Cancel reports refusal.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace Belrelin.GUI {
    /// <summary>
    /// BatterySettingExperimental.xaml 的互動邏輯
    /// </summary>
    public partial class BatterySettingExperimental : UserControl {
        private const string DEFAULT_TEXT = "I want to use experimental mode for battery";
        /// <summary>
        /// The box starts with DEFAULT_TEXT, so the check passes only after exactly " setting" is
        /// appended, for example by Keyin_Click adding the word after a space.
        /// </summary>
        private const string CHECK_TEXT = DEFAULT_TEXT + " setting";
        public BatterySettingExperimental() {
            InitializeComponent();
            PromptText.Text = CSharpResource.Inst.value("BatterySettingExperimental_PromptText");
            InputTextBox.Text = DEFAULT_TEXT;
        }

        public delegate void BatterySettingExperimentalCloseEvent(bool is_apply);
        public event BatterySettingExperimentalCloseEvent close_event;
        private void Ok_Click(object sender, RoutedEventArgs e) {
            // Without a subscriber neither outcome can be reported, so the click does nothing.
            if (null == close_event) {
                return;
            }
            if (InputTextBox.Text == CHECK_TEXT) {
                close_event(true);
            }
            else {
                MessageBox.Show(CSharpResource.Inst.value("BatterySettingExperimental_WrongCheckTextMessage"));
                InputTextBox.Text = DEFAULT_TEXT;
            }
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) {
            if (null == close_event) {
                return;
            }
            close_event(false);
        }

        private void Keyin_Click(object sender, RoutedEventArgs e) {
            var btn = sender as Button;
            if (null == btn) {
                return;
            }
            // Inserts one space between words but never a leading or doubled one: "abc" plus a
            // button "x" gives "abc x".
            if (InputTextBox.Text != "" && InputTextBox.Text.Last() != ' ') {
                InputTextBox.Text += " ";
            }
            InputTextBox.Text += btn.Content?.ToString();
        }
    }
}
