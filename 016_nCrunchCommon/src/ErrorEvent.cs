/*
 * A shared event carrying a CapturedError, whose string form serves as the event summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Common
{
	public class ErrorEvent : SharedEvent
	{
		private readonly CapturedError moError;

		public ErrorEvent( CapturedError error )
		{
			moError = error;
		}

		public CapturedError Error
		{
			get { return moError; }
		}

		protected override string GetEventSummary()
		{
			return moError.ToString();
		}
	}
}
