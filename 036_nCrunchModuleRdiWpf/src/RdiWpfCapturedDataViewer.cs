/*
 * Decodes a rendering record and builds the WPF element that shows it. The first byte is a
 * rendering state; the exception state is followed by a UTF-16 message, and the OK state by
 * encoded image bytes. A decoded image is shown at its own size, and every other state becomes an
 * italic message label. Each element is measured and arranged before it is returned, so it has a
 * size without being placed in a layout.
 */
using System.IO;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using nCrunch.Core;
using nCrunch.VSAddIn.WpfUI;
using nCrunch.VSAddIn.WpfUI.Rdi;
using System.Windows;

namespace nCrunch.Module.Rdi.Wpf
{
    public class RdiWpfCapturedDataViewer : IRdiDataViewer
    {
        public UIElement CreateViewingPane(byte[] collectedDataFromLog, LightweightColor foregroundColor, LightweightColor backgroundColor)
        {
            BitmapImage bitmapImage = new BitmapImage();
            string exceptionString = null;
            RdiWpfRenderingState state;

            using (var memoryStream = new MemoryStream(collectedDataFromLog))
            {
                var reader = new BinaryReader(memoryStream);
                // The state byte decides how much of the remaining data is read; states other than
                // exception and OK carry no payload that is read here.
                state = (RdiWpfRenderingState)reader.ReadByte();

                if (state == RdiWpfRenderingState.Exception)
                {
                    // The length counts UTF-16 characters, so twice that many bytes are read: a
                    // length of 5 reads 10 bytes.
                    var exceptionLength = reader.ReadUInt16();
                    var exceptionBytes = reader.ReadBytes(exceptionLength*2);
                    exceptionString = Encoding.Unicode.GetString(exceptionBytes);
                }
                else if (state == RdiWpfRenderingState.OK)
                {
                    // Every byte after the state byte is taken as the encoded image.
                    using (var imageDataStream = new MemoryStream(reader.ReadBytes((int)(memoryStream.Length - memoryStream.Position))))
                    {
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = imageDataStream;
                        // OnLoad decodes the image during EndInit, which lets the stream be
                        // disposed when the using block ends.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                    }
                }
            }
            
            var panel = new StackPanel();
            panel.Margin = new Thickness(3);

            switch (state)
            {
                case RdiWpfRenderingState.OK:

                    // An image with infinite width or height cannot be laid out at a finite size,
                    // so a message is shown instead and control falls through to the shared layout
                    // at the end.
                    if (double.IsInfinity(bitmapImage.Width) || double.IsInfinity(bitmapImage.Height))
                    {
                        panel.Children.Add(createMessageLabel("<Unrenderable size>", foregroundColor, backgroundColor));
                    }
                    else
                    {
                        var image = new Image();
                        image.Source = bitmapImage;
                        image.Measure(new Size(bitmapImage.Width, bitmapImage.Height));
                        image.Arrange(new Rect(image.DesiredSize));
                        panel.Children.Add(image);

                        // The panel is measured against the image size combined with its margin
                        // rather than unbounded space, and this branch returns early, so the final
                        // layout below is skipped.
                        panel.Measure(image.DesiredSize.Add(panel.Margin.Collapse()));
                        panel.Arrange(new Rect(panel.DesiredSize));

                        return panel;
                    }
                    break;

                case RdiWpfRenderingState.IsNull:
                    panel.Children.Add(createMessageLabel("(null)", foregroundColor, backgroundColor));
                    break;

                case RdiWpfRenderingState.NoRenderableBoundaries:
                    panel.Children.Add(createMessageLabel("<No renderable boundaries>", foregroundColor, backgroundColor));
                    break;

                case RdiWpfRenderingState.NoRendererAvailable:
                    panel.Children.Add(createMessageLabel("<No rendering GUI available.  Note that headless servers cannot render WPF>", foregroundColor, backgroundColor));
                    break;

                case RdiWpfRenderingState.NoRenderSize:
                    panel.Children.Add(createMessageLabel("<No RenderSize, please call Measure() and Arrange()>", foregroundColor, backgroundColor));
                    break;

                case RdiWpfRenderingState.UnsupportedType:
                    panel.Children.Add(createMessageLabel("<Unrenderable: Type not supported>", foregroundColor, backgroundColor));
                    break;

                case RdiWpfRenderingState.Exception:
                    panel.Children.Add(createMessageLabel("<" + exceptionString + ">", foregroundColor, backgroundColor));
                    break;
            }

            // Reached for every message label and for a state byte that matches no case, which
            // leaves the panel empty.
            panel.Measure(new Size(double.MaxValue, double.MaxValue));
            panel.Arrange(new Rect(panel.DesiredSize));
            return panel;            
        }          

        /// <summary>
        /// Builds an italic label in the viewer's colors and lays it out at its natural size.
        /// </summary>
        private Label createMessageLabel(string message, LightweightColor foregroundColor, LightweightColor backgroundColor)
        {
            var label = new Label();
            label.Content = message;
            label.Foreground = new SolidColorBrush(foregroundColor.ToWpfColor());
            label.Background = new SolidColorBrush(backgroundColor.ToWpfColor());

            label.FontStyle = FontStyles.Italic;
            label.Measure(new Size(double.MaxValue, double.MaxValue));
            label.Arrange(new Rect(label.DesiredSize));
            return label;
        }
    }
}
