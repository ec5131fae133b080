/*
 * Renders WPF canvases and image sources into 32-bit premultiplied BGRA pixel buffers or PNG
 * bytes, at the DPI given by the virtual SystemDpi and SystemScale properties, which subclasses
 * override. Each conversion lays out or draws its source and renders it into a shared
 * RenderTargetBitmap, then copies the pixels out. That bitmap is recreated only when the needed
 * pixel size changes. The pixel-buffer methods all return the same BitmapByteArray instance,
 * resized through CheckSizeBytes, so a caller must use or copy the result before the next call on
 * the same converter.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using nCrunch.Common;

namespace nCrunch.VSAddIn;

public class NonScalingImageSourceBitmapConverter
{
    /// <summary>
    /// Reused for every PNG encode and truncated before each save, so ToArray returns only the
    /// latest image.
    /// </summary>
    private readonly MemoryStream _memoryStream = new MemoryStream();
    /// <summary>
    /// Shared by every method and kept between calls; it is replaced only when the required pixel
    /// width or height differs, so repeated renders at one size reuse it.
    /// </summary>
    protected RenderTargetBitmap RenderTargetBitmap;
    private DrawingVisual _drawingVisual;
    /// <summary>
    /// Returned by the pixel-copy methods and reused across calls, so each result is overwritten by
    /// the next conversion.
    /// </summary>
    private BitmapByteArray _bitmapByteArray;

    /// <summary>
    /// The defaults mean unscaled 96 DPI output, where one device-independent unit maps to one
    /// pixel.
    /// </summary>
    public virtual double SystemScale => 1;
    public virtual double SystemDpi => 96;

    /// <summary>
    /// Renders the whole canvas but returns only the horizontal band between the two Y positions,
    /// which are given in device-independent units.
    /// </summary>
    public BitmapByteArray CanvasToByteArray(Canvas canvas, double yPosition, double endYPosition)
    {
        // Unsized, collapsed or NaN-sized canvases yield an empty BitmapByteArray instead of a
        // zero-sized render target.
        if (canvas.Width <= 0 || canvas.Height <= 0 || canvas.ActualWidth <= 0 || canvas.ActualHeight <= 0 || double.IsNaN(canvas.Width) || double.IsNaN(canvas.Height) || double.IsNaN(canvas.ActualWidth) || double.IsNaN(canvas.ActualHeight))
        {
            return new BitmapByteArray();
        }

        // Lays the canvas out at its declared size so that ActualWidth, ActualHeight and child
        // positions are current before rendering.
        canvas.Arrange(new Rect(new Size(canvas.Width, canvas.Height)));
        canvas.Measure(new Size(canvas.Width, canvas.Height));

        // Units are converted to pixels rounding up so a partial pixel is kept; for example a
        // width of 100.5 at 144 DPI gives ceil(150.75) = 151 pixels.
        var width = (int)Math.Ceiling(canvas.ActualWidth * SystemDpi / 96d);
        var height = (int)Math.Ceiling(canvas.ActualHeight * SystemDpi / 96d);
        // The band from yPosition to endYPosition, in pixels. For example, 10 to 60 at 120 DPI
        // starts at row floor(12.5) = 12 and ends before row ceil(75) = 75, so is 63 rows high.
        var croppedHeight = (int)Math.Ceiling(endYPosition * SystemDpi / 96d) - (int)Math.Floor(yPosition * SystemDpi / 96d);
        var croppedYPosition = (int)Math.Floor(yPosition * SystemDpi / 96d);

        // A band that rounds to no rows returns an empty result.
        if (width <= 0 || croppedHeight <= 0)
        {
            return new BitmapByteArray();
        }

        if (RenderTargetBitmap == null || RenderTargetBitmap.PixelWidth != width || RenderTargetBitmap.PixelHeight != height)
        {
            RenderTargetBitmap = new RenderTargetBitmap(width, height, SystemDpi, SystemDpi, PixelFormats.Pbgra32);
        }

        // Clearing is needed because the reused target would otherwise keep the previous frame
        // wherever the new render is transparent.
        RenderTargetBitmap.Clear();
        RenderTargetBitmap.Render(canvas);

        // Four bytes per Pbgra32 pixel; the crop keeps the full width, so its row stride matches
        // the render target's.
        var stride = RenderTargetBitmap.PixelWidth * 4;
        // The band must lie within the rendered height, because the rectangle is used as computed.
        var cropRect = new Int32Rect(0, croppedYPosition, width, croppedHeight);
        var croppedBitmap = new CroppedBitmap(RenderTargetBitmap, cropRect);

        if (_bitmapByteArray == null)
        {
            _bitmapByteArray = new BitmapByteArray(croppedHeight * stride);
        }
        else
        {
            // Only the byte size is matched to the shared buffer; Width and Height are set again
            // below for this call.
            _bitmapByteArray.CheckSizeBytes(croppedHeight * stride);
        }

        _bitmapByteArray.Width = croppedBitmap.PixelWidth;
        _bitmapByteArray.Height = croppedBitmap.PixelHeight;

        croppedBitmap.CopyPixels(_bitmapByteArray.Bytes, stride, 0);

        return _bitmapByteArray;
    }

    /// <summary>
    /// Whole-canvas variant with the same layout and rendering steps, copying every row of the
    /// render target.
    /// </summary>
    public BitmapByteArray CanvasToByteArray(Canvas canvas)
    {
        if (canvas.Width <= 0 || canvas.Height <= 0 || canvas.ActualWidth <= 0 || canvas.ActualHeight <= 0 || double.IsNaN(canvas.Width) || double.IsNaN(canvas.Height) || double.IsNaN(canvas.ActualWidth) || double.IsNaN(canvas.ActualHeight))
        {
            return new BitmapByteArray();
        }

        canvas.Arrange(new Rect(new Size(canvas.Width, canvas.Height)));
        canvas.Measure(new Size(canvas.Width, canvas.Height));

        var width = (int)Math.Ceiling(canvas.ActualWidth * SystemDpi / 96d);
        var height = (int)Math.Ceiling(canvas.ActualHeight * SystemDpi / 96d);

        if (width <= 0 || height <= 0)
        {
            return new BitmapByteArray();
        }

        if (RenderTargetBitmap == null || RenderTargetBitmap.PixelWidth != width || RenderTargetBitmap.PixelHeight != height)
        {
            RenderTargetBitmap = new RenderTargetBitmap(width, height, SystemDpi, SystemDpi, PixelFormats.Pbgra32);
        }

        RenderTargetBitmap.Clear();
        RenderTargetBitmap.Render(canvas);

        var stride = RenderTargetBitmap.PixelWidth * 4;

        if (_bitmapByteArray == null)
        {
            _bitmapByteArray = new BitmapByteArray(RenderTargetBitmap.PixelHeight * stride);
        }
        else
        {
            _bitmapByteArray.CheckSizeBytes(RenderTargetBitmap.PixelHeight * stride);
        }

        _bitmapByteArray.Width = RenderTargetBitmap.PixelWidth;
        _bitmapByteArray.Height = RenderTargetBitmap.PixelHeight;

        RenderTargetBitmap.CopyPixels(_bitmapByteArray.Bytes, stride, 0);

        return _bitmapByteArray;
    }

    /// <summary>
    /// If ErrorHandler stops the action before it finishes, result stays null and an empty array is
    /// returned.
    /// </summary>
    public byte[] DrawingImageToByteArray(ImageSource drawingImage)
    {
        if (drawingImage == null)
        {
            return new byte[0];
        }

        byte[] result = null;

        ErrorHandler.DoWithErrorHandling(() =>
        {
            // Pixel size is the image size times SystemScale, truncated; for example 16 x 1.25
            // gives 20 pixels, while 15 x 1.25 = 18.75 gives 18.
            if (RenderTargetBitmap == null || RenderTargetBitmap.PixelWidth != (int)(drawingImage.Width * SystemScale) || RenderTargetBitmap.PixelHeight != (int)(drawingImage.Height * SystemScale))
            {
                RenderTargetBitmap = new RenderTargetBitmap((int)(drawingImage.Width * SystemScale), (int)(drawingImage.Height * SystemScale), SystemDpi, SystemDpi, PixelFormats.Pbgra32);
            }

            if (_drawingVisual == null)
            {
                _drawingVisual = new DrawingVisual();
            }

            using (var context = _drawingVisual.RenderOpen())
            {
                // The drawing rectangle is in device-independent units; the target's DPI scales it
                // to the pixel size chosen above.
                context.DrawImage(drawingImage, new Rect(0, 0, drawingImage.Width, drawingImage.Height));
            }

            RenderTargetBitmap.Clear();
            RenderTargetBitmap.Render(_drawingVisual);

            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(RenderTargetBitmap));

            // Truncating first keeps bytes from a larger earlier image out of ToArray's output.
            _memoryStream.SetLength(0);
            pngEncoder.Save(_memoryStream);
            result = _memoryStream.ToArray();
        });

        return result ?? new byte[0];
    }

    public BitmapByteArray DrawingImageToBitmapByteArray(ImageSource drawingImage)
    {
        return DrawingImageToBitmapByteArray(drawingImage, drawingImage.Width, drawingImage.Height);
    }

    /// <summary>
    /// Draws the image stretched to the given size, scaled by SystemScale, and copies its pixels
    /// into the shared buffer.
    /// </summary>
    public BitmapByteArray DrawingImageToBitmapByteArray(ImageSource drawingImage, double width, double height)
    {
        if (drawingImage == null)
        {
            return new BitmapByteArray();
        }

        ErrorHandler.DoWithErrorHandling(() =>
        {
            if (RenderTargetBitmap == null || RenderTargetBitmap.PixelWidth != (int)(width * SystemScale) || RenderTargetBitmap.PixelHeight != (int)(height * SystemScale))
            {
                RenderTargetBitmap = new RenderTargetBitmap((int)(width * SystemScale), (int)(height * SystemScale), SystemDpi, SystemDpi, PixelFormats.Pbgra32);
            }

            if (_drawingVisual == null)
            {
                _drawingVisual = new DrawingVisual();
            }

            using (var context = _drawingVisual.RenderOpen())
            {
                context.DrawImage(drawingImage, new Rect(0, 0, width, height));
            }

            RenderTargetBitmap.Clear();
            RenderTargetBitmap.Render(_drawingVisual);

            var stride = RenderTargetBitmap.PixelWidth * 4;

            if (_bitmapByteArray == null)
            {
                _bitmapByteArray = new BitmapByteArray(RenderTargetBitmap.PixelHeight * stride);
            }
            else
            {
                _bitmapByteArray.CheckSizeBytes(RenderTargetBitmap.PixelHeight * stride);
            }

            _bitmapByteArray.Width = RenderTargetBitmap.PixelWidth;
            _bitmapByteArray.Height = RenderTargetBitmap.PixelHeight;

            RenderTargetBitmap.CopyPixels(_bitmapByteArray.Bytes, stride, 0);
        });

        // If the action fails, this holds whatever the last completed conversion left, or null if
        // none has run.
        return _bitmapByteArray;
    }
}
