/*
 * Shows one button per test code configured in GuiXmlSetting, laid out five per row, and records
 * the chosen file path in select_path. Clicking a test-code button stores that code's filepath and
 * closes the window. Button_Click instead lets the user browse for a file. A caller can seed
 * select_path through SetValue before showing the window and reads it back through GetFinalValue
 * after it closes. SetContext and SetServiceProvider do nothing.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using CommonLib;
using BelrelinCommonLib;
using System;
using System.Security.Policy;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Controls.Primitives;

namespace RennoDor.Source.PropertyGridEditor
{
    public partial class TestCodeSelector : Window, IUITypeEditorWindow, IUITypeEditorWindowGetter
    {
        int ONE_LINE_COUNT = 5;
        //--------------------------------------
        public string select_path = "";

        //--------------------------------------
        public TestCodeSelector()
        {
            InitializeComponent();
        }

        //--------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            int column_count = ONE_LINE_COUNT;
            //set row
            int row_count = (GuiXmlSetting.Inst.test_code.test_codes.Count - 1) / ONE_LINE_COUNT + 1;
            for (int ri = 0; ri < row_count; ri++)
            {
                candidate_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            }
            //set column
            for (int ci = 0; ci < column_count; ci++)
            {
                candidate_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            }
            //input button
            for (int i = 0; i < GuiXmlSetting.Inst.test_code.test_codes.Count; i++)
            {
                // Fills the grid row by row. For example, i = 7 lands in row 1, column 2.
                int ri = i / ONE_LINE_COUNT;
                int ci = i % ONE_LINE_COUNT;
                var test_code = GuiXmlSetting.Inst.test_code.test_codes[i];
                Button button = new Button
                {
                    Content = test_code.name,
                    Padding = new Thickness(30, 10, 30, 10),
                    Margin = new Thickness(5),
                    Width = 200
                };
                // test_code is declared inside the loop, so each lambda captures its own entry
                // rather than the last one.
                button.Click += (object sendor, RoutedEventArgs ee) =>
                {
                    select_path = test_code.filepath;
                    Close();
                };
                Grid.SetRow(button, ri);
                Grid.SetColumn(button, ci);
                candidate_grid.Children.Add(button);
            }
        }

        //-------------------------------------------------
        public object GetFinalValue()
        {
            return select_path;
        }

        public void SetContext(ITypeDescriptorContext context)
        {
        }

        public void SetServiceProvider(IServiceProvider provider)
        {
        }

        public void SetValue(object value)
        {
            select_path = value.ToString();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog file_dlg = new Microsoft.Win32.OpenFileDialog();
            // Any chip family other than the enum's default value gets the .atm filter; the
            // default value gets .bin.
            if(GuiXmlSetting.Inst.chip_family != default(BelrelinCommonLib.ChipFamily))
            {
                file_dlg.Filter = "ATM files(*.atm)|*.atm";
            }
            else
            {
                file_dlg.Filter = "BIN files(*.bin)|*.bin";
            }
            file_dlg.FilterIndex = 0;
            file_dlg.RestoreDirectory = true;
            file_dlg.Title = "Select test code...";

            // If the dialog is cancelled, select_path keeps its earlier value, and the window
            // still closes below.
            if (file_dlg.ShowDialog().Value)
            {
                select_path = file_dlg.FileName;
            }
            this.Close();
        }
    }
}
