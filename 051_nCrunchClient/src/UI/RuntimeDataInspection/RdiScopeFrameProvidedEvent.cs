/*
 * Delivers a presentable scope frame to the UI.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiScopeFrameProvidedEvent : SharedEvent
	{
		public RdiScopeFrameProvidedEvent(PresentableRdiScopeFrame frame)
		{
			PresentableFrame = frame;
		}

		public PresentableRdiScopeFrame PresentableFrame { get; private set; }

		/// <summary>
		/// Keyed by the selected line's document path, or null when no line is selected, so
		/// subscribers can filter frames by document.
		/// </summary>
		public override object Key => PresentableFrame.SelectedLine?.DocumentFilePath;

		protected override string GetEventSummary()
		{
			return PresentableFrame.SelectedLine?.ToString();
		}
	}
}
