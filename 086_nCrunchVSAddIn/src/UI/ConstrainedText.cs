/*
 * Fits formatted text into a pixel width, cutting it and adding an ellipsis when it measures wider
 * than the space available.
 */
using System;
using System.Drawing;
using nCrunch.Client.Model.UI;

namespace nCrunch.VSAddIn.UI
{
    public class ConstrainedText
    {
        private FormattedText _text;
        private readonly int _length;
        private readonly bool _isTruncated;

        public ConstrainedText(Graphics graphics, FormattedText text, int availableWidth, Font font)
        {
            _text = text;

            _length = _text.Measure(graphics, font);

            int truncated = _text.Length;

            if (TextLength > availableWidth)
            {
                _isTruncated = true;

                // HoneIn is given the full character count and a test of whether the first x
                // characters fit the width; its result is the prefix length kept, and -1 is
                // handled as no prefix fitting.
                truncated = new HoneIn(truncated).WithEvaluation(x => _text.Substring(0, x).Measure(graphics, font) <= availableWidth);

                // When no prefix fits, three dots are shown if they fit and nothing otherwise; in
                // both cases TextLength keeps the untruncated measurement.
                if (truncated == -1)
                {
                    var minimallyTruncated = new FormattedText("...");

                    if (minimallyTruncated.Measure(graphics, font) <= availableWidth)
                    {
                        setText(minimallyTruncated);
                        return;
                    }
                    else
                    {
                        setText(new FormattedText(String.Empty));
                        return;
                    }
                }

                // The ellipsis is appended and the text measured again, so TextLength matches what
                // is drawn.
                _text = _text.Substring(0, truncated).WithText("…");
                _length = _text.Measure(graphics, font);
            }

            setText(_text);
        }

        public FormattedText Text{ get{ return _text; }}
        private void setText(FormattedText value) { _text = value; }

        public int TextLength{ get{ return _length; }}
        public bool IsTruncated{ get{ return _isTruncated; }}
    }
}
