/*
 * An editor window receives a type-descriptor context, a service provider and a value through
 * setters, and returns its final value through GetFinalValue.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace RennoDor
{
    public interface IUITypeEditorWindow
    {
        void SetContext(ITypeDescriptorContext context);
        void SetServiceProvider(IServiceProvider provider);
        void SetValue(object value);
    }
    public interface IUITypeEditorWindowGetter
    {
        object GetFinalValue();
    }
}
