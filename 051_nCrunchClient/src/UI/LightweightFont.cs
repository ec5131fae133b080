/*
 * Holds a font as name, size and style so it can be compared, stored as text and turned back into
 * a GDI Font when needed.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace nCrunch.Client.UI
{
    public class LightweightFont
    {
        public LightweightFont(Font font)
        {
            Name = font.Name;
            Size = font.Size;
            Style = font.Style;
        }

        public LightweightFont(string name, float size, FontStyle style)
        {
            Name = name;
            Size = size;
            Style = style;
        }

        public string Name { get; }

        public float Size { get; }

        public FontStyle Style { get; }

        public Font GetFont()
        {
            // Sizes above 600 points are replaced with 8.25 points.
            return Size > 600 ? new Font(Name, 8.25f, Style) : new Font(Name, Size, Style);
        }

        public override string ToString()
        {
            // Writes "name, size pt, style", with the size in invariant culture and the style as
            // its integer flags; for example, a bold 9.75pt Consolas gives "Consolas, 9.75pt, 1".
            return Name + ", " + Size.ToString(CultureInfo.InvariantCulture) + "pt, " + (int)Style;
        }

        public static LightweightFont FromString(string str)
        {
            // Expects three comma-separated parts. Spaces and the pt suffix are removed before
            // parsing, so "Consolas, 9.75pt, 1" gives Consolas, 9.75 and FontStyle.Bold.
            var words = str.Split(',');
            return new LightweightFont(words[0], float.Parse(words[1].Replace(" ", "").Replace("pt", ""), CultureInfo.InvariantCulture), (FontStyle)int.Parse(words[2].Replace(" ", "")));
        }

        public override bool Equals(object obj)
        {
            var lightweightFont = obj as LightweightFont;

            if (lightweightFont == null)
                return false;

            return lightweightFont.Name == Name && lightweightFont.Size.Equals(Size) && lightweightFont.Style == Style;
        }

        public override int GetHashCode()
        {
            // Combines the same three fields that Equals compares.
            return Name.GetHashCode() ^ Size.GetHashCode() ^ Style.GetHashCode();
        }
    }
}
