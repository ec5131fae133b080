/*
 * Carries a scope's entry count as an unsigned value; the event supplies no summary text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiScopeEntryCountProvidedEvent : SharedEvent
	{
		public RdiScopeEntryCountProvidedEvent(uint scopeEntryCount)
		{
			ScopeEntryCount = scopeEntryCount;
		}

		public uint ScopeEntryCount { get; }

		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
