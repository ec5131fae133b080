/*
 * Renders WPF visuals into a shared RenderTargetBitmap and returns either raw Pbgra32 pixel bytes
 * in a BitmapByteArray or PNG-encoded bytes. The visual is either a Canvas, whole or cropped to a
 * horizontal band, or an ImageSource drawn into a DrawingVisual. All methods reuse one
 * RenderTargetBitmap, one DrawingVisual, one BitmapByteArray and one MemoryStream, and the bitmap
 * is recreated only when the required pixel size changes. As a result, each BitmapByteArray call
 * hands back the same instance and overwrites what the previous call returned. Pixel sizes come
 * from SystemScale and SystemDpi, which subclasses override to match other display scaling;
 * unusable input yields an empty result.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using nCrunch.Common;

namespace nCrunch.VSAddIn
{
    public class NonScalingImageSourceBitmapConverter
    {
        /// <summary>
        /// Reused by DrawingImageToByteArray; it is truncated before each encode so that old PNG
        /// data never leaks into a new result.
        /// </summary>
        private readonly MemoryStream _memoryStream = new MemoryStream();
        /// <summary>
        /// Shared by every method; the size checks below reallocate it only when the pixel
        /// dimensions needed by the current call differ from the last one.
        /// </summary>
        protected RenderTargetBitmap RenderTargetBitmap;

        /// <summary>
        /// Created on first use; each RenderOpen call replaces its previous drawing.
        /// </summary>
        private DrawingVisual _drawingVisual;
        /// <summary>
        /// The single output buffer returned by all three BitmapByteArray methods, so a caller that
        /// keeps a result must copy it before the next call.
        /// </summary>
        private BitmapByteArray _bitmapByteArray;

        /// <summary>
        /// Multiplies ImageSource sizes in the DrawingImage methods; at 1.0, one pixel is produced
        /// per device-independent unit.
        /// </summary>
        public virtual double SystemScale => 1.0;

        /// <summary>
        /// Canvas pixel sizes are ActualWidth * SystemDpi / 96, so the default 96 maps one unit to
        /// one pixel; the value is also written into the bitmap's DPI metadata.
        /// </summary>
        public virtual double SystemDpi => 96;

        /// <summary>
        /// Renders the full canvas and then copies only the rows between yPosition and
        /// endYPosition, given in device-independent units, across the full width.
        /// </summary>
        public BitmapByteArray CanvasToByteArray(Canvas canvas, double yPosition, double endYPosition)
        {
            // An unset Width is NaN in WPF, so this rejects canvases with no explicit size as well
            // as those with no laid-out size.
            if ((canvas.Width <= 0) || (canvas.Height <= 0) || (canvas.ActualWidth <= 0) ||
                (canvas.ActualHeight <= 0) || double.IsNaN(canvas.Width) || double.IsNaN(canvas.Height) ||
                double.IsNaN(canvas.ActualWidth) || double.IsNaN(canvas.ActualHeight))
                return new BitmapByteArray();
            // Lays the canvas out at its declared size so that rendering uses that size.
            canvas.Arrange(new Rect(new Size(canvas.Width, canvas.Height)));
            canvas.Measure(new Size(canvas.Width, canvas.Height));

            // Ceiling keeps a partial pixel; e.g. ActualWidth 100 at 120 DPI gives 125 pixels, and
            // 100.3 gives 126.
            int width = (int) Math.Ceiling(canvas.ActualWidth * SystemDpi / 96);
            int height = (int) Math.Ceiling(canvas.ActualHeight * SystemDpi / 96);
            // E.g. yPosition 10 and endYPosition 30 at 120 DPI give yOffset floor(12.5) = 12 and
            // targetHeight ceil(37.5) - 12 = 26. The crop rectangle has to fit inside the rendered
            // bitmap, so the band must lie within the canvas height.
            int targetHeight = (int) Math.Ceiling((endYPosition * SystemDpi) / 96) - (int) Math.Floor((yPosition * SystemDpi) / 96);
            int yOffset = (int) Math.Floor((yPosition * SystemDpi) / 96);

            // When endYPosition is not below yPosition, targetHeight is zero or negative and the
            // empty fallback is returned.
            if ((width > 0) && (targetHeight > 0))
            {
                // The bitmap always covers the whole canvas; only the copied region is cropped.
                if ((RenderTargetBitmap == null) || (RenderTargetBitmap.PixelWidth != width) ||
                    (RenderTargetBitmap.PixelHeight != height))
                {
                    RenderTargetBitmap = new RenderTargetBitmap(width, height, SystemDpi, SystemDpi, PixelFormats.Pbgra32);
                }

                // A reused bitmap still holds the previous frame and Render draws over it, so it
                // must be cleared first.
                RenderTargetBitmap.Clear();
                RenderTargetBitmap.Render(canvas);

                // Pbgra32 uses 4 bytes per pixel, so a width of 125 gives a 500-byte row.
                int stride = (RenderTargetBitmap.PixelWidth*4);
                Int32Rect cropRect = new Int32Rect(0, yOffset, width, targetHeight);
                CroppedBitmap croppedBitmap = new CroppedBitmap(RenderTargetBitmap, cropRect);

                // With the example above, the buffer needs 26 * 500 = 13000 bytes.
                if (_bitmapByteArray == null)
                    _bitmapByteArray = new BitmapByteArray(targetHeight*stride);
                else
                    _bitmapByteArray.CheckSizeBytes(targetHeight*stride);

                _bitmapByteArray.Width = croppedBitmap.PixelWidth;
                _bitmapByteArray.Height = croppedBitmap.PixelHeight;
                croppedBitmap.CopyPixels(_bitmapByteArray.Bytes, stride, 0);

                return _bitmapByteArray;
            }

            return new BitmapByteArray();
        }

        /// <summary>
        /// Same steps as the band overload, but without cropping: the whole rendered bitmap is
        /// copied.
        /// </summary>
        public BitmapByteArray CanvasToByteArray(Canvas canvas)
        {
            if ((canvas.Width <= 0) || (canvas.Height <= 0) || (canvas.ActualWidth <= 0) ||
                (canvas.ActualHeight <= 0) || double.IsNaN(canvas.Width) || double.IsNaN(canvas.Height) ||
                double.IsNaN(canvas.ActualWidth) || double.IsNaN(canvas.ActualHeight))
                return new BitmapByteArray();
            canvas.Arrange(new Rect(new Size(canvas.Width, canvas.Height)));
            canvas.Measure(new Size(canvas.Width, canvas.Height));

            int width = (int) Math.Ceiling(canvas.ActualWidth * SystemDpi / 96);
            int height = (int) Math.Ceiling(canvas.ActualHeight * SystemDpi / 96);

            if ((width > 0) && (height > 0))
            {
                if ((RenderTargetBitmap == null) || (RenderTargetBitmap.PixelWidth != width) ||
                    (RenderTargetBitmap.PixelHeight != height))
                {
                    RenderTargetBitmap = new RenderTargetBitmap(width, height, SystemDpi, SystemDpi, PixelFormats.Pbgra32);
                }

                RenderTargetBitmap.Clear();
                RenderTargetBitmap.Render(canvas);

                int stride = (RenderTargetBitmap.PixelWidth*4);

                // The buffer is sized for the full bitmap, e.g. 125 px by 50 px needs 50 * 500 =
                // 25000 bytes.
                if (_bitmapByteArray == null)
                    _bitmapByteArray = new BitmapByteArray(RenderTargetBitmap.PixelHeight*stride);
                else
                    _bitmapByteArray.CheckSizeBytes(RenderTargetBitmap.PixelHeight*stride);

                _bitmapByteArray.Width = RenderTargetBitmap.PixelWidth;
                _bitmapByteArray.Height = RenderTargetBitmap.PixelHeight;
                RenderTargetBitmap.CopyPixels(_bitmapByteArray.Bytes, stride, 0);

                return _bitmapByteArray;
            }

            return new BitmapByteArray();
        }

        /// <summary>
        /// Returns the image as PNG bytes, or an empty array for null input or when the wrapped
        /// work does not reach the point of assigning result.
        /// </summary>
        public byte[] DrawingImageToByteArray(ImageSource drawingImage)
        {
            if (drawingImage == null) return new byte[] {};

            byte[] result = null;

            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Pixel size truncates toward zero; e.g. Width 16.5 at scale 1.5 gives 24.75,
                // which becomes 24.
                if ((RenderTargetBitmap == null) ||
                    (RenderTargetBitmap.PixelWidth != (int) (drawingImage.Width*SystemScale)) ||
                    (RenderTargetBitmap.PixelHeight != (int) (drawingImage.Height*SystemScale)))
                {
                    RenderTargetBitmap = new RenderTargetBitmap((int) (drawingImage.Width*SystemScale),
                        (int) (drawingImage.Height*SystemScale), SystemDpi,
                        SystemDpi, PixelFormats.Pbgra32);
                }

                if (_drawingVisual == null)
                    _drawingVisual = new DrawingVisual();

                // The image is drawn at its own unit size; disposing the context commits the
                // drawing to the visual.
                using (DrawingContext context = _drawingVisual.RenderOpen())
                {
                    context.DrawImage(drawingImage, new Rect(0, 0, drawingImage.Width, drawingImage.Height));
                }

                RenderTargetBitmap.Clear();
                RenderTargetBitmap.Render(_drawingVisual);

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(RenderTargetBitmap));

                // Resetting the length discards the previous PNG, so ToArray, which copies the
                // stream's contents, returns only this encode.
                _memoryStream.SetLength(0);
                encoder.Save(_memoryStream);

                result = _memoryStream.ToArray();
            });

            return result ?? (new byte[] {});
        }

        /// <summary>
        /// Renders at the image's own Width and Height.
        /// </summary>
        public BitmapByteArray DrawingImageToBitmapByteArray(ImageSource drawingImage)
        {
            return DrawingImageToBitmapByteArray(drawingImage, drawingImage.Width, drawingImage.Height);
        }

        /// <summary>
        /// Stretches the image into a width by height unit rectangle, scaled by SystemScale, and
        /// returns the shared buffer.
        /// </summary>
        public BitmapByteArray DrawingImageToBitmapByteArray(ImageSource drawingImage, double width, double height)
        {
            if (drawingImage == null) return new BitmapByteArray();

            ErrorHandler.DoWithErrorHandling(() =>
            {
                if ((RenderTargetBitmap == null) ||
                    (RenderTargetBitmap.PixelWidth != (int)(width * SystemScale)) ||
                    (RenderTargetBitmap.PixelHeight != (int)(height * SystemScale)))
                {
                    RenderTargetBitmap = new RenderTargetBitmap((int)(width * SystemScale),
                        (int)(height * SystemScale), SystemDpi,
                        SystemDpi, PixelFormats.Pbgra32);
                }

                if (_drawingVisual == null)
                    _drawingVisual = new DrawingVisual();

                using (DrawingContext context = _drawingVisual.RenderOpen())
                {
                    context.DrawImage(drawingImage, new Rect(0, 0, width, height));
                }

                RenderTargetBitmap.Clear();
                RenderTargetBitmap.Render(_drawingVisual);

                // Four bytes per Pbgra32 pixel; e.g. 24 px wide gives a 96-byte row and 24 rows
                // need 2304 bytes.
                var stride = (RenderTargetBitmap.PixelWidth*4);

                if (_bitmapByteArray == null)
                {
                    _bitmapByteArray = new BitmapByteArray(RenderTargetBitmap.PixelHeight*stride);
                }
                else
                {
                    _bitmapByteArray.CheckSizeBytes(RenderTargetBitmap.PixelHeight*stride);
                }

                _bitmapByteArray.Width = RenderTargetBitmap.PixelWidth;
                _bitmapByteArray.Height = RenderTargetBitmap.PixelHeight;
                RenderTargetBitmap.CopyPixels(_bitmapByteArray.Bytes, stride, 0);
            });

            return _bitmapByteArray;
        }
    }
}
