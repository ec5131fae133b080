/*
 * Shows a bordered strip naming a test on an overlay line, using plain black or white by theme
 * with an inverted foreground. The display name is split into a leading name and a dimmed
 * remainder that begins at " (". MapIndexes moves the strip's line index to follow document edits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiDescriptionPanel : Border, IRdiRenderableElement
    {
        private StackPanel _internalPanel;
        private LightweightColor _backgroundColor;
        private LightweightColor _foregroundColor;

        public RdiDescriptionPanel(RdiRenderingSystem renderingSystem, int lineIndex, SimplifiedTest test)
        {
            LineIndex = lineIndex;

            _backgroundColor =
                renderingSystem.UseDarkColor ? LightweightColor.Colors.Black : LightweightColor.Colors.White;
            _foregroundColor = _backgroundColor.Invert();

            Background = new SolidColorBrush(_backgroundColor.ToWpfColor());

            var foregroundBrush = new SolidColorBrush(_foregroundColor.ToWpfColor());
            BorderThickness = new Thickness(1);
            BorderBrush = foregroundBrush;

            _internalPanel = new StackPanel();
            _internalPanel.Orientation = Orientation.Horizontal;
            Child = _internalPanel;

            // testId is whatever follows the part returned as testName, so the two labels together
            // show the full display name.
            var testName = test.DisplayName.ToString().GetAllTextBeforeSubstring(" (");
            var testId = test.DisplayName.ToString().Substring(testName.Length);

            var nameLabel = new Label();
            nameLabel.Background = Background;
            nameLabel.Padding = new Thickness(3, 0, 3, 0);
            nameLabel.Foreground = foregroundBrush;
            nameLabel.VerticalAlignment = VerticalAlignment.Center;
            nameLabel.Content = testName;
            
            _internalPanel.Children.Add(nameLabel);

            var valueLabel = new Label();
            valueLabel.Background = Background;
            valueLabel.Padding = new Thickness(3, 0, 3, 0);
            // The tinted foreground dims the remainder relative to the name.
            valueLabel.Foreground = new SolidColorBrush(_foregroundColor.Tint(_backgroundColor, 50).ToWpfColor());
            valueLabel.VerticalAlignment = VerticalAlignment.Center;
            valueLabel.Content = testId;

            _internalPanel.Children.Add(valueLabel);
        }

        public int LineIndex { get; private set; }
        public double Left { get; }
        public bool VisibleByDefault => true;
        public int ZIndex => 10;
        public double VerticalOffset => 0;

        /// <summary>
        /// Updates only the line index through the line map; the column position isn't used.
        /// </summary>
        public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
        {
            LineIndex = map.GetUpdatedLineForLine(LineIndex);
        }
    }
}
