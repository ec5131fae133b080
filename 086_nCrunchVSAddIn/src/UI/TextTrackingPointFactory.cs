/*
 * Creates a TextTrackingPoint anchored at a given line and column of the TextLines buffer, which
 * must be assigned before any call.
 */
using Microsoft.VisualStudio.TextManager.Interop;

namespace nCrunch.VSAddIn.UI
{
	public class TextTrackingPointFactory : ITextTrackingPointFactory
	{
		private IVsTextLines textLines;

		public TextTrackingPoint CreateTrackingPointForLine(int lineIndex, int charIndex)
		{
			IVsTextLineMarker[] array = new IVsTextLineMarker[1];
			// A zero-length span is requested, with the start equal to the end.
			textLines.CreateLineMarker(0, lineIndex, charIndex, lineIndex, charIndex, null, array);
			// When no marker is produced, the caller gets null.
			if (array[0] == null)
			{
				return null;
			}
			TextTrackingPoint textTrackingPoint = new TextTrackingPoint();
			textTrackingPoint.SetTrackingPoint(array[0]);
			return textTrackingPoint;
		}

		public IVsTextLines TextLines
		{
			get
			{
				return textLines;
			}
			set
			{
				textLines = value;
			}
		}
	}
}
