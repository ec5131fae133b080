/*
 * Routed event that always carries SystemEnableData. A null argument is replaced by data with a
 * null descriptor, type name and assembly list, and both flags false.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Core.Events
{
	public class SystemEnabledEvent : RoutedEvent
	{
		public SystemEnabledEvent(SystemEnableData enableData = null)
		{
            EnableData = enableData ?? new SystemEnableData(null, null, false, false, null);
		}

		public SystemEnableData EnableData { get; private set; }

		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
