/*
 * Wraps a WPF element shown in a status bar. It hit-tests the element against a screen-space mouse
 * position, and it turns changes of MouseHasEntered into MouseEnter and MouseLeave events.
 */
using System.Windows;
using System.Windows.Input;

namespace nCrunch.VSIntegration2010
{
	public class StatusBarItem
	{
		private bool _mouseHasEntered;

		public FrameworkElement Element { get; private set; }

		private void SetElement(FrameworkElement element)
		{
			Element = element;
		}

		public bool ContainsMouse(Point mousePosition)
		{
			var location = Element.PointToScreen(new Point(0, 0));

			// Bounds are half-open: an element at (100, 50) sized 20 by 10 contains (119, 59) but
			// not (120, 50).
			return mousePosition.X >= location.X &&
					mousePosition.X < location.X + Element.ActualWidth &&
					mousePosition.Y >= location.Y &&
					mousePosition.Y < location.Y + Element.ActualHeight;
		}

		public event MouseEventHandler MouseEnter;
		public event MouseEventHandler MouseLeave;

		public bool MouseHasEntered
		{
			get { return _mouseHasEntered; }
			set
			{
				// Events fire only on a change, with null event args.
				if (_mouseHasEntered != value)
				{
					_mouseHasEntered = value;

					if (_mouseHasEntered)
					{
						if (MouseEnter != null)
							MouseEnter(this, null);
					}
					else
					{
						if (MouseLeave != null)
							MouseLeave(this, null);
					}
				}
			}
		}

		public event MouseEventHandler MouseDown;

		public void OnMouseDown(MouseButtonEventArgs e)
		{
			if (MouseDown != null)
				MouseDown(this, e);
		}
	}
}
