/*
 * Recolors a bitmap in place by applying ChangeHue toward the given color to every pixel whose
 * color differs from the top-left pixel. That pixel acts as the background key, and pixels
 * matching it are left untouched. The same bitmap instance is returned.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI
{
    public static class ColorShiftBitmapExtension
    {
        public static Bitmap ShiftColorTo(this Bitmap bitmap, LightweightColor colorToShiftTo)
        {
            var sourceColor = bitmap.GetPixel(0, 0);
            for (var y=0; y<bitmap.Height; y++)
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var pixelColor = bitmap.GetPixel(x, y);
                    if (pixelColor != sourceColor)
                        bitmap.SetPixel(x, y, Color.FromArgb(new LightweightColor(pixelColor.ToArgb()).ChangeHue(colorToShiftTo).ToArgb()));
                }

            return bitmap;
        }
    }
}
