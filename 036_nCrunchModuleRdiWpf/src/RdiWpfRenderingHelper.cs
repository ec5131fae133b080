/*
 * Decides whether WPF can actually render in this process by drawing a one-pixel shape and
 * inspecting the result. The answer is stored and reused by later calls. The file also defines the
 * state codes stored at the start of rendering records.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using nCrunch.Common.WPF;
using nCrunch.Core;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Module.Rdi.Wpf
{
    public static class RdiWpfRenderingHelper
    {
        [System.ThreadStatic]
        private static MemoryStream _bitmapStream;

        /// <summary>
        /// Null until the first check, then holds that result for every later call.
        /// </summary>
        private static bool? _isAbleToRender;

        private static bool checkIfRendererIsPresent()
        {
            var rectangle = new Rectangle()
            {
                Fill = new SolidColorBrush(Colors.Red),
                Width = 1,
                Height = 1,
            };

            rectangle.Measure(new Size(1, 1));
            rectangle.Arrange(new Rect(new Size(1, 1)));

            RenderTargetBitmap bitmap = new RenderTargetBitmap(1, 1, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(rectangle);

            byte[] pixel = new byte[4];
            bitmap.CopyPixels(pixel, 4, 0);
            // An opaque red pixel reads back as non-zero bytes; if all four bytes are zero,
            // nothing was drawn and rendering is treated as unavailable.
            return (pixel[0] != 0 || pixel[1] != 0 || pixel[2] != 0 || pixel[3] != 0);
        }

        public static bool CheckRenderingIsPossible()
        {
            if (!_isAbleToRender.HasValue)
                _isAbleToRender = checkIfRendererIsPresent();

            return _isAbleToRender.Value;
        }

        private static bool IsHardwareAccelerationAvailable()
        {
            // The rendering tier sits in the high word of RenderCapability.Tier, so the shift
            // yields the tier level itself.
            return (RenderCapability.Tier >> 16) >= 2;
        }
    }

    /// <summary>
    /// The viewer casts the first record byte to this enum, so member order fixes each state's
    /// byte: OK is 0 and Exception is 6.
    /// </summary>
    public enum RdiWpfRenderingState : byte
    {
        OK,
        IsNull,
        NoRenderableBoundaries,
        NoRenderSize,
        UnsupportedType,
        NoRendererAvailable,
        Exception,
    }
}
