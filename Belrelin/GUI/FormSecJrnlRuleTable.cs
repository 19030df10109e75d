/*
 * Two property-grid editors that open modal dialogs: one for security journal rules and one for
 * pairs OTP options. Each one passes the context, service provider and current value to its form
 * and subscribes to the form's OK event. It shows the dialog and returns whatever the form reports
 * as its final value. Their OK handlers show a notice listing the enabled bits when there are any.
 */
using Belrelin.Lib;
using System.Collections.Generic;
using System.ComponentModel;

namespace Belrelin.GUI
{
    public class OpenSecJrnlRuleEditor : System.Drawing.Design.UITypeEditor
    {
        /// <summary>
        /// The form's final value is returned whether the dialog was confirmed or cancelled; the
        /// form decides what that value is.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, System.IServiceProvider provider, object value)
        {
            using (var frm = new FormSecJrnlRuleTable())
            {
                frm.SetContext(context);
                frm.SetServiceProvider(provider);
                frm.SetValue(value);
                frm.OnClickOk += Editor_OnClickOk;
                frm.ShowDialog();
                value = frm.GetFinalValue();
            }
            return value;
        }

        /// <summary>
        /// Returns true in both branches, and only shows the notice when bits are enabled. For bits
        /// 1 and 4, the notice resource string is formatted with "1,4".
        /// </summary>
        bool Editor_OnClickOk(List<int> enabled_bits)
        {
            if (enabled_bits.Count != 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    string.Format(MPUtil.GetResourceString("SELECT_OTP_NOTICE"), string.Join(",", enabled_bits)),
                    MPUtil.GetResourceString("SELECT_OTP_NOTICE_TITLE")
                    );
                return true;
            }
            return true;
        }

        public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return System.Drawing.Design.UITypeEditorEditStyle.Modal;
        }
    }

    public class OpenPairsOTPEditor : System.Drawing.Design.UITypeEditor
    {
        /// <summary>
        /// Same flow as OpenSecJrnlRuleEditor, using FormParisOtpOptions as the dialog.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, System.IServiceProvider provider, object value)
        {
            using (var frm = new FormParisOtpOptions())
            {
                frm.SetContext(context);
                frm.SetServiceProvider(provider);
                frm.SetValue(value);
                frm.OnClickOk += Editor_OnClickOk;
                frm.ShowDialog();
                value = frm.GetFinalValue();
            }
            return value;
        }

        /// <summary>
        /// Returns true in both branches, and shows the same notice text as the journal rule editor
        /// when any bit is enabled.
        /// </summary>
        bool Editor_OnClickOk(List<int> enabled_bits)
        {
            if (enabled_bits.Count != 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    string.Format(MPUtil.GetResourceString("SELECT_OTP_NOTICE"), string.Join(",", enabled_bits)),
                    MPUtil.GetResourceString("SELECT_OTP_NOTICE_TITLE")
                    );
                return true;
            }
            return true;
        }

        public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return System.Drawing.Design.UITypeEditorEditStyle.Modal;
        }
    }
}
