/*
 * Captures a WPF Drawing by rendering it to a bitmap and storing the PNG in a record through
 * RdiWpfRenderingHelper. Null, empty or unbounded drawings and a missing renderer are written as
 * one-byte state records instead, and any exception is recorded with its message.
 * WriteDrawingToRdiLog is public static so that the geometry capturer can reuse the same rendering
 * path.
 */
namespace nCrunch.Module.Rdi.Wpf
{
	using System;
	using System.Diagnostics;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;

	using nCrunch.TestRuntime.RuntimeDataInspection;

	[DebuggerStepThrough]
	public class RdiWpfDrawingDataCapturer : IRdiDataCapturer
	{
		public AllocatedRecord WriteRecordToRdiLog(object objectToCapture, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
		{
			try
			{
				Drawing drawing = (Drawing)objectToCapture;

				// A null reference passes the cast, so it is reported here as IsNull.
				if (drawing == null)
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.IsNull);

				// Rect.Empty has negative infinite width and height, so an empty drawing is caught
				// by the infinity tests.
				if (drawing.Bounds.Width == 0 || drawing.Bounds.Height == 0 || double.IsInfinity(drawing.Bounds.Width) || double.IsInfinity(drawing.Bounds.Height))
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRenderableBoundaries);

				if (!RdiWpfRenderingHelper.CheckRenderingIsPossible())
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRendererAvailable);

				return WriteDrawingToRdiLog(drawing, recordAllocator, captureContext);
			}
			catch (Exception e)
			{
				return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.Exception, e.Message);
			}
		}

		public static AllocatedRecord WriteDrawingToRdiLog(Drawing drawing, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
		{
			DrawingVisual visual = new DrawingVisual();

			using (DrawingContext drawingContext = visual.RenderOpen())
			{
				drawingContext.DrawDrawing(drawing);
			}

			// The bitmap starts at the origin, so the offset is added to the size: Left 10 and
			// Width 20.5 give Ceiling(30.5) = 31 pixels.
			RenderTargetBitmap renderTarget = new RenderTargetBitmap(
				(int)Math.Ceiling(drawing.Bounds.Width + drawing.Bounds.Left), (int)
				Math.Ceiling(drawing.Bounds.Height + drawing.Bounds.Top), 96, 96, PixelFormats.Pbgra32);
			renderTarget.Render(visual);

			return RdiWpfRenderingHelper.CaptureRenderTargetToRdiRecord(renderTarget, recordAllocator, captureContext, drawing.GetType().Name);
		}
	}
}
