/*
 * Fits formatted text into a pixel width. If the text is too wide, it searches for the longest
 * prefix that still fits with " ..." appended. When no prefix fits, it uses a bare ellipsis, or
 * empty text if even that is too wide.
 */
using System.Drawing;
using nCrunch.Client.UI;

namespace nCrunch.VSAddIn.UI
{
	public class ConstrainedText
	{
	    public ConstrainedText(Graphics graphics, FormattedText text, int availableWidth, Font font)
	    {
	        TextLength = text.Measure(graphics, font);

	        var truncationPoint = text.Length;

            if (TextLength > availableWidth)
            {
                IsTruncated = true;
                // The search starts from the full length, and the probe clamps negative positions
                // to 0 so Substring never gets a negative length.
                var honeIn = new HoneIn(truncationPoint, 10);
                truncationPoint = honeIn.WithEvaluation(evaluation => 
                        text.Substring(0, evaluation >= 0 ? evaluation : 0).WithText(" ...").Measure(graphics, font) <= availableWidth);

	            // A result of -1 is treated as no prefix fitting, even with nothing before the
	            // ellipsis.
	            if (truncationPoint == -1)
	            {
	                var elipsisOnly = new FormattedText("...");
	                if (elipsisOnly.Measure(graphics, font) <= availableWidth)
	                {
	                    Text = elipsisOnly;
	                    return;
	                }

	                Text = new FormattedText("");
	                return;
	            }
	            
                text = text.Substring(0, truncationPoint).WithText(" ...");
                // TextLength is measured again only here; in the two fallback cases it keeps the
                // untruncated width.
                TextLength = text.Measure(graphics, font);
            }

	        Text = text;
	    }

	    public FormattedText Text { get; private set; }
        public int TextLength { get; }
	    public bool IsTruncated { get; }
	}
}
