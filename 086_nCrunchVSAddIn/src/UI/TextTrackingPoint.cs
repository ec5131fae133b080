/*
 * Caches the start line and column of an editor line marker, so callers can read a position that
 * follows edits. SetTrackingPoint stores the marker and reads it at once, and Refresh copies the
 * marker's current span start into the indexes.
 */
using Microsoft.VisualStudio.TextManager.Interop;

namespace nCrunch.VSAddIn.UI
{
	public class TextTrackingPoint
	{
		private IVsTextLineMarker trackingPoint;

		private int lineIndex;

		private int charIndex;

		public void SetTrackingPoint(IVsTextLineMarker point)
		{
			trackingPoint = point;
			Refresh();
		}

		public void Refresh()
		{
			// With no marker set, Refresh keeps the last indexes, including any assigned through
			// the properties.
			if (trackingPoint != null)
			{
				TextSpan[] array = new TextSpan[1];
				// GetCurrentSpan fills a one-element array supplied by the caller.
				trackingPoint.GetCurrentSpan(array);
				lineIndex = array[0].iStartLine;
				charIndex = array[0].iStartIndex;
			}
		}

		public int LineIndex
		{
			get
			{
				return lineIndex;
			}
			set
			{
				lineIndex = value;
			}
		}

		public int CharIndex
		{
			get
			{
				return charIndex;
			}
			set
			{
				charIndex = value;
			}
		}
	}
}
