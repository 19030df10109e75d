/*
 * A handler contract whose signature matches the WinForms PropertyGrid.PropertyValueChanged event,
 * so implementers can subscribe to it directly.
 */
using System.Windows.Forms;

namespace Belrelin.MPTool.Source.GUI
{
	public interface IGUiValueChanger
	{
		void on_gui_value_changed(object s, PropertyValueChangedEventArgs e);
	}
}
