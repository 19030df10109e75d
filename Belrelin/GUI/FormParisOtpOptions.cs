/*
 * Builds a dialog of OTP option rows from the hw_otps entries of GuiXmlSetting.Inst, one
 * FormParisOtpOptionsItem per entry, and maps every bit index of an entry to that row in
 * otp_items. Callers preload bits through set_enabled_bits or SetValue. OK reads each mapped bit
 * back from its row into determined_enabled_bits and lets an OnClickOk handler decide whether the
 * form closes. get_enabled_bits and GetFinalValue return a copy of that list, so they give the
 * preloaded bits until OK is pressed.
 */
using Belrelin.Common;
using Belrelin.XML;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.ComponentModel;

namespace Belrelin.GUI
{
    public partial class FormParisOtpOptions : Form, IUITypeEditorWindow, IUITypeEditorWindowGetter
    {
        private TableLayoutPanel item_table;
        private TableLayoutPanel tableLayoutPanel2;
        private TableLayoutPanel tableLayoutPanel3;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// Keyed by bit index; an entry covering several bits puts the same item under each of its
        /// keys.
        /// </summary>
        private Dictionary<int, FormParisOtpOptionsItem> otp_items = new Dictionary<int, FormParisOtpOptionsItem>();
        /// <summary>
        /// set_enabled_bits appends to this list without clearing it, while each OK click rebuilds
        /// it from the rows.
        /// </summary>
        private List<int> determined_enabled_bits = new List<int>();

        public FormParisOtpOptions()
        {
            // Must run before create_ui_by_xml, which fills item_table.
            InitializeComponent();
            create_ui_by_xml();
        }

        private void create_ui_by_xml()
        {
            item_table.Controls.Clear();
            int row_index = 0;
            foreach (var seting_item in GuiXmlSetting.Inst.hw_otps)
            {
                // An entry may give options or a non-empty range, not both; an empty options list
                // counts as no options.
                if (seting_item.range != null && seting_item.options != null && seting_item.options.Count != 0)
                {
                    throw new Exception($"For ParsiOTP setting \"{seting_item.title}\" Range and Options can only be selected 1 in the Paris OTP Paris OTP setting");
                }
                FormParisOtpOptionsItem otp_item = new FormParisOtpOptionsItem()
                {
                    OtpTitle = seting_item.title,
                    BitIndexes = seting_item.bit_indexs.ToArray(),
                };
                if (seting_item.options != null && seting_item.options.Count != 0)
                {
                    for (int i = 0; i < seting_item.options.Count(); i++)
                    {
                        var cur_opt = seting_item.options[i];
                        // Each option needs one value per bit index, e.g. an entry on bits 4 and 5
                        // needs options with two bit values.
                        if (!(cur_opt.bit_values.Count == seting_item.bit_indexs.Count))
                        {
                            throw new Exception($"For ParsiOTP setting \"{seting_item.title}\", the count of bits in option \"{cur_opt.desc}\" must equal to the count of bits");
                        }
                        otp_item.add_option((BitsObject)cur_opt.bit_values.ToArray(), cur_opt.desc);
                    }
                }
                // A range with min 0 and max 0 is treated as no range.
                if (seting_item.range != null && (seting_item.range.min != 0 || seting_item.range.max != 0))
                {
                    otp_item.set_range(seting_item.range.min, seting_item.range.max);
                }
                if (seting_item.hint != "")
                {
                    otp_item.set_hint(seting_item.hint);
                }
                // Dictionary.Add throws ArgumentException if two entries claim the same bit index.
                foreach (var index in seting_item.bit_indexs)
                {
                    otp_items.Add(index, otp_item);
                }
                item_table.Controls.Add(otp_item, 0, row_index);
                row_index++;
            }
        }

        public void set_enabled_bits(IEnumerable<int> enable_bits)
        {
            List<int> unexist_bits = new List<int>();
            foreach (var bit in enable_bits)
            {
                if (!otp_items.ContainsKey(bit))
                {
                    unexist_bits.Add(bit);
                }
                else
                {
                    // The owning item receives the bit index itself, so it can tell which of its
                    // bits to turn on.
                    otp_items[bit].enable_value(bit);
                    determined_enabled_bits.Add(bit);
                }
            }
            // Unknown bits are gathered into one warning, worded by count, e.g. bits 3 and 9 give
            // "bits (3,9)" with "these items".
            if (unexist_bits.Count() != 0)
            {
                string s_bits = string.Join(",", unexist_bits);
                string word_bit = unexist_bits.Count() == 1 ? "bit" : "bits";
                string word_these = unexist_bits.Count() == 1 ? "this" : "these";
                string word_item = unexist_bits.Count() == 1 ? "item" : "items";
                MessageBox.Show(
                    $"Want enable OTP {word_bit} ({s_bits}), but UI has no {word_these} {word_item}, will ignore {word_these} {word_item}",
                    "Enable bits error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
        }

        /// <summary>
        /// A copy, so callers cannot change the stored list.
        /// </summary>
        public List<int> get_enabled_bits() => new List<int>(determined_enabled_bits);

        public delegate bool EventOnClickOk(List<int> enabled_bits);
        public event EventOnClickOk OnClickOk;
        private void btnOK_Click(object sender, EventArgs e)
        {
            determined_enabled_bits.Clear();
            // Asks each bit's owning item whether that bit is set; the resulting order follows the
            // dictionary's enumeration.
            foreach(var item in otp_items)
            {
                if (!item.Value.get_bit_value(item.Key))
                {
                    continue;
                }
                determined_enabled_bits.Add(item.Key);
            }
            // With no handler the form closes; a handler returning false keeps it open.
            bool is_close = true;
            if (OnClickOk != null)
            {
                is_close = OnClickOk(determined_enabled_bits);
            }
            if (!is_close)
            {
                return;
            }
            else if (this == Application.OpenForms[0])
            {
                // When this form is the first open form, it stays open and shows the selected bits
                // instead of closing.
                MessageBox.Show("Selection bits: " + string.Join(",", determined_enabled_bits));
            }
            else
            {
                Close();
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <inheritdoc cref="IUITypeEditorWindow.SetContext(ITypeDescriptorContext)"/>
        public void SetContext(ITypeDescriptorContext context)
        {
        }

        /// <inheritdoc cref="IUITypeEditorWindow.SetServiceProvider(IServiceProvider)"/>
        public void SetServiceProvider(IServiceProvider provider)
        {
        }

        /// <inheritdoc cref="IUITypeEditorWindow.SetValue(object)"/>
        public void SetValue(object value)
        {
            // If value is not an IEnumerable<int>, the as-cast gives null and the foreach in
            // set_enabled_bits throws NullReferenceException.
            set_enabled_bits(value as IEnumerable<int>);
        }

        /// <inheritdoc cref="IUITypeEditorWindowGetter.GetFinalValue"/>
        public object GetFinalValue()
        {
            // Returns the list boxed as object, holding the preloaded bits or the ones chosen by
            // the last OK click.
            return get_enabled_bits();
        }
    }
}
