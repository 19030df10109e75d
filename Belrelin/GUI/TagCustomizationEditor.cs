using Belrelin.Lib;
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;

namespace Belrelin.GUI
{
    /// <summary>
    /// Show selection option for user to determine which way to be taken to customize NV tags
    /// </summary>
    public class TagCustomizationEditor : UITypeEditor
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
            lb.Items.Add(MPUtil.GetResourceString("TagClosed"));
            lb.Items.Add(MPUtil.GetResourceString("FlashNvdsUseUi"));
            lb.Items.Add(MPUtil.GetResourceString("FlashNvdsUseExternal"));
            lb.IntegralHeight = false;
            // Three options plus seven spare rows, leaving room for longer translated texts.
            lb.Height = lb.ItemHeight * (3 + 7);
            // drop down the listbox
            _editorService.DropDownControl(lb);

            // if there was something selected, return it
            if (lb.SelectedItem == null) // no selection, return the passed-in value as is
                return value;

            // Any non-NVDSTags value, including null, is returned untouched.
            if (!(value is NVDSTags)) // not a tag set, return the passed-in value as is
                return value;

            NVDSTags tags = value as NVDSTags;
            // The selected index is cast straight to GetInforMethod, so the three items must stay
            // in the same order as that enum's values starting at zero.
            tags.Method = (GetInforMethod)lb.SelectedIndex;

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
