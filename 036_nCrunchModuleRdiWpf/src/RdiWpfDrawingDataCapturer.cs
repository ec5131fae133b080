/*
 * Captures a WPF drawing by rendering it to a bitmap and passing that bitmap to the shared helper
 * for storage. A null drawing, zero or infinite bounds, a missing renderer and any thrown
 * exception each become a state-only error record instead. The static rendering method is also
 * used by the geometry capturer.
 */
using System;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Module.Rdi.Wpf
{
    [DebuggerStepThrough]
    public class RdiWpfDrawingDataCapturer : IRdiDataCapturer
    {
        public AllocatedRecord WriteRecordToRdiLog(object objectToCapture, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
        {
            try
            {
                Drawing drawing = (Drawing)objectToCapture;

                if (drawing == null)
                    return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.IsNull);

                // A zero or infinite width or height would give an unusable bitmap size, so it is
                // rejected before any rendering work.
                if (drawing.Bounds.Width == 0 || drawing.Bounds.Height == 0 || Double.IsInfinity(drawing.Bounds.Width) || Double.IsInfinity(drawing.Bounds.Height))
                    return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRenderableBoundaries);

                if (!RdiWpfRenderingHelper.CheckRenderingIsPossible())
                    return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRendererAvailable);

                return WriteDrawingToRdiLog(drawing, recordAllocator, captureContext);
            }
            catch (Exception ex)
            {
                // Any failure, including an invalid cast of the captured object, is stored as the
                // exception state with its message.
                return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.Exception, ex.Message);
            }
        }

        public static AllocatedRecord WriteDrawingToRdiLog(Drawing drawing, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
        {
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawDrawing(drawing);
            }

            // The bitmap spans from the origin to the far edge of the bounds, so content offset
            // from the origin stays inside it: left 10 and width 20.5 give ceiling(30.5) = 31
            // pixels. At 96 DPI one unit maps to one pixel.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(drawing.Bounds.Width + drawing.Bounds.Left), (int)Math.Ceiling(drawing.Bounds.Height + drawing.Bounds.Top), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);

            return RdiWpfRenderingHelper.CaptureRenderTargetToRdiRecord(bitmap, recordAllocator, captureContext, drawing.GetType().Name);
        }
    }
}
