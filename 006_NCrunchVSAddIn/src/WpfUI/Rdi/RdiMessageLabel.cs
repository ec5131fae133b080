/*
 * Shows one bordered, theme-inverted message label one line below the overlay's top-left corner,
 * on the canvas that hosts the overlay. Setting Message drops a trailing CRLF, then fixes the
 * label to the size it wants within the room left by the overlay and canvas. The label is hidden
 * by default, and only its line index follows document edits.
 */
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
	public class RdiMessageLabel : StackPanel, IRdiRenderableElement
	{
		private System.Windows.Controls.Label _textLabel;
		private LightweightColor _foregroundColor;
		private LightweightColor _backgroundColor;
		private Canvas _editorWindow;
		private RdiOverlay _overlay;
		private RdiRenderingSystem _renderingSystem;

		public RdiMessageLabel(RdiRenderingSystem renderingSystem, int lineIndex, int left, RdiOverlay overlay)
		{
			_renderingSystem = renderingSystem;
			_backgroundColor = renderingSystem.UseDarkColor ? LightweightColor.Colors.Black : LightweightColor.Colors.White;
			_foregroundColor = _backgroundColor.Invert();
			Background = new SolidColorBrush(_backgroundColor.ToWpfColor());
			Orientation = System.Windows.Controls.Orientation.Horizontal;
			Cursor = Cursors.Arrow;

			_textLabel = new System.Windows.Controls.Label();
			_textLabel.BorderThickness = new Thickness(0.5);
			_textLabel.BorderBrush = new SolidColorBrush(_foregroundColor.ToWpfColor());
			_textLabel.Foreground = _textLabel.BorderBrush;
			_textLabel.Background = Background;
			_textLabel.Padding = new Thickness(2.0d);
			Children.Add(_textLabel);

			LineIndex = lineIndex;
			Left = left;
			_overlay = overlay;
			// The overlay must sit directly in a Canvas or this cast throws; the canvas height
			// later bounds the message size.
			_editorWindow = (Canvas)overlay.Parent;

			Align();
		}

		public void Align()
		{
			// The position is copied from the overlay's current canvas coordinates, one LineHeight
			// lower, so Align has to run again whenever the overlay moves.
			Canvas.SetTop(this, Canvas.GetTop(_overlay) + _renderingSystem.LineHeight);
			Canvas.SetLeft(this, Canvas.GetLeft(_overlay));
		}

		public string Message
		{
			get
			{
				return (string)_textLabel.Content;
			}
			set
			{
				// Only a single trailing "\r\n" is removed, and a null value throws on EndsWith.
				if (value.EndsWith("\r\n"))
				{
					value = value.Substring(0, value.Length - 2);
				}

				_textLabel.Content = value;

				// The available width is the overlay width minus Left; the height is what remains
				// of the canvas below the overlay's top. For example, a 600-wide overlay with left
				// 20 leaves 580.
				var availableSize = new Size(_overlay.Width - Left, _editorWindow.Height - Canvas.GetTop(_overlay));

				_textLabel.Measure(availableSize);

				// Pinning Width and Height to the desired size keeps the label at this message's
				// size until the next set.
				_textLabel.Width = _textLabel.DesiredSize.Width;
				_textLabel.Height = _textLabel.DesiredSize.Height;
			}
		}

		public int LineIndex { get; private set; }
		public double Left { get; }
		public bool VisibleByDefault => false;
		public int ZIndex => 15;

		public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
		{
			LineIndex = map.GetUpdatedLineForLine(LineIndex);
		}
	}
}
