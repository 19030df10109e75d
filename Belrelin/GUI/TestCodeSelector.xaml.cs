/*
 * A WPF dialog that lets the user pick a test code file for a property editor. On load it lays the
 * configured test codes out as buttons in a grid, five per row. Clicking one stores that code's
 * file path and closes the window. A separate button opens a file browser instead. SetValue seeds
 * select_path with the current value and GetFinalValue returns it, so closing without a choice
 * keeps the original path.
 */
using System.Windows;
using System.Windows.Controls;
using Belrelin.XML;
using Microsoft.Win32;

namespace Belrelin.GUI
{
    public partial class TestCodeSelector : Window, IUITypeEditorWindow, IUITypeEditorWindowGetter
    {
        /// <summary>
        /// Number of grid columns, and the divisor that maps a test code index to its row and
        /// column.
        /// </summary>
        int ONE_LINE_COUNT = 5;
        public string select_path = "";

        public TestCodeSelector()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var one_line_count = ONE_LINE_COUNT;
            // Rounds up using integer division: 12 codes give (11 / 5) + 1 = 3 rows, and 0 codes
            // give 0 + 1 = 1 row.
            var line_count = (GuiXmlSetting.Inst.test_code.test_codes.Count - 1) / ONE_LINE_COUNT + 1;
            for (int i = 0; i < line_count; i++)
            {
                candidate_grid.RowDefinitions.Add(new RowDefinition()
                {
                    Height = new GridLength(1, GridUnitType.Auto),
                });
            }
            for (int i = 0; i < one_line_count; i++)
            {
                candidate_grid.ColumnDefinitions.Add(new ColumnDefinition()
                {
                    Width = new GridLength(1, GridUnitType.Auto),
                });
            }
            for (int i = 0; i < GuiXmlSetting.Inst.test_code.test_codes.Count; i++)
            {
                // Index 7 lands in row 1, column 2.
                var row = i / ONE_LINE_COUNT;
                var column = i % ONE_LINE_COUNT;
                var test_code = GuiXmlSetting.Inst.test_code.test_codes[i];
                var c = new Button()
                {
                    Content = test_code.name,
                    Padding = new Thickness(30, 10, 30, 10),
                    Margin = new Thickness(5),
                    Width = 200
                };
                // The lambda captures this iteration's test_code, so each button stores its own
                // file path.
                c.Click += (sendor, ee) =>
                {
                    select_path = test_code.filepath;
                    Close();
                };
                Grid.SetRow(c, row);
                Grid.SetColumn(c, column);
                candidate_grid.Children.Add(c);

            }
        }

        public object GetFinalValue()
        {
            return select_path;
        }

        public void SetContext(System.ComponentModel.ITypeDescriptorContext context)
        {

        }

        public void SetServiceProvider(System.IServiceProvider provider)
        {

        }

        public void SetValue(object value)
        {
            // Throws if the incoming value is null, since ToString is called on it directly.
            this.select_path = value.ToString();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            // The file filter depends on the chip family: .bin for ATSAMAPPA25 and .atm for every
            // other family.
            if (GuiXmlSetting.Inst.chip_family != CHIP_FAMILY_TYPE.ATSAMAPPA25)
            {
                openFileDialog1.Filter = "ATM files(*.atm)|*.atm";
            }
            else
            {
                openFileDialog1.Filter = "BIN files(*.bin)|*.bin";
            }

            openFileDialog1.FilterIndex = 0;
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.Title = "Select test code...";

            // Cancelling the file dialog leaves select_path unchanged, yet the window still closes
            // below.
            if ((bool)openFileDialog1.ShowDialog())
            {
                this.select_path = openFileDialog1.FileName;
            }
            Close();
        }
    }
}
