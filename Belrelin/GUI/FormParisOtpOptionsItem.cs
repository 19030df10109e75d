/*
 * A WinForms row whose value is kept in enabled_value, one flag per entry of BitIndexes, and shown
 * through whichever editor is active. BitIndexes builds the check boxes, and add_option or
 * set_range then swaps them for a list or a number. Because add_option checks the length of
 * BitIndexes, BitIndexes is set first. reset_value and enable_value change the flags, and each
 * change goes through show_value. get_bit_value reads back what the user left in the active
 * editor, not enabled_value.
 */
using Belrelin.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Belrelin.GUI
{
    /// <summary>
    /// One row of FormParisOtpOptions: a title and the value of one or more OTP bits. A one-bit
    /// item is a check box; an item with options is a list of them; an item with a range is a
    /// number (bit i of the number is BitIndexes[i]); any other item has a check box per bit.
    /// </summary>
    public class FormParisOtpOptionsItem : UserControl
    {
        private Label title_label = new Label { AutoSize = true, Dock = DockStyle.Left };
        private FlowLayoutPanel value_panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        private ToolTip hint_tip = new ToolTip();
        private ComboBox option_box;
        private NumericUpDown range_box;
        private List<CheckBox> bit_boxes = new List<CheckBox>();

        /// <summary>
        /// The two arrays stay the same length, and an index into enabled_value is a position in
        /// bit_indexes, not an OTP bit number.
        /// </summary>
        private int[] bit_indexes = new int[0];
        private bool[] enabled_value = new bool[0];
        private List<(BitsObject bits, string desc)> options = new List<(BitsObject, string)>();

        public FormParisOtpOptionsItem()
        {
            AutoSize = true;
            Dock = DockStyle.Fill;
            Controls.Add(value_panel);
            Controls.Add(title_label);
        }

        public string OtpTitle
        {
            get { return title_label.Text; }
            set { title_label.Text = value; }
        }

        public int[] BitIndexes
        {
            get { return bit_indexes; }
            // Setting the bits drops any enabled value and rebuilds one check box per bit.
            set
            {
                bit_indexes = value;
                enabled_value = new bool[value.Length];
                build_bit_boxes();
            }
        }

        private void build_bit_boxes()
        {
            value_panel.Controls.Clear();
            bit_boxes.Clear();
            foreach (var index in bit_indexes)
            {
                // A lone bit needs no label beside its box; otherwise each box reads like "bit 7".
                var box = new CheckBox { Text = bit_indexes.Length == 1 ? "" : "bit " + index, AutoSize = true };
                bit_boxes.Add(box);
                value_panel.Controls.Add(box);
            }
        }

        public void add_option(BitsObject bits, string desc)
        {
            if (bit_indexes.Length == 1)
            {
                throw new InvalidOperationException($"OTP item \"{OtpTitle}\" has one bit and takes no options");
            }
            // An option may cover fewer bits than the item, but not more.
            if (bits.capacity > bit_indexes.Length)
            {
                throw new ArgumentException($"Option \"{desc}\" has more bits than OTP item \"{OtpTitle}\"");
            }
            // The first option replaces the check boxes in the panel with the list.
            if (option_box == null)
            {
                option_box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
                value_panel.Controls.Clear();
                value_panel.Controls.Add(option_box);
            }
            options.Add((bits, desc));
            option_box.Items.Add(desc);
            show_value();
        }

        public void set_range(uint min, uint max)
        {
            // The number starts at min, and show_value then clamps the enabled bits into min..max.
            range_box = new NumericUpDown { Minimum = min, Maximum = max, Value = min };
            value_panel.Controls.Clear();
            value_panel.Controls.Add(range_box);
            show_value();
        }

        public void set_hint(string hint)
        {
            hint_tip.SetToolTip(title_label, hint);
            hint_tip.SetToolTip(value_panel, hint);
        }

        private int position_of(int bit_index)
        {
            // Maps an OTP bit number to its position in BitIndexes; for example, with {4,5}, bit 5
            // is at position 1.
            int pos = Array.IndexOf(bit_indexes, bit_index);
            if (pos < 0)
            {
                throw new ArgumentException($"OTP item \"{OtpTitle}\" has no bit {bit_index}");
            }
            return pos;
        }

        public void enable_value(int bit_index)
        {
            enabled_value[position_of(bit_index)] = true;
            show_value();
        }

        public void reset_value()
        {
            enabled_value = new bool[bit_indexes.Length];
            show_value();
        }

        private int find_option(bool[] value)
        {
            // Gives the first option whose bits equal the value position by position, or -1 when
            // none does.
            return options.FindIndex(o => Enumerable.Range(0, value.Length).All(i => o.bits[i] == value[i]));
        }

        public bool is_current_enable_value_has_option()
        {
            return find_option(enabled_value) >= 0;
        }

        /// <summary>
        /// Shows the enabled bits. With options, a value that no option matches leaves the
        /// selection as it was.
        /// </summary>
        private void show_value()
        {
            if (option_box != null)
            {
                int found = find_option(enabled_value);
                // An all-clear value with no matching option sets -1, which empties the selection.
                if (found >= 0 || enabled_value.All(b => !b))
                {
                    option_box.SelectedIndex = found;
                }
            }
            else if (range_box != null)
            {
                // For example, enabled {true,false,true} gives 5; with a range of 0..3 it is shown
                // as 3.
                decimal number = new BitsObject(enabled_value).to_ulong();
                range_box.Value = Math.Min(range_box.Maximum, Math.Max(range_box.Minimum, number));
            }
            else
            {
                for (int i = 0; i < bit_boxes.Count; i++)
                {
                    bit_boxes[i].Checked = enabled_value[i];
                }
            }
        }

        public bool get_bit_value(int bit_index)
        {
            int pos = position_of(bit_index);
            if (option_box != null)
            {
                // With nothing selected, every bit reads false.
                return option_box.SelectedIndex >= 0 && options[option_box.SelectedIndex].bits[pos];
            }
            if (range_box != null)
            {
                // The bit is read back from the number the user left, so a clamped value changes
                // what is returned.
                return new BitsObject((ulong)range_box.Value)[pos];
            }
            return bit_boxes[pos].Checked;
        }
    }
}
