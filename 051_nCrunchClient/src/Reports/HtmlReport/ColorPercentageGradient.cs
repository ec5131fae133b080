/*
 * Maps a percentage from 0 to 100 onto a red-yellow-lime gradient, with 0 giving lime and 100
 * giving red. It caches the HTML color string for each of the 101 whole percentages at
 * construction, so later lookups are array reads.
 */
using System;
using System.Drawing;

namespace nCrunch.Client.Reports.HtmlReport
{
    public class ColorPercentageGradient
    {
        private readonly string[] _htmlColorPercentages;

        public ColorPercentageGradient()
        {
            //Note: this method is still creating Color objects even if emitting HTML directly, it's all very stupid indeed
            _htmlColorPercentages = new string[101];
            for (int i = 0; i <= 100; i++)
            {
                _htmlColorPercentages[i] = ColorTranslator.ToHtml(GetBlendedColor(i));
            }
        }

        public Color GetBlendedColor(int percentage)
        {
            // The inversion puts 100 at the red end. For example, 75 becomes 25, which is below
            // 50, so it blends red to yellow at fraction 0.5.
            int i = invertPercentage(percentage);
            if (i < 50)
            {
                return interpolate(Color.Red, Color.Yellow, i/50d);
            }
            return interpolate(Color.Yellow, Color.Lime, (i - 50)/50d);
        }

        public string GetHtmlColorFor(int percentage)
        {
            // Only 0 through 100 index the cached table; any other value throws.
            return _htmlColorPercentages[percentage];
        }

        private static int invertPercentage(int percentage)
        {
            return 100 - percentage;
        }

        private Color interpolate(Color color1, Color color2, double fraction)
        {
            double red = interpolate(color1.R, color2.R, fraction);
            double green = interpolate(color1.G, color2.G, fraction);
            double blue = interpolate(color1.B, color2.B, fraction);
            // Each channel is rounded to the nearest integer, and midpoints go to the even
            // neighbor. For example, a green of 127.5 becomes 128.
            return Color.FromArgb((int) Math.Round(red), (int) Math.Round(green), (int) Math.Round(blue));
        }

        private double interpolate(double d1, double d2, double fraction)
        {
            return d1 + (d2 - d1)*fraction;
        }
    }
}
