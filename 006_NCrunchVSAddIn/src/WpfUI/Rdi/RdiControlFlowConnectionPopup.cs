/*
 * Builds a small bordered panel with a bold async title and the pause time, and adds it to the
 * rendering system's overlay as part of construction. Close removes it from that overlay.
 * RdiControlFlowConnection creates one while an async connector is hovered and discards it on
 * mouse leave or relink.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiControlFlowConnectionPopup : StackPanel
    {
        private readonly RdiRenderingSystem _renderingSystem;

        public RdiControlFlowConnectionPopup(RdiRenderingSystem renderingSystem, uint asyncPauseTime)
        {
            _renderingSystem = renderingSystem;

            // The border color is the foreground tinted toward the background by 50, which gives a
            // softer frame than the text color.
            var borderControl = new Border
            {
                Margin = new Thickness(0, 0, 0, 0),
                CornerRadius = new CornerRadius(0),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(renderingSystem.ForegroundColor.Tint(_renderingSystem.BackgroundColor, 50).ToWpfColor()),
                Background = new SolidColorBrush(_renderingSystem.BackgroundColor.ToWpfColor()),
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(5)
            };

            Children.Add(borderControl);

            var stackPanel = new StackPanel
            {
                Background = borderControl.Background,
                Orientation = Orientation.Vertical
            };

            borderControl.Child = stackPanel;

            var label = new Label
            {
                Content = "Async Callback/Reconnection",
                Background = borderControl.Background,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(renderingSystem.ForegroundColor.ToWpfColor()),
                Padding = new Thickness(0, 0, 0, 5)
            };

            // Measure and Arrange run by hand because the panel is put straight onto the overlay
            // and must already have a size when it is added.
            label.Measure(new Size(double.MaxValue, double.MaxValue));
            label.Arrange(new Rect(label.DesiredSize));
            stackPanel.Children.Add(label);

            // RdiControlFlowPopup supplies the execution-time row for the pause value.
            RdiControlFlowPopup.AddExecutionTime(stackPanel, asyncPauseTime, renderingSystem);

            stackPanel.Measure(new Size(double.MaxValue, double.MaxValue));
            stackPanel.Arrange(new Rect(stackPanel.DesiredSize));
            borderControl.Measure(new Size(double.MaxValue, double.MaxValue));
            borderControl.Arrange(new Rect(borderControl.DesiredSize));

            // The outer panel is sized to the measured border so that its DesiredSize covers the
            // whole popup.
            Measure(new Size(borderControl.DesiredSize.Width, borderControl.DesiredSize.Height));
            Arrange(new Rect(DesiredSize));
            _renderingSystem.Overlay.Children.Add(this);
        }

        public void Close()
        {
            _renderingSystem.Overlay.Children.Remove(this);
        }
    }
}
