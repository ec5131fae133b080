/*
 * Carries a frame exactly as its base event does; only its own type sets it apart.
 */
namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class DelayedRdiScopeFrameProvidedEvent : RdiScopeFrameProvidedEvent
	{
		public DelayedRdiScopeFrameProvidedEvent(PresentableRdiScopeFrame frame) : base(frame)
		{
		}
	}
}
