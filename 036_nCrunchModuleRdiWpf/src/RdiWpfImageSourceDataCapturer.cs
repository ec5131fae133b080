/*
 * Captures a WPF image source as a bitmap record, after the same null, size and renderer checks as
 * the other capturers. Drawing images are first rendered to a bitmap, bitmap sources are stored
 * directly, and any other image source type yields an unsupported-type record. The static method
 * is also used for Image controls.
 */
using System;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Module.Rdi.Wpf
{
    [DebuggerStepThrough]
    public class RdiWpfImageSourceDataCapturer : IRdiDataCapturer
    {
        public AllocatedRecord WriteRecordToRdiLog(object objectToCapture, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
        {
            try
            {
                ImageSource image = (ImageSource)objectToCapture;

                if (image == null)
                    return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.IsNull);

                // Width and height here are the image's own size; zero or infinite values are
                // reported as having no renderable boundaries.
                if (image.Width == 0 || image.Height == 0 || Double.IsInfinity(image.Width) || Double.IsInfinity(image.Height))
                    return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRenderableBoundaries);

                if (!RdiWpfRenderingHelper.CheckRenderingIsPossible())
                    return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.NoRendererAvailable);

                return WriteImageSourceToRdiLog(image, recordAllocator, captureContext);
            }
            catch (Exception ex)
            {
                return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.Exception, ex.Message);
            }
        }

        public static AllocatedRecord WriteImageSourceToRdiLog(ImageSource imageSource, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
        {
            BitmapSource bitmapSource;

            var drawingImage = imageSource as DrawingImage;
            if (drawingImage != null)
            {
                var visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    // The drawing is placed at its own bounds, so its position relative to the
                    // origin is kept.
                    dc.DrawImage(drawingImage, drawingImage.Drawing.Bounds);
                }

                // The integer cast truncates: bounds with left 2 and width 10.7 give 12.7, so the
                // bitmap is 12 pixels wide.
                bitmapSource = new RenderTargetBitmap((int)(drawingImage.Drawing.Bounds.Width + drawingImage.Drawing.Bounds.Left), (int)(drawingImage.Drawing.Bounds.Height + drawingImage.Drawing.Bounds.Top), 96, 96, PixelFormats.Default);
                ((RenderTargetBitmap)bitmapSource).Render(visual);
            }
            else if (imageSource is BitmapSource)
            {
                // Bitmap sources, whether decoded or already rendered, are passed on without
                // rendering them again.
                bitmapSource = (BitmapSource) imageSource;
            }
            else
            {
                // The type check runs before any bitmap work, so an unsupported source writes only
                // a state.
                return RdiWpfRenderingHelper.CaptureRenderingErrorToRdiRecord(recordAllocator, captureContext, RdiWpfRenderingState.UnsupportedType);
            }

            return RdiWpfRenderingHelper.CaptureRenderTargetToRdiRecord(bitmapSource, recordAllocator, captureContext, imageSource.GetType().Name);
        }
    }
}
