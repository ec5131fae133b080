/*
 * Asks for the entry count of one scope, named by its durable id, for a given test and the
 * document file it belongs to; like its reply event it returns a null summary.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiScopeEntryCountRequestedEvent : SharedEvent
	{
		public RdiScopeEntryCountRequestedEvent(TestName test, RdiScopeDurableId scopeId, FilePath documentFilePath)
		{
			Test = test;
			ScopeId = scopeId;
			DocumentFilePath = documentFilePath;
		}

		public TestName Test { get; }
		public RdiScopeDurableId ScopeId { get; }
		public FilePath DocumentFilePath { get; }

		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
