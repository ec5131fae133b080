using System;
using nCrunch.Core;

namespace nCrunch
{
    /// <summary>
    /// LightweightColor in the add-in's UI: conversion to WinForms and WPF colours and the colour
    /// adjustments the editor markers and tool windows make against the IDE's background.
    /// </summary>
    public static class LightweightColorExtensions
    {
        public static System.Windows.Media.Color ToWpfColor(this LightweightColor color)
        {
            return System.Windows.Media.Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
        }

        public static LightweightColor ToLightweightColor(this System.Windows.Media.Color color)
        {
            return new LightweightColor(color.A, color.R, color.G, color.B);
        }

        public static System.Drawing.Color ToWinformsColor(this LightweightColor color)
        {
            return System.Drawing.Color.FromArgb(color.ToArgb());
        }

        public static System.Drawing.Color ToSystemColor(this LightweightColor color)
        {
            return color.ToWinformsColor();
        }

        /// <summary>
        /// The opposite colour (same alpha), as MakeVisibleOver uses when text would disappear.
        /// </summary>
        public static LightweightColor Invert(this LightweightColor color)
        {
            return new LightweightColor(color.Alpha, (byte) (255 - color.Red), (byte) (255 - color.Green), (byte) (255 - color.Blue));
        }

        /// <summary>
        /// True when the colour does not stand out against the background: the reverse of the
        /// test MakeVisibleOver makes.
        /// </summary>
        public static bool IsInvisibleOver(this LightweightColor color, LightweightColor backgroundColor)
        {
            return color.MakeVisibleOver(backgroundColor) != color;
        }

        /// <summary>
        /// The colour with the hue and saturation of the target colour, keeping its own
        /// brightness and alpha (recolours a monochrome image to the target colour).
        /// </summary>
        public static LightweightColor ChangeHue(this LightweightColor color, LightweightColor target)
        {
            var source = color.ToWinformsColor();
            var targetColor = target.ToWinformsColor();
            return fromHsl(color.Alpha, targetColor.GetHue(), targetColor.GetSaturation(), source.GetBrightness());
        }

        private static LightweightColor fromHsl(byte alpha, double hue, double saturation, double lightness)
        {
            var chroma = (1 - Math.Abs(2*lightness - 1))*saturation;
            var huePrime = hue/60;
            var x = chroma*(1 - Math.Abs(huePrime%2 - 1));
            double r = 0, g = 0, b = 0;
            if (huePrime < 1) { r = chroma; g = x; }
            else if (huePrime < 2) { r = x; g = chroma; }
            else if (huePrime < 3) { g = chroma; b = x; }
            else if (huePrime < 4) { g = x; b = chroma; }
            else if (huePrime < 5) { r = x; b = chroma; }
            else { r = chroma; b = x; }
            var m = lightness - chroma/2;
            return new LightweightColor(alpha, toByte(r + m), toByte(g + m), toByte(b + m));
        }

        private static byte toByte(double value)
        {
            return (byte) Math.Round(Math.Max(0, Math.Min(1, value))*255);
        }
    }
}
