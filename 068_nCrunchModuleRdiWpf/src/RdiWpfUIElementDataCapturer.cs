/*
 * Captures any UIElement by painting it through a VisualBrush onto a bitmap the size of its
 * RenderSize, then storing the PNG. An Image control is instead passed to the image source
 * capturer along with its Source. Null input, a missing renderer and a zero RenderSize give
 * state-only records. Exceptions are recorded with their message, including a failed cast for
 * objects that are not UIElements.
 */
namespace nCrunch.Module.Rdi.Wpf
{
	using System;
	using System.Diagnostics;
	using System.Windows;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;

	using nCrunch.TestRuntime.RuntimeDataInspection;

	[DebuggerStepThrough]
	public class RdiWpfUIElementDataCapturer : IRdiDataCapturer
	{
		public AllocatedRecord WriteRecordToRdiLog(object objectToCapture, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
		{
			try
			{
				if (objectToCapture == null)
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.IsNull);

				if (!RdiWpfRenderingHelper.CheckRenderingIsPossible())
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRendererAvailable);

				System.Windows.Controls.Image image = objectToCapture as System.Windows.Controls.Image;

				if (image != null)
				{
					// An explicit zero size or a missing Source returns AllocatedRecord.Empty,
					// which carries no state byte.
					if (image.Width == 0 || image.Height == 0 || image.Source == null)
						return AllocatedRecord.Empty;

					return RdiWpfImageSourceDataCapturer.WriteImageSourceToRdiLog(image.Source, recordAllocator, captureContext);
				}

				UIElement element = (UIElement)objectToCapture;

				// A zero RenderSize is reported as NoRenderSize, whose viewer text asks for
				// Measure() and Arrange() to be called.
				if (element.RenderSize.Width == 0 || element.RenderSize.Height == 0)
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRenderSize);

				element.GetType().GetMethod("InvalidateVisual").Invoke(element, null);

				Size renderWindowSize = new Size(element.RenderSize.Width, element.RenderSize.Height);
				RenderTargetBitmap renderTarget = new RenderTargetBitmap((int)Math.Ceiling(renderWindowSize.Width), (int)Math.Ceiling(renderWindowSize.Height), 96, 96, PixelFormats.Pbgra32);
				DrawingVisual elementVisual = new DrawingVisual();

				using (DrawingContext drawingContext = elementVisual.RenderOpen())
				{
					// The brush fills a rectangle at the origin, so the element is drawn at its
					// own size wherever it sits in a parent; a RenderSize of 100.4 by 50 gives a
					// 101 by 50 bitmap.
					drawingContext.DrawRectangle(new VisualBrush(element), null, new Rect(new Point(), renderWindowSize));
				}

				renderTarget.Render(elementVisual);

				return RdiWpfRenderingHelper.CaptureRenderTargetToRdiRecord(renderTarget, recordAllocator, captureContext, objectToCapture.GetType().Name);
			}
			catch (Exception e)
			{
				return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.Exception, e.Message);
			}
		}
	}
}
