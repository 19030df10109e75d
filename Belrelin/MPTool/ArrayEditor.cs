/*
 * Two drop-down editors for the property grid. BoolsEditor shows a bools_array as a checked list
 * and writes the checks back. For StartOption and SecondInput it allows only one checked item and
 * returns a new object when the choice changes; for every other type it changes the array in
 * place. AttrDropdown lists the values from the DropdownDatasAttribute entries on the edited
 * property, converted to the property's own type. It closes as soon as an item is picked and
 * returns the converted value for that item.
 */
using Belrelin.Common;
using RennoDor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;


namespace Belrelin.MPTool
{
    public class BoolsEditor : UITypeEditor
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
            // The editor service is looked up again on every edit, so the field always refers to
            // the current grid's service.
            _editorService = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            //Create a new listbox with multi select enabled
            CheckedListBox lb = new CheckedListBox();
            lb.SelectedValueChanged += this.OnListBoxSelectedValueChanged;
            lb.SelectionMode = SelectionMode.One;
            lb.DisplayMember = "Name";

            // The value must be a bools_array; any other type gives null here, and the first
            // v.cnt() call then throws.
            var v = value as bools_array;

            for (int i = 0; i < v.cnt(); i++)
            {
                if (v.Prefix != null)
                    lb.Items.Add(string.Format(string.Format("{0}{1:D2}", v.Prefix, i)));
                else
                    lb.Items.Add(v.names[i]);

                lb.SetItemChecked(i, v.get(i));
            }

            lb.IntegralHeight = false;
            // The height is sized from the number of GAIN values plus 3 rows, not from the number
            // of items shown. IntegralHeight is off so this exact pixel height is kept, and extra
            // items scroll.
            lb.Height = lb.ItemHeight * (Enum.GetValues(typeof(GAIN)).Length + 3);
            if (value is MPSettingGlobal_Gui.StartOption || value is MPSettingGlobal_Gui.SecondInput)
            {
                lb.ItemCheck += Lb_ItemCheck4OneSelect; ;
            }
            // DropDownControl returns only after the drop-down is dismissed, so the checked states
            // read below are the user's final choice.
            _editorService.DropDownControl(lb);
            _editorService.CloseDropDown();
            if (value is MPSettingGlobal_Gui.StartOption || value is MPSettingGlobal_Gui.SecondInput)
            {
                // 由於僅選一個必定有一個被選中，因此沒有選中，表示新和議
                if (lb.CheckedIndices.Count == 0) // use lb.CheckedIndices.Count is const cost
                {
                    // Forcing item 0 when nothing is checked means these single-choice types
                    // always come back with exactly one entry set.
                    lb.SetItemChecked(0, true);
                }
                for (int i = 0; i < v.cnt(); i++)
                {
                    // At the first row that differs from v, a new object of the same subtype is
                    // filled from every list row and returned, so the caller gets a different
                    // reference. When nothing changed, the original v is returned.
                    if (lb.GetItemChecked(i) != v.get(i))
                    {
                        bools_array start_option = null;
                        if (value is MPSettingGlobal_Gui.StartOption)
                        {
                            start_option = new MPSettingGlobal_Gui.StartOption(); // Hack
                        }
                        else
                        {
                            start_option = new MPSettingGlobal_Gui.SecondInput(); // Hack
                        }
                        for (int j = 0; j < v.cnt(); j++)
                        {
                            start_option.set(j, lb.GetItemChecked(j));
                        }
                        return start_option;
                    }
                }
                return v;
            }
            else
            {
                // For other types the array is cleared and then set from CheckedIndices, so the
                // same object comes back, changed in place.
                for (int i = 0; i < v.cnt(); i++)
                    v.set(i, false);
                foreach (int i in lb.CheckedIndices)
                {
                    v.set(i, true);
                }
                return v;
            }
        }
        /// <summary>
        /// Unchecking an item is always allowed. Checking an item first unchecks every other item,
        /// so at most one stays checked.
        /// </summary>
        void Lb_ItemCheck4OneSelect(object sender, ItemCheckEventArgs e)
        {
            var lb = (CheckedListBox)sender;
            // 如果是反避免現在選中(正避免應為預設值  false)
            if (e.NewValue == CheckState.Unchecked)
            {
                return;
            }

            for (byte i = 0; i < ((CheckedListBox)sender).Items.Count; i++)
            {
                if (e.Index == i) continue;
                // 把被選取的項目改為未選擇給用戶看
                if (lb.GetItemChecked(i))
                {
                    lb.SetItemChecked(i, false); // 這只是 UI 不會觸發事件
                }
            }
            // 將現在的項目改為選取的值，交給編輯器處理
            e.NewValue = CheckState.Checked;
        }
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            // DropDown style makes the grid show an arrow button and call EditValue when it is
            // pressed.
            return UITypeEditorEditStyle.DropDown;
        }

        void OnListBoxSelectedValueChanged(object sender, EventArgs e)
        {
            var listBox = sender as CheckedListBox;
        }
    }
    public class AttrDropdown : System.Drawing.Design.UITypeEditor
    {
        public AttrDropdown()
        {
        }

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
            // Each call gets a fresh service, which the selection handler below uses to close the
            // drop-down.
            _editorService = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            //Create a new listbox
            ListBox lb = new ListBox();
            lb.SelectionMode = SelectionMode.One;
            lb.SelectedValueChanged += this.OnListBoxSelectedValueChanged;
            lb.DisplayMember = "Name";

            //Loop through all the DropdownDatasAttribute for dropdown datas and add the items  to the listbox
            TypeConverter tc = context.PropertyDescriptor.Converter;
            // Only the attributes on the edited property are read, so the listed choices are set
            // per property.
            AttributeCollection attributes = context.PropertyDescriptor.Attributes;
            List<object> attr_data = new List<object>();
            foreach (Attribute attr2 in attributes)
            {
                // The check is for the exact type, so attributes derived from
                // DropdownDatasAttribute are ignored.
                if (attr2.GetType() != typeof(DropdownDatasAttribute))
                {
                    continue;
                }
                DropdownDatasAttribute ddAttr = attr2 as DropdownDatasAttribute;

                foreach (object data in ddAttr.Datas)
                {
                    // 檢查自訂 属性中的資料型態是否與目標相同，若不同直接擲出例外
                    object tdata = DataConverter.ConvertToType(data, value.GetType());
                    // A data value that cannot be converted to the property's current value type
                    // stops the edit with an ArgumentException naming the value, the property and
                    // its owning type.
                    if (tdata == null)
                    {
                        throw new ArgumentException(
                            String.Format("The data {0} cannot set to {1} in {2}",
                            data.ToString(),
                            context.PropertyDescriptor.Name,
                            context.PropertyDescriptor.ComponentType.FullName)
                            );
                    }
                    // The converted value and its display text are added in the same step, so the
                    // list's SelectedIndex also indexes attr_data.
                    attr_data.Add(tdata);
                    lb.Items.Add(tc.ConvertTo(data, data.GetType()));
                }
            }
            lb.IntegralHeight = false;
            // The height is sized to the item count plus 3 rows.
            lb.Height = lb.ItemHeight * (attr_data.Count + 3);
            _editorService.DropDownControl(lb);
            // Closing the drop-down without picking anything keeps the old value.
            if (lb.SelectedItem == null)
            {
                return value;
            }
            return attr_data[lb.SelectedIndex];
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        void OnListBoxSelectedValueChanged(object sender, EventArgs e)
        {
            // Picking an item closes the drop-down, which lets the blocked DropDownControl call in
            // EditValue return.
            _editorService.CloseDropDown();
        }
    }
}
