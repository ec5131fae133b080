/*
 * Builds a small bordered panel that shows a title and the pause time of an async callback. All
 * construction and layout happen in the constructor, which also adds the panel to the rendering
 * system's overlay, so creating one makes it appear. Close removes it from the overlay again.
 * RdiControlFlowConnection.SetPopupStatus creates and closes these popups.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core;
using nCrunch.Core.Tracing;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    /// <summary>
    /// Lives only as a child of the rendering system's overlay, placed by the caller through Canvas
    /// attached properties.
    /// </summary>
    public class RdiControlFlowConnectionPopup : StackPanel
    {
        private RdiRenderingSystem _renderingSystem;

        public RdiControlFlowConnectionPopup(RdiRenderingSystem renderingSystem, uint asyncPauseTime)
        {
            _renderingSystem = renderingSystem;

            // Colours come from the rendering system: the border uses the foreground tinted 50
            // toward the background, and the fill uses the background itself.
            var border = new Border
            {
                Margin = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(renderingSystem.ForegroundColor.Tint(_renderingSystem.BackgroundColor, 50).ToWpfColor()),
                Background = new SolidColorBrush(_renderingSystem.BackgroundColor.ToWpfColor()),
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(5)
            };

            Children.Add(border);

            var stackPanel = new StackPanel
            {
                Background = border.Background,
                Orientation = Orientation.Vertical
            };

            border.Child = stackPanel;

            var titleLabel = new Label
            {
                Content = "Async Callback/Reconnection",
                Background = border.Background,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(renderingSystem.ForegroundColor.ToWpfColor()),
                Padding = new Thickness(0, 0, 0, 5)
            };

            // Each element is measured with unbounded space and arranged at its desired size,
            // inner elements first, so the outer sizes include their contents before the popup is
            // shown.
            titleLabel.Measure(new Size(double.MaxValue, double.MaxValue));
            titleLabel.Arrange(new Rect(titleLabel.DesiredSize));

            stackPanel.Children.Add(titleLabel);
            // RdiControlFlowPopup.AddExecutionTime appends the pause-time display below the title.
            RdiControlFlowPopup.AddExecutionTime(stackPanel, asyncPauseTime, renderingSystem);

            stackPanel.Measure(new Size(double.MaxValue, double.MaxValue));
            stackPanel.Arrange(new Rect(stackPanel.DesiredSize));

            border.Measure(new Size(double.MaxValue, double.MaxValue));
            border.Arrange(new Rect(border.DesiredSize));

            // The panel is measured at exactly the border's size so that it wraps the border
            // without extra space.
            Measure(new Size(border.DesiredSize.Width, border.DesiredSize.Height));
            Arrange(new Rect(DesiredSize));

            // Adding the panel to the overlay here means each instance is visible as soon as it is
            // built and stays until Close is called.
            _renderingSystem.Overlay.Children.Add(this);
        }

        /// <summary>
        /// Removes this panel from the overlay; the caller then drops its reference.
        /// </summary>
        public void Close()
        {
            _renderingSystem.Overlay.Children.Remove(this);
        }
    }
}
