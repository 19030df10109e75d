/*
 * A dialog that shows one number box per entry of the uint[] given to SetValue. On OK, it copies
 * the boxes back into a new array of the same length for GetFinalValue. Closing it any other way
 * leaves final_value as SetValue set it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Belrelin.GUI
{
    /// <summary>
    /// Editor of TestFosByAG.Channels: the RF channel (0..39) used for the device in each column.
    /// Cancel keeps the value handed in by SetValue.
    /// </summary>
    public class FosChannelEditor : Form, IUITypeEditorWindow, IUITypeEditorWindowGetter
    {
        private TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        private NumericUpDown[] channel_boxes = new NumericUpDown[0];
        private uint[] final_value = new uint[0];

        public FosChannelEditor()
        {
            Text = "Channels";
            Width = 300;
            Height = 500;
            var ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
            ok.Click += (s, e) =>
            {
                final_value = channel_boxes.Select(b => (uint)b.Value).ToArray();
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(table);
            Controls.Add(ok);
        }

        public void SetContext(ITypeDescriptorContext context)
        {
        }

        public void SetServiceProvider(IServiceProvider provider)
        {
        }

        public void SetValue(object value)
        {
            final_value = value as uint[] ?? new uint[0];
            table.Controls.Clear();
            // The boxes accept 0..39, so a stored channel above 39, for example 45, is shown as 39
            // and saved as 39 if OK is pressed.
            channel_boxes = final_value.Select(ch => new NumericUpDown { Minimum = 0, Maximum = 39, Value = Math.Min(ch, 39u) }).ToArray();
            for (int i = 0; i < channel_boxes.Length; i++)
            {
                // Row i of the table is device i, matching index i of the array.
                table.Controls.Add(new Label { Text = "Device " + i, AutoSize = true }, 0, i);
                table.Controls.Add(channel_boxes[i], 1, i);
            }
        }

        public object GetFinalValue()
        {
            return final_value;
        }
    }
}
