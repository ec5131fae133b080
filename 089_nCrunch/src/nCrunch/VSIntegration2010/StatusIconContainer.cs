/*
 * Wraps a WPF element as a status bar icon that its owner drives by hand. The owner hit-tests
 * mouse positions with ContainsMouse, sets MouseHasEntered to raise the enter and leave events,
 * and forwards clicks through OnMouseDown.
 */
using System.Windows;
using System.Windows.Input;

namespace nCrunch.VSIntegration2010
{
	public class StatusIconContainer
	{
		public FrameworkElement Element { get; private set; }

		private void SetElement(FrameworkElement e)
		{
			Element = e;
		}

		/// <summary>
		/// Compares against the element's top-left corner in screen coordinates, with a half-open
		/// range: for a 100-wide element at X=200, X=299 is inside and X=300 is outside.
		/// </summary>
		public bool ContainsMouse(Point mousePosition)
		{
			var elementPosition = Element.PointToScreen(new Point(0, 0));

			return
				mousePosition.X >= elementPosition.X &&
				mousePosition.X < elementPosition.X + Element.ActualWidth &&
				mousePosition.Y >= elementPosition.Y &&
				mousePosition.Y < elementPosition.Y + Element.ActualHeight;
		}

		public event MouseEventHandler MouseEnter;
		public event MouseEventHandler MouseLeave;
		public event MouseEventHandler MouseDown;
		private bool _mouseHasEntered;

		public bool MouseHasEntered
		{
			get { return _mouseHasEntered; }
			// Events fire only on a real change, so repeated inside hits raise MouseEnter once;
			// both events pass null arguments.
			set
			{
				if (_mouseHasEntered != value)
				{
					_mouseHasEntered = value;
					if (_mouseHasEntered && MouseEnter != null)
						MouseEnter(this, null);

					if (!_mouseHasEntered && MouseLeave != null)
						MouseLeave(this, null);
				}
			}
		}

		public void OnMouseDown(MouseButtonEventArgs e)
		{
			if (MouseDown != null)
				MouseDown(this, e);
		}
	}
}
