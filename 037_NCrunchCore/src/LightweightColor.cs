/*
 * Packs a colour into one signed ARGB int with alpha in the top byte, and derives everything else
 * from it. The channel properties unpack the int, FromString and ToString convert it to and from
 * text, and equality and hashing compare it directly. MakeVisibleOver, Tint and Fade build new
 * colours from the unpacked channels. Brightness is a weighted luma of red, green and blue, shared
 * by MakeVisibleOver and IsDark.
 */
using System;
using System.Globalization;

namespace nCrunch.Core
{
    /// <summary>
    /// A colour as one ARGB value, free of any UI framework, so the engine, settings and grid
    /// messages can carry it. Written "#AARRGGBB" in settings.
    /// </summary>
    [Serializable]
    public struct LightweightColor : IEquatable<LightweightColor>
    {
        /// <summary>
        /// Alpha occupies the sign byte, so any colour with alpha of 128 or more is stored as a
        /// negative number; only the bit pattern matters.
        /// </summary>
        private readonly int _argb;

        public LightweightColor(int argb)
        {
            _argb = argb;
        }

        public LightweightColor(byte alpha, byte red, byte green, byte blue)
        {
            // Each byte goes into its own 8-bit slot: opaque red (255, 255, 0, 0) gives
            // 0xFFFF0000, stored as -65536.
            _argb = (alpha << 24) | (red << 16) | (green << 8) | blue;
        }

        /// <summary>
        /// No colour: fully transparent black.
        /// </summary>
        public static readonly LightweightColor Empty = new LightweightColor(0);

        /// <summary>
        /// The right shift fills with sign bits, but the byte cast keeps only the low 8 bits, so
        /// -65536 still yields alpha 255.
        /// </summary>
        public byte Alpha => (byte)(_argb >> 24);
        public byte Red => (byte)(_argb >> 16);
        public byte Green => (byte)(_argb >> 8);
        public byte Blue => (byte)_argb;

        public int ToArgb()
        {
            return _argb;
        }

        /// <summary>
        /// "RRGGBB", as HTML colours are written.
        /// </summary>
        public string ToHex()
        {
            // Drops alpha and uses lowercase digits, so opaque red gives "ff0000".
            return Red.ToString("x2") + Green.ToString("x2") + Blue.ToString("x2");
        }

