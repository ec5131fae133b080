/*
 * Builds a window whose whole content is a scroll viewer. The viewer is sized from the constructor
 * arguments, always shows both scroll bars, and wraps a vertical stack panel that callers fill
 * through AddUIElements.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
	public class RdiCustomPayloadListWindow : Window
	{
		private double _width;
		private double _height;

		private ScrollViewer _scrollViewer;
		private StackPanel _stackPanel;

		public RdiCustomPayloadListWindow(double width, double height)
		{
			_width = width;
			_height = height;

			_scrollViewer = new ScrollViewer() {Width = _width, Height = _height, HorizontalScrollBarVisibility = ScrollBarVisibility.Visible, VerticalScrollBarVisibility = ScrollBarVisibility.Visible};
			_stackPanel = new StackPanel();
			_scrollViewer.Content = _stackPanel;

			Content = _scrollViewer;
		}

		/// <summary>
		/// Appends each element below the existing ones in enumeration order; nothing is cleared
		/// first, so repeated calls accumulate.
		/// </summary>
		public void AddUIElements(IEnumerable<UIElement> uiElements)
		{
			foreach (var uiElement in uiElements)
			{
				_stackPanel.Children.Add(uiElement);
			}
		}
	}
}
