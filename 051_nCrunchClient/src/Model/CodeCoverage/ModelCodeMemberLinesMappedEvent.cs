/*
 * Routed event that CoverageDatabase publishes after remapping a member's lines. It carries the
 * member and the map that was applied, and it returns a null summary.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client.Model.CodeCoverage
{
	public class ModelCodeMemberLinesMappedEvent : RoutedEvent
	{
		public ModelCodeMember CodeMember { get; }
		public DocumentLineMap LineMap { get; }

		public ModelCodeMemberLinesMappedEvent(ModelCodeMember codeMember, DocumentLineMap lineMap)
		{
			LineMap = lineMap;
			CodeMember = codeMember;
        }

		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
