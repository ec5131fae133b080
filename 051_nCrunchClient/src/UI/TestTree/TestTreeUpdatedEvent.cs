/*
 * Shared event carrying either a full row collection or a change set. Each constructor sets one of
 * them, and the other stays null. The attributes list the row types that serialization of the rows
 * must know.
 */
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.UI.TestTree
{
	[RequiresTypeForSerialization(typeof(ProjectRow))]
	[RequiresTypeForSerialization(typeof(FixtureRow))]
	[RequiresTypeForSerialization(typeof(TestRow))]
	[RequiresTypeForSerialization(typeof(NamespaceRow))]
	[RequiresTypeForSerialization(typeof(CategoryRow))]
	[RequiresTypeForSerialization(typeof(WarningRow))]
	public class TestTreeUpdatedEvent : SharedEvent
	{
		public TestTreeUpdatedEvent(TreeGridRowCollection rows)
		{
			Rows = rows;
		}

		public TestTreeUpdatedEvent(TreeGridCollectionChangeSet changes)
		{
			Changes = changes;
		}

		public TreeGridRowCollection Rows { get; private set; }

		public TreeGridCollectionChangeSet Changes { get; private set; }

		protected override string GetEventSummary() => null;
	}
}
