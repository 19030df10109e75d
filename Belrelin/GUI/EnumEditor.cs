using Belrelin.Common;
using Belrelin.Lib;
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;

namespace Belrelin.GUI
{
    /// <summary>
    /// EnumEditor show built-in types in a listbox like setting of Test Power or Test Gain
    /// </summary>
    public class EnumEditor : UITypeEditor
    {
        private IWindowsFormsEditorService _editorService;

        public EnumEditor()
        {
        }

        public override bool IsDropDownResizable
        { 
            get {
                return base.IsDropDownResizable; 
            }
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            _editorService = (IWindowsFormsEditorService)
                provider.GetService(typeof(IWindowsFormsEditorService));

            // create a new Listbox containing the enum descriptions and an event handler
            ListBox lb = new ListBox();
            lb.SelectionMode = SelectionMode.One;
            // Closing on selection change makes a single click commit the choice.
            lb.SelectedValueChanged += new EventHandler(OnListBoxSelectedValueChanged);
            lb.DisplayMember = "Name";

            // The value must be a non-null enum instance; its runtime type supplies the list of
            // options.
            foreach (var e in Enum.GetValues(value.GetType()))
            {
                lb.Items.Add(((Enum)e).GetDescription());
            }

            lb.IntegralHeight = false;
            // The height is sized from the count of GAIN values plus three rows, whatever enum is
            // being edited, so a longer enum scrolls.
            lb.Height = lb.ItemHeight * (Enum.GetValues(typeof(GAIN)).Length + 3);

            // drop down the listbox
            _editorService.DropDownControl(lb);

            // if there was something selected, return it
            if (lb.SelectedItem == null) // no selection, return the passed-in value as is
                return value; 

            // The pick is mapped back by comparing description text, so two values sharing a
            // description always resolve to the first one declared.
            foreach(var en in Enum.GetValues(value.GetType()))
            {
                if (lb.SelectedItem.ToString() == ((Enum)en).GetDescription())
                {
                    return en;
                }
            }

            // Reached only if no description matches the selected text; the original value is
            // kept.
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
