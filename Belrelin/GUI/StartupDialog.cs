/*
 * Shows a fixed-size dialog that lists the layout names from StartupSettings.Inst, with a checkbox
 * for keeping the choice as the default. Its own ShowDialog hides the Form one: it seeds the
 * checkbox from is_default, writes the checkbox back after closing and returns the chosen name.
 */
using Belrelin.XML;
using System;
using System.Windows.Forms;

namespace Belrelin.GUI
{
    /// <summary>
    /// Asks which layout (chip family) of StartupSettings.xml to start with, and whether to keep
    /// it as the default. ShowDialog returns the chosen name, or "" when closed without a choice.
    /// </summary>
    public class StartupDialog : Form
    {
        private ComboBox layout_box = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        private CheckBox default_box = new CheckBox { Dock = DockStyle.Top, Text = "Use as default, don't ask again" };
        private Button ok_button = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };

        public bool is_default { get; set; }

        public StartupDialog()
        {
            Text = "Choose the chip type";
            Height = 140;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            Controls.Add(default_box);
            Controls.Add(layout_box);
            Controls.Add(ok_button);
            AcceptButton = ok_button;
            foreach (var f in StartupSettings.Inst.gui_xml_files.gui_xml_file)
            {
                layout_box.Items.Add(f.name);
            }
            // Setting SelectedIndex on an empty list would throw, so with no layouts nothing is
            // selected and ShowDialog returns "".
            if (layout_box.Items.Count != 0)
            {
                // IndexOf gives -1 when the default name is not listed, and Math.Max turns that
                // into 0, so the first layout is preselected.
                layout_box.SelectedIndex = Math.Max(0, layout_box.Items.IndexOf(StartupSettings.Inst.gui_xml_files.default_choose));
            }
        }

        public new string ShowDialog()
        {
            default_box.Checked = is_default;
            var result = base.ShowDialog();
            is_default = default_box.Checked;
            // Closing the window without OK or Enter gives a result other than OK, so "" is
            // returned; is_default is still updated from the checkbox.
            return result == DialogResult.OK && layout_box.SelectedItem != null ? (string)layout_box.SelectedItem : "";
        }
    }
}
