/*
 * Builds a one-line, bordered label strip that shows a test's display name, split into a main part
 * and a dimmer suffix, as an element for the rdi rendering system. Colours come from the rendering
 * system's dark-colour flag: black or white background, with the inverse as foreground and border.
 * The element reports fixed placement (left 0, no vertical offset, z-index 10, visible by
 * default), so only its line index moves. MapIndexes keeps that line index in step with document
 * edits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Client.Model;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Common;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiDescriptionPanel : Border, IRdiRenderableElement
    {
        public RdiDescriptionPanel(RdiRenderingSystem renderingSystem, int lineIndex, SimplifiedTest test)
        {
            LineIndex = lineIndex;

            // Dark mode gives a black background and white text; otherwise the reverse, because
            // the foreground is always the inverted background.
            _backgroundColor = renderingSystem.UseDarkColor ? LightweightColor.Colors.Black : LightweightColor.Colors.White;
            _foregroundColor = _backgroundColor.Invert();

            Background = new SolidColorBrush(_backgroundColor.ToWpfColor());

            var foreBrush = new SolidColorBrush(_foregroundColor.ToWpfColor());

            BorderThickness = new Thickness(1);
            BorderBrush = foreBrush;

            _internalPanel = new StackPanel { Orientation=Orientation.Horizontal };
            Child = _internalPanel;

            // The suffix is everything after the name part, so the two labels together reproduce
            // the full display name, provided the name part is a prefix of it.
            var testName = test.DisplayName.ToString().GetAllTextBeforeSubstring(" (");
            var testSuffix = test.DisplayName.ToString().Substring(testName.Length);

            var nameLabel = new Label
                                {
                                    Background = Background,
                                    Padding = new Thickness(3, 0, 3, 0),
                                    Foreground = foreBrush,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Content = testName
                                };
            _internalPanel.Children.Add(nameLabel);

            var suffixLabel = new Label
                                  {
                                      Background = Background,
                                      Padding = new Thickness(3, 0, 3, 0),
                                      Foreground = new SolidColorBrush(_foregroundColor.Tint(_backgroundColor, 50).ToWpfColor()),
                                      VerticalAlignment = VerticalAlignment.Center,
                                      Content = testSuffix
                                  };
            _internalPanel.Children.Add(suffixLabel);
        }

        public int LineIndex { get; private set; }

        public double Left
        {
            get { return 0; }
        }

        public bool VisibleByDefault
        {
            get { return true; }
        }

        public int ZIndex
        {
            get { return 10; }
        }

        public double VerticalOffset
        {
            get { return 0; }
        }

        private StackPanel _internalPanel;
        private LightweightColor _backgroundColor;
        private LightweightColor _foregroundColor;

        /// <summary>
        /// Only the line index is remapped; the panel's horizontal placement is fixed at 0.
        /// </summary>
        public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
        {
            LineIndex = map.GetUpdatedLineForLine(LineIndex);
        }
    }
}
