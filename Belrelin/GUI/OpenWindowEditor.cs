using System;
using System.Drawing.Design;
using System.Windows.Forms;
namespace Belrelin.GUI
{
    public class OpenWindowEditor<T> : UITypeEditor where T : Form, IUITypeEditorWindow, new()
    {

        public override Object EditValue(System.ComponentModel.ITypeDescriptorContext context,
            IServiceProvider provider, Object value)
        {
            // The form is disposed after the dialog closes, so the final value must be read inside
            // this block.
            using (T f = new T())
            {
                f.SetContext(context);
                f.SetServiceProvider(provider);
                f.SetValue(value);

                f.ShowDialog();

                // Forms without the getter interface leave the passed-in value unchanged, whatever
                // the user did.
                IUITypeEditorWindowGetter getter = f as IUITypeEditorWindowGetter;
                if (getter != null)
                {
                    value = getter.GetFinalValue();
                }
            }
            return value;
        }

        public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }
    }

#if WPF
    public class OpenWpfWindowEditor<T> : UITypeEditor where T : Window, IUITypeEditorWindow, new()
    {

        public override Object EditValue(System.ComponentModel.ITypeDescriptorContext context,
            IServiceProvider provider, Object value)
        {
            // The WPF window is not disposed here; it is created fresh on every edit.
            T f = new T();

            f.SetContext(context);
            f.SetServiceProvider(provider);
            ((IUITypeEditorWindow)f).SetValue(value);

            f.ShowDialog();

            // As with the Forms editor, only a window implementing the getter can change the
            // value.
            IUITypeEditorWindowGetter getter = f as IUITypeEditorWindowGetter;
            if (getter != null)
            {
                value = getter.GetFinalValue();
            }
            return value;
        }

        public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }
    }
#endif
}
