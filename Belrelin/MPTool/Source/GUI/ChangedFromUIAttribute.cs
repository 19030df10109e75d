/*
 * Marks a member with a value changer that the attribute builds itself. The constructor checks
 * that the given type implements IGUiValueChanger and has a public parameterless constructor, and
 * throws ArgumentException if either is missing. It then creates one instance of that type and
 * stores it in gui_value_changer.
 */
using System;
using System.Reflection;

namespace Belrelin.MPTool.Source.GUI
{
    public class ChangedFromUiAttribute : Attribute
    {
        public IGUiValueChanger gui_value_changer;
        public ChangedFromUiAttribute(Type type_on_ui_value_changer)
        {
            var interface_type = typeof(IGUiValueChanger);
            if (!interface_type.IsAssignableFrom(type_on_ui_value_changer))
            {
                throw new ArgumentException("Type " + type_on_ui_value_changer.FullName +
                    " does not implement " + nameof(IGUiValueChanger) + ".");
            }
            System.Reflection.ConstructorInfo constructor = type_on_ui_value_changer.GetConstructor(Type.EmptyTypes);
            if (constructor == null)
            {
                throw new ArgumentException("Type " + type_on_ui_value_changer.FullName +
                    " must have a parameterless constructor.");
            }
            gui_value_changer = (IGUiValueChanger)Activator.CreateInstance(type_on_ui_value_changer);
        }
    }
}
