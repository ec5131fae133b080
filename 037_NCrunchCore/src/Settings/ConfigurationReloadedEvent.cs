/*
 * Event signalling a configuration reload, with no summary text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Settings
{
	public class ConfigurationReloadedEvent : SharedEvent
	{
		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
