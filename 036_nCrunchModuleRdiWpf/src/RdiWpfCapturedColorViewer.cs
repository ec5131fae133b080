/*
 * Turns a captured four-byte color record into a small horizontal strip: a 40-wide swatch filled
 * with that color beside a label showing its text form, drawn in the supplied foreground and
 * background colors.
 */
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Core;
using nCrunch.VSAddIn.WpfUI;
using nCrunch.VSAddIn.WpfUI.Rdi;
using System.Windows;

namespace nCrunch.Module.Rdi.Wpf
{
    public class RdiWpfCapturedColorViewer : IRdiDataViewer
    {
        public UIElement CreateViewingPane(byte[] collectedDataFromLog, LightweightColor foregroundColor, LightweightColor backgroundColor)
        {
            // Bytes are read in alpha, red, green, blue order, the order the color capturer writes
            // them; a record shorter than four bytes throws here.
            var color = System.Windows.Media.Color.FromArgb(collectedDataFromLog[0], collectedDataFromLog[1], collectedDataFromLog[2], collectedDataFromLog[3]);

            var panel = new StackPanel();
            panel.Background = new SolidColorBrush(backgroundColor.ToWpfColor()); ;
            panel.Orientation = Orientation.Horizontal;

            var colorSwatch = new StackPanel();
            colorSwatch.Width = 40;
            colorSwatch.Background = new SolidColorBrush(color);
            panel.Children.Add(colorSwatch);

            var label = new Label();
            label.Content = color.ToString();
            label.Foreground = new SolidColorBrush(foregroundColor.ToWpfColor());
            panel.Children.Add(label);

            // Measuring with unbounded space and then arranging at the desired size gives the
            // panel its natural size before it is returned.
            panel.Measure(new Size(double.MaxValue, double.MaxValue));
            panel.Arrange(new Rect(panel.DesiredSize));

            return panel;            
        }          
    }
}
