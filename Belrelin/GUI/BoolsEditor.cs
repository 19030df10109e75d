/*
 * Shows a drop-down checked list for editing a bools_array property in a property grid and returns
 * the edited array. EditValue builds one row per element and hands the list to the editor service,
 * which blocks until the drop-down closes. It then builds the return value from the final check
 * states. StartOption and SecondInput values get Lb_ItemCheck4OneSelect attached so that at most
 * one row is checked at a time, and they always come back with at least one checked row.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using Belrelin.Lib;

namespace Belrelin.GUI
{
    public class BoolsEditor : UITypeEditor
    {
        /// <summary>
        /// Taken from the provider on each EditValue call and used to show and close the drop-down.
        /// </summary>
        private IWindowsFormsEditorService _editorService;

        public override bool IsDropDownResizable
        {
            get
            {
                return base.IsDropDownResizable;
            }
        }

        /// <summary>
        /// The incoming value is cast to bools_array, so the property this editor is attached to
        /// must hold that type.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, System.IServiceProvider provider, object value)
        {
            // Attempt to obtain the editor service
            _editorService = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            CheckedListBox items = new CheckedListBox();
            items.SelectedValueChanged += OnListBoxSelectedValueChanged;
            items.SelectionMode = SelectionMode.One;
            items.DisplayMember = "Name";
            var tmp = value as bools_array;
            for (int ii = 0; ii < tmp.cnt(); ++ii)
            {
                // With a Prefix, rows are labelled prefix plus a two-digit index, so Prefix "CH"
                // and ii = 3 give "CH03"; without one the label comes from names, which must have
                // at least cnt() entries.
                if (tmp.Prefix != null)
                    items.Items.Add($"{tmp.Prefix}{ii:D2}");
                else
                    items.Items.Add(tmp.names[ii]);
                // The row was just added at index ii, so ii addresses it directly.
                items.SetItemChecked(ii, tmp.get(ii));
            }

            items.IntegralHeight = false;
            // The list height is the row height times the number of GAIN enum values plus three,
            // not the number of rows added above.
            items.Height = items.ItemHeight * (Enum.GetValues(typeof(Lib.GAIN)).Length + 3);
            

            // The single-selection handler is attached only after the initial check states are
            // set, so those SetItemChecked calls are not filtered by it.
            if (value is MPStOthers_Gui.StartOption || value is MPStOthers_Gui.SecondInput)
            {
                items.ItemCheck += Lb_ItemCheck4OneSelect;
            }
            // DropDownControl returns only after the user closes the drop-down, so every line
            // below reads the user's final choice.
            _editorService.DropDownControl(items);
            _editorService.CloseDropDown();
            if (value is MPStOthers_Gui.StartOption || value is MPStOthers_Gui.SecondInput)
            {
                // Only one option should be don
                if (items.CheckedIndices.Count == 0)
                {
                    // A user who unchecks the only checked option falls back to the first option
                    // rather than leaving none.
                    items.SetItemChecked(0, true);
                }

                // Is no changed, should return
                for (int ii = 0; ii < tmp.cnt(); ++ii)
                {
                    // The first differing row triggers a rebuild; if no row differs, the loop ends
                    // and the original object is returned unchanged.
                    if (items.GetItemChecked(ii) != tmp.get(ii))
                    {
                        bools_array rtmp = null;
                        // Should return a new object, or will not trigger the OnPropertyChanged, which we use to change the control state
                        if (value is MPStOthers_Gui.StartOption)
                        {
                            rtmp = new MPStOthers_Gui.StartOption();
                        }
                        else
                        {
                            rtmp = new MPStOthers_Gui.SecondInput();
                        }
                        // Every position is copied from the list, not just the one that differed.
                        for (int jj = 0; jj < tmp.cnt(); ++jj)
                            rtmp.set(jj, items.GetItemChecked(jj));

                        return rtmp;
                    }
                }
                return tmp;
            }
            else {
                // Other bools_array types also get a new object of their type, so the change is
                // raised.
                var rtmp = (bools_array)Activator.CreateInstance(value.GetType());
                foreach (int i in items.CheckedIndices)
                {
                    rtmp.set(i, true);
                }
                return rtmp;
            }
        }

        /// <summary>
        /// Runs before a check state changes, so the other rows can be cleared first. Unchecking is
        /// always allowed; checking row 2 while row 0 is checked clears row 0 and leaves row 2 as
        /// the only checked row.
        /// </summary>
        private void Lb_ItemCheck4OneSelect(object sender, ItemCheckEventArgs e)
        {
            var lb = (CheckedListBox)sender;
            if (e.NewValue == CheckState.Unchecked)
            {
                return;
            }
            else
            {
                for (int ii = 0; ii < ((CheckedListBox)sender).Items.Count; ++ii)
                {
                    if (e.Index != ii)
                    {
                        if (lb.GetItemChecked(ii))
                        {
                            lb.SetItemChecked(ii, false);
                        }
                    }
                }
            }
            // Reached only on a check, since unchecking returns above, so this keeps the new state
            // as Checked.
            e.NewValue = CheckState.Checked;
            
        }

        /// <summary>
        /// DropDown tells the property grid to show an arrow button that opens EditValue's list
        /// under the property.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        private void OnListBoxSelectedValueChanged(object sender, EventArgs e)
        {
            CheckedListBox cbl = sender as CheckedListBox;
        }
    }
}
