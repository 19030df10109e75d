/*
 * A dialog that edits SecJrnlRules through the IUITypeEditorWindow calls. SetValue fills the two
 * default check boxes and one table row per extra rule. On OK, the rows are parsed back into a new
 * SecJrnlRules, which is stored for GetFinalValue once the OnClickOk handler accepts the tag list.
 * A failed parse or a refused tag list keeps the dialog open and the previous value.
 */
using Belrelin.Lib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Belrelin.GUI
{
    /// <summary>
    /// Editor of the secure-journal rules: the default lock / skip-when-exists flags and a table
    /// of tags that differ from them. Cancel keeps the value handed in by SetValue.
    /// </summary>
    public class FormSecJrnlRuleTable : Form, IUITypeEditorWindow, IUITypeEditorWindowGetter
    {
        private CheckBox default_lock = new CheckBox { Text = "Lock by default", AutoSize = true };
        private CheckBox default_skip = new CheckBox { Text = "Skip when exists by default", AutoSize = true };
        private DataGridView table = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true };
        private SecJrnlRules final_value = new SecJrnlRules();

        public event FormParisOtpOptions.EventOnClickOk OnClickOk;

        public FormSecJrnlRuleTable()
        {
            Text = "Secure journal rules";
            Width = 500;
            Height = 400;
            table.Columns.Add(new DataGridViewTextBoxColumn { Name = "tag", HeaderText = "Tag (hex)" });
            table.Columns.Add(new DataGridViewCheckBoxColumn { Name = "lock", HeaderText = "Lock" });
            table.Columns.Add(new DataGridViewCheckBoxColumn { Name = "skip", HeaderText = "Skip when exists" });
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            top.Controls.AddRange(new Control[] { default_lock, default_skip });
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok.Click += btnOK_Click;
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            bottom.Controls.AddRange(new Control[] { cancel, ok });
            Controls.Add(table);
            Controls.Add(top);
            Controls.Add(bottom);
            CancelButton = cancel;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            var rules = new SecJrnlRules
            {
                is_default_need_lock = default_lock.Checked,
                is_default_skip_when_exist = default_skip.Checked,
            };
            // Rows are read in table order, so the rules keep the order the user sees.
            foreach (DataGridViewRow row in table.Rows)
            {
                // The empty row at the bottom, kept for adding new entries, is not a rule.
                if (row.IsNewRow) continue;
                // A tag is one byte in hex: "1F" gives 31, while "100" or an empty cell fails and
                // stops the whole OK at the first bad row.
                if (!byte.TryParse(Convert.ToString(row.Cells["tag"].Value), NumberStyles.HexNumber, null, out byte tag))
                {
                    MessageBox.Show($"\"{row.Cells["tag"].Value}\" is not a tag in hex");
                    return;
                }
                // A check box cell that was never touched holds null, which is read as false.
                rules.extend_rules.Add(new ExtendSecJrnlRule
                {
                    tag = tag,
                    is_need_lock = Convert.ToBoolean(row.Cells["lock"].Value ?? false),
                    is_skip_when_exist = Convert.ToBoolean(row.Cells["skip"].Value ?? false),
                });
            }
            // The handler gets the tags as ints and can refuse them; with no handler, the rules
            // are taken as they are.
            if (OnClickOk != null && !OnClickOk(rules.extend_rules.Select(r => (int)r.tag).ToList()))
            {
                return;
            }
            final_value = rules;
            DialogResult = DialogResult.OK;
            Close();
        }

        public void SetContext(ITypeDescriptorContext context)
        {
        }

        public void SetServiceProvider(IServiceProvider provider)
        {
        }

        public void SetValue(object value)
        {
            // Anything that is not SecJrnlRules, including null, starts from empty rules, and a
            // null extend_rules list shows no rows.
            final_value = value as SecJrnlRules ?? new SecJrnlRules();
            default_lock.Checked = final_value.is_default_need_lock;
            default_skip.Checked = final_value.is_default_skip_when_exist;
            table.Rows.Clear();
            foreach (var rule in final_value.extend_rules ?? new List<ExtendSecJrnlRule>())
            {
                // Tags are written as two hex digits, for example 10 as "0A", the form btnOK_Click
                // parses back.
                table.Rows.Add(rule.tag.ToString("X2"), rule.is_need_lock, rule.is_skip_when_exist);
            }
        }

        public object GetFinalValue()
        {
            return final_value;
        }
    }
}
