/*
 * Shows a bordered one-label message box on the overlay's parent canvas, one line below the
 * overlay's top-left corner. Setting Message sizes the label to the text within the space from
 * Left to the overlay's width and from the overlay's top to the canvas bottom. The box is hidden
 * by default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiMessageLabel : StackPanel, IRdiRenderableElement
    {
        private Label _textLabel;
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
            Orientation = Orientation.Horizontal;
            Cursor = Cursors.Arrow;

            _textLabel = new Label();
            _textLabel.BorderThickness = new Thickness(0.5);
            _textLabel.BorderBrush = new SolidColorBrush(_foregroundColor.ToWpfColor());
            _textLabel.Foreground = _textLabel.BorderBrush;
            _textLabel.Background = Background;
            _textLabel.Padding = new Thickness(2);

            Children.Add(_textLabel);

            LineIndex = lineIndex;
            Left = left;

            _overlay = overlay;
            // The overlay must sit directly on a Canvas; otherwise this cast throws.
            _editorWindow = (Canvas)overlay.Parent;

            Align();
        }

        /// <summary>
        /// Reads the overlay's current canvas position, so it must be called again to follow the
        /// overlay after it moves.
        /// </summary>
        public void Align()
        {
            Canvas.SetTop(this, Canvas.GetTop(_overlay) + _renderingSystem.LineHeight);
            Canvas.SetLeft(this, Canvas.GetLeft(_overlay));
        }

        public string Message
        {
            get { return (string) _textLabel.Content; }
            set
            {
                // Only one trailing CRLF is removed, so the label does not end with a blank line.
                // A null value throws here.
                if (value.EndsWith("\r\n"))
                    value = value.Substring(0, value.Length - 2);

                _textLabel.Content = value;

                // Multi-line labels are cutting off their text on the right-hand size when there isn't enough space.
                // This is behaving oddly, and in ways that I don't completely understand, but I have found that setting the size
                // _first_ works around this problem.
                var size = new Size(_overlay.Width - Left, _editorWindow.Height - Canvas.GetTop(_overlay));
                // For example, with an overlay 800 wide and Left 100, the label may be at most 700
                // wide.
                _textLabel.Measure(size); 
                // Fixing the width and height to the measured size keeps the label at that size
                // during layout.
                _textLabel.Width = _textLabel.DesiredSize.Width;
                _textLabel.Height = _textLabel.DesiredSize.Height;
            }
        }

        public int LineIndex { get; private set; }
        public double Left { get; }
        public bool VisibleByDefault => false;
        /// <summary>
        /// Draws above RdiFrameControls, whose ZIndex is 10.
        /// </summary>
        public int ZIndex => 15;

        public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
        {
            // Follows document edits by remapping the stored line.
            LineIndex = map.GetUpdatedLineForLine(LineIndex);
        }
    }
}
