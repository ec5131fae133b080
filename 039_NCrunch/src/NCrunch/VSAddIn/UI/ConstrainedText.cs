/*
 * Fits formatted text into a pixel width for a given graphics surface and font. When the text is
 * too wide, it searches for the longest prefix that still fits with " ..." appended. If no prefix
 * fits, it falls back to a bare "..." or empty text. The results are exposed through Text,
 * TextLength and IsTruncated.
 */
using System;
using System.Drawing;
using nCrunch.Client.UI;

namespace nCrunch.VSAddIn.UI
{
    public class ConstrainedText
    {
        public ConstrainedText(Graphics graphics, FormattedText text, int availableWidth, Font font)
        {
            TextLength = text.Measure(graphics, font);

            int targetStringLength = text.Length;

            if (TextLength > availableWidth)
            {
                IsTruncated = true;

                // The evaluation reports whether a candidate prefix length plus " ..." fits. A
                // result of -1 is handled below as "no prefix fits".
                targetStringLength = new HoneIn(targetStringLength, 10).WithEvaluation(evaluation =>
                {
                    // Negative candidates are clamped to zero, giving just " ...".
                    FormattedText renderedString = text.Substring(0, Math.Max(evaluation, 0)).WithText(" ...");

                    return renderedString.Measure(graphics, font) <= availableWidth;
                });

                // In this path TextLength keeps the width measured for the full text.
                if (targetStringLength == -1)
                {
                    FormattedText fallbackRender = new FormattedText("...");

                    if (fallbackRender.Measure(graphics, font) <= availableWidth)
                        Text = fallbackRender;
                    else
                        Text = new FormattedText(string.Empty);

                    return;
                }

                text = text.Substring(0, targetStringLength).WithText(" ...");

                // The width is re-measured so that it describes the truncated text, ellipsis
                // included.
                TextLength = text.Measure(graphics, font);
            }

            Text = text;
        }

        public FormattedText Text { get; private set; }

        public int TextLength { get; }

        public bool IsTruncated { get; }
    }
}
