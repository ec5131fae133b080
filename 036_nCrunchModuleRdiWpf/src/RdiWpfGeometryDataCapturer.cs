/*
 * Captures a WPF geometry by wrapping it in a geometry drawing and rendering that through the
 * drawing capturer's static method, after the same null, bounds and renderer checks. The fill
 * brush and outline pen are shared static objects created once.
 */
using System;
using System.Diagnostics;
using System.Windows.Media;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Module.Rdi.Wpf
{
    [DebuggerStepThrough]
    public class RdiWpfGeometryDataCapturer : IRdiDataCapturer
    {
        private static Brush _foregroundBrush;
        private static Pen _pen;

        /// <summary>
        /// Both objects are frozen, which makes them immutable and usable from any thread, so every
        /// capture can share them.
        /// </summary>
        static RdiWpfGeometryDataCapturer()
        {
            _foregroundBrush = new SolidColorBrush(Colors.Gray);
            _foregroundBrush.Freeze();

            _pen = new Pen(new SolidColorBrush(Colors.White), 1);
            _pen.Freeze();
        }

        public AllocatedRecord WriteRecordToRdiLog(object objectToCapture, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
        {
            try
            {
                Geometry geometry = (Geometry)objectToCapture;

                if (geometry == null)
                    return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.IsNull);

                if (geometry.Bounds.Width == 0 || geometry.Bounds.Height == 0 || Double.IsInfinity(geometry.Bounds.Width) || Double.IsInfinity(geometry.Bounds.Height))
                    return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRenderableBoundaries);

                if (!RdiWpfRenderingHelper.CheckRenderingIsPossible())
                    return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRendererAvailable);

                // Geometries are drawn with a gray fill and a one-unit white outline, and the
                // bitmap is then sized from the drawing's bounds.
                return RdiWpfDrawingDataCapturer.WriteDrawingToRdiLog(
                    new GeometryDrawing(_foregroundBrush, _pen, geometry),
                    recordAllocator,
                    captureContext);
            }
            catch (Exception ex)
            {
                // A failed cast or any rendering error becomes an exception-state record carrying
                // the message.
                return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.Exception, ex.Message);
            }
        }
    }
}
