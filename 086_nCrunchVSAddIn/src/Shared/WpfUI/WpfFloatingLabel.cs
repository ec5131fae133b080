/*
 * A small white label with a thin black border that removes itself from its parent panel when
 * clicked.
 */
namespace nCrunch.VSAddIn.Shared.WpfUI
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;

	public class WpfFloatingLabel : Label
	{
		public WpfFloatingLabel(string text)
		{
			Content = text;
			BorderThickness = new Thickness(0.5d);
			BorderBrush = new SolidColorBrush(Colors.Black);
			Background = new SolidColorBrush(Colors.White);
			Padding = new Thickness(1d);
			Cursor = Cursors.Arrow;
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			// After the normal handling the label detaches itself; its parent must be a Panel, or
			// the cast throws.
			base.OnMouseDown(e);
			((Panel) Parent).Children.Remove(this);
		}
	}
}
