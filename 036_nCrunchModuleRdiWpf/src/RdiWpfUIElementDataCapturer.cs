/*
 * Captures any WPF UI element as an image record. Image controls hand their source to the image
 * source capturer. Other elements are painted through a visual brush into a bitmap the size of
 * their current render size. A null object, no renderer, a zero render size and any exception
 * become state-only records.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Module.Rdi.Wpf
{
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

                if (objectToCapture is Image)
                {
                    Image imageSource = (Image)objectToCapture;

                    // An unset Width or Height is NaN, not zero, so only an explicit zero skips
                    // here; this case returns an empty record rather than an error state.
                    if (imageSource.Width == 0 || imageSource.Height == 0 || imageSource.Source == null)
                        return AllocatedRecord.Empty;

                    return RdiWpfImageSourceDataCapturer.WriteImageSourceToRdiLog(imageSource.Source, recordAllocator, captureContext);
                }
                else
                {
                    UIElement px = (UIElement)objectToCapture;

                    // An element that has never been measured and arranged has a zero render size,
                    // which the viewer reports with a hint to call Measure and Arrange.
                    if (px.RenderSize.Width == 0 || px.RenderSize.Height == 0)
                        return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRenderSize);

                    px.GetType().GetMethod("InvalidateVisual").Invoke(px, null);

                    Size renderSize = new Size(px.RenderSize.Width, px.RenderSize.Height);

                    // Fractional sizes round up so the whole element fits: a render size of 100.4
                    // by 50 gives a 101 by 50 bitmap.
                    RenderTargetBitmap rtb = new RenderTargetBitmap((int)Math.Ceiling(renderSize.Width), (int)Math.Ceiling(renderSize.Height), 96, 96, PixelFormats.Pbgra32);

                    var visual = new DrawingVisual();
                    using (DrawingContext drawingContext = visual.RenderOpen())
                    {
                        // The visual brush paints the element's current appearance into a
                        // rectangle of exactly its render size at the origin.
                        drawingContext.DrawRectangle(new VisualBrush(px), null, new Rect(new Point(), renderSize));
                    }
                    rtb.Render(visual);

                    return RdiWpfRenderingHelper.CaptureRenderTargetToRdiRecord(rtb, recordAllocator, captureContext, objectToCapture.GetType().Name);
                }

            }
            catch (Exception ex)
            {
                return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.Exception, ex.Message);
            }
        }
    }
}
