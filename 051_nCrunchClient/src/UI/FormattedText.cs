/*
 * Holds a line of display text together with a parallel copy that carries inline format codes, and
 * draws or measures it. A code is written as \0, a letter, an argument and a closing \0, and
 * applies to all text after it: b bold, n regular, f typeface, s point size, c colour, a fade
 * toward the background. The With methods build the coded copy by appending. Draw and Measure walk
 * it slice by slice and switch font and brush at each code. ToString, Length and CompareTo use
 * only the plain copy.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common.Serialization;
using nCrunch.Core;

namespace nCrunch.Client.UI
{
    [RequiresTypeForSerialization(typeof(string))]
    public class FormattedText : IComparable, ISelfSerializable
    {
        /// <summary>
        /// Plain text without codes; used by ToString, Length, CompareTo and as the position space
        /// for Substring.
        /// </summary>
        private string _unformattedText;
        /// <summary>
        /// Same text with \0-delimited codes interleaved; equal to the plain text when no codes
        /// were added.
        /// </summary>
        private string _formattedText;

        public FormattedText(string text)
        {
            // \0 is the code delimiter, so a stray one would be read as the start of a code. Line
            // breaks are also removed, which keeps the text on one line.
            text = stripUnsupportedCharacters(text);
            initialise(text, text);
        }

        /// <summary>
        /// Takes both strings as given, without stripping, so the \0 delimiters appended by the
        /// With methods survive.
        /// </summary>
        private FormattedText(string formattedText, string unformattedText)
        {
            initialise(formattedText, unformattedText);
        }

        private static string stripUnsupportedCharacters(string text)
        {
            if (text == null)
                return null;

            return text.Replace("\0", "").Replace("\r", "").Replace("\n", "");
        }

        private void initialise(string formattedText, string unformattedText)
        {
            // Null inputs become empty strings, so neither field is null after construction; only
            // Deserialize can leave _formattedText null.
            _formattedText = formattedText ?? string.Empty;
            _unformattedText = unformattedText ?? string.Empty;

            // Each copy is capped at 1000 characters independently of the other.
            if (_formattedText.Length > 1000)
                _formattedText = _formattedText.Substring(0, 1000);

            if (_unformattedText.Length > 1000)
                _unformattedText = _unformattedText.Substring(0, 1000);
        }

        public int CompareTo(object obj)
        {
            // Anything that is not a FormattedText, including null, gets -1, which places this
            // instance before it.
            if (!(obj is FormattedText))
                return -1;

            // Ordering uses the plain text only, so values that differ only in their codes compare
            // as 0.
            return ToString().CompareTo(((FormattedText) obj).ToString());
        }

        public override int GetHashCode()
        {
            if (_formattedText == null)
                return 0;

            // Hashes the same field that Equals compares.
            return _formattedText.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (!(obj is FormattedText))
                return false;

            // Equality is decided by the coded text, so the same words with different formatting
            // are unequal.
            return ((FormattedText)obj)._formattedText == _formattedText;
        }

        public void Serialize(SerializationContext context)
        {
            // The field order must match Deserialize: plain text first, then the nullable coded
            // text.
            context.Writer.Write(_unformattedText);
            context.Writer.WriteNullableString(_formattedText);
        }

        public void Deserialize(DeserializationContext context)
        {
            _unformattedText = context.Reader.ReadString();
            _formattedText = context.Reader.ReadNullableString();
        }

        public void Draw(Graphics graphics, Brush defaultBrush, Font defaultFont, float x, float y, LightweightColor backgroundColor)
        {
            // Equal lengths mean no codes were appended, so the plain text is drawn in one call
            // with the default font and brush.
            if (_formattedText == null || _formattedText.Length == _unformattedText.Length)
            {
                graphics.DrawString(_unformattedText, defaultFont, defaultBrush, x, y);
                return;
            }

            // Running pen position, moved right by the measured width of each slice drawn.
            var originalX = x;
            var attributesStartMarkerIndex = -1;
            var lastSliceStartIndex = 0;
            var currentFont = defaultFont;
            var currentBrush = defaultBrush;

            // The first \0 of a pair marks the start of a code and the second closes it. Example:
            // for "ab\0b\0cd", the closing \0 at index 4 draws "ab" at x in the default font,
            // advances x by its width and switches to bold. "cd" is left for the call after the
            // loop.
            for (var index = 0; index < _formattedText.Length; index++)
                if (_formattedText[index] == '\0')
                    if (attributesStartMarkerIndex >= 0)
                    {
                        var textSlice = _formattedText.Substring(lastSliceStartIndex, attributesStartMarkerIndex - lastSliceStartIndex);
                        var attributes = _formattedText.Substring(attributesStartMarkerIndex + 1, index - attributesStartMarkerIndex - 1);

                        // Two codes in a row produce an empty slice, which is skipped.
                        if (textSlice.Length > 0)
                        {
                            drawFormatted(graphics, textSlice, currentFont, currentBrush, originalX, y);
                            originalX += measureFormatted(graphics, textSlice, currentFont);
                        }

                        // Each code is offered to both adapters, and each adapter ignores letters
                        // it does not handle.
                        currentFont = adaptFont(currentFont, attributes);
                        currentBrush = adaptBrush(currentBrush, attributes, backgroundColor);

                        attributesStartMarkerIndex = -1;
                        lastSliceStartIndex = index + 1;
                    }
                    else
                        attributesStartMarkerIndex = index;

            // Text after the last closing \0 is drawn with whatever state the final code left.
            var remainingString = _formattedText.Substring(lastSliceStartIndex);

            if (remainingString.Length > 0)
                drawFormatted(graphics, remainingString, currentFont, currentBrush, originalX, y);
        }

        private int measureFormatted(Graphics graphics, string str, Font font)
        {
            // Measures with TextRenderer, the same API drawFormatted draws with, so slices line
            // up.
            return TextRenderer.MeasureText(str, font).Width;
        }

        private void drawFormatted(Graphics graphics, string str, Font font, Brush brush, float x, float y)
        {
            // The brush must be a SolidBrush, since only its colour is passed on; the position is
            // truncated to whole pixels.
            TextRenderer.DrawText(graphics, str, font, new Point((int)x, (int)y), ((SolidBrush)brush).Color);
        }

        public int Measure(Graphics graphics, Font defaultFont)
        {
            // The uncoded path measures with Graphics.MeasureString, matching the
            // Graphics.DrawString call in Draw.
            if (_formattedText == null || _formattedText.Length == _unformattedText.Length)
                return graphics.MeasureString(_unformattedText, defaultFont).ToSize().Width;

            // Walks the codes the way Draw does but tracks only the font, summing slice widths;
            // colour and fade codes do not change width.
            var width = 0;
            var attributesStartMarkerIndex = -1;
            var lastSliceStartIndex = 0;
            var currentFont = defaultFont;

            for (var index = 0; index < _formattedText.Length; index++)
                if (_formattedText[index] == '\0')
                    if (attributesStartMarkerIndex >= 0)
                    {
                        var textSlice = _formattedText.Substring(lastSliceStartIndex, attributesStartMarkerIndex - lastSliceStartIndex);

                        if (textSlice.Length > 0)
                            width += measureFormatted(graphics, textSlice, currentFont);

                        var attributes = _formattedText.Substring(attributesStartMarkerIndex + 1, index - attributesStartMarkerIndex - 1);
                        currentFont = adaptFont(currentFont, attributes);

                        attributesStartMarkerIndex = -1;
                        lastSliceStartIndex = index + 1;
                    }
                    else
                        attributesStartMarkerIndex = index;

            var remainingString = _formattedText.Substring(lastSliceStartIndex);

            if (remainingString.Length > 0)
                width += measureFormatted(graphics, remainingString, currentFont);

            return width;
        }

        private Font adaptFont(Font originalFont, string code)
        {
            // Each recognised code builds a new Font from the current one; empty codes and unknown
            // letters keep it. For s, the rest of the code is parsed with float.Parse; for f, the
            // rest is used as the family name.
            if (code.Length == 0)
                return originalFont;

            switch (code[0])
            {
                case 'b':
                    // Bold
                    return new Font(originalFont, FontStyle.Bold);

                case 'f':
                    // Change typeface
                    return new Font(code.Substring(1), originalFont.Size, originalFont.Style);

                case 's':
                    // Change size
                    return new Font(originalFont.FontFamily, float.Parse(code.Substring(1)), originalFont.Style);

                case 'n':
                    // Normal
                    return new Font(originalFont, FontStyle.Regular);

                default:
                    // Could not adapt font
                    return originalFont;
            }
        }

        private Brush adaptBrush(Brush brush, string code, LightweightColor backgroundColor)
        {
            if (code.Length == 0)
                return brush;

            // Only c and a affect the brush; every other letter leaves it as it is.
            if (code[0] != 'c' && code[0] != 'a')
                return brush;

            if (code[0] == 'c')
            {
                // Change colour
                var targetColor = new LightweightColor(int.Parse(code.Substring(1)));
                // c replaces the colour with the ARGB integer that follows, adjusted with
                // MakeVisibleOver against the background.
                targetColor = targetColor.MakeVisibleOver(backgroundColor);

                return new SolidBrush(Color.FromArgb(targetColor.ToArgb()));
            }

            // Adjust brightness
            var percentageFaded = int.Parse(code.Substring(1));
            // a keeps the current colour and tints it toward the background by the given
            // percentage, so the incoming brush must be a SolidBrush.
            var existingColor = ((SolidBrush)brush).Color;
            
            var adjustedTargetColor = new LightweightColor(existingColor.ToArgb());
            adjustedTargetColor = adjustedTargetColor.Tint(backgroundColor, percentageFaded);

            return new SolidBrush(Color.FromArgb(adjustedTargetColor.ToArgb()));
        }

        /// <summary>
        /// start and length are plain-text positions. Example: for "ab\0b\0cd", Substring(2, 2)
        /// maps 2 to coded index 2, the bold code's opening \0, and 4 to the coded end, 7. It
        /// returns coded "\0b\0cd" with plain "cd", so the slice keeps its bold.
        /// </summary>
        public FormattedText Substring(int start, int length)
        {
            if (_formattedText == null)
                return new FormattedText(_unformattedText.Substring(start, length));

            var formattedStart = translatePositionIntoFormatting(start);
            var formattedLength = translatePositionIntoFormatting(start + length) - formattedStart;

            return new FormattedText(_formattedText.Substring(formattedStart, formattedLength), _unformattedText.Substring(start, length));
        }

        /// <summary>
        /// Counts only visible characters outside codes. When codes come right before the target
        /// character, the index of the first opening \0 in that run is returned, so those codes go
        /// with it. A position equal to the plain length maps to the coded length; any larger
        /// position throws.
        /// </summary>
        private int translatePositionIntoFormatting(int position)
        {
            if (_formattedText == null)
                return position;

            var currentPosition = 0;
            var insideAttributes = false;
            var attributesStartMarkerIndex = -1;

            for (var index = 0; index < _formattedText.Length; index++)
                if (_formattedText[index] == '\0')
                {
                    // Only the opening \0 of the first code after a visible character is
                    // remembered; later codes in the same run keep that start.
                    if (!insideAttributes && attributesStartMarkerIndex < 0)
                        attributesStartMarkerIndex = index;

                    insideAttributes = !insideAttributes;
                }
                else if (!insideAttributes)
                {
                    if (currentPosition == position)
                        return attributesStartMarkerIndex >= 0 ? attributesStartMarkerIndex : index;

                    // A visible character ends the run of codes, so the remembered start is
                    // cleared.
                    attributesStartMarkerIndex = -1;
                    currentPosition++;
                }

            if (currentPosition == position)
                return _formattedText.Length;

            throw new Exception("Cannot read beyond the end of the string");
        }

        /// <summary>
        /// Counts plain characters only, so codes never add to the length.
        /// </summary>
        public int Length => _unformattedText?.Length ?? 0;

        public override string ToString()
        {
            return _unformattedText ?? string.Empty;
        }

        /// <summary>
        /// Raw coded text with its \0 delimiters; null only after a null value was deserialized.
        /// </summary>
        public string TextWithFormatCodes => _formattedText;

        public FormattedText WithBold()
        {
            // Each With method appends one code to the coded text and returns a new instance; this
            // instance and the plain text stay unchanged. The code affects text appended later
            // with WithText.
            return new FormattedText(_formattedText + "\0b\0", _unformattedText);
        }

        public FormattedText WithNormal()
        {
            return new FormattedText(_formattedText + "\0n\0", _unformattedText);
        }

        public FormattedText WithSize(float ptSize)
        {
            // The size is written with the current culture's number format and read back with
            // float.Parse in adaptFont.
            return new FormattedText(_formattedText + "\0s" + ptSize + "\0", _unformattedText);
        }

        public FormattedText WithFont(string fontName)
        {
            return new FormattedText(_formattedText + "\0f" + fontName + "\0", _unformattedText);
        }

        public FormattedText WithColor(LightweightColor color)
        {
            // Stores the colour as its ARGB integer, which adaptBrush parses back with int.Parse.
            return new FormattedText(_formattedText + "\0c" + color.ToArgb() + "\0", _unformattedText);
        }

        public FormattedText WithFade(int percentageToFade)
        {
            return new FormattedText(_formattedText + "\0a" + percentageToFade + "\0", _unformattedText);
        }

        public FormattedText WithText(string text)
        {
            // Appends visible text to both copies, keeping them aligned for Substring; this text
            // is not stripped.
            return new FormattedText(_formattedText + text, _unformattedText + text);
        }
    }
}
