/*
 * Shared event that carries no data and gives no log summary.
 */
namespace nCrunch.Core.Events
{
	public class CoverageReportStructureIsExtractedEvent : Common.EventPiping.SharedEvent
	{
		/// <inheritdoc />
		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
