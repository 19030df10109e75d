using System;
using System.Collections.Generic;
using System.Linq;
using including=System.ComponentModel;
using includeddd=System.ComponentModel.Design;
using includee=System.Data;
using System.Drawing.Design; //u need to add a reference to System.Drawing.Design.dll (in .net frameworks dir
using System.Windows.Forms;
using System.Linq.Expressions;
using RennoDor;
using RennoDor.Source;

namespace Belrelin.MPTool
{
    /// <summary>
    /// Modal property-grid editor for the list of OTP bits to burn.
    /// </summary>
    public class OpenPairsOTPEditor : UITypeEditor
    {

        /// \brief Overwrites the EditValue in UITypeEditor.
        /// \param context
        /// \param provider
        /// \param value
        /// \return The result.
        public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            
            using (var messageBox = new FormParisOtpOptions())
            {
                messageBox.SetContext(context);
                messageBox.SetServiceProvider(provider);
                messageBox.SetValue(value);
                messageBox.OnClickOk += Editor_OnClickOk;
                messageBox.ShowDialog();
                // The value is read from the dialog after it closes, whichever way it was closed.
                value = messageBox.GetFinalValue();
            }

            return value;
        }

        private bool Editor_OnClickOk(List<int> enabled_bits)
        {
            // The notice appears only when at least one bit is selected. The handler always
            // returns true.
            if (enabled_bits.Count != 0)
            {
                System.Windows.MessageBox.Show(
                    string.Format(MPUtil.GetResourceString("SELECT_OTP_NOTICE"), string.Join(",", enabled_bits)),
                    MPUtil.GetResourceString("SELECT_OTP_NOTICE_TITLE"));
            }
            return true;
        }

        /// \brief See the documentation of System.Drawing.Design.UITypeEditor.
        /// \param context
        /// \return The result.
        public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }
    }
}
