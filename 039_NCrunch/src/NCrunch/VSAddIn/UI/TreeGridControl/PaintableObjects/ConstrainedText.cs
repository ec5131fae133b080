/*
 * Fits a string to a pixel width for painting, measuring with the given Graphics and font and,
 * when too wide, using HoneIn to find the longest prefix that fits with "..." appended.
 */
using System.Drawing;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class ConstrainedText
    {
        public ConstrainedText(Graphics graphics, string text, int availableWidth, Font font)
        {
            // Input is capped at 1000 characters before measuring, so the search never starts
            // above 1000.
            if (text.Length > 1000)
                text = text.Substring(0, 1000);

            TextLength = MeasureTextLength(graphics, text, font);

            var bestFitLength = text.Length;
            if (TextLength > availableWidth)
            {
                IsTruncated = true;

                // Searches down from the full length for the largest prefix length whose text plus
                // "..." fits; -1 means the empty prefix also failed.
                bestFitLength = new HoneIn(bestFitLength).WithEvaluation(length => MeasureTextLength(graphics, text.Substring(0, length) + "...", font) <= availableWidth);
                if (bestFitLength == -1)
                {
                    var dotsLength = MeasureTextLength(graphics, "...", font);
                    if (dotsLength <= availableWidth)
                    {
                        SetText("...");
                    }
                    else
                    {
                        SetText(string.Empty);
                    }

                    return;
                }

                text = text.Substring(0, bestFitLength) + "...";
                // Measured again so TextLength matches the shortened text with its ellipsis.
                TextLength = MeasureTextLength(graphics, text, font);
            }

            SetText(text);
        }

        protected int MeasureTextLength(Graphics graphics, string text, Font font)
        {
            return graphics.MeasureString(text, font).ToSize().Width;
        }

        public string Text { get; private set; }

        private void SetText(string text)
        {
            Text = text;
        }


        public int TextLength { get; private set; }

        public bool IsTruncated { get; private set; }
    }
}
