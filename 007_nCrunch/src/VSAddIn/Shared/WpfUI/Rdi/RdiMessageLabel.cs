/*
 * Shows a single bordered text message at a given line and left offset in the overlay, hidden by
 * default. Setting Message strips one trailing CRLF and measures the text against the space from
 * its left offset to the overlay's right edge. It then fixes the label's width and height to that
 * measured size.
 */
using nCrunch.Core;
using nCrunch.VSAddIn.WpfUI;
using Microsoft.VisualStudio.Text.Formatting;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Label = System.Windows.Controls.Label;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class RdiMessageLabel : StackPanel, IRdiRenderableElement
    {
        private Label _textLabel;
        private readonly LightweightColor _foregroundColor;
        private readonly LightweightColor _backgroundColor;

        public RdiMessageLabel(int lineIndex, int left, RdiOverlay overlay)
        {
            _backgroundColor = overlay.UseDarkColor ? LightweightColor.Colors.Black : LightweightColor.Colors.White;
            _foregroundColor = _backgroundColor.Invert();
            Background = new SolidColorBrush(_backgroundColor.ToWpfColor());
            Orientation = Orientation.Horizontal;

            Cursor = System.Windows.Input.Cursors.Arrow;

            _textLabel = new Label();

            _textLabel.BorderThickness = new Thickness(0.5);
            _textLabel.BorderBrush = new SolidColorBrush(_foregroundColor.ToWpfColor());
            _textLabel.Foreground = _textLabel.BorderBrush;
            _textLabel.Background = Background;
            _textLabel.Padding = new Thickness(2);

            Children.Add(_textLabel);

            LineIndex = lineIndex;
            Left = left;
        }

        public string Message
        {
            get
            {
                return (string)_textLabel.Content;
            }
            set
            {
                // Only one trailing "\r\n" is removed, so "done\r\n" displays as "done". The value
                // must not be null.
                if (value.EndsWith("\r\n"))
                {
                    value = value.Substring(0, value.Length - 2);
                }

                _textLabel.Content = value;

                // This element must already be a child of an RdiOverlay before Message is set,
                // because the overlay's size bounds the measurement. For example, with an overlay
                // 800 wide and Left at 120, the text is measured within a width of 680.
                var parent = (RdiOverlay) Parent;
                var availableSpace = new Size( parent.Width - Left, parent.Height);
                _textLabel.Measure(availableSpace);
                _textLabel.Width = _textLabel.DesiredSize.Width;
                _textLabel.Height = _textLabel.DesiredSize.Height;
            }
        }

        public int LineIndex { get; private set; }

        public double Left { get; private set; }

        public IWpfTextViewLine TextViewLine { get; set; }

        public bool VisibleByDefault
        {
            get { return false; }
        }
    }
}
