using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;

namespace Belrelin.GUI
{
    /// <summary>
    /// show selection options 'Enabled' and 'Disabled'
    /// </summary>
    public class IsTestEditor : UITypeEditor
    {
        private IWindowsFormsEditorService _editorService;

        public override bool IsDropDownResizable
        {
            get
            {
                return base.IsDropDownResizable;
            }
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            _editorService = (IWindowsFormsEditorService)
                provider.GetService(typeof(IWindowsFormsEditorService));

            // create a new Listbox containing the options and an event handler
            ListBox lb = new ListBox();
            lb.SelectionMode = SelectionMode.One;
            lb.SelectedValueChanged += new EventHandler(OnListBoxSelectedValueChanged);
            lb.DisplayMember = "Name";
            lb.Items.Add("Enable");
            lb.Items.Add("Disable");
            lb.IntegralHeight = false;
            // Two options plus three spare rows of height.
            lb.Height = lb.ItemHeight * (2 + 3);

            // drop down the listbox
            _editorService.DropDownControl(lb);

            // if there was something selected, return it
            if (lb.SelectedItem != null)
            {
                // The value object is changed in place and the same reference is returned, so the
                // grid may not see it as a new value.
                TestSettingVariable test_var = value as TestSettingVariable;
                if (test_var != null)
                {
                    // Index 0 is "Enable", so the list order must match this test.
                    test_var.IsTest = lb.SelectedIndex == 0;
                }
            }

            return value;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        // Event handler for the listbox's SelectedValueChanged event.  Tell the editor service to close the listbox
        private void OnListBoxSelectedValueChanged(object sender, EventArgs e)
        {
            _editorService.CloseDropDown();
        }
    }
}