        /// <summary>
        /// Reads "#AARRGGBB" or "#RRGGBB" (opaque), or a decimal ARGB value.
        /// </summary>
        public static LightweightColor FromString(string str)
        {
            var text = str.Trim();
            if (text.StartsWith("#"))
            {
                var value = uint.Parse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                // Length 7 means '#' plus six digits, so alpha is forced to 255 and "#FF0000"
                // becomes 0xFFFF0000. Other lengths keep the alpha the digits give, so "#FFF"
                // yields alpha 0.
                if (text.Length == 7)
                    value |= 0xFF000000;
                return new LightweightColor(unchecked((int)value));
            }

            // The decimal form is the signed value ToArgb returns, so opaque colours appear as
            // negative numbers.
            return new LightweightColor(int.Parse(text, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            // Casting to uint gives eight hex digits instead of a minus sign. The length-9 result
            // reads back through FromString unchanged.
            return "#" + unchecked((uint)_argb).ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps the colour when it stands out against the background; otherwise gives its
        /// inverse, so text never disappears into the background.
        /// </summary>
        public LightweightColor MakeVisibleOver(LightweightColor backgroundColor)
        {
            // A brightness gap of 64 or more keeps the colour. Black over (40, 40, 40) differs by
            // only 40, so it becomes white.
            if (Math.Abs(getBrightness() - backgroundColor.getBrightness()) >= 64)
                return this;

            return new LightweightColor(Alpha, (byte)(255 - Red), (byte)(255 - Green), (byte)(255 - Blue));
        }

        /// <summary>
        /// Moves the colour the given percentage of the way towards another one.
        /// </summary>
        public LightweightColor Tint(LightweightColor towards, int percentage)
        {
            percentage = Math.Max(0, Math.Min(100, percentage));
            // Integer division truncates towards zero. Blending 0 towards 255 at 50% gives 127,
            // while 255 towards 0 at 50% gives 255 - 127 = 128. Because the percentage is clamped
            // to 0 to 100, each result stays between its two ends.
            Func<byte, byte, byte> blend = (from, to) => (byte)(from + (to - from) * percentage / 100);
            return new LightweightColor(blend(Alpha, towards.Alpha), blend(Red, towards.Red), blend(Green, towards.Green), blend(Blue, towards.Blue));
        }

        /// <summary>
        /// The same colour half as opaque, as out-of-date markers are drawn.
        /// </summary>
        public LightweightColor Fade()
        {
            // Integer halving turns alpha 255 into 127, and alpha 1 into 0.
            return new LightweightColor((byte)(Alpha / 2), Red, Green, Blue);
        }

        public bool IsDark => getBrightness() < 128;

        private int getBrightness()
        {
            // The weights sum to 1000, so the result stays in 0 to 255: white gives 255, and pure
            // green gives 149. Alpha plays no part.
            return (Red * 299 + Green * 587 + Blue * 114) / 1000;
        }

        public bool Equals(LightweightColor other)
        {
            return _argb == other._argb;
        }

        public override bool Equals(object obj)
        {
            return obj is LightweightColor && Equals((LightweightColor)obj);
        }

        public override int GetHashCode()
        {
            // The packed value is itself the hash, so equal colours always hash alike.
            return _argb;
        }

        public static bool operator ==(LightweightColor a, LightweightColor b)
        {
            return a._argb == b._argb;
        }

        public static bool operator !=(LightweightColor a, LightweightColor b)
        {
            return a._argb != b._argb;
        }

        /// <summary>
        /// The named colours the UI uses; the system ones have the default Windows theme values.
        /// </summary>
        public static class Colors
        {
            public static readonly LightweightColor White = new LightweightColor(255, 255, 255, 255);
            public static readonly LightweightColor Black = new LightweightColor(255, 0, 0, 0);
            public static readonly LightweightColor Red = new LightweightColor(255, 255, 0, 0);
            public static readonly LightweightColor DarkRed = new LightweightColor(255, 139, 0, 0);
            public static readonly LightweightColor FadedRed = new LightweightColor(255, 255, 160, 160);
            public static readonly LightweightColor BlendedRed = new LightweightColor(255, 224, 96, 96);
            public static readonly LightweightColor Green = new LightweightColor(255, 0, 128, 0);
            public static readonly LightweightColor PureGreen = new LightweightColor(255, 0, 255, 0);
            public static readonly LightweightColor DarkGreen = new LightweightColor(255, 0, 100, 0);
            public static readonly LightweightColor FadedGreen = new LightweightColor(255, 160, 224, 160);
            public static readonly LightweightColor Blue = new LightweightColor(255, 0, 0, 255);
            public static readonly LightweightColor Cyan = new LightweightColor(255, 0, 255, 255);
            public static readonly LightweightColor DarkCyan = new LightweightColor(255, 0, 139, 139);
            public static readonly LightweightColor Orange = new LightweightColor(255, 255, 165, 0);
            public static readonly LightweightColor DarkOrange = new LightweightColor(255, 255, 140, 0);
            public static readonly LightweightColor LightYellow = new LightweightColor(255, 255, 255, 224);
            public static readonly LightweightColor MediumYellow = new LightweightColor(255, 255, 255, 128);
            public static readonly LightweightColor Gray = new LightweightColor(255, 128, 128, 128);
            public static readonly LightweightColor DarkGray = new LightweightColor(255, 169, 169, 169);
            public static readonly LightweightColor FadedBlack = new LightweightColor(255, 96, 96, 96);
            /// <summary>
            /// Window, ControlLightLight and White hold the same value, so they compare equal.
            /// </summary>
            public static readonly LightweightColor Window = new LightweightColor(255, 255, 255, 255);
            public static readonly LightweightColor Control = new LightweightColor(255, 240, 240, 240);
            public static readonly LightweightColor ControlLight = new LightweightColor(255, 227, 227, 227);
            public static readonly LightweightColor ControlLightLight = new LightweightColor(255, 255, 255, 255);
            public static readonly LightweightColor ControlText = new LightweightColor(255, 0, 0, 0);
            public static readonly LightweightColor ButtonShadow = new LightweightColor(255, 160, 160, 160);
        }
    }
}
