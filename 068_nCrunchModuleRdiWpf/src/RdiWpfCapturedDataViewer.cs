/*
 * Turns a WPF capture record into a display pane. The first byte is a rendering state: an OK
 * record carries PNG data after it, an Exception record carries a character count and UTF-16
 * message, and every other state carries nothing more. The state picks either an Image control
 * holding the decoded bitmap or an italic label from createMessageLabel. Every returned element
 * has already been measured and arranged, so it carries a size before it is placed anywhere.
 */
namespace nCrunch.Module.Rdi.Wpf
{
	using System.IO;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using nCrunch.Core;
	using nCrunch.VSAddIn.WpfUI;
	using nCrunch.VSAddIn.WpfUI.Rdi;

	public class RdiWpfCapturedDataViewer : IRdiDataViewer
	{
		public UIElement CreateViewingPane(byte[] collectedDataFromLog, LightweightColor foregroundColor, LightweightColor backgroundColor)
		{
			BitmapImage bitmap = new BitmapImage();

			string exceptionMessage = null;
			RdiWpfRenderingState errorState;

			using (var capturedData = new MemoryStream(collectedDataFromLog))
			{
				BinaryReader reader = new BinaryReader(capturedData);
				// The byte values follow RdiWpfRenderingState, as written by
				// RdiWpfRenderingHelper.
				errorState = (RdiWpfRenderingState)reader.ReadByte();

				if (errorState == RdiWpfRenderingState.Exception)
				{
					// The length is a count of characters, so a count of 3 reads 6 bytes;
					// Encoding.Unicode matches the UTF-16 layout copied from the string when the
					// record was written.
					ushort messageLength = reader.ReadUInt16();
					byte[] messageBytes = reader.ReadBytes(messageLength * sizeof(char));
					exceptionMessage = Encoding.Unicode.GetString(messageBytes);
				}
				else if (errorState == RdiWpfRenderingState.OK)
				{
					// Everything after the state byte is the PNG data.
					using (MemoryStream bitmapStream = new MemoryStream(reader.ReadBytes((int)(capturedData.Length - capturedData.Position))))
					{
						bitmap.BeginInit();
						bitmap.StreamSource = bitmapStream;
						// OnLoad makes EndInit read the whole image, so the stream can be disposed
						// when the using block ends.
						bitmap.CacheOption = BitmapCacheOption.OnLoad;
						bitmap.EndInit();
					}
				}
			}

			StackPanel result = new StackPanel();
			result.Margin = new Thickness(3);

			switch (errorState)
			{
				case RdiWpfRenderingState.OK:
					{
						// With an infinite size, only the message label is added, and the method
						// falls through to the shared layout at its end.
						if (double.IsInfinity(bitmap.Width) || double.IsInfinity(bitmap.Height))
						{
							result.Children.Add(createMessageLabel("<Unrenderable size>", foregroundColor, backgroundColor));
						}
						else
						{
							Image imageControl = new Image();
							imageControl.Source = bitmap;

							imageControl.Measure(new Size(bitmap.Width, bitmap.Height));
							imageControl.Arrange(new Rect(imageControl.DesiredSize));

							result.Children.Add(imageControl);

							// The pane is measured against the image size plus its margin instead
							// of unbounded space, and then returned early.
							result.Measure(imageControl.DesiredSize.Add(result.Margin.Collapse()));
							result.Arrange(new Rect(result.DesiredSize));

							return result;
						}
						break;
					}
				case RdiWpfRenderingState.IsNull:
					result.Children.Add(createMessageLabel("(null)", foregroundColor, backgroundColor));
					break;
				case RdiWpfRenderingState.NoRenderableBoundaries:
					result.Children.Add(createMessageLabel("<No renderable boundaries>", foregroundColor, backgroundColor));
					break;
				case RdiWpfRenderingState.NoRendererAvailable:
					result.Children.Add(createMessageLabel("<No rendering GUI available.  Note that headless servers cannot render WPF>", foregroundColor, backgroundColor));
					break;
				case RdiWpfRenderingState.NoRenderSize:
					result.Children.Add(createMessageLabel("<No RenderSize, please call Measure() and Arrange()>", foregroundColor, backgroundColor));
					break;
				case RdiWpfRenderingState.UnsupportedType:
					result.Children.Add(createMessageLabel("<Unrenderable: Type not supported>", foregroundColor, backgroundColor));
					break;
				case RdiWpfRenderingState.Exception:
					result.Children.Add(createMessageLabel("<" + exceptionMessage + ">", foregroundColor, backgroundColor));
					break;
				// An unknown state byte yields an empty panel.
				default:
					break;
			}

			result.Measure(new Size(double.MaxValue, double.MaxValue));
			result.Arrange(new Rect(result.DesiredSize));

			return result;
		}

		/// <summary>
		/// Each label is measured and arranged when it is created, which gives it a size even
		/// before a parent lays it out.
		/// </summary>
		private Label createMessageLabel(string message, LightweightColor foregroundColor, LightweightColor backgroundColor)
		{
			Label label = new Label
			{
				Content = message,
				Foreground = new SolidColorBrush(foregroundColor.ToWpfColor()),
				Background = new SolidColorBrush(backgroundColor.ToWpfColor()),
				FontStyle = FontStyles.Italic
			};

			label.Measure(new Size(double.MaxValue, double.MaxValue));
			label.Arrange(new Rect(label.DesiredSize));

			return label;
		}
	}
}
