/*
 * Recolors a bitmap in place and returns that same instance. The top-left pixel's color is taken
 * as the background. Every pixel with a different color is passed through
 * LightweightColor.ChangeHue with the target color and written back.
 */
using System.Drawing;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI
{
    public static class ColorShiftBitmapExtension
    {
        public static Bitmap ShiftColorTo(this Bitmap bitmap, LightweightColor colorToShiftTo)
        {
            // Only an exact match with this color, alpha included, leaves a pixel untouched.
            Color backgroundColor = bitmap.GetPixel(0, 0);

            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color pixelColor = bitmap.GetPixel(x, y);

                    if (pixelColor != backgroundColor)
                    {
                        LightweightColor originalColor = new LightweightColor(pixelColor.ToArgb());
                        LightweightColor modifiedColor = originalColor.ChangeHue(colorToShiftTo);
                        int pixelColorValue = modifiedColor.ToArgb();

                        bitmap.SetPixel(x, y, Color.FromArgb(pixelColorValue));
                    }
                }
            }

            return bitmap;
        }
    }
}
