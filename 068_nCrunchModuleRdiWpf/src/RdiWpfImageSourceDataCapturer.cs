/*
 * Captures a WPF ImageSource as a PNG record. A DrawingImage is first rendered into a
 * RenderTargetBitmap, any other BitmapSource is encoded directly, and other image source kinds get
 * an UnsupportedType record. WriteRecordToRdiLog runs the null, size and renderer checks first.
 * WriteImageSourceToRdiLog is public static so that the UIElement capturer can pass an Image
 * control's Source straight to it.
 */
namespace nCrunch.Module.Rdi.Wpf
{
	using System;
	using System.Diagnostics;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;

	using nCrunch.Core;
	using nCrunch.TestRuntime.RuntimeDataInspection;

	[DebuggerStepThrough]
	public class RdiWpfImageSourceDataCapturer : IRdiDataCapturer
	{
		public AllocatedRecord WriteRecordToRdiLog(object objectToCapture, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
		{
			try
			{
				ImageSource imageSource = (ImageSource)objectToCapture;

				if (imageSource == null)
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.IsNull);

				// Width and Height are in device-independent units, not pixels.
				if (imageSource.Width == 0 || imageSource.Height == 0 || double.IsInfinity(imageSource.Width) || double.IsInfinity(imageSource.Height))
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRenderableBoundaries);

				if (!RdiWpfRenderingHelper.CheckRenderingIsPossible())
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRendererAvailable);

				return WriteImageSourceToRdiLog(imageSource, recordAllocator, captureContext);
			}
			catch (Exception e)
			{
				return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.Exception, e.Message);
			}
		}

		public static AllocatedRecord WriteImageSourceToRdiLog(ImageSource imageSource, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
		{
			BitmapSource imageBitmap;

			DrawingImage drawingImage = imageSource as DrawingImage;

			if (drawingImage != null)
			{
				DrawingVisual visual = new DrawingVisual();

				using (DrawingContext drawingContext = visual.RenderOpen())
				{
					// Drawing at the drawing's own bounds keeps its offset from the origin.
					drawingContext.DrawImage(drawingImage, drawingImage.Drawing.Bounds);
				}

				// Sizes are truncated, not rounded up: bounds at Left 5 with Width 20.7 give 25
				// pixels, so the fractional last column is not included.
				imageBitmap = new RenderTargetBitmap(
					(int)(drawingImage.Drawing.Bounds.Width + drawingImage.Drawing.Bounds.Left),
					(int)(drawingImage.Drawing.Bounds.Height + drawingImage.Drawing.Bounds.Top), 96, 96, PixelFormats.Default);

				((RenderTargetBitmap)imageBitmap).Render(visual);
			}
			else
			{
				// Any ImageSource that is neither a DrawingImage nor a BitmapSource, such as a
				// D3DImage, is reported as unsupported.
				if (!(imageSource is BitmapSource))
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.UnsupportedType);

				imageBitmap = (BitmapSource)imageSource;
			}

			return RdiWpfRenderingHelper.CaptureRenderTargetToRdiRecord(imageBitmap, recordAllocator, captureContext, imageSource.GetType().Name);
		}
	}
}
