/*
 * Recolours a bitmap in place by passing each pixel through LightweightColor.ChangeHue towards the
 * given colour, then returns the same bitmap instance. The top-left pixel's colour counts as
 * transparent, and pixels matching it are left alone.
 */
using System.Drawing;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI
{
    public static class ColorShiftBitmapExtension
    {
        public static Bitmap ShiftColorTo(this Bitmap bitmap, LightweightColor colorToShiftTo)
        {
            var transparentColor = bitmap.GetPixel(0, 0);
            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var oldColor = bitmap.GetPixel(x, y);
                    // The match is exact ARGB equality, so anti-aliased pixels close to the corner
                    // colour are still shifted.
                    if (oldColor == transparentColor)
                        continue;

                    var newColor = new LightweightColor(oldColor.ToArgb());
                    newColor = newColor.ChangeHue(colorToShiftTo);
                    var intColor = newColor.ToArgb();
                    bitmap.SetPixel(x, y, Color.FromArgb(intColor));
                }
            }

            return bitmap;
        }
    }
}
