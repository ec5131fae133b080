/*
 * Shows a captured colour as a 40-pixel-wide swatch beside its text form, on a horizontal panel in
 * the given background colour. The four input bytes are read in the A, R, G, B order that the
 * colour capturer writes them in.
 */
namespace nCrunch.Module.Rdi.Wpf
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using nCrunch.Core;
	using nCrunch.VSAddIn.WpfUI;
	using nCrunch.VSAddIn.WpfUI.Rdi;

	public class RdiWpfCapturedColorViewer : IRdiDataViewer
	{
		public UIElement CreateViewingPane(byte[] collectedDataFromLog, LightweightColor foregroundColor, LightweightColor backgroundColor)
		{
			// Bytes FF 00 80 00 give opaque green, labelled "#FF008000"; an array shorter than
			// four bytes throws here.
			Color color = Color.FromArgb(collectedDataFromLog[0], collectedDataFromLog[1], collectedDataFromLog[2], collectedDataFromLog[3]);

			var result = new StackPanel()
			{
				Background = new SolidColorBrush(backgroundColor.ToWpfColor()),
				Orientation = Orientation.Horizontal,
			};

			StackPanel panel = new StackPanel();
			panel.Width = 40.0;
			panel.Background = new SolidColorBrush(color);

			result.Children.Add(panel);

			Label label = new Label();
			label.Content = color.ToString();
			label.Foreground = new SolidColorBrush(foregroundColor.ToWpfColor());

			result.Children.Add(label);

			result.Measure(new Size(double.MaxValue, double.MaxValue));
			result.Arrange(new Rect(result.DesiredSize));

			return result;
		}
	}
}
