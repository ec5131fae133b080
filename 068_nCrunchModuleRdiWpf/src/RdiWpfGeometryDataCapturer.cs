/*
 * Captures a WPF Geometry by wrapping it in a GeometryDrawing with a gray fill and a one-pixel
 * white outline, then rendering it through RdiWpfDrawingDataCapturer.WriteDrawingToRdiLog. The
 * null, bounds and renderer checks and the error records match those of the drawing capturer.
 */
namespace nCrunch.Module.Rdi.Wpf
{
	using System;
	using System.Diagnostics;
	using System.Windows.Media;

	using nCrunch.TestRuntime.RuntimeDataInspection;

	[DebuggerStepThrough]
	public class RdiWpfGeometryDataCapturer : IRdiDataCapturer
	{
		public AllocatedRecord WriteRecordToRdiLog(object objectToCapture, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
		{
			try
			{
				Geometry geometry = (Geometry)objectToCapture;

				if (geometry == null)
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.IsNull);

				// The test uses the geometry's own bounds, so a horizontal line, whose bounds are
				// zero high, is refused.
				if (geometry.Bounds.Width == 0 || geometry.Bounds.Height == 0 || double.IsInfinity(geometry.Bounds.Width) || double.IsInfinity(geometry.Bounds.Height))
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRenderableBoundaries);

				if (!RdiWpfRenderingHelper.CheckRenderingIsPossible())
					return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRendererAvailable);

				return RdiWpfDrawingDataCapturer.WriteDrawingToRdiLog(new GeometryDrawing(_foregroundBrush, _pen, geometry), recordAllocator, captureContext);
			}
			catch (Exception e)
			{
				return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.Exception, e.Message);
			}
		}

		/// <summary>
		/// The shared brush and pen are frozen, which makes them read-only and usable from any
		/// thread.
		/// </summary>
		static RdiWpfGeometryDataCapturer()
		{
			_foregroundBrush = new SolidColorBrush(Colors.Gray);
			_pen = new Pen(new SolidColorBrush(Colors.White), 1.0);
			_foregroundBrush.Freeze();
			_pen.Freeze();
		}

		private static Brush _foregroundBrush;
		private static Pen _pen;
	}
}
